// Stand-in for AutoCAD's user-interface APIs: the ribbon (Autodesk.Windows), palettes and file dialogs
// (Autodesk.AutoCAD.Windows), transient graphics and the internal namespace. The console has no ribbon
// (ComponentManager.Ribbon is null), palettes show nothing, and the file dialog reads the file name from
// the command line as AutoCAD does with FILEDIA 0. AutoCAD cannot run here; this is not Autodesk's code.
using System.Collections.ObjectModel;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        /// <summary>Null: the console has no ribbon.</summary>
        public static RibbonControl Ribbon => null;
    }
    public enum RibbonItemSize { Standard = 0, Large = 1 }
    public class RibbonControl { public Collection<RibbonTab> Tabs { get; } = new Collection<RibbonTab>(); }
    public class RibbonTab
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public bool IsActive { get; set; }
        public Collection<RibbonPanel> Panels { get; } = new Collection<RibbonPanel>();
    }
    public class RibbonPanel { public RibbonPanelSource Source { get; set; } }
    public class RibbonItem
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public System.Windows.Controls.Orientation Orientation { get; set; }
        public object ToolTip { get; set; }
    }
    public class RibbonItemCollection : Collection<RibbonItem> { }
    public class RibbonPanelSource : RibbonItem
    {
        public string Title { get; set; }
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }
    public class RibbonRowPanel : RibbonItem { public RibbonItemCollection Items { get; } = new RibbonItemCollection(); }
    public class RibbonRowBreak : RibbonItem { }
    public class RibbonSeparator : RibbonItem { }
    public class RibbonCommandItem : RibbonItem
    {
        public object CommandParameter { get; set; }
        public System.Windows.Input.ICommand CommandHandler { get; set; }
    }
    public class RibbonButton : RibbonCommandItem { }
    public class RibbonToolTip
    {
        public string Title { get; set; }
        public object Content { get; set; }
        public string Command { get; set; }
        public object ExpandedContent { get; set; }
        public bool IsHelpEnabled { get; set; }
        public Uri HelpSource { get; set; }
        public string HelpTopic { get; set; }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum PaletteSetStyles { NameEditable = 1, ShowPropertiesMenu = 2, ShowAutoHideButton = 4, ShowCloseButton = 8, Snappable = 16, ShowTabForSingle = 64, UsePaletteNameAsTitleForSingle = 128 }

    /// <summary>A palette has no console form: it keeps its settings and shows nothing.</summary>
    public class PaletteSet
    {
        public string Name { get; set; }
        public Guid Id { get; }
        public PaletteSetStyles Style { get; set; }
        public System.Drawing.Size MinimumSize { get; set; }
        public bool Visible { get; set; }
        public PaletteSet(string name, Guid toolId) { Name = name; Id = toolId; }
        public void AddVisual(string name, System.Windows.Media.Visual control) { }
    }

    /// <summary>Reads the file name from the command line (FILEDIA 0); Enter cancels.</summary>
    public class OpenFileDialog
    {
        [Flags]
        public enum OpenFileDialogFlags { DefaultIsFolder = 1, ForceDefaultFolder = 2, DoNotTransferRemoteFiles = 4, NoUrls = 8, AllowAnyExtension = 16, AllowMultiple = 32, SearchPath = 64 }
        readonly string _title;
        public string Filename { get; private set; }
        public OpenFileDialog(string title, string defaultName, string extension, string dialogName, OpenFileDialogFlags flags) { _title = title; }
        public System.Windows.Forms.DialogResult ShowDialog()
        {
            var ed = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ed == null) return System.Windows.Forms.DialogResult.Cancel;
            var r = ed.GetFileNameForOpen(new EditorInput.PromptOpenFileOptions("\n" + _title + ": "));
            if (r.Status != EditorInput.PromptStatus.OK) return System.Windows.Forms.DialogResult.Cancel;
            Filename = r.StringResult;
            return System.Windows.Forms.DialogResult.OK;
        }
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    public class IntegerCollection : Collection<int> { public IntegerCollection() { } public IntegerCollection(int[] v) { foreach (var i in v) Add(i); } }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    /// <summary>Anything that can be drawn; the base of every database object.</summary>
    public abstract class Drawable : IDisposable
    {
        public virtual void Dispose() { }
    }

    public enum TransientDrawingMode { DirectShortTerm = 0, Highlight = 1, DirectTopmost = 2, Main = 3, Contrast = 4 }

    /// <summary>Transient graphics are drawn on screen only; the console keeps the list and draws nothing.</summary>
    public class TransientManager
    {
        public static TransientManager CurrentTransientManager { get; } = new TransientManager();
        internal readonly List<Drawable> Shown = new List<Drawable>();
        public bool AddTransient(Drawable drawable, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers)
        { Shown.Add(drawable); return true; }
        public bool EraseTransient(Drawable drawable, IntegerCollection viewportNumbers) => Shown.Remove(drawable);
    }
}

namespace Autodesk.AutoCAD.Internal
{
    /// <summary>AutoCAD's internal utilities; the plug-in imports the namespace and calls none of them.</summary>
    public static class Utils { }
}
