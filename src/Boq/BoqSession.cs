/*
 * Holds process-wide BOQ session state in static fields: the active template and where it came
 * from, the selected item code, the project name, the results and the pending manual rows.
 * EnsureTemplate loads the template once, trying the user's file under application data and
 * falling back to the built-in default, and Current looks up the selected code in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SelteRio.Boq;

public static class BoqSession
{
    public static string TemplatePath = "";
    public static BoqTemplate? Template;
    public static string? CurrentCode;

    public static string UserTemplatePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelteRio", "boq_template.json");

    public static BoqTemplate EnsureTemplate()
    {
        if (Template != null) return Template;
        try { if (File.Exists(UserTemplatePath)) { Template = BoqTemplate.Load(UserTemplatePath); TemplatePath = UserTemplatePath; } }
        catch (Exception ex) { Log.Write(ex, "BOQ load user template"); }
        if (Template == null) { Template = BoqTemplate.Default(); TemplatePath = "(built-in)"; }
        // The first item is picked only when no code is chosen yet, so a code set before the first
        // call is kept even if the template lacks it.
        if (CurrentCode == null && Template.Items.Count > 0) CurrentCode = Template.Items[0].Code;
        return Template;
    }

    /// <summary>
    /// A null or unknown code falls back to the first item; the result is null only when the
    /// template has no items.
    /// </summary>
    public static BoqItem? Current => EnsureTemplate().Items.FirstOrDefault(i => i.Code == CurrentCode)
        ?? Template!.Items.FirstOrDefault();

    public static string Project = "";
    public static List<BoqItemResult> Results = new();
    public static List<KeyValuePair<string, BoqMeasurement>> Manual = new(); // pending manual rows keyed by item code
}
