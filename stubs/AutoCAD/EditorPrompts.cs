/*
 * Stand-in of the rest of the host's editor, answered by typed lines like the other prompts: a
 * number, a point (x,y or x,y,z; with a base point also @dx,dy), a keyword (a keyword or the
 * start of one), an entity (its hex handle, optionally followed by the picked point), a nested
 * entity (reference handle > entity handle), selection by crossing window and by fence, and the
 * current view of the document, which a zoom changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.EditorInput
{
    public class PromptDoubleOptions : PromptOptions
    {
        public PromptDoubleOptions(string message) : base(message) { AllowNegative = true; AllowZero = true; }
        public bool AllowNegative { get; set; }
        public bool AllowZero { get; set; }
    }

    public class PromptDoubleResult
    {
        internal PromptDoubleResult(PromptStatus s, double v) { Status = s; Value = v; }
        public PromptStatus Status { get; private set; }
        public double Value { get; private set; }
    }

    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }

    public class PromptPointResult
    {
        internal PromptPointResult(PromptStatus s, Point3d v) { Status = s; Value = v; }
        public PromptStatus Status { get; private set; }
        public Point3d Value { get; private set; }
    }

    public class KeywordCollection
    {
        internal readonly List<string> L = new List<string>();
        public void Add(string globalName) { L.Add(globalName); }
    }

    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { Keywords = new KeywordCollection(); }
        public KeywordCollection Keywords { get; private set; }
        public bool AppendKeywordsToMessage { get; set; }
    }

    public class PromptEntityOptions : PromptOptions
    {
        public PromptEntityOptions(string message) : base(message) { }
    }

    public class PromptEntityResult
    {
        internal PromptEntityResult(PromptStatus s, ObjectId id, Point3d p) { Status = s; ObjectId = id; PickedPoint = p; }
        public PromptStatus Status { get; private set; }
        public ObjectId ObjectId { get; private set; }
        public Point3d PickedPoint { get; private set; }
    }

    public class PromptNestedEntityOptions : PromptOptions
    {
        public PromptNestedEntityOptions(string message) : base(message) { }
    }

    public class PromptNestedEntityResult : PromptEntityResult
    {
        readonly ObjectId[] _containers;
        internal PromptNestedEntityResult(PromptStatus s, ObjectId id, Point3d p, ObjectId[] containers) : base(s, id, p) { _containers = containers ?? new ObjectId[0]; }
        /// <summary>The references the entity was picked through, innermost first.</summary>
        public ObjectId[] GetContainers() { return (ObjectId[])_containers.Clone(); }
    }

    public partial class Editor
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Asks until the answer is usable: null for ESC, "" for Enter.</summary>
        string AskUntil(string message, Func<string, bool> ok)
        {
            for (;;)
            {
                string s = Ask(message);
                if (s == null) return null;
                s = s.Trim();
                if (s.Length == 0 || ok(s)) return s;
                Session.Write("Invalid input.\n");
            }
        }

        public PromptDoubleResult GetDouble(PromptDoubleOptions o)
        {
            double v = 0;
            string s = AskUntil(o.Message, t => double.TryParse(t, NumberStyles.Float, Inv, out v) && (o.AllowNegative || v >= 0) && (o.AllowZero || v != 0));
            if (s == null) return new PromptDoubleResult(PromptStatus.Cancel, 0);
            if (s.Length == 0) return new PromptDoubleResult(o.AllowNone ? PromptStatus.None : PromptStatus.Error, 0);
            return new PromptDoubleResult(PromptStatus.OK, v);
        }

        internal static bool ParsePoint(string s, Point3d basePt, bool useBase, out Point3d p)
        {
            p = Point3d.Origin;
            bool rel = s.StartsWith("@");
            if (rel && !useBase) return false;
            string[] parts = (rel ? s.Substring(1) : s).Split(',');
            if (parts.Length < 2 || parts.Length > 3) return false;
            var v = new double[3];
            for (int i = 0; i < parts.Length; i++) if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, Inv, out v[i])) return false;
            p = rel ? new Point3d(basePt.X + v[0], basePt.Y + v[1], basePt.Z + v[2]) : new Point3d(v[0], v[1], v[2]);
            return true;
        }

        public PromptPointResult GetPoint(PromptPointOptions o)
        {
            Point3d p = Point3d.Origin;
            string s = AskUntil(o.Message, t => ParsePoint(t, o.BasePoint, o.UseBasePoint, out p));
            if (s == null) return new PromptPointResult(PromptStatus.Cancel, p);
            if (s.Length == 0) return new PromptPointResult(o.AllowNone ? PromptStatus.None : PromptStatus.Error, p);
            return new PromptPointResult(PromptStatus.OK, p);
        }

        /// <summary>A keyword answers with its full name; the start of one is enough when it is unique.</summary>
        public PromptResult GetKeywords(PromptKeywordOptions o)
        {
            string msg = o.Message;
            if (o.AppendKeywordsToMessage && o.Keywords.L.Count > 0) msg += " [" + String.Join("/", o.Keywords.L.ToArray()) + "]";
            string hit = null;
            string s = AskUntil(msg, t =>
            {
                hit = o.Keywords.L.Find(k => String.Equals(k, t, StringComparison.OrdinalIgnoreCase));
                if (hit == null)
                {
                    List<string> m = o.Keywords.L.FindAll(k => k.StartsWith(t, StringComparison.OrdinalIgnoreCase));
                    if (m.Count == 1) hit = m[0];
                }
                return hit != null;
            });
            if (s == null) return new PromptResult(PromptStatus.Cancel, null);
            if (s.Length == 0) return new PromptResult(o.AllowNone ? PromptStatus.None : PromptStatus.Error, "");
            return new PromptResult(PromptStatus.OK, hit);
        }

        /// <summary>A point on the entity where a pick would land when no point was typed.</summary>
        static Point3d PickOn(Entity e)
        {
            var c = e as Curve;
            if (c != null) { try { return c.StartPoint; } catch { } }
            var t = e as DBText;
            if (t != null) return t.Position;
            try { return e.GeometricExtents.MinPoint; } catch { return Point3d.Origin; }
        }

        Entity ByHandle(string hex)
        {
            long h;
            if (!long.TryParse(hex.Trim(), NumberStyles.HexNumber, Inv, out h)) return null;
            var e = _doc.Database.GetObjectId(false, new Handle(h), 0).Object as Entity;
            return e != null && !e.IsErased ? e : null;
        }

        /// <summary>"handle" or "handle x,y": the entity and the picked point.</summary>
        bool ParsePick(string s, out Entity e, out Point3d p)
        {
            p = Point3d.Origin;
            string[] parts = s.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            e = ByHandle(parts[0]);
            if (e == null) return false;
            if (parts.Length > 1) return ParsePoint(parts[1].Trim(), Point3d.Origin, false, out p);
            p = PickOn(e);
            return true;
        }

        public PromptEntityResult GetEntity(PromptEntityOptions o)
        {
            Entity e = null; Point3d p = Point3d.Origin;
            string s = AskUntil(o.Message, t => ParsePick(t, out e, out p) && e.OwnerId == _doc.Database.CurrentSpaceId);
            if (s == null) return new PromptEntityResult(PromptStatus.Cancel, ObjectId.Null, p);
            if (s.Length == 0) return new PromptEntityResult(o.AllowNone ? PromptStatus.None : PromptStatus.Error, ObjectId.Null, p);
            return new PromptEntityResult(PromptStatus.OK, e.ObjectId, p);
        }

        /// <summary>"handle" picks a top-level entity; "reference > handle" one inside that reference's block.</summary>
        public PromptNestedEntityResult GetNestedEntity(PromptNestedEntityOptions o)
        {
            Entity e = null; Point3d p = Point3d.Origin; ObjectId[] path = null;
            string s = AskUntil(o.Message, t =>
            {
                path = new ObjectId[0];
                int gt = t.IndexOf('>');
                if (gt < 0) return ParsePick(t, out e, out p) && e.OwnerId == _doc.Database.CurrentSpaceId;
                // Only one level of block reference is followed, so the containers hold at most
                // one id, unlike AutoCAD, where a pick reaches through any depth of nested
                // references and each one is listed.
                var br = ByHandle(t.Substring(0, gt)) as BlockReference;
                if (br == null || !ParsePick(t.Substring(gt + 1).Trim(), out e, out p) || e.OwnerId != br.BlockTableRecord) return false;
                path = new[] { br.ObjectId };
                if (t.Substring(gt + 1).Trim().IndexOf(' ') < 0) p = PickOn(e).TransformBy(br.BlockTransform);
                return true;
            });
            if (s == null) return new PromptNestedEntityResult(PromptStatus.Cancel, ObjectId.Null, p, null);
            if (s.Length == 0) return new PromptNestedEntityResult(o.AllowNone ? PromptStatus.None : PromptStatus.Error, ObjectId.Null, p, null);
            return new PromptNestedEntityResult(PromptStatus.OK, e.ObjectId, p, path);
        }

        static bool Overlaps(Extents3d x, double x0, double y0, double x1, double y1)
        {
            return x.MinPoint.X <= x1 && x.MaxPoint.X >= x0 && x.MinPoint.Y <= y1 && x.MaxPoint.Y >= y0;
        }

        /// <summary>Entities inside or crossing the window (a curve must pass through it; others by extents).</summary>
        public PromptSelectionResult SelectCrossingWindow(Point3d pt1, Point3d pt2)
        {
            double x0 = Math.Min(pt1.X, pt2.X), x1 = Math.Max(pt1.X, pt2.X), y0 = Math.Min(pt1.Y, pt2.Y), y1 = Math.Max(pt1.Y, pt2.Y);
            var box = new Polyline();
            box.AddVertexAt(0, new Point2d(x0, y0), 0, 0, 0); box.AddVertexAt(1, new Point2d(x1, y0), 0, 0, 0);
            box.AddVertexAt(2, new Point2d(x1, y1), 0, 0, 0); box.AddVertexAt(3, new Point2d(x0, y1), 0, 0, 0); box.Closed = true;
            var ids = new List<ObjectId>();
            // Every model-space entity is tested whatever the current view, unlike AutoCAD, where
            // crossing-window selection finds only objects visible on screen.
            foreach (Entity e in SpaceEntities())
            {
                Extents3d x;
                try { x = e.GeometricExtents; } catch { continue; }
                if (!Overlaps(x, x0, y0, x1, y1)) continue;
                bool inside = x.MinPoint.X >= x0 && x.MaxPoint.X <= x1 && x.MinPoint.Y >= y0 && x.MaxPoint.Y <= y1;
                if (!inside && e is Curve && !(e is Ray))
                {
                    var pts = new Point3dCollection();
                    try { e.IntersectWith(box, Intersect.OnBothOperands, pts, IntPtr.Zero, IntPtr.Zero); } catch { }
                    if (pts.Count == 0) continue;
                }
                ids.Add(e.ObjectId);
            }
            return Result(ids);
        }

        /// <summary>Curves the fence line crosses, and other entities whose extents it passes through.</summary>
        public PromptSelectionResult SelectFence(Point3dCollection fence)
        {
            var ids = new List<ObjectId>();
            if (fence.Count < 2) return Result(ids);
            var line = new Polyline();
            for (int i = 0; i < fence.Count; i++) line.AddVertexAt(i, new Point2d(fence[i].X, fence[i].Y), 0, 0, 0);
            // As with the crossing window, the current view is ignored here, unlike AutoCAD, where
            // fence selection finds only objects visible on screen.
            foreach (Entity e in SpaceEntities())
            {
                Entity probe = e;
                if (!(e is Curve) || e is Ray)
                {
                    Extents3d x;
                    try { x = e.GeometricExtents; } catch { continue; }
                    var b = new Polyline();
                    b.AddVertexAt(0, new Point2d(x.MinPoint.X, x.MinPoint.Y), 0, 0, 0); b.AddVertexAt(1, new Point2d(x.MaxPoint.X, x.MinPoint.Y), 0, 0, 0);
                    b.AddVertexAt(2, new Point2d(x.MaxPoint.X, x.MaxPoint.Y), 0, 0, 0); b.AddVertexAt(3, new Point2d(x.MinPoint.X, x.MaxPoint.Y), 0, 0, 0); b.Closed = true;
                    probe = b;
                }
                var pts = new Point3dCollection();
                try { probe.IntersectWith(line, Intersect.OnBothOperands, pts, IntPtr.Zero, IntPtr.Zero); } catch { }
                if (pts.Count > 0) ids.Add(e.ObjectId);
            }
            return Result(ids);
        }

        /// <summary>The document's current view (a copy; change it with SetCurrentView).</summary>
        public ViewTableRecord GetCurrentView() { return _doc.View.Copy(); }

        /// <summary>Makes the view current; a width or height of zero or less is refused.</summary>
        public void SetCurrentView(ViewTableRecord value)
        {
            if (value == null || !(value.Width > 0) || !(value.Height > 0)) throw new Runtime.Exception("eInvalidInput");
            _doc.View = value.Copy();
        }
    }
}
