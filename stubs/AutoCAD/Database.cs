/*
 * Stand-in of the host's drawing database: objects kept in memory under hex handles, the symbol
 * tables (blocks with model space, layers with "0"), transactions that undo every object they
 * opened when they end without Commit, and the refusal to open an entity on a locked layer for
 * writing. Drawings are read and written as the plain DXF subset in Dxf.cs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }
    public enum DwgVersion { Current = 0, AC1027 = 29, AC1032 = 33 }

    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; private set; }
        public override string ToString() { return Value.ToString("X"); }
    }

    public struct ObjectId
    {
        internal ObjectId(Database db, long h) { Db = db; H = h; }
        internal readonly Database Db;
        internal readonly long H;

        public static ObjectId Null { get { return new ObjectId(); } }
        public bool IsNull { get { return Db == null || H == 0; } }
        public bool IsValid { get { return !IsNull && Db.Find(H) != null; } }
        public bool IsErased { get { DBObject o = IsNull ? null : Db.Find(H); return o == null || o.IsErased; } }
        public Handle Handle { get { return new Handle(H); } }
        public Database Database { get { return Db; } }
        internal DBObject Object { get { return IsNull ? null : Db.Find(H); } }

        public override bool Equals(object o) { return o is ObjectId && ((ObjectId)o).Db == Db && ((ObjectId)o).H == H; }
        public override int GetHashCode() { return H.GetHashCode(); }
        public static bool operator ==(ObjectId a, ObjectId b) { return a.Equals(b); }
        public static bool operator !=(ObjectId a, ObjectId b) { return !a.Equals(b); }
        public override string ToString() { return "(" + H.ToString("X") + ")"; }
    }

    public class ObjectIdCollection : IEnumerable
    {
        readonly List<ObjectId> _l = new List<ObjectId>();
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) { _l.AddRange(ids); }
        public int Count { get { return _l.Count; } }
        public ObjectId this[int i] { get { return _l[i]; } }
        public void Add(ObjectId id) { _l.Add(id); }
        public bool Contains(ObjectId id) { return _l.Contains(id); }
        public IEnumerator GetEnumerator() { return _l.GetEnumerator(); }
    }

    public class DBObjectCollection : IEnumerable
    {
        readonly List<DBObject> _l = new List<DBObject>();
        public DBObjectCollection() { }
        public DBObject this[int i] { get { return _l[i]; } }
        public int Count { get { return _l.Count; } }
        public void Add(DBObject o) { _l.Add(o); }
        public IEnumerator GetEnumerator() { return _l.GetEnumerator(); }
    }

    /// <summary>Base of every object of the drawing.</summary>
    public abstract class DBObject : IDisposable
    {
        internal Database Db;
        internal long H;
        internal long Owner;
        internal bool Erased;

        public ObjectId ObjectId { get { return Db == null ? ObjectId.Null : new ObjectId(Db, H); } }
        public ObjectId OwnerId { get { return Db == null || Owner == 0 ? ObjectId.Null : new ObjectId(Db, Owner); } }
        public Handle Handle { get { return new Handle(H); } }
        public Database Database { get { return Db; } }
        public bool IsErased { get { return Erased; } }
        public bool IsNewObject { get { return Db == null; } }

        public void Erase() { Erase(true); }
        public void Erase(bool erasing)
        {
            if (erasing && Erased) throw new Runtime.Exception("eWasErased");
            Erased = erasing; OnErase(erasing);
        }
        /// <summary>What erasing takes along (a block reference's attributes).</summary>
        internal virtual void OnErase(bool erasing) { }
        /// <summary>
        /// UpgradeOpen and DowngradeOpen do nothing in this stub, while AutoCAD switches an open
        /// object between read and write access; here every GetObject returns the same in-memory
        /// instance, so an object opened for read can be changed as it is.
        /// </summary>
        public void UpgradeOpen() { }
        public void DowngradeOpen() { }
        public virtual void Dispose() { }

        /// <summary>A copy that belongs to no drawing until it is appended.</summary>
        public virtual object Clone()
        {
            DBObject c = Snapshot();
            c.Db = null; c.H = 0; c.Owner = 0; c.Erased = false;
            return c;
        }

        internal virtual string DxfName { get { return GetType().Name.ToUpperInvariant(); } }
        internal virtual string RxName { get { return "AcDb" + GetType().Name; } }
        public Runtime.RXClass GetRXClass() { return new Runtime.RXClass(DxfName, RxName); }

        // ---- undo support for transactions: a shallow copy whose lists are copied too ----
        internal DBObject Snapshot()
        {
            var c = (DBObject)MemberwiseClone();
            foreach (FieldInfo f in Fields(GetType()))
            {
                object v = f.GetValue(c);
                if (v is IList && v.GetType().IsGenericType) f.SetValue(c, Activator.CreateInstance(v.GetType(), v));
            }
            return c;
        }

        internal void RestoreFrom(DBObject s)
        {
            foreach (FieldInfo f in Fields(GetType())) f.SetValue(this, f.GetValue(s));
        }

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (; t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return f;
        }
    }

    public partial class Database : IDisposable
    {
        readonly Dictionary<long, DBObject> _objs = new Dictionary<long, DBObject>();
        long _next = 1;
        readonly TransactionManager _tm;

        public Database() : this(true, false) { }

        /// <summary>
        /// The stub ignores noDocument; only buildDefaultDrawing is passed on, to InitExtras.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            _tm = new TransactionManager(this);
            BlockTableId = AddObject(new BlockTable(), 0);
            LayerTableId = AddObject(new LayerTable(), 0);
            LinetypeTableId = AddObject(new LinetypeTable(), 0);
            TextStyleTableId = AddObject(new TextStyleTable(), 0);
            GroupDictionaryId = AddObject(new DBDictionary(), 0);
            InitExtras(buildDefaultDrawing);
        }

        public TransactionManager TransactionManager { get { return _tm; } }
        public ObjectId BlockTableId { get; private set; }
        public ObjectId LayerTableId { get; private set; }
        public ObjectId LinetypeTableId { get; private set; }
        public ObjectId TextStyleTableId { get; private set; }
        public ObjectId GroupDictionaryId { get; private set; }
        public ObjectId CurrentSpaceId { get; internal set; }
        public ObjectId Clayer { get; set; }
        public string Filename { get; internal set; }

        /// <summary>
        /// The stub ignores createIfNotFound and reserved, so a handle that is not in the store
        /// gives ObjectId.Null. AutoCAD can create an id for such a handle when createIfNotFound is
        /// true.
        /// </summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle h, int reserved)
        {
            return Find(h.Value) != null ? new ObjectId(this, h.Value) : ObjectId.Null;
        }

        /// <summary>
        /// Disposing frees nothing in this stub, unlike AutoCAD, where it releases the native
        /// drawing database.
        /// </summary>
        public void Dispose() { }

        // ---- internal store ----
        internal DBObject Find(long h) { DBObject o; return _objs.TryGetValue(h, out o) ? o : null; }
        internal IEnumerable<DBObject> Objects { get { return _objs.Values; } }

        internal ObjectId AddObject(DBObject o, long owner)
        {
            if (o.Db != null) throw new Runtime.Exception("eAlreadyInDb");
            o.Db = this; o.H = _next++; o.Owner = owner;
            _objs[o.H] = o;
            _tm.NoteAdded(o);
            return o.ObjectId;
        }

        internal void RemoveObject(DBObject o) { _objs.Remove(o.H); }

        internal LayerTableRecord Layer(string name)
        {
            var lt = (LayerTable)Find(LayerTableId.H);
            return lt.Has(name) ? (LayerTableRecord)Find(lt[name].H) : null;
        }

        internal BlockTableRecord ModelSpace { get { return (BlockTableRecord)Find(CurrentSpaceId.H); } }
        internal string CurrentLayerName { get { var r = Find(Clayer.H) as LayerTableRecord; return r != null ? r.Name : "0"; } }
    }

    public class TransactionManager
    {
        readonly Database _db;
        internal readonly List<Transaction> Stack = new List<Transaction>();
        internal TransactionManager(Database db) { _db = db; }

        public int NumberOfActiveTransactions { get { return Stack.Count; } }
        public Transaction TopTransaction { get { return Stack.Count > 0 ? Stack[Stack.Count - 1] : null; } }
        public Transaction StartTransaction() { var t = new Transaction(_db, this); Stack.Add(t); return t; }

        internal void NoteAdded(DBObject o) { if (Stack.Count > 0) Stack[Stack.Count - 1].Added.Add(o); }
    }

    public class Transaction : IDisposable
    {
        readonly Database _db;
        readonly TransactionManager _tm;
        readonly Dictionary<DBObject, DBObject> _before = new Dictionary<DBObject, DBObject>();
        internal readonly List<DBObject> Added = new List<DBObject>();
        bool _ended;

        internal Transaction(Database db, TransactionManager tm) { _db = db; _tm = tm; }

        public DBObject GetObject(ObjectId id) { return GetObject(id, OpenMode.ForRead, false, false); }
        public DBObject GetObject(ObjectId id, OpenMode mode) { return GetObject(id, mode, false, false); }
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) { return GetObject(id, mode, openErased, false); }

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (_ended) throw new Runtime.Exception("eNotTopTransaction");
            DBObject o = id.Object;
            if (o == null) throw new Runtime.Exception("eNullObjectId");
            if (o.Erased && !openErased) throw new Runtime.Exception("eWasErased");
            if (mode == OpenMode.ForWrite && !forceOpenOnLockedLayer && o is Entity)
            {
                LayerTableRecord l = o.Db.Layer(((Entity)o).Layer);
                if (l != null && l.IsLocked) throw new Runtime.Exception("eOnLockedLayer");
            }
            Keep(o);
            return o;
        }

        /// <summary>Remembers an object as it was before this transaction first touched it.</summary>
        internal void Keep(DBObject o)
        {
            if (!_before.ContainsKey(o) && !Added.Contains(o)) _before[o] = o.Snapshot();
        }

        public void AddNewlyCreatedDBObject(DBObject o, bool add) { if (add && !Added.Contains(o)) Added.Add(o); }

        public void Commit()
        {
            if (_ended) return;
            _ended = true;
            _tm.Stack.Remove(this);
            // A nested transaction hands what it did to the one around it, which may still abort.
            Transaction outer = _tm.TopTransaction;
            if (outer == null) return;
            foreach (var kv in _before) if (!outer._before.ContainsKey(kv.Key) && !outer.Added.Contains(kv.Key)) outer._before[kv.Key] = kv.Value;
            outer.Added.AddRange(Added);
        }

        public void Abort()
        {
            if (_ended) return;
            _ended = true;
            _tm.Stack.Remove(this);
            foreach (var kv in _before) kv.Key.RestoreFrom(kv.Value);
            foreach (DBObject o in Added)
            {
                DBObject owner = o.Db == null ? null : o.Db.Find(o.Owner);
                if (owner is BlockTableRecord) ((BlockTableRecord)owner).Ids.Remove(o.H);
                if (o.Db != null) o.Db.RemoveObject(o);
            }
        }

        public void Dispose() { Abort(); }
    }
}
