/*
 * Stand-in of the host's symbol tables and dictionaries: block, layer, linetype and text-style
 * tables with their records, the named-object dictionary type and groups.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
        public bool IsDependent { get { return Name != null && Name.IndexOf('|') > 0; } }
    }

    /// <summary>A table of named records; names compare case-insensitively.</summary>
    public abstract class SymbolTable : DBObject, IEnumerable
    {
        internal List<long> Recs = new List<long>();

        IEnumerable<SymbolTableRecord> Live()
        {
            foreach (long h in Recs)
            {
                var r = Db.Find(h) as SymbolTableRecord;
                if (r != null && !r.Erased) yield return r;
            }
        }

        public bool Has(string name)
        {
            if (name == null) return false;
            foreach (SymbolTableRecord r in Live()) if (String.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public bool Has(ObjectId id) { foreach (SymbolTableRecord r in Live()) if (r.H == id.H) return true; return false; }

        public ObjectId this[string name]
        {
            get
            {
                foreach (SymbolTableRecord r in Live()) if (String.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)) return r.ObjectId;
                throw new Runtime.Exception("eKeyNotFound");
            }
        }

        /// <summary>
        /// Nothing here checks the open mode, so a record can be added to a table opened ForRead;
        /// in AutoCAD, adding to a table that is not open for write throws eNotOpenForWrite.
        /// </summary>
        public ObjectId Add(SymbolTableRecord r)
        {
            if (String.IsNullOrEmpty(r.Name) || Has(r.Name)) throw new Runtime.Exception("eDuplicateRecordName");
            ObjectId id = Db.AddObject(r, H);
            Recs.Add(r.H);
            return id;
        }

        public IEnumerator GetEnumerator()
        {
            var l = new List<ObjectId>();
            foreach (SymbolTableRecord r in Live()) l.Add(r.ObjectId);
            return l.GetEnumerator();
        }
    }

    public class LayerTable : SymbolTable { public ObjectId Add(LayerTableRecord r) { return base.Add(r); } internal override string DxfName { get { return "TABLE"; } } }
    public class BlockTable : SymbolTable { public ObjectId Add(BlockTableRecord r) { return base.Add(r); } internal override string DxfName { get { return "TABLE"; } } }
    public class LinetypeTable : SymbolTable { public ObjectId Add(LinetypeTableRecord r) { return base.Add(r); } internal override string DxfName { get { return "TABLE"; } } }
    public class TextStyleTable : SymbolTable { public ObjectId Add(TextStyleTableRecord r) { return base.Add(r); } internal override string DxfName { get { return "TABLE"; } } }

    public class LayerTableRecord : SymbolTableRecord
    {
        Color _color = Color.FromColorIndex(ColorMethod.ByAci, 7);
        public LayerTableRecord() { LinetypeObjectId = ObjectId.Null; }
        public Color Color { get { return _color; } set { _color = value; } }
        public bool IsLocked { get; set; }
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
        public ObjectId LinetypeObjectId { get; set; }
        internal override string DxfName { get { return "LAYER"; } }
    }

    public partial class LinetypeTableRecord : SymbolTableRecord
    {
        public string AsciiDescription { get; set; }
        internal override string DxfName { get { return "LTYPE"; } }
    }

    public partial class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; }
        public string BigFontFileName { get; set; }
        internal override string DxfName { get { return "STYLE"; } }
    }

    /// <summary>A block definition: an ordered list of entities; model space is one of them.</summary>
    public partial class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        internal List<long> Ids = new List<long>();

        public bool IsLayout { get; internal set; }
        public Point3d Origin { get; set; }

        /// <summary>
        /// The open mode is not checked in this stub, so an entity can be appended to a block
        /// record opened ForRead; AutoCAD throws eNotOpenForWrite in that case.
        /// </summary>
        public ObjectId AppendEntity(Entity e)
        {
            if (Db == null) throw new Runtime.Exception("eNoDatabase");
            if (String.IsNullOrEmpty(e.Layer)) e.Layer = Db.CurrentLayerName;
            ObjectId id = Db.AddObject(e, H);
            Ids.Add(e.H);
            e.OnAppended();
            return id;
        }

        public IEnumerator GetEnumerator()
        {
            var l = new List<ObjectId>();
            foreach (long h in Ids) { DBObject o = Db.Find(h); if (o != null && !o.Erased) l.Add(o.ObjectId); }
            return l.GetEnumerator();
        }

        internal override string DxfName { get { return "BLOCK_RECORD"; } }
    }

    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; private set; }
        public ObjectId Value { get; private set; }
    }

    public class DBDictionary : DBObject, IEnumerable
    {
        internal List<string> Keys = new List<string>();
        internal List<long> Vals = new List<long>();

        public bool Contains(string key) { return IndexOf(key) >= 0; }
        public ObjectId GetAt(string key) { int i = IndexOf(key); if (i < 0) throw new Runtime.Exception("eKeyNotFound"); return new ObjectId(Db, Vals[i]); }

        /// <summary>
        /// Like the table Add, this stub sets a key without checking that the dictionary is open
        /// for write; AutoCAD throws eNotOpenForWrite when it is opened ForRead.
        /// </summary>
        public ObjectId SetAt(string key, DBObject o)
        {
            int i = IndexOf(key);
            if (o.Db == null) Db.AddObject(o, H);
            if (i >= 0) Vals[i] = o.H; else { Keys.Add(key); Vals.Add(o.H); }
            return o.ObjectId;
        }

        public void Remove(ObjectId id) { int i = Vals.IndexOf(id.H); if (i >= 0) { Keys.RemoveAt(i); Vals.RemoveAt(i); } }
        public void Remove(string key) { int i = IndexOf(key); if (i >= 0) { Keys.RemoveAt(i); Vals.RemoveAt(i); } }
        public int Count { get { return Keys.Count; } }

        int IndexOf(string key) { return Keys.FindIndex(k => String.Equals(k, key, StringComparison.OrdinalIgnoreCase)); }

        public IEnumerator GetEnumerator()
        {
            var l = new List<DBDictionaryEntry>();
            for (int i = 0; i < Keys.Count; i++) l.Add(new DBDictionaryEntry(Keys[i], new ObjectId(Db, Vals[i])));
            return l.GetEnumerator();
        }

        internal override string DxfName { get { return "DICTIONARY"; } }
    }

    /// <summary>A named group of entities, kept in the group dictionary.</summary>
    public class Group : DBObject
    {
        internal List<long> Members = new List<long>();
        public Group() { }
        public Group(string description, bool selectable) { Description = description; Selectable = selectable; }
        public string Description { get; set; }
        public bool Selectable { get; set; }
        public string Name
        {
            get
            {
                var d = Db == null ? null : Db.Find(Owner) as DBDictionary;
                int i = d == null ? -1 : d.Vals.IndexOf(H);
                return i >= 0 ? d.Keys[i] : "";
            }
        }
        public void Append(ObjectId id) { if (!Members.Contains(id.H)) Members.Add(id.H); }
        public ObjectId[] GetAllEntityIds()
        {
            var l = new List<ObjectId>();
            foreach (long h in Members) { DBObject o = Db.Find(h); if (o != null && !o.Erased) l.Add(o.ObjectId); }
            return l.ToArray();
        }
        internal override string DxfName { get { return "GROUP"; } }
    }
}
