// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): block references with their
// attributes, attribute definitions. AutoCAD cannot run here; this is not Autodesk's code.
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class AttributeDefinition : DBText
    {
        string _tag = "", _prompt = "";
        bool _constant, _invisible, _verifiable, _preset;
        public string Tag { get => _tag; set => _tag = (value ?? "").ToUpperInvariant(); }
        public bool Constant { get => _constant; set => _constant = value; }
        public bool Invisible { get => _invisible; set => _invisible = value; }
        internal override string DxfTypeName => "ATTDEF";
        internal override void Fields(Filer f)
        {
            base.Fields(f);
            f.Str("tag", ref _tag); f.Str("prompt", ref _prompt); f.Bool("constant", ref _constant); f.Bool("invisible", ref _invisible);
            f.Bool("verifiable", ref _verifiable); f.Bool("preset", ref _preset);
        }
    }

    public class AttributeReference : DBText
    {
        string _tag = "";
        bool _invisible;
        public string Tag { get => _tag; set => _tag = (value ?? "").ToUpperInvariant(); }
        public bool Invisible { get => _invisible; set => _invisible = value; }
        /// <summary>Takes the definition's text, tag and placement, transformed by the reference's transform.</summary>
        public void SetAttributeFromBlock(AttributeDefinition def, Matrix3d blockTransform)
        {
            Tag = def.Tag; Invisible = def.Invisible; TextString = def.TextString;
            Height = def.Height; Rotation = def.Rotation; WidthFactor = def.WidthFactor;
            HorizontalMode = def.HorizontalMode; VerticalMode = def.VerticalMode;
            Position = def.Position; AlignmentPoint = def.AlignmentPoint; TextStyleId = def.TextStyleId;
            if (def.Database != null) { Layer = def.Layer; }
            Color = def.Color;
            TransformBy(blockTransform);
        }
        public void SetAttributeFromBlock(Matrix3d blockTransform) { }
        internal override string DxfTypeName => "ATTRIB";
        internal override void Fields(Filer f) { base.Fields(f); f.Str("tag", ref _tag); f.Bool("invisible", ref _invisible); }
    }

    public class AttributeCollection : IEnumerable<ObjectId>
    {
        readonly BlockReference _owner;
        internal AttributeCollection(BlockReference owner) { _owner = owner; }
        public int Count => _owner.Attrs.Count(a => !a.IsErased);
        public ObjectId this[int i] => _owner.Attrs.Where(a => !a.IsErased).ElementAt(i).ObjectId;
        public ObjectId AppendAttribute(AttributeReference attr)
        {
            if (_owner.Database == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase, "append the block reference first");
            attr.ApplyDefaults(_owner.Database);
            _owner.Attrs.Add(attr);
            _owner.Database.Register(attr, _owner);
            return attr.ObjectId;
        }
        public IEnumerator<ObjectId> GetEnumerator() => _owner.Attrs.Where(a => !a.IsErased).Select(a => a.ObjectId).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockReference : Entity
    {
        Point3d _pos; double _rot; Scale3d _scale = new Scale3d(1);
        ObjectId _btr;
        internal List<AttributeReference> Attrs = new List<AttributeReference>();
        public BlockReference() { }
        public BlockReference(Point3d position, ObjectId blockTableRecord) { _pos = position; _btr = blockTableRecord; }
        public Point3d Position { get => _pos; set => _pos = value; }
        public double Rotation { get => _rot; set => _rot = Seg.Norm(value); }
        public Scale3d ScaleFactors { get => _scale; set => _scale = value; }
        /// <summary>
        /// This stub ignores the value set and always gives the Z axis, unlike AutoCAD, where a
        /// block reference keeps the normal it is given.
        /// </summary>
        public Vector3d Normal { get => Vector3d.ZAxis; set { } }
        public ObjectId BlockTableRecord { get => _btr; set => _btr = value; }
        /// <summary>
        /// This stub always gives the plain definition's id and IsDynamicBlock is always false. In
        /// AutoCAD, a reference to a dynamic block reports true and gives the dynamic definition's
        /// id, which can differ from BlockTableRecord.
        /// </summary>
        public ObjectId DynamicBlockTableRecord => _btr;
        public bool IsDynamicBlock => false;
        public string Name => _btr.IsNull ? "" : ((BlockTableRecord)_btr.GetObjectInternal()).Name;
        public AttributeCollection AttributeCollection => new AttributeCollection(this);
        internal BlockTableRecord Definition => (BlockTableRecord)_btr.GetObjectInternal();
        public Matrix3d BlockTransform
        {
            get
            {
                var origin = _btr.IsNull ? Point3d.Origin : Definition.Origin;
                var scale = new Matrix3dScale(_scale).M;
                return Matrix3d.Displacement(_pos.GetAsVector()) * Matrix3d.Rotation(_rot, Vector3d.ZAxis, Point3d.Origin) * scale
                       * Matrix3d.Displacement(-origin.GetAsVector());
            }
        }
        internal override IEnumerable<Point3d> ExtentPoints()
        {
            var m = BlockTransform;
            var pts = new List<Point3d>();
            foreach (var e in Definition.Entities().Where(e => !e.IsErased && !(e is AttributeDefinition)))
            {
                try { var x = e.GeometricExtents; x.TransformBy(m); pts.Add(x.MinPoint); pts.Add(x.MaxPoint); } catch { }
            }
            foreach (var a in Attrs.Where(a => !a.IsErased)) pts.AddRange(a.ExtentPoints());
            if (pts.Count == 0) pts.Add(_pos);
            return pts;
        }
        internal override double PickDistance(Point3d p)
        {
            var m = BlockTransform;
            double best = double.MaxValue;
            foreach (var e in Definition.Entities().Where(e => !e.IsErased && !(e is AttributeDefinition)))
            {
                try { var c = e.GetTransformedCopy(m); best = Math.Min(best, c.PickDistance(p)); } catch { }
            }
            foreach (var a in Attrs.Where(a => !a.IsErased)) best = Math.Min(best, a.PickDistance(p));
            return best == double.MaxValue ? base.PickDistance(p) : best;
        }
        public override void TransformBy(Matrix3d m)
        {
            var dir = m.Apply(new Vector3d(Math.Cos(_rot), Math.Sin(_rot), 0));
            double s = m.ScaleFactor;
            _scale = new Scale3d(_scale.X * s, _scale.Y * s, _scale.Z * s);
            _rot = Seg.Norm(Math.Atan2(dir.Y, dir.X));
            _pos = _pos.TransformBy(m);
            foreach (var a in Attrs) a.TransformBy(m);
        }
        /// <summary>The block's entities transformed into place, not database-resident.</summary>
        public void Explode(DBObjectCollection entitySet)
        {
            var m = BlockTransform;
            foreach (var e in Definition.Entities().Where(e => !e.IsErased && !(e is AttributeDefinition)))
                entitySet.Add(e.GetTransformedCopy(m));
        }
        internal override IEnumerable<DBObject> OwnedObjects() => base.OwnedObjects().Concat(Attrs);
        internal override void RemoveOwned(DBObject child) { base.RemoveOwned(child); Attrs.Remove(child as AttributeReference); }
        internal override void AttachLoaded(DBObject child, string key) { if (child is AttributeReference a) Attrs.Add(a); else base.AttachLoaded(child, key); }
        internal override void CloneFixup() { Attrs = new List<AttributeReference>(); }
        internal override string DxfTypeName => "INSERT";
        internal override void Fields(Filer f)
        {
            base.Fields(f);
            f.Id("block", ref _btr); f.Pt("position", ref _pos); f.Ang("rotation", ref _rot);
            var s = new Vector3d(_scale.X, _scale.Y, _scale.Z); f.Vec("scale", ref s, new Vector3d(1, 1, 1)); _scale = new Scale3d(s.X, s.Y, s.Z);
        }
    }

    internal readonly struct Matrix3dScale
    {
        internal readonly Matrix3d M;
        internal Matrix3dScale(Scale3d s)
        {
            M = Matrix3d.Identity;
            if (s.X == s.Y && s.Y == s.Z) M = Matrix3d.Scaling(s.X, Point3d.Origin);
            else M = Matrix3d.NonUniform(s.X, s.Y, s.Z);
        }
    }
}
