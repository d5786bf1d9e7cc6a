// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.EditorInput): the command-line editor, its prompts and
// selection. Answers are read a line at a time from the host's script, as typed at AutoCAD's command line;
// every prompt and its answer are echoed. AutoCAD cannot run here; this is not Autodesk's code.
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, Modeless = 5027, Other = 5028, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }

    public class Keyword
    {
        public string GlobalName { get; }
        public string LocalName { get; }
        public string DisplayName { get; }
        internal Keyword(string g, string l, string d) { GlobalName = g; LocalName = l; DisplayName = d; }
    }

    public class KeywordCollection : IEnumerable<Keyword>
    {
        readonly List<Keyword> _k = new List<Keyword>();
        string _default;
        public int Count => _k.Count;
        public Keyword this[int i] => _k[i];
        public void Add(string globalName) => Add(globalName, globalName, globalName);
        public void Add(string globalName, string localName) => Add(globalName, localName, localName);
        /// <summary>
        /// The visible and enabled arguments are ignored in this stub, so every keyword is listed
        /// by GetDisplayString and can be matched, unlike AutoCAD, which leaves hidden keywords out
        /// of the listed choices.
        /// </summary>
        public void Add(string globalName, string localName, string displayName, bool visible = true, bool enabled = true)
            => _k.Add(new Keyword(globalName, localName, displayName));
        public void Clear() => _k.Clear();
        /// <summary>The keyword Enter gives; it must be one of the collection's.</summary>
        public string Default
        {
            get => _default;
            set
            {
                if (value != null && !_k.Any(k => k.GlobalName == value || k.LocalName == value))
                    throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "default keyword not in the collection");
                _default = value;
            }
        }
        public string GetDisplayString(bool showNoDefault) => _k.Count == 0 ? "" : "[" + string.Join("/", _k.Select(k => k.DisplayName)) + "]";
        /// <summary>An exact name, else the one keyword that the text begins, case-insensitive.</summary>
        internal Keyword Match(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var exact = _k.FirstOrDefault(k => string.Equals(k.LocalName, text, StringComparison.OrdinalIgnoreCase)
                                            || string.Equals(k.GlobalName, text, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
            var pre = _k.Where(k => k.LocalName.StartsWith(text, StringComparison.OrdinalIgnoreCase)).ToList();
            return pre.Count == 1 ? pre[0] : null;
        }
        public IEnumerator<Keyword> GetEnumerator() => _k.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class PromptOptions
    {
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AppendKeywordsToMessage { get; set; } = true;
        protected PromptOptions(string message) { Message = message; }
        protected PromptOptions(string messageAndKeywords, string globalKeywords) { SetMessageAndKeywords(messageAndKeywords, globalKeywords); }
        public void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
        {
            Message = messageAndKeywords;
            AppendKeywordsToMessage = false;
            Keywords.Clear();
            foreach (var k in (globalKeywords ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) Keywords.Add(k);
        }
        internal virtual string DefaultText => null;
        internal string Display()
        {
            string m = Message ?? "";
            if (AppendKeywordsToMessage && Keywords.Count > 0)
            {
                string t = m.TrimEnd();
                bool colon = t.EndsWith(":");
                if (colon) t = t.Substring(0, t.Length - 1).TrimEnd();
                m = t + " " + Keywords.GetDisplayString(false) + (colon ? ": " : " ");
            }
            if (DefaultText != null && !m.Contains("<"))
            {
                string t = m.TrimEnd();
                bool colon = t.EndsWith(":");
                if (colon) t = t.Substring(0, t.Length - 1).TrimEnd();
                m = t + " <" + DefaultText + ">" + (colon ? ": " : " ");
            }
            return m;
        }
    }

    public abstract class PromptEditorOptions : PromptOptions
    {
        protected PromptEditorOptions(string message) : base(message) { }
        protected PromptEditorOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords) { }
    }

    public abstract class PromptCornerOptionsBase : PromptEditorOptions
    {
        public bool AllowNone { get; set; }
        public Point3d BasePoint { get; set; }
        public bool AllowArbitraryInput { get; set; }
        protected PromptCornerOptionsBase(string m) : base(m) { }
        protected PromptCornerOptionsBase(string m, string k) : base(m, k) { }
    }

    public class PromptPointOptions : PromptCornerOptionsBase
    {
        public bool UseBasePoint { get; set; }
        public PromptPointOptions(string message) : base(message) { }
        public PromptPointOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords) { }
    }

    public class PromptCornerOptions : PromptCornerOptionsBase
    {
        public PromptCornerOptions(string message, Point3d basePoint) : base(message) { BasePoint = basePoint; }
    }

    public abstract class PromptNumericalOptions : PromptEditorOptions
    {
        public bool AllowNone { get; set; }
        public bool AllowNegative { get; set; } = true;
        public bool AllowZero { get; set; } = true;
        public bool UseDefaultValue { get; set; }
        public bool AllowArbitraryInput { get; set; }
        protected PromptNumericalOptions(string m) : base(m) { }
        protected PromptNumericalOptions(string m, string k) : base(m, k) { }
    }

    public class PromptDoubleOptions : PromptNumericalOptions
    {
        public double DefaultValue { get; set; }
        public PromptDoubleOptions(string message) : base(message) { }
        public PromptDoubleOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords) { }
        internal override string DefaultText => UseDefaultValue ? Fmt.N(DefaultValue) : null;
    }

    public class PromptAngleOptions : PromptDoubleOptions
    {
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public PromptAngleOptions(string message) : base(message) { }
        public PromptAngleOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords) { }
        internal override string DefaultText => UseDefaultValue ? Fmt.N(DefaultValue * 180 / Math.PI) : null;
    }

    public class PromptIntegerOptions : PromptNumericalOptions
    {
        public int DefaultValue { get; set; }
        public int LowerLimit { get; set; } = int.MinValue;
        public int UpperLimit { get; set; } = int.MaxValue;
        public PromptIntegerOptions(string message) : base(message) { }
        public PromptIntegerOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords) { }
        public PromptIntegerOptions(string message, int defaultValue, int lowerLimit, int upperLimit) : base(message)
        { DefaultValue = defaultValue; UseDefaultValue = true; LowerLimit = lowerLimit; UpperLimit = upperLimit; }
        internal override string DefaultText => UseDefaultValue ? DefaultValue.ToString(CultureInfo.InvariantCulture) : null;
    }

    public class PromptKeywordOptions : PromptOptions
    {
        public bool AllowNone { get; set; }
        public bool AllowArbitraryInput { get; set; }
        public PromptKeywordOptions(string message) : base(message) { }
        public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords) { }
        internal override string DefaultText => Keywords.Default;
    }

    public class PromptStringOptions : PromptEditorOptions
    {
        public bool AllowSpaces { get; set; }
        public string DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
        public PromptStringOptions(string message) : base(message) { }
        internal override string DefaultText => UseDefaultValue ? DefaultValue : null;
    }

    public class PromptEntityOptions : PromptEditorOptions
    {
        public bool AllowNone { get; set; }
        internal string RejectMessage = "\nObject is not of an allowed type.";
        internal readonly List<(Type type, bool exact)> Allowed = new List<(Type, bool)>();
        public PromptEntityOptions(string message) : base(message) { }
        public PromptEntityOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords) { }
        public void SetRejectMessage(string message) => RejectMessage = message;
        /// <summary>
        /// A reject message of the stub's own is in place from the start, so AddAllowedClass works
        /// without a SetRejectMessage call first; AutoCAD throws when AddAllowedClass comes before
        /// SetRejectMessage.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) => Allowed.Add((type, exactMatch));
        internal bool Accepts(DBObject o) => Allowed.Count == 0
            || Allowed.Any(a => a.exact ? o.GetType() == a.type : a.type.IsInstanceOfType(o));
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
        public bool SingleOnly { get; set; }
        /// <summary>
        /// AllowDuplicates is never read in this stub: GetSelection drops a second pick of the same
        /// entity even when it is true, unlike AutoCAD, which keeps duplicates when it is set.
        /// </summary>
        public bool AllowDuplicates { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
    }

    public class PromptOpenFileOptions : PromptEditorOptions
    {
        public string Filter { get; set; }
        public PromptOpenFileOptions(string message) : base(message) { }
    }

    public class PromptResult
    {
        public PromptStatus Status { get; }
        public string StringResult { get; }
        internal PromptResult(PromptStatus s, string r) { Status = s; StringResult = r; }
        public override string ToString() => Status + " " + StringResult;
    }

    public class PromptPointResult : PromptResult
    {
        public Point3d Value { get; }
        internal PromptPointResult(PromptStatus s, string r, Point3d v = default) : base(s, r) { Value = v; }
    }

    public class PromptDoubleResult : PromptResult
    {
        public double Value { get; }
        internal PromptDoubleResult(PromptStatus s, string r, double v = 0) : base(s, r) { Value = v; }
    }

    public class PromptIntegerResult : PromptResult
    {
        public int Value { get; }
        internal PromptIntegerResult(PromptStatus s, string r, int v = 0) : base(s, r) { Value = v; }
    }

    public class PromptEntityResult : PromptResult
    {
        public ObjectId ObjectId { get; }
        public Point3d PickedPoint { get; }
        internal PromptEntityResult(PromptStatus s, string r, ObjectId id = default, Point3d p = default) : base(s, r) { ObjectId = id; PickedPoint = p; }
    }

    public class PromptFileNameResult : PromptResult
    {
        internal PromptFileNameResult(PromptStatus s, string r) : base(s, r) { }
    }

    public class PromptSelectionResult
    {
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
        internal PromptSelectionResult(PromptStatus s, SelectionSet v) { Status = s; Value = v; }
    }

    public class SelectedObject
    {
        public ObjectId ObjectId { get; }
        internal SelectedObject(ObjectId id) { ObjectId = id; }
    }

    public class SelectionSet : IEnumerable<SelectedObject>
    {
        readonly List<ObjectId> _ids;
        internal SelectionSet(IEnumerable<ObjectId> ids) { _ids = ids.ToList(); }
        public int Count => _ids.Count;
        public SelectedObject this[int i] => new SelectedObject(_ids[i]);
        public ObjectId[] GetObjectIds() => _ids.ToArray();
        public IEnumerator<SelectedObject> GetEnumerator() => _ids.Select(i => new SelectedObject(i)).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A DXF filter list: 0 type, 8 layer, 2 block name, 62 colour, 1001 XData application;
    /// -4 operators &lt;OR OR&gt; &lt;AND AND&gt; &lt;NOT NOT&gt;. Strings take * and ? wildcards and comma lists.</summary>
    public class SelectionFilter
    {
        readonly TypedValue[] _v;
        public SelectionFilter(TypedValue[] value) { _v = value ?? new TypedValue[0]; }

        internal bool Matches(Entity e)
        {
            int i = 0;
            return Group(e, ref i, "AND", null);
        }
        bool Group(Entity e, ref int i, string op, string close)
        {
            var results = new List<bool>();
            while (i < _v.Length)
            {
                var tv = _v[i++];
                if (tv.TypeCode == -4)
                {
                    string s = ((string)tv.Value).Trim().ToUpperInvariant();
                    if (s.StartsWith("<")) { results.Add(Group(e, ref i, s.Substring(1), s.Substring(1) + ">")); continue; }
                    if (s == close) break;
                    continue;
                }
                results.Add(Test(e, tv));
            }
            switch (op)
            {
                case "OR": return results.Any(r => r);
                case "NOT": return !results.All(r => r);
                case "XOR": return results.Count(r => r) == 1;
                default: return results.All(r => r);
            }
        }
        static bool Test(Entity e, TypedValue tv)
        {
            switch (tv.TypeCode)
            {
                case 0: return Wild(e.DxfTypeName, tv.Value as string);
                case 8: return Wild(e.Layer, tv.Value as string);
                case 2: return e is BlockReference br && Wild(br.Name, tv.Value as string);
                case 62: return e.ColorIndex == Convert.ToInt32(tv.Value);
                case 1001: return e.XData != null && e.XData.AsArray().Any(x => x.TypeCode == 1001 && Wild((string)x.Value, tv.Value as string));
                // Any group code other than 0, 8, 2, 62 and 1001 matches every entity in this
                // stub, unlike AutoCAD, which compares the value with the entity's own data for
                // that code.
                default: return true;
            }
        }
        internal static bool Wild(string text, string pattern)
        {
            if (pattern == null) return false;
            foreach (var p in pattern.Split(','))
            {
                // Only * and ? act as wildcards in this stub; characters such as #, @, ~ and [ ]
                // match only themselves, unlike AutoCAD's wildcard matching, which gives them
                // special meanings.
                string rx = "^" + System.Text.RegularExpressions.Regex.Escape(p.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                if (System.Text.RegularExpressions.Regex.IsMatch(text ?? "", rx, System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return true;
            }
            return false;
        }
    }

    public partial class Editor
    {
        readonly Document _doc;
        readonly Func<string> _read;
        readonly TextWriter _out;
        Point3d _last;
        internal Editor(Document doc, Func<string> readLine, TextWriter output) { _doc = doc; _read = readLine; _out = output; }

        public Document Document => _doc;
        /// <summary>
        /// In this stub the matrix is only stored and read back, unlike AutoCAD, where setting it
        /// makes it the current UCS.
        /// </summary>
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        public void WriteMessage(string message) => _out.Write(message);
        public void WriteMessage(string format, params object[] args) => _out.Write(args == null || args.Length == 0 ? format : string.Format(format, args));
        /// <summary>
        /// Has an empty body in this stub, unlike AutoCAD, which redraws the display.
        /// </summary>
        public void UpdateScreen() { }

        /// <summary>Echoes the prompt, reads the answer line and echoes it; null means the script ended (Esc).</summary>
        string Ask(string prompt)
        {
            _out.Write(prompt);
            string line = _read();
            _out.WriteLine(line ?? "*Cancel*");
            if (line == null || line.Trim() == "*Cancel*") return null;
            return line;
        }
        void Reject(string msg) => _out.Write(msg.StartsWith("\n") ? msg : "\n" + msg);

        internal bool TryPoint(string s, out Point3d p)
        {
            p = default;
            s = s.Trim();
            bool rel = s.StartsWith("@");
            if (rel) s = s.Substring(1);
            var parts = s.Split(',');
            if (parts.Length < 2 || parts.Length > 3) return false;
            var v = new double[3];
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
            p = new Point3d(v);
            if (rel) p = _last + p.GetAsVector();
            return true;
        }
        static bool TryNum(string s, out double d) => double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d);

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));
        public PromptPointResult GetPoint(PromptPointOptions o) => PointPrompt(o, o.AllowNone);
        public PromptPointResult GetCorner(PromptCornerOptions o) => PointPrompt(o, o.AllowNone);
        public PromptPointResult GetCorner(string message, Point3d basePoint) => GetCorner(new PromptCornerOptions(message, basePoint));

        PromptPointResult PointPrompt(PromptOptions o, bool allowNone)
        {
            string prompt = o.Display();
            while (true)
            {
                string s = Ask(prompt);
                if (s == null) return new PromptPointResult(PromptStatus.Cancel, null);
                if (s.Trim().Length == 0) return new PromptPointResult(PromptStatus.None, "");
                var kw = o.Keywords.Match(s.Trim());
                if (kw != null) return new PromptPointResult(PromptStatus.Keyword, kw.GlobalName);
                if (TryPoint(s, out Point3d p)) { _last = p; return new PromptPointResult(PromptStatus.OK, null, p); }
                Reject("Invalid point.");
                prompt = o.Display();
            }
        }

        public PromptDoubleResult GetDouble(string message) => GetDouble(new PromptDoubleOptions(message));
        public PromptDoubleResult GetDouble(PromptDoubleOptions o) => Numeric(o, x => x, () => o.DefaultValue);
        public PromptDoubleResult GetAngle(string message) => GetAngle(new PromptAngleOptions(message));
        /// <summary>The answer is in degrees; the result in radians.</summary>
        public PromptDoubleResult GetAngle(PromptAngleOptions o) => Numeric(o, x => x * Math.PI / 180, () => o.DefaultValue,
            o.UseBasePoint ? p => Seg.Norm(Math.Atan2(p.Y - o.BasePoint.Y, p.X - o.BasePoint.X)) : (Func<Point3d, double>)null);

        /// <summary>A number, or (where the prompt has a base point) a picked point measured from it.</summary>
        PromptDoubleResult Numeric(PromptNumericalOptions o, Func<double, double> conv, Func<double> def, Func<Point3d, double> fromPoint = null)
        {
            while (true)
            {
                string s = Ask(o.Display());
                if (s == null) return new PromptDoubleResult(PromptStatus.Cancel, null);
                if (s.Trim().Length == 0)
                    return o.UseDefaultValue ? new PromptDoubleResult(PromptStatus.OK, null, def())
                                             : new PromptDoubleResult(PromptStatus.None, "");
                var kw = o.Keywords.Match(s.Trim());
                if (kw != null) return new PromptDoubleResult(PromptStatus.Keyword, kw.GlobalName);
                if (fromPoint != null && s.Contains(",") && TryPoint(s, out Point3d pick)) { _last = pick; return new PromptDoubleResult(PromptStatus.OK, null, fromPoint(pick)); }
                if (!TryNum(s, out double d)) { Reject("Requires numeric value."); continue; }
                if (d < 0 && !o.AllowNegative) { Reject("Value must be positive."); continue; }
                if (d == 0 && !o.AllowZero) { Reject("Value must be nonzero."); continue; }
                return new PromptDoubleResult(PromptStatus.OK, null, conv(d));
            }
        }

        public PromptIntegerResult GetInteger(string message) => GetInteger(new PromptIntegerOptions(message));
        public PromptIntegerResult GetInteger(PromptIntegerOptions o)
        {
            while (true)
            {
                string s = Ask(o.Display());
                if (s == null) return new PromptIntegerResult(PromptStatus.Cancel, null);
                if (s.Trim().Length == 0)
                    return o.UseDefaultValue ? new PromptIntegerResult(PromptStatus.OK, null, o.DefaultValue)
                                             : new PromptIntegerResult(PromptStatus.None, "");
                var kw = o.Keywords.Match(s.Trim());
                if (kw != null) return new PromptIntegerResult(PromptStatus.Keyword, kw.GlobalName);
                if (!int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) { Reject("Requires an integer value."); continue; }
                if (n < 0 && !o.AllowNegative) { Reject("Value must be positive."); continue; }
                if (n == 0 && !o.AllowZero) { Reject("Value must be nonzero."); continue; }
                if (n < o.LowerLimit || n > o.UpperLimit) { Reject($"Value must be between {o.LowerLimit} and {o.UpperLimit}."); continue; }
                return new PromptIntegerResult(PromptStatus.OK, null, n);
            }
        }

        public PromptResult GetKeywords(PromptKeywordOptions o)
        {
            while (true)
            {
                string s = Ask(o.Display());
                if (s == null) return new PromptResult(PromptStatus.Cancel, null);
                if (s.Trim().Length == 0)
                {
                    if (o.Keywords.Default != null) return new PromptResult(PromptStatus.OK, o.Keywords.Match(o.Keywords.Default)?.GlobalName ?? o.Keywords.Default);
                    if (o.AllowNone) return new PromptResult(PromptStatus.None, "");
                    Reject("Invalid option keyword.");
                    continue;
                }
                var kw = o.Keywords.Match(s.Trim());
                if (kw != null) return new PromptResult(PromptStatus.OK, kw.GlobalName);
                if (o.AllowArbitraryInput) return new PromptResult(PromptStatus.OK, s.Trim());
                Reject("Invalid option keyword.");
            }
        }

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));
        public PromptResult GetString(PromptStringOptions o)
        {
            string s = Ask(o.Display());
            if (s == null) return new PromptResult(PromptStatus.Cancel, null);
            if (s.Length == 0 && o.UseDefaultValue) return new PromptResult(PromptStatus.OK, o.DefaultValue ?? "");
            if (!o.AllowSpaces) { s = s.Trim(); int sp = s.IndexOf(' '); if (sp >= 0) s = s.Substring(0, sp); }
            var kw = o.Keywords.Match(s.Trim());
            if (kw != null) return new PromptResult(PromptStatus.Keyword, kw.GlobalName);
            return new PromptResult(PromptStatus.OK, s);
        }

        /// <summary>The file name is typed at the command line, as AutoCAD takes it when FILEDIA is 0.</summary>
        public PromptFileNameResult GetFileNameForOpen(PromptOpenFileOptions o)
        {
            string s = Ask(o.Display());
            if (s == null) return new PromptFileNameResult(PromptStatus.Cancel, null);
            s = s.Trim().Trim('"');
            return s.Length == 0 ? new PromptFileNameResult(PromptStatus.None, "") : new PromptFileNameResult(PromptStatus.OK, s);
        }
        public PromptFileNameResult GetFileNameForOpen(string message) => GetFileNameForOpen(new PromptOpenFileOptions(message));

        // ---------------- picking ----------------

        /// <summary>Pick aperture in drawing units: the PICKBOX variable of the console (default 0.5).</summary>
        double Aperture => Convert.ToDouble(SystemVariables.Get("PICKBOX") ?? 0.5, CultureInfo.InvariantCulture);

        IEnumerable<Entity> SpaceEntities()
        {
            var db = _doc.Database;
            var space = (BlockTableRecord)db.CurrentSpaceId.GetObjectInternal();
            return space.Entities().Where(e => !e.IsErased);
        }

        Entity Nearest(Point3d p, Func<Entity, bool> ok)
        {
            Entity best = null; double bd = double.MaxValue;
            foreach (var e in SpaceEntities())
            {
                if (!ok(e)) continue;
                double d;
                try { d = e.PickDistance(p); } catch { continue; }
                if (d <= bd) { bd = d; best = e; }   // on a tie the later (top-most) entity wins
            }
            return bd <= Aperture ? best : null;
        }

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));
        public PromptEntityResult GetEntity(PromptEntityOptions o)
        {
            while (true)
            {
                string s = Ask(o.Display());
                if (s == null) return new PromptEntityResult(PromptStatus.Cancel, null);
                if (s.Trim().Length == 0) return new PromptEntityResult(PromptStatus.None, "");
                var kw = o.Keywords.Match(s.Trim());
                if (kw != null) return new PromptEntityResult(PromptStatus.Keyword, kw.GlobalName);
                if (!TryPoint(s, out Point3d p)) { Reject("Invalid point."); continue; }
                _last = p;
                var e = Nearest(p, x => true);
                if (e == null) { Reject("Nothing selected."); continue; }
                if (!o.Accepts(e)) { Reject(o.RejectMessage); continue; }
                return new PromptEntityResult(PromptStatus.OK, null, e.ObjectId, p);
            }
        }

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);
        public PromptSelectionResult GetSelection(SelectionFilter filter) => GetSelection(new PromptSelectionOptions(), filter);
        public PromptSelectionResult GetSelection(PromptSelectionOptions o) => GetSelection(o, null);
        /// <summary>ALL, L (the last entity) or points separated by spaces, each picking the nearest entity.</summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions o, SelectionFilter filter)
        {
            while (true)
            {
                string s = Ask(o.MessageForAdding ?? "\nSelect objects: ");
                if (s == null) return new PromptSelectionResult(PromptStatus.Cancel, null);
                s = s.Trim();
                if (s.Length == 0) return new PromptSelectionResult(PromptStatus.None, null);
                var kw = o.Keywords.Match(s);
                if (kw != null) return new PromptSelectionResult(PromptStatus.Keyword, null);
                var ids = new List<ObjectId>();
                bool bad = false;
                if (s.Equals("ALL", StringComparison.OrdinalIgnoreCase))
                    ids.AddRange(SpaceEntities().Where(e => filter == null || filter.Matches(e)).Select(e => e.ObjectId));
                else if (s.Equals("L", StringComparison.OrdinalIgnoreCase))
                {
                    var last = SpaceEntities().LastOrDefault();
                    if (last != null && (filter == null || filter.Matches(last))) ids.Add(last.ObjectId);
                }
                else
                    foreach (var tok in s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (!TryPoint(tok, out Point3d p)) { bad = true; break; }
                        _last = p;
                        var e = Nearest(p, x => filter == null || filter.Matches(x));
                        if (e != null && !ids.Contains(e.ObjectId)) ids.Add(e.ObjectId);
                        if (o.SingleOnly) break;
                    }
                if (bad) { Reject("Invalid selection."); continue; }
                _out.Write($"\n{ids.Count} found");
                if (ids.Count == 0) return new PromptSelectionResult(PromptStatus.Error, null);
                return new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
            }
        }

        public PromptSelectionResult SelectAll() => SelectAll(null);
        public PromptSelectionResult SelectAll(SelectionFilter filter)
        {
            var ids = SpaceEntities().Where(e => filter == null || filter.Matches(e)).Select(e => e.ObjectId).ToList();
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null)
                                  : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }
        /// <summary>The console has no pick-first set.</summary>
        public PromptSelectionResult SelectImplied() => new PromptSelectionResult(PromptStatus.Error, null);
    }
}
