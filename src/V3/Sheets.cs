using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Text.RegularExpressions;
using System.IO;

namespace SelteRio.V3
{
  /// <summary>
  /// W is always the long side and H the short one, whatever order the sizes are passed in.
  /// Portrait handling has to swap them elsewhere.
  /// </summary>
  public sealed class PaperSize { public string Key; public string Label; public double W; public double H; public PaperSize(string key, string label, double w, double h) { Key = key; Label = label; W = Math.Max(w, h); H = Math.Min(w, h); } }
  public static class PaperSizes { public static PaperSize Find(string key) { return All.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)); } public static string Keywords { get { return string.Join(" ", All.Select(p => p.Key).ToArray()) + " Custom"; } } public static readonly PaperSize[] All = new[]{ new PaperSize("A0","A0 1189x841",1189,841), new PaperSize("A1","A1 841x594",841,594), new PaperSize("A1x3","A1x3 1783x841 (ISO 5457 elongated)",1783,841), new PaperSize("A2","A2 594x420",594,420), new PaperSize("A3","A3 420x297",420,297), new PaperSize("A3x3","A3x3 891x420 (ISO 5457 elongated)",891,420), new PaperSize("A4","A4 297x210",297,210), new PaperSize("N914","NTI strip 1300x914",1300,914), new PaperSize("N614","NTI strip 750x614",750,614) }; }



  /// <summary>
  /// Paper mm per drawing unit is 1000/(UnitsPerMeter*Scale). At 1:500 in metres that is 2, so A1
  /// with 10 mm margins and no title strip gives (841-20)/2 = 410.5 units of frame width.
  /// </summary>
  public sealed class SheetSpec { public string PaperKey="A1"; public double PaperW=841, PaperH=594; public int Scale=500; public double MarginMm=10, OverlapPct=10, UnitsPerMeter=1; public string GridStyle="Crosses"; public int FirstNo=1; public string Prefix="SHEET-"; public double TextMm=2.5; public bool Portrait=false; public double TitleStripMm=0; public double PaperMmPerUnit { get { return 1000.0/(UnitsPerMeter*Scale); } } public double ViewWmm { get { return PaperW-2*MarginMm-TitleStripMm; } } public double ViewHmm { get { return PaperH-2*MarginMm; } } public double FrameW { get { return ViewWmm/PaperMmPerUnit; } } public double FrameH { get { return ViewHmm/PaperMmPerUnit; } } public double Mm(double paperMm) { return paperMm/PaperMmPerUnit; } public double GridInterval=0;
    /// <summary>Nice round interval nearest 100 mm paper-spacing; 0 recomputes from scale.</summary>
    public double GridUnits { get { return (GridInterval>0?GridInterval:SheetGrid.NiceInterval(Scale))*UnitsPerMeter; } } public string Validate() { if(Scale<=0) return "Scale must be positive."; if(ViewWmm<=20||ViewHmm<=20) return "Margins/title strip leave no room for the viewport."; if(OverlapPct<0||OverlapPct>=50) return "Overlap must be 0-49 %."; return null; } }

  /// <summary>One sheet frame: finite rectangle defined by centre + rotation + size (per SOP).</summary>
  public sealed class SheetFrame { public int No; public V2 C; public double Rot; public double W; public double H; public bool Tight; // station span for alignment sheets
    public double S0=double.NaN, S1=double.NaN; public V2[] Corners() { V2 u=V2.Dir(Rot), n=u.Perp; double hw=W/2, hh=H/2; return new[]{ C-(u*hw)-(n*hh), C+(u*hw)-(n*hh), C+(u*hw)+(n*hh), C-(u*hw)+(n*hh) }; } public V2 ToLocal(V2 p) { V2 d=p-C, u=V2.Dir(Rot); return new V2(V2.Dot(d,u), V2.Dot(d,u.Perp)); } public bool Contains(V2 p, double inset=0) { V2 l=ToLocal(p); return Math.Abs(l.X)<=W/2-inset+1e-9 && Math.Abs(l.Y)<=H/2-inset+1e-9; } }

  /// <summary>Match line between two alignment sheets: spans both overlaps at the station.</summary>
  public sealed class MatchLine { public V2 A,B,P; public double Station; public int Before,After; }

  /// <summary>One grid tick: a real grid value where an edge of the rotated frame meets the square grid.
  /// Labels show the SQUARE grid id (E=/N=) per SOP; position and text follow the frame.</summary>
  public sealed class GridTick { public GridKind Kind; public double Value; public V2 P, Inward; public int Edge; public double TextAngle; public bool TextLeft; public string Label { get { return SheetGrid.Label(Kind,Value); } } }

  /// <summary>Sheet engine per SOP (FRAMEWORK 1.3): each frame a finite rotated rectangle, a tick
  /// from every edge where the square grid crosses it, stations for alignment, TIGHT frames where the
  /// chain cannot be fitted.</summary>
  public static class SheetGrid {
    // Spacing derived from (scale x 100 mm paper spacing) nearest round value (SOP 1.3):
    // 1:500 -> 50, 1:1000 -> 100.

    private static readonly double[] Nice=new[]{1.0,2,2.5,5,10,20,25,50,100,200,250,500,1000,2000,2500,5000,10000};
    /// <summary>
    /// Picks the entry closest by ratio rather than by difference, so a miss counts the same either
    /// way. At 1:500 the raw value is 500*100/1000 = 50, which is in the list. At 1:750 the raw
    /// value is 75: 100 is 1.33x away and 50 is 1.5x away, so 100 wins.
    /// </summary>
    public static double NiceInterval(int scale, double paperSpacingMm=100) { double raw=scale*paperSpacingMm/1000.0; return Nice.OrderBy(n=>Math.Abs(Math.Log(n/raw))).First(); }
    /// <summary>Single source for grid tick text (FRAMEWORK 1.24): E=/N= prefix, invariant, trimmed.</summary>
    public static string Label(GridKind k, double v) { return (k==GridKind.E?"E=":"N=") + v.ToString("0.##", CultureInfo.InvariantCulture); }
    /// <summary>Looks like an Israeli New Grid pair (E ~100-300k, N ~350-820k).</summary>
    public static bool LooksLikeItm(double e, double n) { return e>=100000 && e<=300000 && n>=350000 && n<=820000; }

    /// <summary>Areal mode: cover an arbitrary survey region; only frames that touch the polygon survive.</summary>
    public static List<SheetFrame> AreaFrames(IList<V2> region, double W, double H, double overlapPct, double rot, IList<V2> keepPolygon=null) {
      // A two-point region is taken as opposite corners of an axis-aligned box and expanded to
      // four corners before rotation.
      if(region.Count==2) region=new List<V2>{region[0], new V2(region[1].X,region[0].Y), region[1], new V2(region[0].X,region[1].Y)};
      V2 u=V2.Dir(rot), n=u.Perp;
      double umin=double.MaxValue,umax=double.MinValue,vmin=double.MaxValue,vmax=double.MinValue; foreach(var p in region) { double du=V2.Dot(p,u), dv=V2.Dot(p,n); umin=Math.Min(umin,du); umax=Math.Max(umax,du); vmin=Math.Min(vmin,dv); vmax=Math.Max(vmax,dv); }
      double su=W*(1-overlapPct/100.0), sv=H*(1-overlapPct/100.0);
      // Counts how many frames at stride su cover the span. For a 1000-unit span with W=400 and
      // su=360: ceil(600/360)+1 = 3 columns, which reach 400+2*360 = 1120. The -1e-9 stops an
      // exact fit from adding a spare column, and Max keeps at least one frame when the region is
      // smaller than a frame.
      int cols=Math.Max(1,(int)Math.Ceiling((umax-umin-W)/su-1e-9)+1), rows=Math.Max(1,(int)Math.Ceiling((vmax-vmin-H)/sv-1e-9)+1);
      // Centres the block of frames on the region's projected extent. Rows start at the high v
      // side and step downwards, so numbering runs top to bottom, left to right.
      double ou=(umin+umax)/2-(cols-1)*su/2, ov=(vmin+vmax)/2+(rows-1)*sv/2;
      var frames=new List<SheetFrame>();
      // A keep polygon with fewer than three points cannot bound anything, so every frame is kept.
      for(int j=0;j<rows;j++) for(int i=0;i<cols;i++) { double fu=ou+i*su, fv=ov-j*sv; SheetFrame f=new SheetFrame{C=(u*fu)+(n*fv), Rot=rot, W=W, H=H}; if(keepPolygon==null || keepPolygon.Count<3 || Touches(f, keepPolygon)) frames.Add(f); }
      return frames;
    }

    /// <summary>Touch test: polygon contains any corner, or any polygon corner in the frame, or edges cross.</summary>
    public static bool Touches(SheetFrame f, IList<V2> poly) {
      V2[] c=f.Corners();
      // Cheap containment tests come first. The edge-cross test catches a polygon and frame that
      // overlap with no corner of either inside the other.
      if(c.Any(p=>Geom.PointInPolygon(p,poly))) return true;
      if(poly.Any(p=>f.Contains(p))) return true;
      return Geom.PolyEdgesCross(c, poly);
    }

    /// <summary>Alignment mode: walk the station chain in steps of W*(1-overlap). Each span shrinks until
    /// its points fit the stepped frame size; a span that cannot shrink further gives a TIGHT frame. With
    /// snap set, the frame end falls back to a whole multiple of snap; a match line marks every cut.</summary>
    public static List<SheetFrame> AlignmentFrames(IList<V2> pts, IList<double> st, double W, double H, double overlapPct, bool along, double northRot, double startOffset, double snap, out List<MatchLine> matches) {
      matches=new List<MatchLine>();
      var frames=new List<SheetFrame>();
      if(pts.Count<2) return frames;
      double total=st[st.Count-1];
      double stepNom=W*(1-overlapPct/100.0);
      double stepH=H*(1-overlapPct/100.0);
      // The guard caps the walk at 10000 frames, in case the step never advances.
      double s0=0; int guard=0;
      while(s0<total-1e-6 && guard++<10000)
      {
        double s1=Math.Min(s0+stepNom, total);
        double rot=northRot;
        bool tight=false;
        double minSpan=Math.Max(W*0.02,1e-6);
        List<V2> _all=null;
        double umn=0,umx=0,vmn=0,vmx=0;
        // Shrinks the span by 15% per pass, up to 60 passes, until the points fit. If the span
        // reaches minSpan (2% of W) first, the frame is marked Tight instead of looping further.
        for(int shrink=0;shrink<60;shrink++){
          // Only the first frame is extended backwards by startOffset, along its first chord.
          // Range always returns at least the two interpolated end points, so indexes 0 and 1
          // exist.
          _all=Range(pts,st,s0,s1); if(frames.Count==0 && startOffset>0) { var dd=(_all[1]-_all[0]).Unit; _all.Insert(0,_all[0]-dd*startOffset); }
          // In along mode the frame follows the chord from s0 to s1. The tangent is used only when
          // the chord has zero length.
          rot=along ? Ang((PointAt(pts,st,s1)-PointAt(pts,st,s0)), TangentAt(pts,st,s0)) : northRot;
          V2 u=V2.Dir(rot), n=u.Perp;
          umn=_all.Min(p=>V2.Dot(p,u)); umx=_all.Max(p=>V2.Dot(p,u));
          vmn=_all.Min(p=>V2.Dot(p,n)); vmx=_all.Max(p=>V2.Dot(p,n));
          // Fits against the stepped size, not the full W and H, so the overlap share of the frame
          // stays free around the route.
          if(umx-umn<=stepNom+1e-6 && vmx-vmn<=stepH+1e-6) break;
          if(s1-s0<=minSpan){ tight=true; break; }
          s1=s0+Math.Max(minSpan,(s1-s0)*0.85);
        }

        // Snap the station end back to a whole multiple of snap where one is needed
        if(snap>0 && s1<total-1e-6)
        {
          double ss=Math.Floor(s1/snap)*snap;
          // The snap is used only if it keeps more than a quarter step. For example, with snap
          // 100, s0=0, s1=173 and a 360 step, 100 > 90, so s1 becomes 100. A snap that would fall
          // below that keeps the unsnapped end.
          if(ss>s0+0.25*stepNom) s1=ss;
          // The span changed, so the extents are recomputed. Rotation keeps the value found while
          // shrinking.
          _all=Range(pts,st,s0,s1); if(frames.Count==0 && startOffset>0) { var dd=(_all[1]-_all[0]).Unit; _all.Insert(0,_all[0]-dd*startOffset); }
          V2 u=V2.Dir(rot), n=u.Perp;
          umn=_all.Min(p=>V2.Dot(p,u)); umx=_all.Max(p=>V2.Dot(p,u));
          vmn=_all.Min(p=>V2.Dot(p,n)); vmx=_all.Max(p=>V2.Dot(p,n));
        }
        V2 fu=V2.Dir(rot), fn=fu.Perp;
        // The centre is the middle of the points' extents in the rotated axes, mapped back to
        // world coordinates.
        var f=new SheetFrame{C=(fu*((umn+umx)/2))+(fn*((vmn+vmx)/2)), Rot=rot, W=W, H=H, S0=s0, S1=s1, Tight=tight};
        frames.Add(f);
        // The last frame reaches the chain end and gets no match line.
        if(s1<total-1e-6)
        {
          V2 P=PointAt(pts,st,s1), t=TangentAt(pts,st,s1);
          V2 nrm=t.Perp;
          // The match line is 0.9*H long, centred on the route, square to the local tangent.
          double len=H*0.45;
          // Before and After are zero-based positions in the frame list. After points to the frame
          // the next pass will add.
          matches.Add(new MatchLine{P=P, A=P-nrm*len, B=P+nrm*len, Station=s1, Before=frames.Count-1, After=frames.Count});
        }
        s0=s1;
      }
      return frames;
    }
    private static double Ang(V2 chord, V2 fallback){ V2 d=chord.Len>1e-9?chord:fallback; return Math.Atan2(d.Y,d.X); }

    /// <summary>Interpolated point at station s along the chain.</summary>
    public static V2 PointAt(IList<V2> pts, IList<double> st, double s) { if(s<=st[0]) return pts[0]; for(int i=1;i<pts.Count;i++) { if(s<=st[i]) { double f=(s-st[i-1])/Math.Max(1e-12,st[i]-st[i-1]); return pts[i-1]+((pts[i]-pts[i-1])*f); } } return pts[pts.Count-1]; }

    /// <summary>Unit tangent on the chain segment containing station s.</summary>
    public static V2 TangentAt(IList<V2> pts, IList<double> st, double s) { int i=1; while(i<pts.Count-1 && st[i]<s) i++; return (pts[i]-pts[i-1]).Unit; }
    /// <summary>
    /// The chain piece is the interpolated start and end points plus only those vertices strictly
    /// between them.
    /// </summary>
    private static List<V2> Range(IList<V2> pts, IList<double> st, double s0, double s1) { var r=new List<V2>{ PointAt(pts,st,s0) }; for(int i=0;i<pts.Count;i++) if(st[i]>s0 && st[i]<s1) r.Add(pts[i]); r.Add(PointAt(pts,st,s1)); return r; }

    /// <summary>Ticks: for each grid value and each edge, position of crossing.
    /// CornerClear drops ticks within that distance of any frame corner.</summary>
    public static List<GridTick> Ticks(SheetFrame f, double g, double cornerClear) { V2[] c=f.Corners(); var t=new List<GridTick>();
      // Ticks are found against the world square grid, so the bounds are the world extents of the
      // rotated corners.
      double umn=c.Min(p=>p.X), umx=c.Max(p=>p.X), vmn=c.Min(p=>p.Y), vmx=c.Max(p=>p.Y);
      for(int kind=0; kind<2; kind++) // 0 = E values (x axis), 1 = N values (y axis)
      {
        double lo=kind==0?umn:vmn, hi=kind==0?umx:vmx;
        for(double val=Math.Ceiling(lo/g-1e-9)*g; val<=hi+1e-9; val+=g)
        {
          for(int e=0;e<4;e++)
          {
            V2 a=c[e], b2=c[(e+1)%4];
            double da=kind==0?a.X-val:a.Y-val, db=kind==0?b2.X-val:b2.Y-val;
            // Skips edges lying wholly on one side of the grid value. A corner sitting exactly on
            // the value still yields a crossing.
            if(da>0 && db>0) continue; if(da<0 && db<0) continue;
            // An edge parallel to the grid line has no single crossing point.
            if(Math.Abs(da-db)<1e-12) continue;
            double q=da/(da-db);
            if(q<0||q>1) continue;
            V2 p=a+(b2-a)*q;
            // Drops ticks too close to a frame corner, where their text would collide with the
            // other edge.
            if(c.Any(cc=>(cc-p).Len<cornerClear)) continue;
            // A grid line through a corner is met by both adjoining edges. Only one tick is kept
            // for it.
            if(t.Any(x=>(x.P-p).Len<1e-6 && x.Kind==(GridKind)kind)) continue;
            // E values lie on vertical grid lines and N values on horizontal ones. The tangent
            // runs along that grid line.
            V2 tang=kind==0? new V2(0,1): new V2(1,0);
            // Probes 0.1% of the larger frame side along the grid line to learn which direction
            // points into the frame.
            V2 inward=f.Contains(p + tang*0.001*Math.Max(f.W,f.H)) ? tang : (tang*-1);
            double ang=Math.Atan2(tang.Y, tang.X);
            double rel=ang-f.Rot;
            // Turns the text half a turn when it would otherwise read backwards relative to the
            // frame's rotation.
            if(Math.Cos(rel)<-1e-9 || (Math.Abs(Math.Cos(rel))<=1e-9 && Math.Sin(rel)<0)) ang+=Math.PI;
            bool left=V2.Dot(V2.Dir(ang), inward)>0;
            t.Add(new GridTick{Kind=(GridKind)kind, Value=val, P=p, Inward=inward, Edge=e, TextAngle=Geom.NormAng(ang), TextLeft=left});
          }
        }
      } return t; }

    /// <summary>Every grid cross inside the frame (inset so grid never prints outside the view).</summary>
    public static List<V2> Crosses(SheetFrame f, double g, double inset) { V2[] c=f.Corners(); var o=new List<V2>();
      double umn=c.Min(p=>p.X), umx=c.Max(p=>p.X), vmn=c.Min(p=>p.Y), vmx=c.Max(p=>p.Y);
      // Crosses closer than inset to the frame edge are left out.
      for(double u=Math.Ceiling(umn/g-1e-9)*g; u<=umx+1e-9; u+=g) for(double v=Math.Ceiling(vmn/g-1e-9)*g; v<=vmx+1e-9; v+=g) if(f.Contains(new V2(u,v),inset)) o.Add(new V2(u,v));
      return o; }

    /// <summary>Plain grid line segments inside the frame (line style): the frame's own
    /// ticks merged into one segment per grid line, from its first to its last edge crossing.</summary>
    public static List<(V2 A,V2 B,GridKind Kind,double Value)> Lines(SheetFrame f, double g) { var tk=Ticks(f,g,0); var o=new List<(V2 A,V2 B,GridKind Kind,double Value)>();
      // Ticks are grouped per kind and rounded value. The segment joins the first and last ticks
      // in edge order; a single-tick group gives no segment.
      foreach(var grp in tk.GroupBy(x=>((int)x.Kind,Math.Round(x.Value,6)))) { var ps=grp.Select(x=>x.P).ToList(); if(ps.Count>=2) o.Add((ps[0],ps[ps.Count-1],grp.First().Kind,grp.First().Value)); }
      return o; }

    /// <summary>
    /// Tries name_2 through name_999, then falls back to six hex characters of a new GUID.
    /// </summary>
    public static string Unique(string name, Func<string,bool> exists) { if(!exists(name)) return name; for(int i=2;i<1000;i++) { string c=name+"_"+i.ToString(CultureInfo.InvariantCulture); if(!exists(c)) return c; } return name+"_"+Guid.NewGuid().ToString("N").Substring(0,6); }
    /// <summary>
    /// Numbers are padded to at least two digits, so 7 gives 07 and 100 stays 100.
    /// </summary>
    public static string SheetName(string prefix, int no) { return prefix+no.ToString("00", CultureInfo.InvariantCulture); }

    public static string Csv(IList<SheetFrame> frames, SheetSpec s, IList<string> layouts) { var o=new StringBuilder(); o.AppendLine("sheet,center_E,center_N,rotation_deg,scale,paper,frame_w,frame_h,station_from,station_to,layout");
      // Station columns stay empty for area frames, whose S0 and S1 are NaN. Rotation is written
      // in degrees. The layout cell is empty when no name is given for that index.
      for(int i=0;i<frames.Count;i++) { var f=frames[i]; o.AppendLine(string.Join(",", SheetName(s.Prefix,f.No), f.C.X.ToString("0.###",CultureInfo.InvariantCulture), f.C.Y.ToString("0.###",CultureInfo.InvariantCulture), (f.Rot*180/Math.PI).ToString("0.###",CultureInfo.InvariantCulture), "1:"+s.Scale, s.PaperKey+(s.Portrait?"-P":""), f.W.ToString("0.###",CultureInfo.InvariantCulture), f.H.ToString("0.###",CultureInfo.InvariantCulture), double.IsNaN(f.S0)?"":f.S0.ToString("0.###",CultureInfo.InvariantCulture), double.IsNaN(f.S1)?"":f.S1.ToString("0.###",CultureInfo.InvariantCulture), layouts!=null && i<layouts.Count?layouts[i]:"")); }
      return o.ToString(); }
  }


  /// <summary>Per SOP: one folder per item, all deliverables inside, named
  /// 00_assumptions / 01_calc / 02_summary / 03_sketch / 04_sources.</summary>
  public static class SopFolders
  {
    public const string Assumptions = "00_assumptions";
    public const string Calc = "01_calc";
    public const string Summary = "02_summary";
    public const string Sketch = "03_sketch";
    public const string Sources = "04_sources";

    public static string ItemRoot(string runRoot, CalcItem it)
    { return Path.Combine(runRoot, CalcSheetWriter.FolderName(it)); }

    public static void EnsureItemTree(string itemDir)
    {
      Directory.CreateDirectory(itemDir);
      foreach(string f in new[]{Assumptions,Calc,Summary,Sketch,Sources})
        Directory.CreateDirectory(Path.Combine(itemDir,f));
    }

    public static string CalcXlsx(string itemDir, string code) { return Path.Combine(itemDir,Calc,CalcSheetWriter.Safe(code)+"_01_calc.xlsx"); }
    public static string CalcPdf(string itemDir, string code) { return Path.Combine(itemDir,Calc,CalcSheetWriter.Safe(code)+"_01_calc.pdf"); }
    public static string SumXlsx(string itemDir, string code) { return Path.Combine(itemDir,Summary,CalcSheetWriter.Safe(code)+"_02_summary.xlsx"); }
    public static string SumPdf(string itemDir, string code) { return Path.Combine(itemDir,Summary,CalcSheetWriter.Safe(code)+"_02_summary.pdf"); }
    public static string SketchPdf(string itemDir, string code) { return Path.Combine(itemDir,Sketch,CalcSheetWriter.Safe(code)+"_03_sketch.pdf"); }
    public static string SketchDwg(string itemDir, string code) { return Path.Combine(itemDir,Sketch,CalcSheetWriter.Safe(code)+"_03_sketch.dwg"); }
    public static string SourcesReadme(string itemDir) { return Path.Combine(itemDir,Sources,"SOURCES_README.txt"); }
    public static string AssumptionsLog(string itemDir) { return Path.Combine(itemDir,Assumptions,"assumptions_log.txt"); }
  }

  /// <summary>Per SOP Appendix C: full S-01..S-N IDs (zero-padded, consistent through the whole deliverable).</summary>
  public static class SegmentIds
  {
    public static string Format(int n) { return "S-"+n.ToString("00", CultureInfo.InvariantCulture); }
    /// <summary>
    /// The number part needs two or more digits, so S-1 is treated as invalid and gets renumbered.
    /// </summary>
    public static bool IsValid(string id) { return !string.IsNullOrWhiteSpace(id) && Regex.IsMatch(id.Trim(), @"^S-\d{2,}$", RegexOptions.IgnoreCase); }
    /// <summary>
    /// Blank or malformed marks are numbered on from the highest valid one. For example, S-03, a
    /// blank and S-07 give the blank S-08. Existing valid marks are never renumbered.
    /// </summary>
    public static void Ensure(IList<CalcLine> lines) { int next=1; foreach(var ln in lines) if(IsValid(ln.Mark)) { var m=Regex.Match(ln.Mark.Trim(),@"(\d+)$"); if(m.Success) next=Math.Max(next,int.Parse(m.Groups[1].Value,CultureInfo.InvariantCulture)+1); } foreach(var ln in lines) if(!IsValid(ln.Mark)) ln.Mark=Format(next++); }
  }

  /// <summary>Per SOP Appendix C: no draft/internal wording in deliverable text.</summary>
  public static class DraftWords
  {
    private static readonly string[] Banned=new[]{"מהדורה","לבדיקה","הערכה","טיוטה","DRAFT","FOR REVIEW","PRELIMINARY"};
    public static bool ContainsBanned(string s) { if(string.IsNullOrEmpty(s)) return false; foreach(string w in Banned) if(s.IndexOf(w,StringComparison.OrdinalIgnoreCase)>=0) return true; return false; }
    public static string Sanitize(string s) { if(!ContainsBanned(s)) return s; return Regex.Replace(s, string.Join("|", Banned.Select(Regex.Escape).ToArray()), "", RegexOptions.IgnoreCase).Trim(); }
  }

  /// <summary>Per SOP 1.21: contractor default for calc headers.</summary>
  public static class SopBranding
  {
    public const string DefaultContractor="קבלן לדוגמה";
    /// <summary>Contractor default + banned-word sanitize on the project name (SOP 1.21/1.29).</summary>
    public static void ApplyDefaults(CalcHeader h)
    {
      // Only a blank contractor is replaced. Any given value is kept as it is.
      if(string.IsNullOrWhiteSpace(h.Contractor)) h.Contractor=DefaultContractor;
      if(DraftWords.ContainsBanned(h.Project)) h.Project=DraftWords.Sanitize(h.Project);
    }
  }

  public static class SopScale
  {
    /// <summary>7701-style objective screening scale. NULL = no objective default for the project.</summary>
    public static int? DefaultForProject(string projectNoOrName)
    {
      // Null is read as empty. The text matches if 7701 appears anywhere in it.
      string v=(projectNoOrName??"").Trim(); return v.Contains("7701") ? 250 : (int?)null;
    }
    /// <summary>Final drawing scale on the default plot base, never below the objective screening default.</summary>
    public static int Resolve(CalcItem it, string projectNo, double wmm, double hmm)
    {
      int? objective=DefaultForProject(projectNo);
      int fromSketch=CalcSheetWriter.SketchScale(it,wmm,hmm);
      // When an objective default exists, the scale denominator is at least that value. For
      // example, a sketch scale of 200 becomes 250.
      return objective.HasValue ? Math.Max(objective.Value, fromSketch) : fromSketch;
    }
  }
}
