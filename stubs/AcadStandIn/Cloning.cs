// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices.Database): copying objects within and
// between databases (DeepCloneObjects, WblockCloneObjects, Insert) with the layers, linetypes, styles,
// registered applications and block definitions they depend on; linetype loading; the database's native
// pointer. AutoCAD cannot run here; this is not Autodesk's code.
using System.Reflection;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Database
    {
        static long _nativeCounter;
        readonly long _native = System.Threading.Interlocked.Increment(ref _nativeCounter);
        /// <summary>A number unique to this database, standing for its native pointer.</summary>
        public IntPtr UnmanagedObject => new IntPtr(_native);

        public void DeepCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, bool deferXlation)
            => new Cloner(this, this, DuplicateRecordCloning.Ignore, mapping).CloneInto(identifiers, id);

        /// <summary>
        /// deferTranslation here, and deferXlation in DeepCloneObjects above, are ignored: ids are
        /// translated during the copy. In AutoCAD, passing true defers that translation to a later
        /// step.
        /// </summary>
        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            var dst = id.Database ?? throw new Runtime.Exception(ErrorStatus.NullObjectId, "no owner");
            new Cloner(this, dst, cloning, mapping).CloneInto(identifiers, id);
        }

        /// <summary>A new block named blockName holding copies of the source drawing's model space.</summary>
        public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
        {
            // preserveSourceDatabase is not read: the source is only copied from. In AutoCAD,
            // passing false lets the insert alter the source database.
            var bt = BlockTableObj;
            if (bt.Has(blockName)) throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, blockName);
            var btr = new BlockTableRecord { Name = blockName, Units = dataBase.Insunits };
            bt.Add(btr);
            var ids = new ObjectIdCollection(dataBase.ModelSpaceRecord.Entities().Where(e => !e.IsErased).Select(e => e.ObjectId));
            new Cloner(dataBase, this, DuplicateRecordCloning.Ignore, new IdMapping()).CloneInto(ids, btr.ObjectId);
            return btr.ObjectId;
        }

        /// <summary>
        /// The console's linetype file: CENTER and DASHED (and their variants HIDDEN, DASHDOT,
        /// PHANTOM), in drawing units. "*" loads them all.
        /// </summary>
        public void LoadLineTypeFile(string ltName, string fileName)
        {
            var defs = new Dictionary<string, (string desc, double[] dashes)>(StringComparer.OrdinalIgnoreCase)
            {
                { "CENTER", ("Center ____ _ ____ _ ____", new[] { 1.25, -0.25, 0.25, -0.25 }) },
                { "DASHED", ("Dashed __ __ __ __", new[] { 0.5, -0.25 }) },
                { "HIDDEN", ("Hidden __ __ __ __", new[] { 0.25, -0.125 }) },
                { "DASHDOT", ("Dash dot __ . __ .", new[] { 0.5, -0.25, 0, -0.25 }) },
                { "PHANTOM", ("Phantom ______  __  __", new[] { 1.25, -0.25, 0.25, -0.25, 0.25, -0.25 }) },
            };
            var t = (LinetypeTable)LinetypeTableId.GetObjectInternal();
            var names = ltName == "*" ? defs.Keys.ToList() : new List<string> { ltName };
            foreach (var n in names)
            {
                // fileName is never opened; names come from the built-in table above, whereas
                // AutoCAD reads the definitions from that linetype file.
                if (!defs.TryGetValue(n, out var d)) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "linetype " + n + " is not in " + fileName);
                if (t.Has(n)) continue;
                t.Add(new LinetypeTableRecord { Name = n.ToUpperInvariant(), Comments = d.desc, Dashes = d.dashes });
            }
        }
    }

    /// <summary>Copies objects into an owner, translating what they refer to into the target database.</summary>
    internal sealed class Cloner
    {
        readonly Database _src, _dst;
        readonly DuplicateRecordCloning _mode;
        readonly IdMapping _map;
        internal Cloner(Database src, Database dst, DuplicateRecordCloning mode, IdMapping map) { _src = src; _dst = dst; _mode = mode; _map = map ?? new IdMapping(); }

        internal void CloneInto(ObjectIdCollection ids, ObjectId ownerId)
        {
            var owner = ownerId.GetObjectInternal();
            foreach (ObjectId id in ids)
            {
                var o = id.GetObjectInternal();
                if (o is BlockTableRecord btr && owner is BlockTable) { _map.Primary.Add(btr); Record(btr); continue; }
                if (o is Entity e && owner is BlockTableRecord target)
                {
                    var c = CloneEntity(e, target);
                    _map.Map[e] = c; _map.Primary.Add(e);
                    continue;
                }
                throw new Runtime.Exception(ErrorStatus.NotApplicable, $"cannot clone {o.GetType().Name} into {owner.GetType().Name}");
            }
        }

        Entity CloneEntity(Entity e, BlockTableRecord target)
        {
            var c = (Entity)e.Clone();
            Translate(c);
            target.AppendEntity(c);
            if (e is BlockReference br && c is BlockReference cbr)
                foreach (var a in br.Attrs.Where(a => !a.IsErased))
                {
                    var ca = (AttributeReference)a.Clone();
                    Translate(ca);
                    cbr.AttributeCollection.AppendAttribute(ca);
                    _map.Map[a] = ca;
                }
            if (c is VertexPolyline vp)
                foreach (var v in vp.Vertices) { _dst.Register(v, vp); }
            return c;
        }

        /// <summary>Names and ids of the copy are made to point at records of the target database.</summary>
        void Translate(Entity c)
        {
            if (_src != _dst)
            {
                Record(_src.LayerTableObj.Has(c.Layer) ? (SymbolTableRecord)_src.LayerTableObj[c.Layer].GetObjectInternal() : null);
                var lt = (LinetypeTable)_src.LinetypeTableId.GetObjectInternal();
                if (lt.Has(c.Linetype)) Record((SymbolTableRecord)lt[c.Linetype].GetObjectInternal());
                foreach (var app in c.XDataList.Where(v => v.TypeCode == 1001).Select(v => (string)v.Value))
                {
                    var ra = (RegAppTable)_src.RegAppTableId.GetObjectInternal();
                    if (ra.Has(app)) Record((SymbolTableRecord)ra[app].GetObjectInternal());
                }
            }
            for (var t = c.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    if (f.FieldType != typeof(ObjectId)) continue;
                    var id = (ObjectId)f.GetValue(c);
                    if (id.IsNull || id.Database == _dst) continue;
                    // Ids of objects that are neither symbol table records nor table styles become
                    // null, and any table style becomes the target's Tablestyle. AutoCAD carries
                    // such referenced objects over through the id mapping.
                    f.SetValue(c, id.Obj is SymbolTableRecord r ? Record(r).ObjectId
                                : id.Obj is TableStyle ? _dst.Tablestyle : ObjectId.Null);
                }
        }

        /// <summary>The target's record of the same name: the existing one, or a copy (block definitions with their entities).</summary>
        SymbolTableRecord Record(SymbolTableRecord r)
        {
            if (r == null) return null;
            if (r.Database == _dst) return r;
            if (_map.Map.TryGetValue(r, out var done)) return (SymbolTableRecord)done;
            var table = (SymbolTable)(r is LayerTableRecord ? _dst.LayerTableId : r is LinetypeTableRecord ? _dst.LinetypeTableId
                        : r is TextStyleTableRecord ? _dst.TextStyleTableId : r is RegAppTableRecord ? _dst.RegAppTableId
                        : r is DimStyleTableRecord ? _dst.DimStyleTableId : _dst.BlockTableId).GetObjectInternal();
            bool exists = table.Has(r.Name);
            // Every mode other than Replace reuses the target's existing record, so MangleName
            // acts like Ignore in this stub; AutoCAD's MangleName adds the copy under a changed
            // name instead.
            if (exists && _mode != DuplicateRecordCloning.Replace)
            {
                var existing = (SymbolTableRecord)table[r.Name].GetObjectInternal();
                _map.Map[r] = existing;
                return existing;
            }
            if (exists) table[r.Name].GetObjectInternal().Erase();
            var copy = (SymbolTableRecord)r.Clone();
            if (copy is LayerTableRecord cl && r is LayerTableRecord sl)
            {
                var srcLt = sl.LinetypeObjectId.Obj as SymbolTableRecord;
                cl.LinetypeObjectId = srcLt == null ? _dst.ContinuousLinetype : Record(srcLt).ObjectId;
            }
            table.Add(copy);
            _map.Map[r] = copy;
            if (r is BlockTableRecord sb && copy is BlockTableRecord db)
                foreach (var e in sb.Entities().Where(e => !e.IsErased)) { var ce = CloneEntity(e, db); _map.Map[e] = ce; }
            return copy;
        }
    }
}
