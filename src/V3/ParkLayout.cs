/*
 * Plain data holders for a parking layout: obstacles, stalls, aisle segments, search options, and
 * a Layout that gathers the stalls and aisles of one angle and orientation. Layout derives its
 * counts and title from its Stalls list and Spec rather than storing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelteRio.V3;

public class Obstacle
{
    public List<V2> Poly;
    public bool IsColumn;
}

public class Stall
{
    public List<V2> Poly;
    public V2 FrontMid, Axis;
    public int Row;
    public double U;
    /// <summary>
    /// Kind defaults to "REG". Layout treats any other value as an accessible stall, and "VAN" also
    /// counts as a van stall.
    /// </summary>
    public string Kind = "REG";
    public string Note = "";
    public int No;
    public bool TwoMove;
}

public class AisleSeg
{
    public List<V2> Poly;
    public V2 A, B;
    public bool OneWay, Cross;
    public double U0, U1, V0, V1;
}

public class ParkOptions
{
    public int[] Angles = { 90 };
    public double W = 2.50;
    public int Los = 2;
    public double ScanStep = 0.10;
    public double OffsetStep = 0.25;
    public double SweepDeg = 7.5;
    public bool PlaceAccessible = true;
    public bool AutoConnect = true;
    public double CrossStep = 1.0;
    public int RankTop = 8;
    public double EndClear;
    public V2? Entry;
}

public class Layout
{
    public AngleSpec Spec;
    public double OrientDeg, Offset;
    public List<Stall> Stalls = new List<Stall>();
    public List<AisleSeg> Aisles = new List<AisleSeg>();
    public int AccRequired, VanRequired;
    public string AccNote = "";
    public List<string> Checks = new List<string>();
    public List<string> Approvals = new List<string>();
    public double AisleArea;
    public bool Connected;
    public int Components;
    public string ConnectNote = "";

    public int Count => Stalls.Count;
    /// <summary>
    /// Every non-"REG" kind is counted here, so each van stall counts in both AccCount and
    /// VanCount.
    /// </summary>
    public int AccCount => Stalls.Count(s => s.Kind != "REG");
    public int VanCount => Stalls.Count(s => s.Kind == "VAN");
    /// <summary>
    /// Title reads Spec directly, so it throws while Spec is still null.
    /// </summary>
    public string Title => $"{Spec.Angle}° | כיוון {OrientDeg:0.0}° | W={Spec.W:0.00} S={Spec.S:0.00} | {Count} מקומות";
}
