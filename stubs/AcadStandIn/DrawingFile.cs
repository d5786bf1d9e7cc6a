// Stand-in for AutoCAD's drawing files: SaveAs, ReadDwgFile, the console's /i and its closing listing all use
// this plain text format. It is the stand-in's own format, not DWG. AutoCAD cannot run here; this is not
// Autodesk's code.
//
// The format, one object a line:
//   ; a comment
//   HEADER key=value ...                      header variables and the root objects
//   Type h=<handle> o=<owner> [key="<name in the owner dictionary>"] field=value ...
// Type is the class name (Line, Circle, Polyline, DBText, LayerTableRecord, BlockTableRecord, ...). Handles
// are hexadecimal. Values: numbers; points x,y[,z]; angles in degrees; "strings" with \" \\ \n escapes;
// #<hex> an object reference; colours 256 (ByLayer), 0 (ByBlock), 1-255 or r:g:b; lists in [ ] with items
// separated by spaces. Typed values (XData, Xrecord data) are code:value, the value marked by its type:
// "string", d<double>, s<short>, i<int>, l<long>, b<0|1>, p<x,y,z>, #<handle>. Polyline vertices are
// x,y[,bulge[,startwidth,endwidth]]. An entity's place in its block is the order of the lines.
using System.Globalization;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal sealed class Filer
    {
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        internal readonly bool Reading;
        readonly Dictionary<string, string> _in;
        internal readonly List<string> Out = new List<string>();
        readonly Database _db;
        internal Filer(Database db) { _db = db; }
        internal Filer(Database db, Dictionary<string, string> fields) { _db = db; _in = fields; Reading = true; }

        void Put(string k, string v) => Out.Add(k + "=" + v);
        bool Get(string k, out string v) { v = null; return _in.TryGetValue(k, out v); }

        internal void Str(string k, ref string v, string def = "")
        { if (Reading) { if (Get(k, out var s)) v = Unquote(s); } else if (v != null && v != def) Put(k, Quote(v)); }
        internal void Dbl(string k, ref double v, double def = 0)
        { if (Reading) { if (Get(k, out var s)) v = D(s); } else if (v != def) Put(k, Fmt.N(v)); }
        internal void Ang(string k, ref double v)
        { if (Reading) { if (Get(k, out var s)) v = D(s) * Math.PI / 180; } else if (v != 0) Put(k, Fmt.N(v * 180 / Math.PI)); }
        internal void Int(string k, ref int v, int def = 0)
        { if (Reading) { if (Get(k, out var s)) v = int.Parse(s, IC); } else if (v != def) Put(k, v.ToString(IC)); }
        internal void Bool(string k, ref bool v, bool def = false)
        { if (Reading) { if (Get(k, out var s)) v = s == "1"; } else if (v != def) Put(k, v ? "1" : "0"); }
        internal void Pt(string k, ref Point3d v)
        { if (Reading) { if (Get(k, out var s)) v = P(s); } else if (v != Point3d.Origin) Put(k, PStr(v)); }
        internal void Vec(string k, ref Vector3d v, Vector3d def)
        { if (Reading) { if (Get(k, out var s)) v = P(s).GetAsVector(); } else if (v != def) Put(k, PStr(new Point3d(v.X, v.Y, v.Z))); }
        internal void Color(string k, ref Color v, int def)
        { if (Reading) { if (Get(k, out var s)) v = Colors.Color.FromCode(s); } else if (v.Code != def.ToString(IC)) Put(k, v.Code); }
        internal void Id(string k, ref ObjectId v)
        { if (Reading) { if (Get(k, out var s)) v = Ref(s); } else if (!v.IsNull && v.Database == _db) Put(k, "#" + v.Handle); }
        internal void Ids(string k, ref List<ObjectId> v)
        {
            if (Reading) { if (Get(k, out var s)) v = Items(s).Select(Ref).Where(i => !i.IsNull).ToList(); }
            else { var l = v.Where(i => !i.IsNull && i.Database == _db && !i.IsErased).ToList(); if (l.Count > 0) Put(k, "[" + string.Join(" ", l.Select(i => "#" + i.Handle)) + "]"); }
        }
        internal void Values(string k, ref List<TypedValue> v)
        {
            if (Reading) { if (Get(k, out var s)) v = Items(s).Select(TV).ToList(); }
            else if (v.Count > 0) Put(k, "[" + string.Join(" ", v.Select(TVStr)) + "]");
        }
        internal void Vertices(string k, ref List<(Point2d p, double b, double sw, double ew)> v)
        {
            if (Reading)
            {
                if (!Get(k, out var s)) return;
                v = Items(s).Select(it =>
                {
                    var d = it.Split(',').Select(D).ToArray();
                    return (new Point2d(d[0], d[1]), d.Length > 2 ? d[2] : 0, d.Length > 3 ? d[3] : 0, d.Length > 4 ? d[4] : 0);
                }).ToList();
            }
            else if (v.Count > 0)
                Put(k, "[" + string.Join(" ", v.Select(x =>
                    Fmt.N(x.p.X) + "," + Fmt.N(x.p.Y) + (x.b != 0 || x.sw != 0 || x.ew != 0 ? "," + Fmt.N(x.b) : "")
                    + (x.sw != 0 || x.ew != 0 ? "," + Fmt.N(x.sw) + "," + Fmt.N(x.ew) : ""))) + "]");
        }
        /// <summary>A list of strings, for fields of the stand-in's own making.</summary>
        internal void Strs(string k, ref List<string> v)
        {
            if (Reading) { if (Get(k, out var s)) v = Items(s).Select(Unquote).ToList(); }
            else if (v.Count > 0) Put(k, "[" + string.Join(" ", v.Select(Quote)) + "]");
        }

        ObjectId Ref(string s)
        {
            var o = _db.ByHandle(long.Parse(s.TrimStart('#'), NumberStyles.HexNumber, IC));
            return o == null ? ObjectId.Null : new ObjectId(o);
        }
        static double D(string s) => double.Parse(s, NumberStyles.Float, IC);
        static Point3d P(string s) { var d = s.Split(',').Select(D).ToArray(); return new Point3d(d[0], d[1], d.Length > 2 ? d[2] : 0); }
        static string PStr(Point3d p) => Fmt.N(p.X) + "," + Fmt.N(p.Y) + (p.Z != 0 ? "," + Fmt.N(p.Z) : "");

        string TVStr(TypedValue t)
        {
            string v;
            switch (t.Value)
            {
                case null: v = "\"\""; break;
                case string s: v = Quote(s); break;
                case double d: v = "d" + Fmt.N(d); break;
                case short s: v = "s" + s.ToString(IC); break;
                case int i: v = "i" + i.ToString(IC); break;
                case long l: v = "l" + l.ToString(IC); break;
                case bool b: v = b ? "b1" : "b0"; break;
                case byte b: v = "s" + b.ToString(IC); break;
                case Point3d p: v = "p" + PStr(p); break;
                case ObjectId id: v = "#" + (id.Database == _db ? id.Handle.ToString() : "0"); break;
                default: v = Quote(Convert.ToString(t.Value, IC)); break;
            }
            return t.TypeCode.ToString(IC) + ":" + v;
        }
        TypedValue TV(string item)
        {
            int c = item.IndexOf(':');
            int code = int.Parse(item.Substring(0, c), IC);
            string v = item.Substring(c + 1);
            object o;
            switch (v.Length == 0 ? '"' : v[0])
            {
                case '"': o = Unquote(v); break;
                case 'd': o = D(v.Substring(1)); break;
                case 's': o = short.Parse(v.Substring(1), IC); break;
                case 'i': o = int.Parse(v.Substring(1), IC); break;
                case 'l': o = long.Parse(v.Substring(1), IC); break;
                case 'b': o = v == "b1"; break;
                case 'p': o = P(v.Substring(1)); break;
                case '#': o = Ref(v); break;
                default: o = v; break;
            }
            return new TypedValue(code, o);
        }

        internal static string Quote(string s)
        {
            var b = new StringBuilder("\"");
            foreach (char ch in s)
                b.Append(ch == '"' ? "\\\"" : ch == '\\' ? "\\\\" : ch == '\n' ? "\\n" : ch == '\r' ? "\\r" : ch.ToString());
            return b.Append('"').ToString();
        }
        internal static string Unquote(string s)
        {
            if (s.Length < 2 || s[0] != '"') return s;
            var b = new StringBuilder();
            for (int i = 1; i < s.Length - 1; i++)
            {
                char ch = s[i];
                if (ch == '\\' && i + 1 < s.Length - 1)
                {
                    char n = s[++i];
                    b.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n);
                }
                else b.Append(ch);
            }
            return b.ToString();
        }
        /// <summary>Splits on spaces outside quotes and brackets.</summary>
        internal static List<string> Tokens(string s)
        {
            var r = new List<string>(); var cur = new StringBuilder();
            bool q = false; int depth = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (q) { cur.Append(ch); if (ch == '\\' && i + 1 < s.Length) cur.Append(s[++i]); else if (ch == '"') q = false; continue; }
                if (ch == '"') q = true;
                else if (ch == '[') depth++;
                else if (ch == ']') depth--;
                else if (ch == ' ' && depth == 0) { if (cur.Length > 0) r.Add(cur.ToString()); cur.Clear(); continue; }
                cur.Append(ch);
            }
            if (cur.Length > 0) r.Add(cur.ToString());
            return r;
        }
        static List<string> Items(string list)
        {
            var s = list.Trim();
            if (s.StartsWith("[") && s.EndsWith("]")) s = s.Substring(1, s.Length - 2);
            return Tokens(s);
        }
    }

    internal static class DrawingFile
    {
        const string Title = "; AcadStandIn drawing (plain text, not DWG): TYPE h=<handle> o=<owner> field=value ...";
        static readonly Dictionary<string, Type> Types = typeof(DBObject).Assembly.GetTypes()
            .Where(t => t.Namespace == typeof(DBObject).Namespace && typeof(DBObject).IsAssignableFrom(t) && !t.IsAbstract).ToDictionary(t => t.Name);

        /// <summary>One object's line.</summary>
        internal static string Line(DBObject o)
        {
            var f = new Filer(o.Database);
            o.Fields(f);
            var b = new StringBuilder(o.GetType().Name).Append(" h=").Append(o.Handle);
            if (o.OwnerObj != null) b.Append(" o=").Append(o.OwnerObj.Handle);
            if (o.OwnerObj is DBDictionary d) { string key = d.Entries.FirstOrDefault(e => e.Value == o).Key; if (key != null) b.Append(" key=").Append(Filer.Quote(key)); }
            foreach (var kv in f.Out) b.Append(' ').Append(kv);
            var xd = o.XDataList; if (xd.Count > 0) { var g = new Filer(o.Database); g.Values("xdata", ref xd); b.Append(' ').Append(g.Out[0]); }
            var re = o.Reactors.Where(r => r.Database == o.Database).Select(r => r.ObjectId).ToList();
            if (re.Count > 0) { var g = new Filer(o.Database); g.Ids("reactors", ref re); b.Append(' ').Append(g.Out[0]); }
            return b.ToString();
        }

        internal static string Write(Database db)
        {
            var sb = new StringBuilder().AppendLine(Title);
            var ic = CultureInfo.InvariantCulture;
            sb.Append("HEADER next=").Append(db.NextHandle.ToString("X"))
              .Append(" insunits=").Append(((int)db.Insunits).ToString(ic)).Append(" measurement=").Append(((int)db.Measurement).ToString(ic))
              .Append(" ltscale=").Append(Fmt.N(db.Ltscale)).Append(" textsize=").Append(Fmt.N(db.Textsize)).Append(" pdmode=").Append(db.Pdmode.ToString(ic))
              .Append(" clayer=#").Append(db.Clayer.Handle).Append(" textstyle=#").Append(db.Textstyle.Handle)
              .Append(" celtype=#").Append(db.Celtype.Handle).Append(" dimstyle=#").Append(db.Dimstyle.Handle)
              .Append(db.Tablestyle.IsNull ? "" : " tablestyle=#" + db.Tablestyle.Handle)
              .Append(" blocks=#").Append(db.BlockTableId.Handle).Append(" layers=#").Append(db.LayerTableId.Handle)
              .Append(" styles=#").Append(db.TextStyleTableId.Handle).Append(" linetypes=#").Append(db.LinetypeTableId.Handle)
              .Append(" regapps=#").Append(db.RegAppTableId.Handle).Append(" dimstyles=#").Append(db.DimStyleTableId.Handle)
              .Append(" nod=#").Append(db.NamedObjectsDictionaryId.Handle).AppendLine();
            var all = db.AllObjects.Where(o => !o.IsErased && !(o.OwnerObj?.IsErased ?? false)).ToList();
            // owners before what they own: non-entities by handle, then each block's entities in block order
            foreach (var o in Ordered(all.Where(o => !(o is Entity) || !(o.OwnerObj is BlockTableRecord)).ToList())) sb.AppendLine(Line(o));
            foreach (var btr in all.OfType<BlockTableRecord>())
                foreach (var e in btr.EntityList.Where(e => !e.IsErased)) sb.AppendLine(Line(e));
            return sb.ToString();
        }
        static IEnumerable<DBObject> Ordered(List<DBObject> objs)
        {
            var set = new HashSet<DBObject>(objs); var done = new HashSet<DBObject>();
            IEnumerable<DBObject> Visit(DBObject o)
            {
                if (!done.Add(o)) yield break;
                if (o.OwnerObj != null && set.Contains(o.OwnerObj)) foreach (var x in Visit(o.OwnerObj)) yield return x;
                yield return o;
            }
            return objs.SelectMany(Visit).ToList();
        }

        /// <summary>The model space and layout entities, one line each: the console's closing listing.</summary>
        internal static string Listing(Database db)
        {
            var sb = new StringBuilder();
            var bt = db.BlockTableObj;
            foreach (var btr in bt.Records.OfType<BlockTableRecord>().Where(b => b.IsLayout && !b.IsErased)
                                   .OrderBy(b => b == db.ModelSpaceRecord ? 0 : 1))
                foreach (var e in btr.EntityList.Where(e => !e.IsErased)) sb.AppendLine(Line(e));
            return sb.ToString();
        }

        internal static void Read(Database db, string text)
        {
            var lines = new List<(DBObject o, Dictionary<string, string> f)>();
            Dictionary<string, string> header = null;
            int n = 0;
            foreach (var raw in text.Replace("\r", "").Split('\n'))
            {
                n++;
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";")) continue;
                var tok = Filer.Tokens(line);
                var fields = new Dictionary<string, string>();
                foreach (var t in tok.Skip(1))
                {
                    int eq = t.IndexOf('=');
                    if (eq <= 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, $"drawing line {n}: bad field '{t}'");
                    fields[t.Substring(0, eq)] = t.Substring(eq + 1);
                }
                if (tok[0] == "HEADER") { header = fields; continue; }
                if (!Types.TryGetValue(tok[0], out var type)) throw new Runtime.Exception(ErrorStatus.InvalidInput, $"drawing line {n}: unknown type {tok[0]}");
                var o = (DBObject)Activator.CreateInstance(type, true);
                o.HandleValue = long.Parse(fields["h"], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                db.Register(o, null);
                lines.Add((o, fields));
            }
            if (header == null) throw new Runtime.Exception(ErrorStatus.InvalidInput, "not a stand-in drawing: no HEADER line");
            foreach (var (o, f) in lines)
            {
                if (f.TryGetValue("o", out var ow))
                {
                    var owner = db.ByHandle(long.Parse(ow, NumberStyles.HexNumber, CultureInfo.InvariantCulture))
                        ?? throw new Runtime.Exception(ErrorStatus.InvalidInput, "missing owner " + ow);
                    o.OwnerObj = owner;
                    f.TryGetValue("key", out var key);
                    owner.AttachLoaded(o, key == null ? null : Filer.Unquote(key));
                }
                var filer = new Filer(db, f);
                o.Fields(filer);
                var xd = o.XDataList; filer.Values("xdata", ref xd); o.XDataList = xd;
                var re = new List<ObjectId>(); filer.Ids("reactors", ref re); o.Reactors = re.Select(i => i.Obj).ToList();
            }
            var h = new Filer(db, header);
            ObjectId Root(string k) { var id = ObjectId.Null; h.Id(k, ref id); return id; }
            db.SetRoots(Root("blocks"), Root("layers"), Root("styles"), Root("linetypes"), Root("regapps"), Root("dimstyles"), Root("nod"));
            db.Clayer = Root("clayer"); db.Textstyle = Root("textstyle"); db.Celtype = Root("celtype"); db.Dimstyle = Root("dimstyle"); db.Tablestyle = Root("tablestyle");
            int iv = 0; double dv = 0;
            h.Int("insunits", ref iv); db.Insunits = (UnitsValue)iv;
            iv = 1; h.Int("measurement", ref iv); db.Measurement = (MeasurementValue)iv;
            dv = 1; h.Dbl("ltscale", ref dv); db.Ltscale = dv;
            dv = 2.5; h.Dbl("textsize", ref dv); db.Textsize = dv;
            iv = 0; h.Int("pdmode", ref iv); db.Pdmode = iv;
            if (header.TryGetValue("next", out var next)) db.NextHandle = Math.Max(db.NextHandle, long.Parse(next, NumberStyles.HexNumber, CultureInfo.InvariantCulture));
            db.AfterLoad();
        }
    }
}
