using System;

namespace SelteRio {
 public partial class MainApp:Autodesk.AutoCAD.Runtime.IExtensionApplication {
  // logo: an outer border plus inner boxes. Keep only block children that sit in the top stack of the
  // tallest outline; everything reaching below it is erased.
  static void LogoTopOnly(Autodesk.AutoCAD.DatabaseServices.Database nd,Autodesk.AutoCAD.DatabaseServices.ObjectId blk){
   using(var tr=nd.TransactionManager.StartTransaction()){
    var bt=(Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(blk,Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
    var all=new System.Collections.Generic.List<System.Tuple<Autodesk.AutoCAD.DatabaseServices.ObjectId,double,double>>();
    foreach(Autodesk.AutoCAD.DatabaseServices.ObjectId id in bt){
     // Entities without valid extents throw here; they are skipped, which also means they are
     // never erased.
     try{var ex=((Autodesk.AutoCAD.DatabaseServices.Entity)tr.GetObject(id,Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)).GeometricExtents;
      all.Add(System.Tuple.Create(id,ex.MinPoint.Y,ex.MaxPoint.Y));
     }catch(System.Exception){}
    }
    // With fewer than two measurable parts there is nothing to separate, so the block is left
    // untouched.
    if(all.Count<2){tr.Commit();return;}
    double top=System.Linq.Enumerable.Max(all,t=>t.Item3);
    double bot=System.Linq.Enumerable.Min(all,t=>t.Item2);
    double keepTol=(top-bot)*0.03;
    double ceiling=top;
    // Each box whose top lies within keepTol of the current ceiling joins the stack and lowers the
    // ceiling to its bottom; with top=100, bot=0 the tolerance is 3, so a box topping at 97 still
    // joins.
    foreach(var c in System.Linq.Enumerable.OrderByDescending(all,t=>t.Item3)){
     if(c.Item3>=top && c.Item2<=bot) continue; // the outer border spans the whole block: it frames the stack, not part of it
     if(c.Item3<ceiling-keepTol) break; // walk down the anchor stack; stop once a box sits clear below
     ceiling=System.Math.Min(ceiling,c.Item2);
    }
    foreach(var t in all){
     // An entity is erased when its top or its bottom lies under the ceiling, so only parts lying
     // wholly within the top stack survive; the 1e-9 margin keeps parts whose bottom sits exactly
     // on the ceiling.
     if(t.Item3<ceiling-1e-9 || t.Item2<ceiling-1e-9){
      var e=(Autodesk.AutoCAD.DatabaseServices.Entity)tr.GetObject(t.Item1,Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
      e.Erase();
     }
    }
    tr.Commit();
   }
  }
  // ---- Hebrew visual-order conversion ----
  static bool IsHeb(char c){return c>=0x0590 && c<=0x05FF && c!=0x05F3 && c!=0x05F4 && c!=0x05BE;} // hebrew block, excluding geresh, gershayim and maqaf
  public static string Vis(string s){
   if(string.IsNullOrEmpty(s) || !System.Linq.Enumerable.Any(s,IsHeb)) return s;
   var sb=new System.Text.StringBuilder(s.Length);
   int i=0;
   while(i<s.Length){
    if(!IsHeb(s[i])){sb.Append(s[i++]);} else {int j=i;
     // only the hebrew letters form the run; surrounding punctuation/digits stay as logical text
     // This is still a best-effort visual order. Mixed digit interiors and CAD BiDi levels need a real whole-paragraph shaping/BiDi pass.
     while(j<s.Length && IsHeb(s[j])) j++;
     for(int k=j-1;k>=i;k--) sb.Append(s[k]);
     i=j;}
   }
   return sb.ToString();
  }
  public static string VisLine(string s){
   // DXF mtext does not carry Excel's BiDi metadata, so we build a best-effort visual order here.
   // Keep Latin/digit runs in order, mirror grouping symbols, and reverse the whole line as one visual run.
   if(string.IsNullOrEmpty(s) || !System.Linq.Enumerable.Any(s,IsHeb)) return s;
   int n=s.Length;
   var d=new char[n]; // L=other letters/digits, R=Hebrew, N=other
   for(int i=0;i<n;i++){char ch=s[i];d[i]=IsHeb(ch)?'R':(char.IsLetterOrDigit(ch)?'L':'N');}
   // Neutrals are resolved left to right, so a neutral's left neighbour may already be 'l' or 'r'
   // while its right neighbour is still unresolved or a strong class.
   for(int i=0;i<n;i++){ // neutrals between L and L resolve to L; all other neutrals resolve to R
    if(d[i]=='N'){int l=i-1;while(l>=0 && d[l]=='N')l--;int r=i+1;while(r<n && d[r]=='N')r++;
     // The left side counts as Latin when it is an L or an earlier neutral already resolved to L.
     bool lIsLatin=l>=0 && (d[l]=='L'||d[l]=='l'); // letters explicitly marked resolved
     d[i]=(l>=0&&r<n&&lIsLatin&&d[r]=='L')?'l':'r';} // 'l'/'r' = neutral resolving to L/R
   }
   var toks=new System.Collections.Generic.List<string>();
   int p=0;
   while(p<n){
    if(d[p]=='L' || d[p]=='l'){
     // a Latin/digit run stays in physical order as a single token
     int e=p;while(e<n && (d[e]=='L'||d[e]=='l')) e++;
     toks.Add(s.Substring(p,e-p));
     p=e;continue;
    }
    char ch=s[p];
    string pm;
    // Every non-Latin character becomes its own token, so Hebrew letters reverse individually and
    // brackets are swapped to read correctly after reversal.
    switch(ch){
     case '}':pm="{";break;case '{':pm="}";break;
     case ']':pm="[";break;case '[':pm="]";break;
     case ')':pm="(";break;case '(':pm=")";break;
     case '>':pm="<";break;case '<':pm=">";break;
     default:pm=ch.ToString();break;
    }
    toks.Add(pm);p++;
   }
   // reversing the token list turns the logical order into visual order
   toks.Reverse();
   return string.Concat(toks);
  }
  static string VisWrap(string s,int maxChars){
   // DXF mtext has no BiDi engine, so a cell is hard-wrapped at word boundaries and each line is
   // converted to visual order on its own; the lines are joined with \P.
   if(maxChars<=4 || s.Length<=maxChars) return Vis(s);
   var words=s.Split(' ');
   var lines=new System.Collections.Generic.List<string>();
   string cur="";
   foreach(var w in words){
    // A single word longer than maxChars is kept whole on its own line rather than split.
    if(cur.Length>0 && cur.Length+1+w.Length>maxChars){lines.Add(cur);cur=w;}
    else cur=cur.Length==0?w:cur+" "+w;
   }
   if(cur.Length>0)lines.Add(cur);
   return string.Join("\\P",System.Linq.Enumerable.Select(lines,l=>Vis(l)));
  }
  // --- DWG per-item sketch; failures are reported with the stage reached ---
  static string skStage;
  static void SketchDwg(Autodesk.AutoCAD.DatabaseServices.Database src,System.Collections.Generic.List<Autodesk.AutoCAD.DatabaseServices.ObjectId> ids,SelteRio.V3.CalcHeader h,SelteRio.V3.CalcItem it,string path){
   skStage="start";
   // SketchDwgCore is expected to update skStage as it goes, so the rethrown message names the last
   // stage reached; the original exception is kept as the inner exception.
   try{ SketchDwgCore(src,ids,h,it,path); }
   catch(System.Exception ex){ throw new System.Exception("["+skStage+"] "+ex.Message, ex); }
  }
 }
}
