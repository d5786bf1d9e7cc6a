/*
 * Holds the bill-of-quantities data: template items read from or written to JSON, the measured
 * elements grouped per item, and rows formatted for the palette grid. A template comes from Load,
 * which drops null or code-less items, or from Default, and is written back with Save. Each item's
 * CalcU picks how its elements are measured. Its NetPrice decides whether a result's Amount and a
 * row's price columns hold numbers or the pending text "לאישור". Total sums the measurements'
 * Final values, and Amount multiplies that total by the net price.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace SelteRio.Boq;

/// <summary>One bill item: what is measured (layer pattern and method) and how it is priced.</summary>
[DataContract]
public class BoqItem
{
    [DataMember] public string Code = "";
    [DataMember] public string Description = "";
    /// <summary>Unit as shown in the Hebrew bill: מ', מ"ר, מ"ק, יח'.</summary>
    [DataMember] public string Unit = "";
    /// <summary>Layer name pattern: * and ? wildcards, several patterns separated by commas.</summary>
    [DataMember] public string Layer = "";
    /// <summary>Measuring method: COUNT, LENGTH, AREA or VOLUME (area times Depth).</summary>
    [DataMember] public string Calc = "COUNT";
    [DataMember] public double Depth;
    [DataMember] public string Rule = "";
    [DataMember] public double? NetPrice;
    [DataMember] public double? ContractQty;
    [DataMember] public double DiscountPercent;
    [DataMember] public string PriceSource = "";

    /// <summary>
    /// Trimmed and upper-cased so that " area" or "Length" match the method names; a null Calc
    /// gives "", which the engine's switch treats like any unknown name, as COUNT.
    /// </summary>
    public string CalcU => (Calc ?? "").Trim().ToUpperInvariant();
    public bool HasPrice => NetPrice.HasValue;

    /// <summary>The unit in Latin letters, for the command line and the drawing table.</summary>
    public string UnitLatin
    {
        get
        {
            // Hebrew gershayim and geresh become ASCII quote and apostrophe first, so "מ״ר" typed
            // with Hebrew punctuation reaches the m2 case like "מ\"ר".
            switch ((Unit ?? "").Replace("״", "\"").Replace("׳", "'").Trim())
            {
                case "מ'": case "מטר": return "m";
                case "מ\"ר": return "m2";
                case "מ\"ק": return "m3";
                case "יח'": return "pcs";
                case "טון": return "t";
                // An unknown unit is returned as stored, untrimmed; a null unit gives "".
                default: return Unit ?? "";
            }
        }
    }
}

/// <summary>One measured element of an item.</summary>
public class BoqMeasurement
{
    public int Index;
    public string Handle = "";
    public string EntityType = "";
    public double Raw;
    public double Final;
    public string Formula = "";
    public double X, Y;
    public bool Manual;
}

/// <summary>An item with its measurements; the amount stays null (pending) while the item has no price.</summary>
public class BoqItemResult
{
    public BoqItem Item;
    public List<BoqMeasurement> Measurements = new();
    /// <summary>
    /// Zero for an item with no measurements; manual rows count like measured ones.
    /// </summary>
    public double Total => Measurements.Sum(m => m.Final);
    /// <summary>
    /// For example, a total of 12.5 at a net price of 40 gives 500; an unpriced item stays null
    /// even when its total is 0.
    /// </summary>
    public double? Amount => Item.NetPrice.HasValue ? Total * Item.NetPrice.Value : null;
}

[DataContract]
public class BoqTemplate
{
    [DataMember] public string Name = "";
    [DataMember] public string Currency = "₪";
    [DataMember] public string Note = "";
    [DataMember] public List<BoqItem> Items = new();

    /// <summary>
    /// A new serializer is built on each access, so Load and Save share no serializer state.
    /// </summary>
    static DataContractJsonSerializer Json => new(typeof(BoqTemplate));

    public static BoqTemplate Load(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("BOQ template not found: " + path);
        BoqTemplate t;
        try
        {
            using var fs = File.OpenRead(path);
            // The data-contract serializer does not run field initializers, so members missing
            // from the JSON come back null; hence the Items fallback below, and the null guards in
            // CalcU and UnitLatin.
            t = (BoqTemplate)Json.ReadObject(fs);
        }
        catch (SerializationException ex) { throw new InvalidDataException("BOQ template is not valid JSON: " + Path.GetFileName(path), ex); }
        t.Items ??= new();
        // Every loaded item keeps a non-blank code, which tags and the session's manual rows are
        // matched by.
        t.Items.RemoveAll(i => i == null || string.IsNullOrWhiteSpace(i.Code));
        return t;
    }

    public void Save(string path)
    {
        // GetFullPath lets a bare file name resolve to the current folder; GetDirectoryName of a
        // bare name is empty, and CreateDirectory throws on an empty path.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        using var ms = new MemoryStream();
        Json.WriteObject(ms, this);
        // The JSON is serialized into memory as UTF-8 and written back without a byte-order mark.
        File.WriteAllText(path, Encoding.UTF8.GetString(ms.ToArray()), new UTF8Encoding(false));
    }

    /// <summary>The built-in template: the layers the plug-in's own commands draw on, unpriced.</summary>
    public static BoqTemplate Default() => new()
    {
        Name = "ELTAVEX - parking and road marks",
        Note = "תבנית מובנית - מחירים לאישור",
        Items = new()
        {
            new() { Code = "01.01", Description = "מקום חניה לרכב פרטי", Unit = "יח'", Layer = "Elralia_Private", Calc = "COUNT" },
            new() { Code = "01.02", Description = "מקום חניה לרכב תפעולי", Unit = "יח'", Layer = "Elralia_Oper", Calc = "COUNT" },
            new() { Code = "01.03", Description = "מקום חניה מפריסת HR3", Unit = "יח'", Layer = "HR3_STALL*", Calc = "COUNT" },
            new() { Code = "01.04", Description = "שטח חניית אופניים ואופנועים", Unit = "מ\"ר", Layer = "Elralia_Bike,Elralia_Moto", Calc = "AREA" },
            new() { Code = "02.01", Description = "סימון צבע על הכביש", Unit = "מ'", Layer = "Elralia_RoadMarks*", Calc = "LENGTH" },
            new() { Code = "02.02", Description = "אבני שפה", Unit = "מ'", Layer = "Elralia_Ramp_Curbs,Elralia_Curb", Calc = "LENGTH" },
            new() { Code = "03.01", Description = "תמרור על עמוד", Unit = "יח'", Layer = "Elralia_Signs", Calc = "COUNT" },
            new() { Code = "04.01", Description = "ריצוף מוחשי", Unit = "מ\"ר", Layer = "Elralia_Tactile*", Calc = "AREA" },
            new() { Code = "05.01", Description = "קירות רמפה", Unit = "מ'", Layer = "Elralia_Ramp_Walls", Calc = "LENGTH" },
        }
    };
}

/// <summary>A palette grid row: numbers as text, "לאישור" where an item has no price.</summary>
public class BoqRow
{
    public string Code { get; set; }
    public string Description { get; set; }
    public string Unit { get; set; }
    public string Qty { get; set; }
    public string Price { get; set; }
    public string Amount { get; set; }

    public static List<BoqRow> From(IEnumerable<BoqItemResult> res, string currency)
    {
        var ci = CultureInfo.InvariantCulture;
        // Invariant culture keeps "," as the group separator and "." as the decimal point on any
        // machine: a quantity of 1234.5 shows "1,234.50", and an amount of 1234.56 in ₪ shows "₪
        // 1,235", with no decimals.
        return res.Select(r => new BoqRow
        {
            Code = r.Item.Code,
            Description = r.Item.Description,
            Unit = r.Item.Unit,
            Qty = r.Total.ToString("#,##0.00", ci),
            Price = r.Item.NetPrice.HasValue ? r.Item.NetPrice.Value.ToString("#,##0.00", ci) : "לאישור",
            Amount = r.Amount.HasValue ? currency + " " + r.Amount.Value.ToString("#,##0", ci) : "לאישור"
        }).ToList();
    }
}
