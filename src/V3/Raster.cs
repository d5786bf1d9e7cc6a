/*
 * Rasterizes polygons onto a boolean grid and traces the filled cells back into outline polygons,
 * so overlapping or touching shapes merge into shared boundaries. FillPolygon can be called
 * several times to accumulate cells. Outlines then collects every edge between a filled and an
 * empty cell, chains those edges into loops and simplifies each loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace SelteRio.V3 {
public class Raster {
  public readonly double X0, Y0, Cell;
  public readonly int NX, NY;
  public readonly bool[] B;
  /// <summary>
  /// Leaves a margin of empty cells around the given bounds. Example: x0=0, x1=10 and cell 1 give
  /// X0=-2 and NX=ceil(12)+3=15.
  /// </summary>
  public Raster(double x0,double y0,double x1,double y1,double cell){ Cell=cell;X0=x0-2*cell;Y0=y0-2*cell;NX=(int)Math.Ceiling((x1-X0)/cell)+3;NY=(int)Math.Ceiling((y1-Y0)/cell)+3;B=new bool[NX*NY]; }
  public void FillPolygon(IList<V2> p){
    double ymin=p.Min(v=>v.Y), ymax=p.Max(v=>v.Y);
    int j0=Math.Max(0,(int)Math.Floor((ymin-Y0)/Cell)),j1=Math.Min(NY-1,(int)Math.Ceiling((ymax-Y0)/Cell));
    var xs=new List<double>();
    // Each row is sampled at its cell centre, and the sorted even-odd crossings are filled in
    // pairs.
    for(int j=j0;j<=j1;j++){double y=Y0+(j+0.5)*Cell;xs.Clear();
      for(int i=0;i<p.Count;i++){var a=p[i];var b=p[(i+1)%p.Count];
        if((a.Y>y)!=(b.Y>y))xs.Add(a.X+(y-a.Y)/(b.Y-a.Y)*(b.X-a.X));}
      xs.Sort();
      // Fills the cells whose centres lie within the span. For a span from 1.2 to 3.7 cells, i0=1
      // and i1=3, so it fills the cells centred at 1.5, 2.5 and 3.5.
      for(int k=0;k+1<xs.Count;k+=2){int i0=Math.Max(0,(int)Math.Round((xs[k]-X0)/Cell));int i1=Math.Min(NX-1,(int)Math.Round((xs[k+1]-X0)/Cell)-1);
        for(int i=i0;i<=i1;i++)B[j*NX+i]=true;} }
  }
  bool Get(int i,int j)=>i>=0&&j>=0&&i<NX&&j<NY&&B[j*NX+i];
  public List<List<V2>> Outlines(){
    var next=new Dictionary<long,List<long>>();
    // Keys corner points on a grid that is NX+1 corners wide.
    long K(int i,int j)=>(long)j*(NX+1)+i;
    void Add(int i0,int j0,int i1,int j1){var k=K(i0,j0);if(!next.TryGetValue(k,out var l)){next[k]=l=new List<long>();}l.Add(K(i1,j1));}
    // corners of each filled cell; CCW edges: bottom, right, top, left of the cell
    for(int j=0;j<NY;j++)for(int i=0;i<NX;i++)if(Get(i,j)){
      if(!Get(i,j-1))Add(i,j,i+1,j);
      if(!Get(i+1,j))Add(i+1,j,i+1,j+1);
      if(!Get(i,j+1))Add(i+1,j+1,i,j+1);
      if(!Get(i-1,j))Add(i,j+1,i,j);
    }
    var loops=new List<List<V2>>();
    while(next.Count>0){
      var start=next.Keys.First();long cur=start;var l=new List<V2>();
      int guard=0;
      do{ int i=(int)(cur%(NX+1)),j=(int)(cur/(NX+1));l.Add(new V2(X0+i*Cell,Y0+j*Cell));
          // Takes the last outgoing edge. A corner where two filled cells touch diagonally keeps
          // its other edge for a later loop.
          var outs=next[cur];long nxt=outs[outs.Count-1];outs.RemoveAt(outs.Count-1);
          if(outs.Count==0)next.Remove(cur);
          // The walk stops on returning to the start or reaching a corner with no edges left;
          // guard only bounds the loop.
          cur=nxt;if(cur==start||!next.ContainsKey(cur))break;
      }while(++guard<10000000);
      if(l.Count>=4)loops.Add(l);
    }
    // Closes each loop by repeating its first point. Simplifying at 0.75 cell removes collinear
    // corners and flattens single-cell stair steps, since a 45° staircase corner lies about 0.71
    // cell from its chord.
    return loops.Select(l=>Geom.Simplify(l.Concat(new[]{l[0]}).ToList(),Cell*0.75)).Where(l=>l.Count>=4).ToList();
  }
}
}
