// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): symbol tables and their records
// (blocks, layers, text styles, linetypes, registered applications, dimension styles), dictionaries and
// Xrecords. AutoCAD cannot run here; this is not Autodesk's code.
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Lookups here pass over erased records, so Has, the name indexer and enumeration skip them,
    /// whereas AutoCAD's SymbolTable.Has and indexer can still find an erased record with that
    /// name.
    /// </summary>
    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        internal readonly List<SymbolTableRecord> Records = new List<SymbolTableRecord>();
        SymbolTableRecord Find(string name) => Records.FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        public bool Has(string name) => Find(name) != null;
        public bool Has(ObjectId id) => id.Obj is SymbolTableRecord r && Records.Contains(r) && !r.IsErased;
        public ObjectId this[string name] => Find(name)?.ObjectId ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound, name);
        public ObjectId Add(SymbolTableRecord record)
        {
            if (Database == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            bool special = record is BlockTableRecord && record.Name.StartsWith("*");
            if (!special) SymbolUtilityServices.ValidateSymbolName(record.Name, false);
            if (Has(record.Name) && !(special && record.Name.Length == 2))
                throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, record.Name);
            if (record.Name.StartsWith("*") && record is BlockTableRecord b && (b.Name == "*U" || b.Name == "*u"))
                b.Name = "*U" + (Records.Count(r => r.Name.StartsWith("*U", StringComparison.OrdinalIgnoreCase)) + 1);
            Records.Add(record);
            Database.Register(record, this);
            return record.ObjectId;
        }
        internal override void AttachLoaded(DBObject child, string key) { if (child is SymbolTableRecord r) Records.Add(r); else base.AttachLoaded(child, key); }
        internal override IEnumerable<DBObject> OwnedObjects() => base.OwnedObjects().Concat(Records);
        internal override void RemoveOwned(DBObject child) { base.RemoveOwned(child); Records.Remove(child as SymbolTableRecord); }
        public IEnumerator<ObjectId> GetEnumerator() => Records.Where(r => !r.IsErased).Select(r => r.ObjectId).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class SymbolTableRecord : DBObject
    {
        string _name = "";
        public string Name
        {
            get => _name;
            set
            {
                if (OwnerObj is SymbolTable t && !string.Equals(_name, value, StringComparison.OrdinalIgnoreCase) && t.Has(value))
                    throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, value);
                _name = value;
            }
        }
        internal override void Fields(Filer f) { f.Str("name", ref _name); }
    }

    public sealed class BlockTable : SymbolTable { }
    public sealed class LayerTable : SymbolTable { }
    public sealed class TextStyleTable : SymbolTable { }
    public sealed class LinetypeTable : SymbolTable { }
    public sealed class RegAppTable : SymbolTable { }
    public sealed class DimStyleTable : SymbolTable { }
    public sealed class RegAppTableRecord : SymbolTableRecord { }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        Color _color = Color.FromColorIndex(ColorMethod.ByAci, 7);
        ObjectId _lt;
        int _lw = (int)LineWeight.ByLineWeightDefault;
        bool _frozen, _off, _locked, _plot = true;
        string _desc = "";
        public Color Color { get => _color; set => _color = value; }
        public ObjectId LinetypeObjectId { get => _lt.IsNull && Database != null ? Database.ContinuousLinetype : _lt; set => _lt = value; }
        public LineWeight LineWeight { get => (LineWeight)_lw; set => _lw = (int)value; }
        public bool IsFrozen { get => _frozen; set => _frozen = value; }
        public bool IsOff { get => _off; set => _off = value; }
        public bool IsLocked { get => _locked; set => _locked = value; }
        public bool IsPlottable { get => _plot; set => _plot = value; }
        public string Description { get => _desc; set => _desc = value ?? ""; }
        internal override void Fields(Filer f)
        {
            base.Fields(f);
            f.Color("color", ref _color, 7); f.Id("ltype", ref _lt); f.Int("lw", ref _lw, -3);
            f.Bool("frozen", ref _frozen); f.Bool("off", ref _off); f.Bool("locked", ref _locked); f.Bool("plot", ref _plot, true);
            f.Str("desc", ref _desc);
        }
    }

    public sealed class TextStyleTableRecord : SymbolTableRecord
    {
        /// <summary>
        /// Text size, width factor, oblique angle and big font are stored and filed but have no
        /// public property here, unlike AutoCAD's record, which exposes them as TextSize, XScale,
        /// ObliquingAngle and BigFontFileName.
        /// </summary>
        string _file = "", _big = "";
        double _height, _width = 1, _oblique;
        public string FileName { get => _file; set => _file = value ?? ""; }
        internal override void Fields(Filer f)
        {
            base.Fields(f);
            f.Str("file", ref _file); f.Str("bigfont", ref _big); f.Dbl("height", ref _height); f.Dbl("width", ref _width, 1); f.Dbl("oblique", ref _oblique);
        }
    }

    public sealed class LinetypeTableRecord : SymbolTableRecord
    {
        string _comments = "", _dashes = "";
        public string Comments { get => _comments; set => _comments = value ?? ""; }
        /// <summary>Dash lengths, positive dash, negative gap, 0 dot.</summary>
        internal double[] Dashes
        {
            get => _dashes.Length == 0 ? new double[0] : _dashes.Split(';').Select(s => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            set => _dashes = string.Join(";", value.Select(Fmt.N));
        }
        internal override void Fields(Filer f) { base.Fields(f); f.Str("desc", ref _comments); f.Str("dashes", ref _dashes); }
    }

    public sealed class DimStyleTableRecord : SymbolTableRecord
    {
        /// <summary>
        /// Only these four dimension variables exist on this stub's record, while AutoCAD's
        /// DimStyleTableRecord carries the full set of dimension variables.
        /// </summary>
        double _dimscale = 1, _dimtxt = 2.5, _dimasz = 2.5;
        int _dimdec = 2;
        public double Dimscale { get => _dimscale; set => _dimscale = value; }
        public double Dimtxt { get => _dimtxt; set => _dimtxt = value; }
        public double Dimasz { get => _dimasz; set => _dimasz = value; }
        public int Dimdec { get => _dimdec; set => _dimdec = value; }
        internal override void Fields(Filer f)
        { base.Fields(f); f.Dbl("dimscale", ref _dimscale, 1); f.Dbl("dimtxt", ref _dimtxt, 2.5); f.Dbl("dimasz", ref _dimasz, 2.5); f.Int("dimdec", ref _dimdec, 2); }
    }

    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        internal List<Entity> EntityList = new List<Entity>();
        Point3d _origin;
        string _comments = "";
        int _units;
        bool _explodable = true;
        public Point3d Origin { get => _origin; set => _origin = value; }
        public string Comments { get => _comments; set => _comments = value ?? ""; }
        public UnitsValue Units { get => (UnitsValue)_units; set => _units = (int)value; }
        public bool IsLayout => Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase) || Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Always false here, even for blocks that AutoCAD would report as dynamic.
        /// </summary>
        public bool IsDynamicBlock => false;
        public bool HasAttributeDefinitions => EntityList.Any(e => !e.IsErased && e is AttributeDefinition);
        public ObjectId LayoutId { get; internal set; }

        public ObjectId AppendEntity(Entity entity)
        {
            if (Database == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            if (entity.Database != null) throw new Runtime.Exception(ErrorStatus.InvalidInput, "entity is already in a database");
            entity.ApplyDefaults(Database);
            EntityList.Add(entity);
            Database.Register(entity, this);
            return entity.ObjectId;
        }
        internal override void AttachLoaded(DBObject child, string key) { if (child is Entity e) EntityList.Add(e); else base.AttachLoaded(child, key); }
        internal IEnumerable<Entity> Entities() => EntityList.ToList();
        internal override IEnumerable<DBObject> OwnedObjects() => base.OwnedObjects().Concat(EntityList);
        internal override void CloneFixup() { EntityList = new List<Entity>(); LayoutId = ObjectId.Null; }
        internal override void RemoveOwned(DBObject child) { base.RemoveOwned(child); EntityList.Remove(child as Entity); }
        public IEnumerator<ObjectId> GetEnumerator() => EntityList.Where(e => !e.IsErased).Select(e => e.ObjectId).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        internal override void Fields(Filer f)
        {
            base.Fields(f);
            f.Pt("origin", ref _origin); f.Str("comments", ref _comments); f.Int("units", ref _units); f.Bool("explodable", ref _explodable, true);
        }
    }

    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        internal readonly List<KeyValuePair<string, DBObject>> Entries = new List<KeyValuePair<string, DBObject>>();
        int Index(string key) => Entries.FindIndex(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase) && !e.Value.IsErased);
        public int Count => Entries.Count(e => !e.Value.IsErased);
        public bool Contains(string key) => Index(key) >= 0;
        public bool Contains(ObjectId id) => Entries.Any(e => e.Value == id.Obj && !e.Value.IsErased);
        public ObjectId GetAt(string key) => Index(key) is int i && i >= 0 ? Entries[i].Value.ObjectId : throw new Runtime.Exception(ErrorStatus.KeyNotFound, key);
        public string NameAt(ObjectId id) => Entries.FirstOrDefault(e => e.Value == id.Obj).Key;
        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            if (Database == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            if (searchKey == "*")
            {   // an anonymous entry: the next free "*A<n>"
                int n = 1;
                while (Index("*A" + n) >= 0) n++;
                searchKey = "*A" + n;
            }
            int i = Index(searchKey);
            if (i >= 0)
            {
                var old = Entries[i].Value;
                if (old == newValue) return newValue.ObjectId;
                Entries.RemoveAt(i);
                if (old.Database != null) old.Erase();
            }
            Entries.Add(new KeyValuePair<string, DBObject>(searchKey, newValue));
            if (newValue.Database == null) Database.Register(newValue, this);
            else newValue.OwnerObj = this;
            return newValue.ObjectId;
        }
        public void Remove(string key)
        {
            int i = Index(key);
            if (i < 0) throw new Runtime.Exception(ErrorStatus.KeyNotFound, key);
            Entries.RemoveAt(i);
        }
        public void Remove(ObjectId id) => Entries.RemoveAll(e => e.Value == id.Obj);
        internal override void AttachLoaded(DBObject child, string key)
        { if (key != null) Entries.Add(new KeyValuePair<string, DBObject>(key, child)); else base.AttachLoaded(child, key); }
        internal override IEnumerable<DBObject> OwnedObjects() => base.OwnedObjects().Concat(Entries.Select(e => e.Value).Where(v => v.OwnerObj == this));
        internal override void RemoveOwned(DBObject child) { base.RemoveOwned(child); Entries.RemoveAll(e => e.Value == child); }
        public IEnumerator<DBDictionaryEntry> GetEnumerator() =>
            Entries.Where(e => !e.Value.IsErased).Select(e => new DBDictionaryEntry(e.Key, e.Value.ObjectId)).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        internal override string DxfTypeName => "DICTIONARY";
    }

    public struct DBDictionaryEntry
    {
        public string Key { get; }
        public ObjectId Value { get; }
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
    }

    public sealed class Xrecord : DBObject
    {
        List<TypedValue> _data = new List<TypedValue>();
        public ResultBuffer Data
        {
            get => _data.Count == 0 ? null : new ResultBuffer(_data.ToArray());
            set => _data = value?.AsArray().ToList() ?? new List<TypedValue>();
        }
        internal override string DxfTypeName => "XRECORD";
        internal override void CloneFixup() { _data = new List<TypedValue>(_data); }
        internal override void Fields(Filer f) => f.Values("data", ref _data);
    }
}
