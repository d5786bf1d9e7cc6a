// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices.Database): the drawing database with
// its symbol tables, named-object dictionary, header variables and drawing files (the stand-in's own plain
// text format, see DrawingFile.cs; not DWG). AutoCAD cannot run here; this is not Autodesk's code.
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum MeasurementValue { English = 0, Metric = 1 }

    public partial class Database : IDisposable
    {
        readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        internal long NextHandle = 1;
        internal BlockTableRecord ModelSpaceRecord, PaperSpaceRecord;

        public TransactionManager TransactionManager { get; }
        public string Filename { get; internal set; } = "";
        public ObjectId BlockTableId { get; private set; }
        public ObjectId LayerTableId { get; private set; }
        public ObjectId TextStyleTableId { get; private set; }
        public ObjectId LinetypeTableId { get; private set; }
        public ObjectId RegAppTableId { get; private set; }
        public ObjectId DimStyleTableId { get; private set; }
        public ObjectId NamedObjectsDictionaryId { get; private set; }
        public ObjectId GroupDictionaryId => NamedDictionary("ACAD_GROUP");
        public ObjectId LayoutDictionaryId => NamedDictionary("ACAD_LAYOUT");
        public ObjectId ContinuousLinetype { get; private set; }
        public ObjectId ByLayerLinetype { get; private set; }
        public ObjectId ByBlockLinetype { get; private set; }

        // header variables
        public ObjectId CurrentSpaceId { get; internal set; }
        public ObjectId Clayer { get; set; }
        public ObjectId Textstyle { get; set; }
        public ObjectId Celtype { get; set; }
        public ObjectId Dimstyle { get; set; }
        public ObjectId Tablestyle { get; set; }
        public UnitsValue Insunits { get; set; } = UnitsValue.Millimeters;
        public MeasurementValue Measurement { get; set; } = MeasurementValue.Metric;
        public double Ltscale { get; set; } = 1;
        public double Textsize { get; set; } = 2.5;
        public int Pdmode { get; set; }

        /// <summary>
        /// In this stub, noDocument is ignored.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            if (buildDefaultDrawing) BuildDefault();
        }

        void BuildDefault()
        {
            var bt = new BlockTable(); AddRoot(bt); BlockTableId = bt.ObjectId;
            var lt = new LayerTable(); AddRoot(lt); LayerTableId = lt.ObjectId;
            var st = new TextStyleTable(); AddRoot(st); TextStyleTableId = st.ObjectId;
            var ltt = new LinetypeTable(); AddRoot(ltt); LinetypeTableId = ltt.ObjectId;
            var ra = new RegAppTable(); AddRoot(ra); RegAppTableId = ra.ObjectId;
            var ds = new DimStyleTable(); AddRoot(ds); DimStyleTableId = ds.ObjectId;
            var nod = new DBDictionary(); AddRoot(nod); NamedObjectsDictionaryId = nod.ObjectId;
            foreach (var n in new[] { "ACAD_GROUP", "ACAD_LAYOUT", "ACAD_PLOTSETTINGS", "ACAD_TABLESTYLE" })
                nod.SetAt(n, new DBDictionary());

            foreach (var n in new[] { "ByBlock", "ByLayer", "Continuous" }) ltt.Add(new LinetypeTableRecord { Name = n });
            ByBlockLinetype = ltt["ByBlock"]; ByLayerLinetype = ltt["ByLayer"]; ContinuousLinetype = ltt["Continuous"];
            Celtype = ByLayerLinetype;
            var l0 = new LayerTableRecord { Name = "0" };
            lt.Add(l0); Clayer = l0.ObjectId;
            var std = new TextStyleTableRecord { Name = "Standard", FileName = "txt" };
            st.Add(std); Textstyle = std.ObjectId;
            var dstd = new DimStyleTableRecord { Name = "Standard" };
            ds.Add(dstd); Dimstyle = dstd.ObjectId;
            ra.Add(new RegAppTableRecord { Name = "ACAD" });
            var tsd = (DBDictionary)nod.GetAt("ACAD_TABLESTYLE").GetObjectInternal();
            Tablestyle = tsd.SetAt("Standard", new TableStyle());
            ModelSpaceRecord = new BlockTableRecord { Name = "*Model_Space" }; bt.Add(ModelSpaceRecord);
            PaperSpaceRecord = new BlockTableRecord { Name = "*Paper_Space" }; bt.Add(PaperSpaceRecord);
            CurrentSpaceId = ModelSpaceRecord.ObjectId;
            InitLayouts();
        }

        /// <summary>Hook for the layout part of the stand-in; nothing to do without it.</summary>
        partial void InitLayouts();
        /// <summary>Hook for parts of the stand-in that rebuild state after a drawing file is read.</summary>
        internal void AfterLoad()
        {
            // a hand-written drawing may leave out the layouts and the table style
            var nod = (DBDictionary)NamedObjectsDictionaryId.GetObjectInternal();
            foreach (var n in new[] { "ACAD_GROUP", "ACAD_LAYOUT", "ACAD_PLOTSETTINGS", "ACAD_TABLESTYLE" })
                if (!nod.Contains(n)) nod.SetAt(n, new DBDictionary());
            var tsd = (DBDictionary)nod.GetAt("ACAD_TABLESTYLE").GetObjectInternal();
            if (Tablestyle.IsNull) Tablestyle = tsd.Contains("Standard") ? tsd.GetAt("Standard") : tsd.SetAt("Standard", new TableStyle());
            if (((DBDictionary)LayoutDictionaryId.GetObjectInternal()).Count == 0) InitLayouts();
            LinkLayouts();
        }

        ObjectId NamedDictionary(string name)
        {
            var nod = (DBDictionary)NamedObjectsDictionaryId.GetObjectInternal();
            return nod.Contains(name) ? nod.GetAt(name) : ObjectId.Null;
        }

        void AddRoot(DBObject o) => Register(o, null);

        /// <summary>Makes the object resident: a handle (unless it has one) and its owner.</summary>
        internal void Register(DBObject o, DBObject owner)
        {
            if (o.Database != null && o.Database != this) throw new Runtime.Exception(ErrorStatus.InvalidInput, "object belongs to another database");
            if (o.Database == this) return;
            if (o.HandleValue == 0 || _objects.ContainsKey(o.HandleValue)) o.HandleValue = NextHandle;
            NextHandle = Math.Max(NextHandle, o.HandleValue + 1);
            _objects[o.HandleValue] = o;
            o.Database = this;
            o.OwnerObj = owner;
            TransactionManager.NoteAppended(o);
            o.OnResident();
        }

        /// <summary>Takes a new object out again (a transaction ended without Commit).</summary>
        internal void Remove(DBObject o)
        {
            if (o.Database != this) return;
            o.OwnerObj?.RemoveOwned(o);
            foreach (var child in o.OwnedObjects().ToList()) Remove(child);
            _objects.Remove(o.HandleValue);
            o.Database = null;
            o.OwnerObj = null;
        }

        internal IEnumerable<DBObject> AllObjects => _objects.Values.OrderBy(o => o.HandleValue);
        internal DBObject ByHandle(long h) => _objects.TryGetValue(h, out var o) ? o : null;

        /// <summary>
        /// In this stub, createIfNotFound and identifier are ignored. A handle with no object
        /// throws even when createIfNotFound is true, whereas AutoCAD can hand back a new id for an
        /// unknown handle in that case.
        /// </summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            var o = ByHandle(objHandle.Value);
            if (o == null) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "no object with handle " + objHandle);
            return o.ObjectId;
        }

        internal BlockTable BlockTableObj => (BlockTable)BlockTableId.GetObjectInternal();
        internal LayerTable LayerTableObj => (LayerTable)LayerTableId.GetObjectInternal();

        internal bool TryGetHeaderVar(string name, out object v)
        {
            switch (name.ToUpperInvariant())
            {
                case "INSUNITS": v = (short)Insunits; return true;
                case "DWGTITLED": v = (short)(Filename.Length == 0 ? 0 : 1); return true;
            }
            v = null; return false;
        }
        internal bool TrySetHeaderVar(string name, object value)
        {
            if (name.ToUpperInvariant() != "INSUNITS") return false;
            Insunits = (UnitsValue)Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
            return true;
        }

        // ---------------- files ----------------

        public void SaveAs(string fileName, DwgVersion version) => SaveAs(fileName, true, version, null);
        /// <summary>
        /// In this stub, bBakAndRename, version and security are ignored. No .bak file is made, and
        /// the text written is the same for every DwgVersion. AutoCAD writes a DWG of the chosen
        /// version and, with bBakAndRename, keeps the old file as a backup.
        /// </summary>
        public void SaveAs(string fileName, bool bBakAndRename, DwgVersion version, object security)
        {
            string full = Path.GetFullPath(fileName);
            string dir = Path.GetDirectoryName(full);
            if (!Directory.Exists(dir)) throw new Runtime.Exception(ErrorStatus.FileNotFound, "folder not found: " + dir);
            File.WriteAllText(full, DrawingFile.Write(this), new System.Text.UTF8Encoding(false));
            Filename = full;
        }
        public void Save()
        {
            if (Filename.Length == 0) throw new Runtime.Exception(ErrorStatus.NotApplicable, "the drawing has no file name");
            SaveAs(Filename, DwgVersion.Current);
        }
        /// <summary>
        /// The share mode, code page conversion flag and password are all ignored in this stub. The
        /// whole file is read at once, while AutoCAD honours them when opening a DWG.
        /// </summary>
        public void ReadDwgFile(string fileName, FileShare shareMode, bool allowCPConversion, string password) => Read(fileName);
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password) => Read(fileName);
        void Read(string fileName)
        {
            if (!File.Exists(fileName)) throw new Runtime.Exception(ErrorStatus.FileNotFound, fileName);
            if (_objects.Count > 0) throw new Runtime.Exception(ErrorStatus.NotApplicable, "ReadDwgFile needs a database made with buildDefaultDrawing false");
            DrawingFile.Read(this, File.ReadAllText(fileName));
            Filename = Path.GetFullPath(fileName);
        }
        internal void SetRoots(ObjectId bt, ObjectId lt, ObjectId st, ObjectId ltt, ObjectId ra, ObjectId ds, ObjectId nod)
        {
            BlockTableId = bt; LayerTableId = lt; TextStyleTableId = st; LinetypeTableId = ltt;
            RegAppTableId = ra; DimStyleTableId = ds; NamedObjectsDictionaryId = nod;
            var ltObj = (LinetypeTable)ltt.GetObjectInternal();
            ByBlockLinetype = ltObj["ByBlock"]; ByLayerLinetype = ltObj["ByLayer"]; ContinuousLinetype = ltObj["Continuous"];
            var btObj = (BlockTable)bt.GetObjectInternal();
            ModelSpaceRecord = (BlockTableRecord)btObj["*Model_Space"].GetObjectInternal();
            PaperSpaceRecord = (BlockTableRecord)btObj["*Paper_Space"].GetObjectInternal();
            CurrentSpaceId = ModelSpaceRecord.ObjectId;
        }
        /// <summary>
        /// CloseInput does nothing here because the file was already read whole. AutoCAD's
        /// CloseInput loads any objects not yet read and releases the file.
        /// </summary>
        public void CloseInput(bool closeFile) { }
        /// <summary>
        /// Dispose releases nothing in this stub, unlike AutoCAD, where it deletes the native
        /// database.
        /// </summary>
        public void Dispose() { }
    }
}
