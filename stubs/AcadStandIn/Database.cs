// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): the drawing database, object ids,
// handles and transactions. AutoCAD cannot run here; this is not Autodesk's code.
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }
    public enum DwgVersion { Current = 33, AC1015 = 23, AC1021 = 27, AC1024 = 29, AC1027 = 31, AC1032 = 33, Newest = 33 }
    public enum FileOpenMode { OpenForReadAndReadShare = 1, OpenForReadAndWriteNoShare = 2, OpenForReadAndAllShare = 3, OpenTryForReadShare = 4 }
    public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7 }
    public enum DuplicateRecordCloning { NotApplicable = 0, Ignore = 1, Replace = 2, Xref = 3, MangleName = 4, UnmangleName = 5 }

    public struct Handle : IEquatable<Handle>
    {
        public long Value { get; }
        public Handle(long value) { Value = value; }
        public bool Equals(Handle h) => h.Value == Value;
        public override bool Equals(object o) => o is Handle h && Equals(h);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(Handle a, Handle b) => a.Value == b.Value;
        public static bool operator !=(Handle a, Handle b) => a.Value != b.Value;
        public override string ToString() => Value.ToString("X");
    }

    public class RXClass
    {
        public string Name { get; }
        public string DxfName { get; }
        internal Type Type { get; }
        RXClass(Type t, string dxf) { Type = t; Name = "AcDb" + t.Name; DxfName = dxf; }
        static readonly Dictionary<Type, RXClass> Cache = new Dictionary<Type, RXClass>();
        public static RXClass GetClass(Type t)
        {
            lock (Cache)
            {
                if (!Cache.TryGetValue(t, out var c))
                {
                    string dxf = t.IsAbstract ? t.Name.ToUpperInvariant()
                        : ((DBObject)Activator.CreateInstance(t, true)).DxfTypeName;
                    Cache[t] = c = new RXClass(t, dxf);
                }
                return c;
            }
        }
        public override string ToString() => Name;
    }

    /// <summary>Names one object of a database; Null when it names none.</summary>
    public struct ObjectId : IEquatable<ObjectId>, IComparable<ObjectId>
    {
        internal readonly DBObject Obj;
        internal ObjectId(DBObject o) { Obj = o; }
        public static ObjectId Null => default;
        public bool IsNull => Obj == null;
        public bool IsValid => Obj != null && Obj.Database != null;
        public bool IsErased => Obj != null && (Obj.IsErased || Obj.Database == null);
        public Handle Handle => Obj?.Handle ?? default;
        public Database Database => Obj?.Database;
        internal DBObject GetObjectInternal()
        {
            if (Obj == null) throw new Runtime.Exception(ErrorStatus.NullObjectId);
            if (Obj.Database == null) throw new Runtime.Exception(ErrorStatus.WasErased);
            return Obj;
        }
        /// <summary>
        /// This stub opens the object without any active transaction. AutoCAD's ObjectId.GetObject
        /// goes through the top transaction and throws when there is none.
        /// </summary>
        public DBObject GetObject(OpenMode mode) => GetObject(mode, false);
        public DBObject GetObject(OpenMode mode, bool openErased)
        {
            var o = GetObjectInternal();
            if (o.IsErased && !openErased) throw new Runtime.Exception(ErrorStatus.WasErased);
            o.IsWriteEnabled = mode == OpenMode.ForWrite;
            return o;
        }
        public DBObject Open(OpenMode mode) => GetObject(mode);
        public bool Equals(ObjectId o) => ReferenceEquals(o.Obj, Obj);
        public override bool Equals(object o) => o is ObjectId i && Equals(i);
        public override int GetHashCode() => Obj == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Obj);
        public int CompareTo(ObjectId o) => Handle.Value.CompareTo(o.Handle.Value);
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + (Obj == null ? "0" : Obj.Handle.Value.ToString()) + ")";
    }

    public class ObjectIdCollection : System.Collections.ObjectModel.Collection<ObjectId>
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) { foreach (var i in ids) Add(i); }
        public ObjectIdCollection(IEnumerable<ObjectId> ids) { foreach (var i in ids) Add(i); }
    }

    public class DBObjectCollection : System.Collections.ObjectModel.Collection<DBObject>, IDisposable
    {
        public void Dispose() { }
    }

    public class IdPair
    {
        public ObjectId Key { get; }
        public ObjectId Value { get; }
        public bool IsCloned { get; }
        public bool IsPrimary { get; }
        internal IdPair(ObjectId k, ObjectId v, bool primary) { Key = k; Value = v; IsCloned = true; IsPrimary = primary; }
    }

    public class IdMapping : IEnumerable<IdPair>, IDisposable
    {
        internal readonly Dictionary<DBObject, DBObject> Map = new Dictionary<DBObject, DBObject>();
        internal readonly HashSet<DBObject> Primary = new HashSet<DBObject>();
        public IdPair this[ObjectId key] => Map.TryGetValue(key.Obj, out var v) ? new IdPair(key, v.ObjectId, Primary.Contains(key.Obj))
                                                                                  : throw new Runtime.Exception(ErrorStatus.KeyNotFound);
        public bool Contains(ObjectId key) => key.Obj != null && Map.ContainsKey(key.Obj);
        public IEnumerator<IdPair> GetEnumerator() => Map.Select(kv => new IdPair(kv.Key.ObjectId, kv.Value.ObjectId, Primary.Contains(kv.Key))).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public class Transaction : IDisposable
    {
        readonly TransactionManager _tm;
        internal readonly List<DBObject> Added = new List<DBObject>();
        bool _done;
        internal Transaction(TransactionManager tm) { _tm = tm; }
        public TransactionManager TransactionManager => _tm;
        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);
        /// <summary>
        /// In this stub, forceOpenOnLockedLayer is ignored and nothing checks for locked layers.
        /// AutoCAD refuses to open an entity on a locked layer for write unless this flag is true.
        /// The object is also not recorded in the transaction here.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer) => id.GetObject(mode, openErased);
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add && obj.Database != null && !Added.Contains(obj)) Added.Add(obj);
        }
        public void Commit()
        {
            if (_done) throw new Runtime.Exception(ErrorStatus.NotApplicable, "transaction already ended");
            _done = true;
            _tm.End(this, true);
        }
        public void Abort() { if (!_done) { _done = true; _tm.End(this, false); } }
        public void Dispose() => Abort();
    }

    public sealed class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(TransactionManager tm) : base(tm) { }
    }

    public class TransactionManager
    {
        readonly Database _db;
        readonly List<Transaction> _stack = new List<Transaction>();
        internal TransactionManager(Database db) { _db = db; }
        public Transaction TopTransaction => _stack.LastOrDefault();
        public Transaction StartTransaction() { var t = new Transaction(this); _stack.Add(t); return t; }
        public OpenCloseTransaction StartOpenCloseTransaction() { var t = new OpenCloseTransaction(this); _stack.Add(t); return t; }
        public DBObject GetObject(ObjectId id, OpenMode mode) => id.GetObject(mode);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => id.GetObject(mode, openErased);
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) => TopTransaction?.AddNewlyCreatedDBObject(obj, add);
        internal void NoteAppended(DBObject o) => TopTransaction?.Added.Add(o);
        internal void End(Transaction t, bool commit)
        {
            _stack.Remove(t);
            if (commit)
            {
                // a committed inner transaction hands its new objects to the outer one
                TopTransaction?.Added.AddRange(t.Added);
                return;
            }
            // Aborting here only takes out the objects added during the transaction. Changes made
            // to existing objects stay, while AutoCAD's Abort undoes every change to objects
            // opened in the transaction.
            for (int i = t.Added.Count - 1; i >= 0; i--) _db.Remove(t.Added[i]);
        }
    }

    public static class HostApplicationServices
    {
        static Database _working;
        public static Database WorkingDatabase
        {
            get => _working ?? ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
            set => _working = value;
        }
        public static HostApplicationServicesCurrent Current { get; } = new HostApplicationServicesCurrent();
    }

    public class HostApplicationServicesCurrent
    {
        /// <summary>Finds a support file in the given folders, the current folder or the host's folder.</summary>
        public string FindFile(string fileName, Database db, FindFileHint hint)
        {
            foreach (var dir in new[] { Path.GetDirectoryName(db?.Filename ?? "") ?? "", Environment.CurrentDirectory, AppDomain.CurrentDomain.BaseDirectory })
            {
                if (dir.Length == 0) continue;
                string p = Path.Combine(dir, fileName);
                if (File.Exists(p)) return p;
            }
            throw new Runtime.Exception(ErrorStatus.FileNotFound, fileName);
        }
    }
    public enum FindFileHint { Default = 0, FontFile = 1, CompiledShapeFile = 2, TrueTypeFontFile = 3, EmbeddedImageFile = 4, XRefDrawing = 5, PatternFile = 6, ArxApplication = 7, FontMapFile = 8, UnderlayFile = 9 }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) => db.ModelSpaceRecord.ObjectId;
        /// <summary>Throws when the name cannot be a symbol name (empty, too long or with &lt;&gt;/\":;?*|,=`).</summary>
        public static void ValidateSymbolName(string name, bool allowVerticalBar)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Length > 255 || name.IndexOfAny((allowVerticalBar ? "<>/\\\":;?*,=`" : "<>/\\\":;?*|,=`").ToCharArray()) >= 0)
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "invalid symbol name: " + name);
        }
    }
}
