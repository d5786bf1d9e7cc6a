/*
 * Provides 2D vector math and polygon helpers: signed area, containment, overlap, distances,
 * rectangles, resampling and simplification. Polygons are vertex lists closed implicitly from the
 * last vertex back to the first, while polylines are open. The tolerant tests build on even-odd
 * ray casting, strict segment crossing and distance to edges. As a result, points on a boundary
 * count as inside, while two squares sharing only an edge are not reported as overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace SelteRio.V3 {
public struct V2 {
  public double X, Y;
  public V2(double x,double y){X=x;Y=y;}
  public static V2 operator +(V2 a,V2 b)=>new V2(a.X+b.X,a.Y+b.Y);
  public static V2 operator -(V2 a,V2 b)=>new V2(a.X-b.X,a.Y-b.Y);
  public static V2 operator *(V2 a,double k)=>new V2(a.X*k,a.Y*k);
  public static V2 operator *(double k,V2 a)=>new V2(a.X*k,a.Y*k);
  public double Len=>Math.Sqrt(X*X+Y*Y);
  /// <summary>
  /// A near-zero vector returns (1,0) instead of dividing by zero.
  /// </summary>
  public V2 Unit=>Len<1e-12?new V2(1,0):new V2(X/Len,Y/Len);
  /// <summary>
  /// Rotates 90° counterclockwise and keeps the length.
  /// </summary>
  public V2 Perp=>new V2(-Y,X);
  public static double Dot(V2 a,V2 b)=>a.X*b.X+a.Y*b.Y;
  public static double Cross(V2 a,V2 b)=>a.X*b.Y-a.Y*b.X;
  public static V2 Dir(double ang)=>new V2(Math.Cos(ang),Math.Sin(ang));
  public V2 Rot(double a){ var c=Math.Cos(a);var s=Math.Sin(a);return new V2(X*c-Y*s,X*s+Y*c); }
  /// <summary>
  /// Formats with the current culture, unlike the invariant formatting used elsewhere.
  /// </summary>
  public override string ToString()=>X.ToString("0.###")+","+Y.ToString("0.###");
}
public static class Geom {
  public const double Eps=1e-9;
  public static double NormAng(double a){ while(a>Math.PI)a-=2*Math.PI;while(a<-Math.PI)a+=2*Math.PI;return a; }
  /// <summary>
  /// Shoelace formula, so the sign is positive for counterclockwise order: the unit square
  /// (0,0),(1,0),(1,1),(0,1) gives 1.
  /// </summary>
  public static double Area(IList<V2> p){ double s=0;for(int i=0;i<p.Count;i++){var a=p[i];var b=p[(i+1)%p.Count];s+=(a.X*b.Y-b.X*a.Y);}return s/2; }
  /// <summary>
  /// Even-odd ray cast toward +X. A point lying exactly on an edge can land either way, which is
  /// why PointInPolygonTol exists.
  /// </summary>
  public static bool PointInPolygon(V2 q,IList<V2> p){ bool c=false;for(int i=0,j=p.Count-1;i<p.Count;j=i++){ if(((p[i].Y>q.Y)!=(p[j].Y>q.Y))&&(q.X<(p[j].X-p[i].X)*(q.Y-p[i].Y)/(p[j].Y-p[i].Y)+p[i].X))c=!c; } return c; }
  /// <summary>
  /// Counts only proper crossings: each segment's endpoints must lie on opposite sides of the other
  /// by more than tol. Touching, collinear and endpoint contacts return false.
  /// </summary>
  public static bool SegCross(V2 a,V2 b,V2 c,V2 d,double tol=1e-7){ double d1=V2.Cross(b-a,c-a),d2=V2.Cross(b-a,d-a),d3=V2.Cross(d-c,a-c),d4=V2.Cross(d-c,b-c); return((d1>tol&&d2<-tol)||(d1<-tol&&d2>tol))&&((d3>tol&&d4<-tol)||(d3<-tol&&d4>tol)); }
  public static bool PolyEdgesCross(IList<V2> a,IList<V2> b){ for(int i=0;i<a.Count;i++)for(int j=0;j<b.Count;j++)if(SegCross(a[i],a[(i+1)%a.Count],b[j],b[(j+1)%b.Count]))return true; return false; }
  /// <summary>
  /// Requires the centroid and every vertex to be inside or within tolerance of outer, and no
  /// proper edge crossing.
  /// </summary>
  public static bool PolyInside(IList<V2> inner,IList<V2> outer){ if(!PointInPolygonTol(Centroid(inner),outer))return false; foreach(var p in inner)if(!PointInPolygonTol(p,outer))return false; return !PolyEdgesCross(inner,outer); }
  public static bool PointInPolygonTol(V2 q,IList<V2> p,double tol=1e-6){ if(PointInPolygon(q,p))return true; return DistToPoly(q,p)<=tol; }
  public static bool PolyOverlap(IList<V2> a,IList<V2> b){
    if(!BoxOverlap(a,b))return false;
    if(PolyEdgesCross(a,b))return true;
    if(PointInPolygon(Centroid(a),b)||PointInPolygon(Centroid(b),a))return true;
    // A vertex inside the other polygon counts only if it lies more than 1e-6 from that polygon's
    // boundary, so shared corners do not register.
    foreach(var p in a)if(PointInPolygon(p,b)&&DistToPoly(p,b)>1e-6)return true;
    foreach(var p in b)if(PointInPolygon(p,a)&&DistToPoly(p,a)>1e-6)return true;
    return false;
  }
  public static bool BoxOverlap(IList<V2> a,IList<V2> b){
    double ax0=a.Min(v=>v.X),ax1=a.Max(v=>v.X),ay0=a.Min(v=>v.Y),ay1=a.Max(v=>v.Y);
    double bx0=b.Min(v=>v.X),bx1=b.Max(v=>v.X),by0=b.Min(v=>v.Y),by1=b.Max(v=>v.Y);
    // The box comparison is shrunk by Eps, so boxes that only touch along a side count as
    // disjoint.
    return ax0<bx1-Eps && bx0<ax1-Eps && ay0<by1-Eps && by0<ay1-Eps;
  }
  /// <summary>
  /// Vertex average rather than area centroid; an empty list yields NaN.
  /// </summary>
  public static V2 Centroid(IList<V2> p){ double x=0,y=0;foreach(var v in p){x+=v.X;y+=v.Y;}return new V2(x/p.Count,y/p.Count); }
  /// <summary>
  /// The projection parameter is clamped to [0,1]; a degenerate segment measures distance to a.
  /// </summary>
  public static double DistToSeg(V2 q,V2 a,V2 b){ var ab=b-a;double l2=V2.Dot(ab,ab);if(l2<1e-18)return(q-a).Len;double t=Math.Max(0,Math.Min(1,V2.Dot(q-a,ab)/l2));return(q-(a+ab*t)).Len; }
  public static double DistToPoly(V2 q,IList<V2> p){ double m=double.MaxValue;for(int i=0;i<p.Count;i++)m=Math.Min(m,DistToSeg(q,p[i],p[(i+1)%p.Count]));return m; }
  /// <summary>
  /// Corners run origin, along u, then along u.Perp. lenU and lenV are true distances only when u
  /// has unit length.
  /// </summary>
  public static List<V2> Rect(V2 origin,V2 u,double lenU,double lenV){ var v=u.Perp; return new List<V2>{origin,origin+u*lenU,origin+u*lenU+v*lenV,origin+v*lenV}; }
  public static double PolylineLength(IList<V2> p){ double s=0;for(int i=1;i<p.Count;i++)s+=(p[i]-p[i-1]).Len;return s; }
  /// <summary>
  /// Emits a point every ds along the path; p must be non-empty. Example with two segments of
  /// length 3 and ds=2: the first segment emits at 2, leaving carry=1. The second emits at 4 and 6,
  /// and the end point is not repeated.
  /// </summary>
  public static List<V2> Resample(IList<V2> p,double ds){
    var o=new List<V2>{p[0]};double carry=0;
    for(int i=1;i<p.Count;i++){ var a=p[i-1];var b=p[i];double l=(b-a).Len;if(l<1e-12)continue;
      double d=ds-carry;for(;d<=l+1e-12;d+=ds)o.Add(a+(b-a)*(d/l));
      // carry is the distance from the last emitted point to this segment's end. When a segment
      // emits nothing, carry grows by the whole segment length.
      carry=l-(d-ds); }
    // The final vertex is appended unless the last sample already lies on it.
    if((o[o.Count-1]-p[p.Count-1]).Len>1e-6)o.Add(p[p.Count-1]);
    return o;
  }
  /// <summary>
  /// Douglas–Peucker, using an explicit stack instead of recursion. Both endpoints are always kept.
  /// </summary>
  public static List<V2> Simplify(IList<V2> pts,double tol){
    if(pts.Count<3)return pts.ToList();
    var keep=new bool[pts.Count];keep[0]=keep[pts.Count-1]=true;
    var st=new Stack<(int,int)>();st.Push((0,pts.Count-1));
    while(st.Count>0){var(i0,i1)=st.Pop();double md=0;int mi=-1;
      for(int i=i0+1;i<i1;i++){double d=DistToSeg(pts[i],pts[i0],pts[i1]);if(d>md){md=d;mi=i;}}
      if(mi>=0&&md>tol){keep[mi]=true;st.Push((i0,mi));st.Push((mi,i1));}}
    var o=new List<V2>();for(int i=0;i<pts.Count;i++)if(keep[i])o.Add(pts[i]);return o;
  }
  /// <summary>
  /// A regular n-gon starting at angle 0.
  /// </summary>
  public static List<V2> Circle(V2 c,double r,int n=16){ var l=new List<V2>(); for(int i=0;i<n;i++){ l.Add(c+V2.Dir(2*Math.PI*i/n)*r); } return l; }
}
}
