/*
 * Wraps Editor prompt calls so that every one sets AllowNone, meaning an empty Enter reply comes
 * back as PromptStatus.None. Where a default exists, it is switched on, and the prompt text is
 * trimmed so the default or keyword list is not shown twice. KwRes carries keyword results, so an
 * Enter on a keyword prompt can be reported as the default keyword.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;

namespace SelteRio
{
static class Prompts
{
    /// <summary>
    /// An Enter reply (None) is reported as OK with the default keyword. Without a default, the raw
    /// status and string are returned.
    /// </summary>
    public static KwRes Kw(Editor ed, PromptKeywordOptions o)
    {
        // A failure reading the default leaves defKw null, which disables both AllowNone and the
        // substitution below.
        string defKw = null; try { defKw = o.Keywords.Default; } catch {}
        if (!string.IsNullOrEmpty(defKw)) o.AllowNone = true;
        NoDupKeywords(o);
        var r = ed.GetKeywords(o);
        if (r.Status == PromptStatus.None && !string.IsNullOrEmpty(defKw))
            return new KwRes(PromptStatus.OK, defKw);
        return new KwRes(r.Status, r.StringResult);
    }
    /// <summary>
    /// A non-zero DefaultValue turns UseDefaultValue on, e.g. 1.5 is offered as the default. A 0 is
    /// offered only if the caller set UseDefaultValue.
    /// </summary>
    public static PromptDoubleResult Dbl(Editor ed, PromptDoubleOptions o)
    {
        // UseDefaultValue makes DefaultValue work. A default of 0 is not
        // treated as a default.
        if (!o.UseDefaultValue && o.DefaultValue != 0)
            o.UseDefaultValue = true;
        o.AllowNone = true;
        NoDupDefault(o, o.UseDefaultValue);   // "מרווח<1.5>:" once, not twice
        return ed.GetDouble(o);
    }
    /// <summary>
    /// When a default is shown, a trailing "&lt;...&gt;:" is removed from the message: "Spacing
    /// &lt;1.5&gt;: " becomes "Spacing: ".
    /// </summary>
    static void NoDupDefault(PromptOptions o, bool shown)
    { try { if (shown && !string.IsNullOrEmpty(o.Message))
        { var t = System.Text.RegularExpressions.Regex.Replace(o.Message, @"\s*<[^<>]*>\s*:\s*$", ": ");
          if (t != o.Message) o.Message = t; } } catch {} }
    public static PromptDoubleResult Dbl(Editor ed, string msg)
    { var o = new PromptDoubleOptions(msg){ AllowNone = true }; return ed.GetDouble(o); }
    public static PromptIntegerResult Int(Editor ed, PromptIntegerOptions o)
    {
        if (!o.UseDefaultValue && o.DefaultValue != 0)
            o.UseDefaultValue = true;
        o.AllowNone = true;
        NoDupDefault(o, o.UseDefaultValue);
        return ed.GetInteger(o);
    }
    public static PromptIntegerResult Int(Editor ed, string msg)
    { var o = new PromptIntegerOptions(msg){ AllowNone = true }; return ed.GetInteger(o); }
    public static PromptPointResult Pt(Editor ed, string msg)
    { var o = new PromptPointOptions(msg){ AllowNone = true }; return ed.GetPoint(o); }
    public static PromptPointResult Pt(Editor ed, PromptPointOptions o)
    { o.AllowNone = true; NoDupKeywords(o); return ed.GetPoint(o); }
    /// <summary>
    /// When the message already ends with a keyword bracket and default, such as "Mode [A/B]
    /// &lt;A&gt;:", automatic appending of keywords is turned off.
    /// </summary>
    static void NoDupKeywords(PromptOptions o)
    { try { if (o.Keywords.Count > 0 && System.Text.RegularExpressions.Regex.IsMatch(o.Message ?? "", @"\]\s*<[^>]*>\s*:\s*$"))
        o.AppendKeywordsToMessage = false; } catch {} }
    public static PromptEntityResult Ent(Editor ed, string msg)
    { var o = new PromptEntityOptions(msg){ AllowNone = true }; return ed.GetEntity(o); }
    public static PromptEntityResult Ent(Editor ed, PromptEntityOptions o)
    { o.AllowNone = true; return ed.GetEntity(o); }
    public static PromptPointResult Corner(Editor ed, string msg, Point3d basePt)
    { var o = new PromptCornerOptions(msg, basePt){ AllowNone = true }; return ed.GetCorner(o); }
    public static PromptPointResult Corner(Editor ed, PromptCornerOptions o)
    { o.AllowNone = true; return ed.GetCorner(o); }
    public static PromptDoubleResult Ang(Editor ed, string msg)
    { return Ang(ed, new PromptAngleOptions(msg)); }
    public static PromptDoubleResult Ang(Editor ed, PromptAngleOptions o)
    {
        // An angle prompt without its own default gets 0 as its default.
        if (!o.UseDefaultValue) { o.DefaultValue = 0; o.UseDefaultValue = true; }
        o.AllowNone = true;
        return ed.GetAngle(o);
    }
}
// Nullable keyword-result (AllowNone-safe): Status + StringResult(token)
sealed class KwRes
{
    /// <summary>
    /// After Kw() maps an Enter to the default keyword, this holds OK and StringResult holds that
    /// keyword.
    /// </summary>
    public PromptStatus Status;
    public string StringResult;
    public KwRes(PromptStatus s, string r) { Status = s; StringResult = r; }
}
}
