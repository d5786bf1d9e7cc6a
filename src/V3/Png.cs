/*
 * Draws simple line sketches into an RGB pixel buffer and encodes them as a PNG without any image
 * library. Sketch fits the highlighted polylines into the image, or the context ones when no
 * highlighted points exist. It draws context in light grey, draws the highlights thicker in red
 * and adds a one-pixel black frame. It then passes the buffer to Encode, which wraps the rows in
 * zlib data and writes the chunks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
namespace SelteRio.V3 {
public static class Png {
  static uint[] crcT;
  /// <summary>
  /// The CRC-32 table is built on first use.
  /// </summary>
  static uint Crc(byte[] b){ if(crcT==null){crcT=new uint[256];for(uint n=0;n<256;n++){uint c=n;for(int k=0;k<8;k++)c=(c&1)!=0?0xEDB88320u^(c>>1):c>>1;crcT[n]=c;}}uint crc=0xFFFFFFFF;foreach(byte x in b)crc=crcT[(crc^x)&0xFF]^(crc>>8);return crc^0xFFFFFFFF; }
  static void BE(byte[] b,int i,uint v){ b[i]=(byte)(v>>24);b[i+1]=(byte)(v>>16);b[i+2]=(byte)(v>>8);b[i+3]=(byte)v; }
  /// <summary>
  /// The length field covers only the data, while the CRC covers the type bytes plus the data.
  /// </summary>
  static void Chunk(Stream o,string type,byte[] d){ var len=new byte[4];BE(len,0,(uint)d.Length);o.Write(len,0,4);var td=System.Text.Encoding.ASCII.GetBytes(type).Concat(d).ToArray();o.Write(td,0,td.Length);var crc=new byte[4];BE(crc,0,Crc(td));o.Write(crc,0,4); }
  /// <summary>
  /// rgb must hold at least w*h*3 bytes. Each scanline gets a leading filter byte 0 (no filtering).
  /// DeflateStream writes raw deflate, so the zlib header and the Adler-32 of the uncompressed rows
  /// are added by hand. leaveOpen keeps z writable after the deflate stream is flushed.
  /// </summary>
  public static byte[] Encode(byte[] rgb,int w,int h){ var raw=new MemoryStream(); for(int y=0;y<h;y++){ raw.WriteByte(0); raw.Write(rgb,y*w*3,w*3);} var data=raw.ToArray(); var z=new MemoryStream(); z.WriteByte(0x78);z.WriteByte(0x9C); using(var ds=new DeflateStream(z,CompressionLevel.Optimal,true))ds.Write(data,0,data.Length); uint a=1,s=0;foreach(byte b in data){a=(a+b)%65521;s=(s+a)%65521;} uint adl=(s<<16)|a; z.Write(new byte[]{(byte)(adl>>24),(byte)(adl>>16),(byte)(adl>>8),(byte)adl},0,4);
    var o=new MemoryStream(); o.Write(new byte[]{137,80,78,71,13,10,26,10},0,8); var ihdr=new byte[13];BE(ihdr,0,(uint)w);BE(ihdr,4,(uint)h);ihdr[8]=8;ihdr[9]=2; Chunk(o,"IHDR",ihdr);Chunk(o,"IDAT",z.ToArray());Chunk(o,"IEND",new byte[0]); return o.ToArray(); }
  public static byte[] Sketch(IList<List<V2>> hi,IList<List<V2>> ctx,int w=640,int h=360){ var px=new byte[w*h*3]; for(int i=0;i<px.Length;i++)px[i]=255;
    // Padding is 8% of the larger extent plus a tiny amount, so a single point still has a nonzero
    // range. Scale is uniform and the drawing is centred, with Y flipped because image rows run
    // downward. Example: data spanning 0..100 gives a range of 116 and
    // sc=min(639/116,359/116)≈3.09.
    var all=hi.SelectMany(p=>p).ToList(); if(all.Count==0)all=(ctx??new List<List<V2>>()).SelectMany(p=>p).ToList(); if(all.Count>0){ double x0=all.Min(p=>p.X),x1=all.Max(p=>p.X),y0=all.Min(p=>p.Y),y1=all.Max(p=>p.Y); double pad=Math.Max(x1-x0,y1-y0)*0.08+1e-6; x0-=pad;x1+=pad;y0-=pad;y1+=pad; double sc=Math.Min((w-1)/(x1-x0),(h-1)/(y1-y0)); double ox=(w-(x1-x0)*sc)/2,oy=(h-(y1-y0)*sc)/2; Func<V2,double[]> map=p=>new[]{ox+(p.X-x0)*sc, h-1-(oy+(p.Y-y0)*sc)};
      if(ctx!=null)foreach(var poly in ctx)for(int i=1;i<poly.Count;i++)Line(px,w,h,map(poly[i-1]),map(poly[i]),190,190,190,1);
      foreach(var poly in hi)for(int i=1;i<poly.Count;i++)Line(px,w,h,map(poly[i-1]),map(poly[i]),0xDC,20,20,2);} Line(px,w,h,new double[]{0,0},new double[]{w-1,0},0,0,0,1);Line(px,w,h,new double[]{w-1,0},new double[]{w-1,h-1},0,0,0,1);Line(px,w,h,new double[]{w-1,h-1},new double[]{0,h-1},0,0,0,1);Line(px,w,h,new double[]{0,h-1},new double[]{0,0},0,0,0,1);
    return Encode(px,w,h); }
  /// <summary>
  /// Takes max(|dx|,|dy|) steps so that each step moves at most one pixel. Each sample paints a
  /// th×th square extending right and down, and pixels off the image are skipped.
  /// </summary>
  static void Line(byte[] px,int w,int h,double[] a,double[] b,byte r,byte g,byte bl,int th){ double dx=b[0]-a[0],dy=b[1]-a[1]; int st=(int)Math.Max(1,Math.Ceiling(Math.Max(Math.Abs(dx),Math.Abs(dy)))); for(int i=0;i<=st;i++){ int cx=(int)Math.Round(a[0]+dx*i/st),cy=(int)Math.Round(a[1]+dy*i/st); for(int t=0;t<th;t++)for(int q=0;q<th;q++){ int x=cx+q,y=cy+t; if(x<0||y<0||x>=w||y>=h)continue; int o=(y*w+x)*3; px[o]=r;px[o+1]=g;px[o+2]=bl; } } }
} }
