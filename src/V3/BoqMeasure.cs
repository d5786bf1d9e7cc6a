/*
 * Turns one measured entity into a bill-of-quantities amount. The kind picks length or area as the
 * base measure and multiplies in thickness, density and the factor as needed. It also returns that
 * base measure and a readable formula string.
 */
using System.Globalization;
namespace SelteRio.V3 {
public static class BoqMeasure {
  public static double Qty(QtyKind k,double len,double area,double factor,double thick,double dens,out string formula,out double measure){
    var ci=CultureInfo.InvariantCulture; string F(double v){ return v.ToString("0.###",ci); }
    switch(k){
      case QtyKind.Length: measure=len; formula="L="+len.ToString("0.00",ci)+"×"+F(factor); return len*factor;
      case QtyKind.Area: measure=area; formula="A="+area.ToString("0.00",ci)+"×"+F(factor); return area*factor;
      // Example: area 12.5, thickness 0.2 and factor 1.1 give 2.75, with the formula
      // "A=12.50×t=0.2×1.1".
      case QtyKind.Volume: measure=area; formula="A="+area.ToString("0.00",ci)+"×t="+F(thick)+"×"+F(factor); return area*thick*factor;
      case QtyKind.Weight: measure=area; formula="A="+area.ToString("0.00",ci)+"×t="+F(thick)+"×ρ="+F(dens)+"×"+F(factor); return area*thick*dens*factor;
      // Any other kind counts as one piece, so the result is just the factor.
      default: measure=1; formula="1×"+F(factor); return factor; }
  }
}
}
