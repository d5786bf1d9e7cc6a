/*
 * Saves and loads quantity rules as a small JSON array, and tests a rule against an entity's
 * layer, block or hatch name. ToJson writes each rule as one flat object. FromJson is not a
 * general JSON parser: it finds each brace-free {...} with a regex and pulls fields out by name.
 * It therefore reads only text shaped like ToJson's output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
namespace SelteRio.V3 {
/// <summary>
/// Kind selects which name Match tests: "block", "hatch", or anything else for layer. Pattern is a
/// wildcard pattern.
/// </summary>
public class BoqRule { public string Kind="layer",Pattern="",Code=""; public double Factor=1,Thickness=0,Density=0; }
public static class BoqTemplates {
  /// <summary>
  /// Backslash and quote are escaped, and braces as \u007b/\u007d so a rule stays one flat {...};
  /// FromJson undoes all four.
  /// </summary>
  static string Q(string s){ return "\""+(s??"").Replace("\\","\\\\").Replace("\"","\\\"").Replace("{","\\u007b").Replace("}","\\u007d")+"\""; }
  static string D(double v){ return v.ToString(CultureInfo.InvariantCulture); }
  public static string ToJson(IEnumerable<BoqRule> rules){ return "[\n"+string.Join(",\n",rules.Select(r=>$"  {{\"kind\":{Q(r.Kind)},\"pattern\":{Q(r.Pattern)},\"code\":{Q(r.Code)},\"factor\":{D(r.Factor)},\"thickness\":{D(r.Thickness)},\"density\":{D(r.Density)}}}"))+"\n]"; }
  public static List<BoqRule> FromJson(string json){
    var list=new List<BoqRule>();
    foreach(Match m in System.Text.RegularExpressions.Regex.Matches(json??"","\\{[^{}]*\\}")){
      // Undoes Q's escapes in reverse order; a missing key yields an empty string.
      string S(string k){ var mm=System.Text.RegularExpressions.Regex.Match(m.Value,"\""+k+"\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\""); return mm.Success?mm.Groups[1].Value.Replace("\\u007b","{").Replace("\\u007d","}").Replace("\\\"","\"").Replace("\\\\","\\"):""; }
      // A missing or unparsable number falls back to the default, so factor becomes 1 and
      // thickness and density become 0.
      double N(string k,double def){ var mm=System.Text.RegularExpressions.Regex.Match(m.Value,"\""+k+"\"\\s*:\\s*(-?[0-9.eE+-]+)"); double v; return mm.Success&&double.TryParse(mm.Groups[1].Value,NumberStyles.Float,CultureInfo.InvariantCulture,out v)?v:def; }
      list.Add(new BoqRule{Kind=S("kind"),Pattern=S("pattern"),Code=S("code"),Factor=N("factor",1),Thickness=N("thickness",0),Density=N("density",0)});
    }
    return list;
  }
  public static bool Match(BoqRule r,string layer,string block,string hatch){
    // A null or empty name never matches.
    string v=r.Kind=="block"?block:r.Kind=="hatch"?hatch:layer; if(string.IsNullOrEmpty(v))return false;
    // In Pattern, * matches any run of characters and ? matches one character. The whole name must
    // match, ignoring case, so "WALL-*" matches "wall-ext" but not "XWALL-1".
    string rx="^"+System.Text.RegularExpressions.Regex.Escape(r.Pattern).Replace("\\*",".*").Replace("\\?",".")+"$";
    return System.Text.RegularExpressions.Regex.IsMatch(v,rx,RegexOptions.IgnoreCase);
  }
}
}
