using System;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Core = Autodesk.AutoCAD.ApplicationServices.Core;

namespace SelteRio.Boq;

/// <summary>
/// Hosts the modeless BOQ dialog in a docked AutoCAD palette.
/// Created lazily on first show.
/// </summary>
static class BoqPaletteHost
{
    private static PaletteSet? _ps;
    private static BoqPaletteView? _view;
    private static bool _created;

    public static bool Created => _created;

    public static void Show()
    {
        if (_ps == null)
        {
            _view = new BoqPaletteView();
            BoqPaletteView.RunCommand =
                code => Core.Application.DocumentManager.MdiActiveDocument?
                    .SendStringToExecute("\x03\x03" + code + "\n", true, false, true);
            var view = _view;
            // The view hands its two boxes over as raw text: the depth box shows and sets the
            // active item's depth, the tag-height box the text height of the BOQ tags.
            view.ItemChanged += code => { BoqSession.CurrentCode = code; view.DepthBox.Text = MainApp.D(BoqSession.Current?.Depth ?? 0); };
            view.DepthBox.TextChanged += (s, e) => { if (Num(view.DepthBox.Text) is double d && d >= 0 && BoqSession.Current is BoqItem it) it.Depth = d; };
            view.TextHeightBox.TextChanged += (s, e) => { if (Num(view.TextHeightBox.Text) is double h && h > 0) MainApp.LastTextHeight = h; };
            view.TextHeightBox.Text = MainApp.D(MainApp.LastTextHeight);

            _ps = new PaletteSet("ELTAVEX - כתב כמויות",
                new Guid("6E0C9A41-3B7D-4C2E-9B1F-1F7A4D13294B"))
            {
                Style = PaletteSetStyles.ShowAutoHideButton |
                        PaletteSetStyles.ShowCloseButton |
                        PaletteSetStyles.ShowPropertiesMenu,
                MinimumSize = new System.Drawing.Size(460, 600),
            };
            _ps.AddVisual("BOQ", _view);
            _created = true;
        }
        Refresh();
        _ps.Visible = true;
    }

    public static void Refresh()
    {
        if (_view == null) return;
        var tmpl = BoqSession.EnsureTemplate();
        _view.SetItems(tmpl.Items, BoqSession.CurrentCode);
        _view.SetResults(BoqSession.Results, BoqSession.Template.Currency);
    }

    static double? Num(string t) => double.TryParse(t, NumberStyles.Float, MainApp.IC, out double v) ? v : null;
}
