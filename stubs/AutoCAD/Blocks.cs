/*
 * Stand-in of the host's block references and attributes, a plain stand-in over the in-memory
 * drawing: a reference places a block definition at a position with scale factors and a
 * rotation, owns its attribute references (erased, moved and copied with it), and explodes into
 * copies of the definition's entities. Attribute definitions and references are single-line texts
 * with a tag. Also the drawing-to-drawing copies that use blocks: deep clone into a block,
 * inserting a drawing as a block, and writing objects out to a new drawing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class BlockReference : Entity
    {
        internal List<long> Atts = new List<long>();
        /// <summary>Copies of attributes that a cloned reference takes along when it is appended.</summary>
        internal List<AttributeReference> Pending = new List<AttributeReference>();
        long _btr;
        /// <summary>The definition's handle, kept while the reference is in no drawing yet (a copy on its way).</summary>
        internal long BtrH { get { return _btr; } }

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position; _btr = blockTableRecord.H; ScaleFactors = new Scale3d(1, 1, 1);
        }

        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public ObjectId BlockTableRecord { get { return Db == null ? ObjectId.Null : new ObjectId(Db, _btr); } set { _btr = value.H; } }
        public string Name { get { var b = Db == null ? null : Db.Find(_btr) as BlockTableRecord; return b != null ? b.Name : ""; } }
        public AttributeCollection AttributeCollection { get { return new AttributeCollection(this); } }

        /// <summary>Scale factors; zero is refused, as the host does.</summary>
        public Scale3d ScaleFactors
        {
            get { return _scale; }
            set { if (value.X == 0 || value.Y == 0 || value.Z == 0) throw new Runtime.Exception("eInvalidInput"); _scale = value; }
        }
        Scale3d _scale;

        /// <summary>Block coordinates to drawing coordinates: origin to position, scaled, then rotated.</summary>
        public Matrix3d BlockTransform
        {
            get
            {
                var def = Db == null ? null : Db.Find(_btr) as BlockTableRecord;
                Point3d o = def != null ? def.Origin : Point3d.Origin;
                var sc = new Matrix3d(new double[] { _scale.X, 0, 0, 0, 0, _scale.Y, 0, 0, 0, 0, _scale.Z, 0, 0, 0, 0, 1 });
                return Matrix3d.Displacement(Position - Point3d.Origin) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
                       * sc * Matrix3d.Displacement(Point3d.Origin - o);
            }
        }

        public override void TransformBy(Matrix3d m)
        {
            Point3d dir = new Point3d(Position.X + Math.Cos(Rotation), Position.Y + Math.Sin(Rotation), Position.Z).TransformBy(m);
            Position = Position.TransformBy(m);
            Rotation = Math.Atan2(dir.Y - Position.Y, dir.X - Position.X);
            double k = m.ScaleXY;
            _scale = new Scale3d(_scale.X * k * (m.Mirrors ? -1 : 1), _scale.Y * k, _scale.Z * k);
            foreach (AttributeReference a in Attributes(true)) a.TransformBy(m);
            foreach (AttributeReference a in Pending) a.TransformBy(m);   // a copy not yet appended
        }

        /// <summary>Copies of the definition's entities placed as this reference shows them.</summary>
        public override void Explode(DBObjectCollection into)
        {
            var def = Db == null ? null : Db.Find(_btr) as BlockTableRecord;
            if (def == null) throw new Runtime.Exception("eNotApplicable");
            Matrix3d t = BlockTransform;
            foreach (ObjectId id in def)
            {
                var e = (Entity)((Entity)id.Object).Clone();
                // Scaled unlike in X and Y, a circle or arc comes out as an ellipse or elliptical arc.
                if (!t.UniformXY && (e is Circle || e is Arc)) e = Ellipse.Of(e);
                e.TransformBy(t);
                into.Add(e);
            }
        }

        public override object Clone()
        {
            var c = (BlockReference)base.Clone();
            c.Atts = new List<long>();
            c.Pending = new List<AttributeReference>();
            foreach (AttributeReference a in Attributes(false)) c.Pending.Add((AttributeReference)a.Clone());
            c._btr = _btr;
            return c;
        }

        internal override void OnAppended()
        {
            foreach (AttributeReference a in Pending) { Db.AddObject(a, H); Atts.Add(a.H); }
            Pending.Clear();
        }

        internal override void OnErase(bool erasing) { foreach (AttributeReference a in Attributes(true)) if (a.Erased != erasing) a.Erase(erasing); }

        /// <summary>The attributes; forWrite keeps them for the running transaction's undo.</summary>
        internal IEnumerable<AttributeReference> Attributes(bool forWrite)
        {
            var l = new List<AttributeReference>();
            if (Db == null) return l;
            foreach (long h in Atts)
            {
                var a = Db.Find(h) as AttributeReference;
                if (a == null || (a.Erased && !forWrite)) continue;
                if (forWrite) Db.KeepForUndo(a);
                l.Add(a);
            }
            return l;
        }

        /// <summary>The definition's bounding points placed by the transform, and the visible attributes.</summary>
        internal override IEnumerable<Point3d> Points()
        {
            var def = Db == null ? null : Db.Find(_btr) as BlockTableRecord;
            var pts = new List<Point3d>();
            if (def != null)
            {
                Matrix3d t = BlockTransform;
                foreach (ObjectId id in def)
                {
                    var e = id.Object as Entity;
                    if (e == null || e is AttributeDefinition) continue;
                    try { foreach (Point3d p in e.Points()) pts.Add(p.TransformBy(t)); } catch { }
                }
            }
            foreach (AttributeReference a in Attributes(false)) if (!a.Invisible) pts.AddRange(a.Points());
            if (pts.Count == 0) pts.Add(Position);
            return pts;
        }

        internal override string DxfName { get { return "INSERT"; } }
        internal override string Describe() { return "block \"" + Name + "\" at " + P(Position) + " scale " + F(_scale.X) + "," + F(_scale.Y) + " rotation " + F(Rotation * 180 / Math.PI); }
    }

    public class MInsertBlock : BlockReference
    {
        public MInsertBlock(Point3d position, ObjectId blockTableRecord) : base(position, blockTableRecord) { }
    }

    /// <summary>The attribute references a block reference owns, as ids.</summary>
    public class AttributeCollection : IEnumerable
    {
        readonly BlockReference _br;
        internal AttributeCollection(BlockReference br) { _br = br; }
        public int Count { get { int n = 0; foreach (ObjectId id in this) n++; return n; } }

        /// <summary>Adds an attribute to a reference that is in a drawing.</summary>
        public ObjectId AppendAttribute(AttributeReference attr)
        {
            if (_br.Db == null) throw new Runtime.Exception("eNoDatabase");
            _br.Db.KeepForUndo(_br);
            ObjectId id = _br.Db.AddObject(attr, _br.H);
            _br.Atts.Add(attr.H);
            return id;
        }

        public IEnumerator GetEnumerator()
        {
            var l = new List<ObjectId>();
            foreach (AttributeReference a in _br.Attributes(false)) l.Add(a.ObjectId);
            return l.GetEnumerator();
        }
    }

    public class AttributeDefinition : DBText
    {
        public AttributeDefinition() { Tag = ""; Prompt = ""; }
        public string Tag { get; set; }
        public string Prompt { get; set; }
        public bool Invisible { get; set; }
        public bool Constant { get; set; }
        internal override string DxfName { get { return "ATTDEF"; } }
        internal override string RxName { get { return "AcDbAttributeDefinition"; } }
        internal override string Describe() { return "tag " + Tag + " " + base.Describe(); }
    }

    public class AttributeReference : DBText
    {
        public AttributeReference() { Tag = ""; }
        public string Tag { get; set; }
        public bool Invisible { get; set; }

        /// <summary>Takes the definition's text, tag and look, placed by the reference's transform.</summary>
        public void SetAttributeFromBlock(AttributeDefinition attDef, Matrix3d blockTransform)
        {
            Position = attDef.Position; AlignmentPoint = attDef.AlignmentPoint; Height = attDef.Height; Rotation = attDef.Rotation;
            WidthFactor = attDef.WidthFactor; Oblique = attDef.Oblique; HorizontalMode = attDef.HorizontalMode; VerticalMode = attDef.VerticalMode;
            TextStyleId = attDef.TextStyleId; TextString = attDef.TextString; Tag = attDef.Tag; Invisible = attDef.Invisible;
            SetPropertiesFrom(attDef);
            TransformBy(blockTransform);
        }

        internal override string DxfName { get { return "ATTRIB"; } }
        internal override string RxName { get { return "AcDbAttribute"; } }
        internal override string Describe() { return "tag " + Tag + " " + base.Describe(); }
    }

    /// <summary>Pairs of original and copied ids from a deep clone.</summary>
    public class IdMapping
    {
        internal readonly Dictionary<ObjectId, ObjectId> Map = new Dictionary<ObjectId, ObjectId>();
        public IdMapping() { }
    }

    public partial class Database
    {
        /// <summary>Copies the objects into the owner (a block definition), attributes included.</summary>
        public void DeepCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, bool deferXlation)
        {
            var owner = id.Object as BlockTableRecord;
            if (owner == null || id.Db != this) throw new Runtime.Exception("eInvalidOwnerObject");
            KeepForUndo(owner);
            foreach (ObjectId src in identifiers)
            {
                var e = src.Object as Entity;
                if (e == null) continue;
                var c = (Entity)e.Clone();
                ObjectId nid = owner.AppendEntity(c);
                mapping.Map[src] = nid;
            }
        }

        /// <summary>A new drawing holding copies of the entities, moved so the base point is its origin.</summary>
        public Database Wblock(ObjectIdCollection outObjIds, Point3d basePoint)
        {
            var db = new Database(true, true);
            Matrix3d t = Matrix3d.Displacement(Point3d.Origin - basePoint);
            foreach (ObjectId id in outObjIds)
            {
                var e = id.Object as Entity;
                if (e == null) continue;
                var c = (Entity)e.Clone();
                c.TransformBy(t);
                db.CopySymbolsFor(c, this);
                db.ModelSpace.AppendEntity(c);
            }
            return db;
        }

        /// <summary>Makes a block definition of the source drawing's model space; its id.</summary>
        public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
        {
            var bt = (BlockTable)Find(BlockTableId.H);
            KeepForUndo(bt);
            if (bt.Has(blockName)) throw new Runtime.Exception("eDuplicateRecordName");
            var def = new BlockTableRecord { Name = blockName };
            ObjectId did = bt.Add(def);
            foreach (ObjectId id in dataBase.ModelSpace)
            {
                var c = (Entity)((Entity)id.Object).Clone();
                CopySymbolsFor(c, dataBase);
                def.AppendEntity(c);
            }
            return did;
        }

        /// <summary>Adds the entity's layer (as it is in the source drawing) when this drawing lacks it.</summary>
        internal void CopySymbolsFor(Entity e, Database src)
        {
            var br = e as BlockReference;
            if (br != null && src != this)
            {
                // A reference copied between drawings takes its block definition along (by name).
                var sdef = src.Find(br.BtrH) as BlockTableRecord;
                var bt = (BlockTable)Find(BlockTableId.H);
                if (sdef != null && !bt.Has(sdef.Name))
                {
                    KeepForUndo(bt);
                    var def = new BlockTableRecord { Name = sdef.Name, Origin = sdef.Origin };
                    bt.Add(def);
                    foreach (ObjectId id in sdef) { var c = (Entity)((Entity)id.Object).Clone(); CopySymbolsFor(c, src); def.AppendEntity(c); }
                }
                if (sdef != null) br.BlockTableRecord = bt[sdef.Name];
            }
            if (string.IsNullOrEmpty(e.Layer) || Layer(e.Layer) != null) return;
            LayerTableRecord s = src.Layer(e.Layer);
            var r = new LayerTableRecord { Name = e.Layer };
            if (s != null) { r.Color = s.Color; r.IsOff = s.IsOff; r.IsFrozen = s.IsFrozen; r.IsLocked = s.IsLocked; }
            var lt = (LayerTable)Find(LayerTableId.H);
            KeepForUndo(lt);
            lt.Add(r);
        }

        /// <summary>Lets the running transaction undo a change to an object it did not open.</summary>
        internal void KeepForUndo(DBObject o)
        {
            Transaction t = TransactionManager.TopTransaction;
            if (t != null) t.Keep(o);
        }
    }
}
