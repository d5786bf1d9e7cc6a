// Stand-in for AutoCAD's customization API (Autodesk.AutoCAD.Customization, the CUIX file): a menu group
// with its macros, toolbars and toolbar buttons, saved and loaded for real in a plain XML form (not
// Autodesk's CUIX package). AutoCAD cannot run here; this is not Autodesk's code.
using System.Collections.ObjectModel;
using System.Xml.Linq;

namespace Autodesk.AutoCAD.Customization
{
    public enum ToolbarOrient { floating = 0, top = 1, bottom = 2, left = 3, right = 4 }
    public enum ToolbarVisible { show = 0, hide = 1 }

    public class CustomizationSection
    {
        public MenuGroup MenuGroup { get; } = new MenuGroup();
        public string MenuGroupName { get => MenuGroup.Name; set => MenuGroup.Name = value; }
        public CustomizationSection() { }
        /// <summary>Loads a file written by SaveAs.</summary>
        public CustomizationSection(string fileName)
        {
            // Only the XML that SaveAs writes can be read. A CUIX file written by AutoCAD is a zip
            // package and fails to parse here.
            var root = XDocument.Load(fileName).Root;
            if (root == null || root.Name != "CustomizationSection") throw new InvalidDataException("not a customization file: " + fileName);
            MenuGroupName = (string)root.Attribute("MenuGroup");
            foreach (var g in root.Elements("MacroGroup"))
            {
                var mg = new MacroGroup((string)g.Attribute("Name"), MenuGroup);
                foreach (var m in g.Elements("MenuMacro"))
                {
                    var mm = new MenuMacro(mg, (string)m.Attribute("Name"), (string)m.Attribute("Command"), (string)m.Attribute("UID"));
                    mm.macro.HelpString = (string)m.Attribute("Help");
                    mm.macro.SmallImage = (string)m.Attribute("SmallImage");
                    mm.macro.LargeImage = (string)m.Attribute("LargeImage");
                }
            }
            foreach (var t in root.Elements("Toolbar"))
            {
                var tb = new Toolbar((string)t.Attribute("Name"), MenuGroup)
                {
                    ToolbarOrient = (ToolbarOrient)Enum.Parse(typeof(ToolbarOrient), (string)t.Attribute("Orient")),
                    ToolbarVisible = (ToolbarVisible)Enum.Parse(typeof(ToolbarVisible), (string)t.Attribute("Visible"))
                };
                foreach (var b in t.Elements("ToolbarButton"))
                    new ToolbarButton((string)b.Attribute("MacroID"), (string)b.Attribute("Name"), tb, -1);
            }
        }
        public bool SaveAs(string fileName)
        {
            var root = new XElement("CustomizationSection", new XAttribute("MenuGroup", MenuGroupName ?? ""));
            foreach (var g in MenuGroup.MacroGroups)
                root.Add(new XElement("MacroGroup", new XAttribute("Name", g.Name ?? ""),
                    g.MenuMacros.Select(m => new XElement("MenuMacro", new XAttribute("UID", m.ElementID ?? ""), new XAttribute("Name", m.macro.Name ?? ""),
                        new XAttribute("Command", m.macro.Command ?? ""), new XAttribute("Help", m.macro.HelpString ?? ""),
                        new XAttribute("SmallImage", m.macro.SmallImage ?? ""), new XAttribute("LargeImage", m.macro.LargeImage ?? "")))));
            foreach (var t in MenuGroup.Toolbars)
                root.Add(new XElement("Toolbar", new XAttribute("Name", t.Name ?? ""), new XAttribute("Orient", t.ToolbarOrient), new XAttribute("Visible", t.ToolbarVisible),
                    t.ToolbarItems.OfType<ToolbarButton>().Select(b => new XElement("ToolbarButton", new XAttribute("MacroID", b.MacroID ?? ""), new XAttribute("Name", b.Name ?? "")))));
            new XDocument(root).Save(fileName);
            return true;
        }
    }

    public class MenuGroup
    {
        public string Name { get; set; }
        public Collection<MacroGroup> MacroGroups { get; } = new Collection<MacroGroup>();
        public Collection<Toolbar> Toolbars { get; } = new Collection<Toolbar>();
    }

    public class MacroGroup
    {
        public string Name { get; set; }
        public Collection<MenuMacro> MenuMacros { get; } = new Collection<MenuMacro>();
        public MacroGroup(string name, MenuGroup owner) { Name = name; owner.MacroGroups.Add(this); }
    }

    public class Macro
    {
        public string Name { get; set; }
        public string Command { get; set; }
        public string HelpString { get; set; }
        public string SmallImage { get; set; }
        public string LargeImage { get; set; }
    }

    public class MenuMacro
    {
        public Macro macro { get; } = new Macro();
        public string ElementID { get; }
        public MenuMacro(MacroGroup owner, string name, string command, string tag)
        {
            macro.Name = name; macro.Command = command; ElementID = tag;
            owner.MenuMacros.Add(this);
        }
    }

    public abstract class ToolbarItem { public string Name { get; set; } }

    public class Toolbar
    {
        public string Name { get; set; }
        public ToolbarOrient ToolbarOrient { get; set; }
        public ToolbarVisible ToolbarVisible { get; set; }
        public Collection<ToolbarItem> ToolbarItems { get; } = new Collection<ToolbarItem>();
        public Toolbar(string name, MenuGroup owner) { Name = name; owner.Toolbars.Add(this); }
    }

    public class ToolbarButton : ToolbarItem
    {
        public string MacroID { get; set; }
        public ToolbarButton(string macroId, string name, Toolbar owner, int index)
        {
            MacroID = macroId; Name = name;
            if (index < 0 || index >= owner.ToolbarItems.Count) owner.ToolbarItems.Add(this); else owner.ToolbarItems.Insert(index, this);
        }
    }
}
