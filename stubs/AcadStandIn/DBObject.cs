// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): the base object with handle, owner,
// XData, persistent reactors and extension dictionary; typed values and result buffers. AutoCAD cannot run
// here; this is not Autodesk's code.
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum DxfCode
    {
        Invalid = -9999, Operator = -4, Start = 0, Text = 1, BlockName = 2, ShapeName = 2, LinetypeName = 6,
        TextStyleName = 7, LayerName = 8, XCoordinate = 10, Real = 40, Int16 = 70, Int32 = 90, Color = 62,
        ExtendedDataAsciiString = 1000, ExtendedDataRegAppName = 1001, ExtendedDataControlString = 1002,
        ExtendedDataLayerName = 1003, ExtendedDataBinaryChunk = 1004, ExtendedDataHandle = 1005,
        ExtendedDataXCoordinate = 1010, ExtendedDataReal = 1040, ExtendedDataDist = 1041, ExtendedDataScale = 1042,
        ExtendedDataInteger16 = 1070, ExtendedDataInteger32 = 1071
    }

    public struct TypedValue
    {
        public short TypeCode { get; }
        public object Value { get; }
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public TypedValue(int typeCode) : this(typeCode, null) { }
        public override string ToString() => "(" + TypeCode + "," + Value + ")";
    }

    public sealed class ResultBuffer : IEnumerable<TypedValue>, IDisposable
    {
        readonly List<TypedValue> _v = new List<TypedValue>();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { _v.AddRange(values); }
        public void Add(TypedValue v) => _v.Add(v);
        public TypedValue[] AsArray() => _v.ToArray();
        public IEnumerator<TypedValue> GetEnumerator() => _v.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Dispose frees nothing in this stub, unlike AutoCAD, where ResultBuffer wraps an
        /// unmanaged result buffer chain that Dispose releases.
        /// </summary>
        public void Dispose() { }
    }

    public abstract class DBObject : GraphicsInterface.Drawable
    {
        internal long HandleValue;
        internal DBObject OwnerObj;
        public Database Database { get; internal set; }
        internal List<TypedValue> XDataList = new List<TypedValue>();
        internal List<DBObject> Reactors = new List<DBObject>();
        internal DBDictionary ExtDict;

        public Handle Handle => new Handle(Database == null ? 0 : HandleValue);
        public ObjectId ObjectId => Database == null ? ObjectId.Null : new ObjectId(this);
        public ObjectId Id => ObjectId;
        public ObjectId OwnerId => OwnerObj?.ObjectId ?? ObjectId.Null;
        public bool IsErased { get; private set; }
        /// <summary>The mode GetObject last opened the object in (a new object is open for write); UpgradeOpen sets it.</summary>
        public bool IsWriteEnabled { get; internal set; } = true;
        /// <summary>
        /// In this stub, this gives the handle value as an IntPtr rather than a pointer to a native
        /// object as in AutoCAD. Code that treats it as a real pointer gets a meaningless address.
        /// </summary>
        public IntPtr UnmanagedObject => new IntPtr(HandleValue);

        /// <summary>The type word of this object in the drawing text format and its RX class DXF name.</summary>
        internal virtual string DxfTypeName => GetType().Name.ToUpperInvariant();
        /// <summary>Reads or writes the object's own fields (DrawingFile.Filer works both ways).</summary>
        internal virtual void Fields(Filer f) { }
        internal virtual void OnResident() { }
        internal virtual IEnumerable<DBObject> OwnedObjects() { if (ExtDict != null) yield return ExtDict; }
        internal virtual void RemoveOwned(DBObject child) { if (child == ExtDict) ExtDict = null; }
        /// <summary>Puts an object read from a drawing file into this owner's container.</summary>
        internal virtual void AttachLoaded(DBObject child, string key) { if (child is DBDictionary d) ExtDict = d; }

        public RXClass GetRXClass() => RXClass.GetClass(GetType());
        public void UpgradeOpen() => IsWriteEnabled = true;
        /// <summary>
        /// Close does nothing in this stub. In AutoCAD it ends an open made with ObjectId.Open.
        /// </summary>
        public void Close() { }

        public void Erase() => Erase(true);
        /// <summary>
        /// In this stub, erasing needs only database residency. AutoCAD also requires the object to
        /// be open for write and throws eNotOpenForWrite otherwise.
        /// </summary>
        public virtual void Erase(bool erasing)
        {
            if (Database == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            IsErased = erasing;
        }

        /// <summary>
        /// Setting XData here never checks IsWriteEnabled, while AutoCAD throws eNotOpenForWrite
        /// for an object open for read.
        /// </summary>
        public ResultBuffer XData
        {
            get => XDataList.Count == 0 ? null : new ResultBuffer(XDataList.ToArray());
            set => SetXData(value?.AsArray() ?? new TypedValue[0]);
        }
        /// <summary>Each 1001 group replaces that application's data; a group with no data removes it.</summary>
        void SetXData(TypedValue[] values)
        {
            var groups = Split(XDataList);
            foreach (var g in Split(values))
            {
                string app = (string)g[0].Value;
                var db = Database ?? HostApplicationServices.WorkingDatabase;
                if (db != null && !((RegAppTable)db.RegAppTableId.GetObjectInternal()).Has(app))
                    throw new Runtime.Exception(ErrorStatus.RegAppIdNotFound, "application not registered: " + app);
                int i = groups.FindIndex(x => (string)x[0].Value == app);
                if (i >= 0) groups.RemoveAt(i);
                if (g.Count > 1) groups.Insert(i >= 0 ? i : groups.Count, g);
            }
            XDataList = groups.SelectMany(x => x).ToList();
        }
        static List<List<TypedValue>> Split(IEnumerable<TypedValue> values)
        {
            var r = new List<List<TypedValue>>();
            foreach (var v in values)
            {
                if (v.TypeCode == 1001) r.Add(new List<TypedValue> { v });
                else if (r.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "XData must start with a 1001 application name");
                else r[r.Count - 1].Add(v);
            }
            return r;
        }
        public ResultBuffer GetXDataForApplication(string applicationName)
        {
            var g = Split(XDataList).FirstOrDefault(x => string.Equals((string)x[0].Value, applicationName, StringComparison.OrdinalIgnoreCase));
            return g == null ? null : new ResultBuffer(g.ToArray());
        }

        internal void SetExtDict(DBDictionary d) => ExtDict = d;

        public ObjectIdCollection GetPersistentReactorIds() => new ObjectIdCollection(Reactors.Where(r => r.Database != null).Select(r => r.ObjectId));
        public void AddPersistentReactor(ObjectId id) { if (!Reactors.Contains(id.Obj)) Reactors.Add(id.Obj); }
        public void RemovePersistentReactor(ObjectId id) => Reactors.Remove(id.Obj);

        /// <summary>A shallow copy that is not database-resident.</summary>
        public virtual object Clone()
        {
            var c = (DBObject)MemberwiseClone();
            c.Database = null; c.OwnerObj = null; c.HandleValue = 0; c.IsErased = false; c.ExtDict = null;
            c.XDataList = new List<TypedValue>(XDataList);
            c.Reactors = new List<DBObject>();
            c.CloneFixup();
            return c;
        }
        /// <summary>Deep-copies the mutable parts of a clone.</summary>
        internal virtual void CloneFixup() { }
    }
}
