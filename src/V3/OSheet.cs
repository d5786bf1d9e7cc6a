/*
 * Holds one worksheet's content in memory. This covers cells keyed by position, merged ranges
 * stored as {r1,c1,r2,c2}, column widths, row heights, images and link entries.
 */
using System.Collections.Generic;
using System.IO.Compression;
namespace SelteRio.V3 {
public class OImage { public byte[] Png; public int Row,Col; public int ColSpan=5,Rows=12; }
/// <summary>
/// A cell carries either Text or Num; a formula cell keeps its cached value in Num.
/// </summary>
public class OCell { public int R,C;public string Text;public double? Num;public string Formula;public ushort St; }
public class OSheet {
  public string Name; public bool Landscape; public string PrintArea;
  /// <summary>
  /// Kept in key order. A later Set, SetN or SetF with the same key replaces the earlier cell.
  /// </summary>
  public SortedDictionary<long,OCell> Cells=new SortedDictionary<long,OCell>();
  public List<int[]> Merges=new List<int[]>();
  public double[] ColW=new double[0];
  public Dictionary<int,double> RowH=new Dictionary<int,double>();
  public List<OImage> Images=new List<OImage>();
  public List<string[]> Links=new List<string[]>();
  /// <summary>
  /// Null text is stored as an empty string.
  /// </summary>
  public void Set(int r,int c,string t,ushort st){Cells[SheetData.Key(r,c)]=new OCell{R=r,C=c,Text=t??"",St=st};}
  public void SetN(int r,int c,double v,ushort st){Cells[SheetData.Key(r,c)]=new OCell{R=r,C=c,Num=v,St=st};}
  public void SetF(int r,int c,string f,double cached,ushort st){Cells[SheetData.Key(r,c)]=new OCell{R=r,C=c,Num=cached,Formula=f,St=st};}
  public void Merge(int r1,int c1,int r2,int c2){Merges.Add(new[]{r1,c1,r2,c2});}
}
}
