using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SelteRio.V3;

namespace SelteRio.Boq;

/// <summary>
/// Measures the template's items in model space by layer pattern and method, and tags every
/// measured element on ELTAVEX_BOQ_TAGS. Lengths and areas come from MainApp.Measure, the
/// quantity and its formula from BoqMeasure.
/// </summary>
public static class BoqEngine
{
    public const string TagLayer = "ELTAVEX_BOQ_TAGS";

    static QtyKind Kind(string calcU) => calcU switch
    {
        "LENGTH" => QtyKind.Length,
        "AREA" => QtyKind.Area,
        "VOLUME" => QtyKind.Volume,
        _ => QtyKind.Count
    };

    /// <summary>True when the layer matches one of the comma-separated patterns (* and ?, any case).</summary>
    static bool LayerMatches(string pattern, string layer) =>
        (pattern ?? "").Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).Any(p =>
            Regex.IsMatch(layer ?? "", "^" + Regex.Escape(p).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase));

    public static double Length(Curve c) { MainApp.Measure(c, out double len, out _); return len; }
    public static double Area(Entity e) { MainApp.Measure(e, out _, out double area); return area; }

    /// <summary>The base quantity of an element for a method; false when the element has none.</summary>
    public static bool Raw(Entity e, string calcU, out double raw)
    {
        // an element's fill is neither measured again nor counted: its outline is. A hatch with no
        // outline of its own is measured by its area.
        QtyKind kind = Kind(calcU);
        if (e is Hatch h && (kind == QtyKind.Length || kind == QtyKind.Count || FillsOutline(h))) { raw = 0; return false; }
        MainApp.Measure(e, out double len, out double area);
        switch (kind)
        {
            case QtyKind.Length: raw = len; return e is Curve && len > 0;
            case QtyKind.Area:
            case QtyKind.Volume: raw = area; return area > 0;
            // annotation is not an element to count (as HR3 assignment skips it)
            default: raw = 1; return !(e is DBText || e is MText || e is Dimension);
        }
    }

    /// <summary>True when a closed curve in the hatch's space, on its layer, has its extents.</summary>
    static bool FillsOutline(Hatch h)
    {
        var x = h.GeometricExtents;
        return ((BlockTableRecord)h.OwnerId.GetObject(OpenMode.ForRead)).Cast<ObjectId>()
            .Select(id => id.GetObject(OpenMode.ForRead)).OfType<Curve>()
            .Where(c => c.Closed && c.Layer.Equals(h.Layer, StringComparison.OrdinalIgnoreCase)).Select(c => c.GeometricExtents)
            .Any(cx => cx.MinPoint.IsEqualTo(x.MinPoint) && cx.MaxPoint.IsEqualTo(x.MaxPoint));
    }

    public static BoqMeasurement Make(Entity e, BoqItem it, int idx, double raw, bool manual)
    {
        double fin = BoqMeasure.Qty(Kind(it.CalcU), raw, raw, 1, it.Depth, 0, out string formula, out _);
        Point3d c;
        try { var x = e.GeometricExtents; c = x.MinPoint + (x.MaxPoint - x.MinPoint) * 0.5; }
        catch { c = Point3d.Origin; }
        return new BoqMeasurement
        {
            Index = idx, Handle = e.Handle.ToString(), EntityType = e.GetType().Name,
            Raw = raw, Final = fin, Formula = formula, X = c.X, Y = c.Y, Manual = manual
        };
    }

    public static ObjectId EnsureLayer(Database db, Transaction tr, string name, int color) =>
        MainApp.GetLayer(db, tr, name, color, LineWeight.ByLineWeightDefault, false);

    /// <summary>A tag "code#index" at the measured element.</summary>
    public static void AddTag(Database db, Transaction tr, BlockTableRecord ms, BoqItem it, BoqMeasurement m, double height)
    {
        var tag = new DBText
        {
            TextString = it.Code + "#" + m.Index.ToString(CultureInfo.InvariantCulture),
            Position = new Point3d(m.X, m.Y, 0),
            Height = height,
            LayerId = EnsureLayer(db, tr, TagLayer, 6)
        };
        ms.AppendEntity(tag);
        tr.AddNewlyCreatedDBObject(tag, true);
    }

    /// <summary>Erases every tag in model space; returns how many.</summary>
    public static int ClearTags(Database db, Transaction tr)
    {
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        int n = 0;
        foreach (ObjectId id in ms)
        {
            var e = (Entity)tr.GetObject(id, OpenMode.ForRead);
            if (!e.Layer.Equals(TagLayer, StringComparison.OrdinalIgnoreCase)) continue;
            e.UpgradeOpen();
            e.Erase();
            n++;
        }
        return n;
    }

    /// <summary>
    /// Measures every item anew (old tags are erased first), then adds the session's manual rows.
    /// Informational runs keep items that found nothing, so the report lists them as empty.
    /// </summary>
    public static List<BoqItemResult> Run(Database db, BoqTemplate template, double tagHeight, bool informational)
    {
        var results = new List<BoqItemResult>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            ClearTags(db, tr);
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            var ents = ms.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead))
                         .Where(e => !e.Layer.Equals(TagLayer, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var it in template.Items)
            {
                var r = new BoqItemResult { Item = it };
                foreach (var e in ents.Where(e => LayerMatches(it.Layer, e.Layer)))
                {
                    if (!Raw(e, it.CalcU, out double raw)) continue;
                    r.Measurements.Add(Make(e, it, r.Measurements.Count + 1, raw, false));
                }
                foreach (var kv in BoqSession.Manual.Where(k => k.Key == it.Code))
                {
                    var m = kv.Value;
                    r.Measurements.Add(new BoqMeasurement
                    {
                        Index = r.Measurements.Count + 1, Handle = m.Handle, EntityType = m.EntityType, Raw = m.Raw,
                        Final = m.Final, Formula = m.Formula, X = m.X, Y = m.Y, Manual = true
                    });
                }
                foreach (var m in r.Measurements) AddTag(db, tr, ms, it, m, tagHeight);
                if (informational || r.Measurements.Count > 0) results.Add(r);
            }
            tr.Commit();
        }
        return results;
    }
}
