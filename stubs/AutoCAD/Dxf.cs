/*
 * The stand-in's drawing file: a plain ASCII DXF subset. Read: the LAYER table (name, colour,
 * off when the colour is negative, locked by flag 4, linetype), block definitions (BLOCKS), the
 * entities LINE, ARC, CIRCLE, LWPOLYLINE (with its constant width), TEXT, MTEXT, INSERT, SPLINE
 * (control or fit points) and ELLIPSE with their layer, colour (62) and true colour (420), and
 * groups (GROUP objects named in a DICTIONARY, members by handle). Write: the same, so a saved
 * drawing reads back as it was.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Database
    {
        /// <summary>
        /// Reads and writes only a small DXF subset of the in-memory drawing, while the host's
        /// DxfIn and DxfOut handle the full format. DxfIn pairs the file's lines into group codes
        /// and walks them record by record, sending each record by section to the layer, block,
        /// entity or group reader. DxfOut writes only the layer table, block definitions,
        /// model-space entities and groups.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Reads a DXF file's layers and model-space entities into this drawing.</summary>
        public void DxfIn(string fileName, string logFilename)
        {
            // The log file name is ignored here. Entity types that ReadEntity does not handle are
            // skipped without notice.
            string[] raw = File.ReadAllLines(fileName, Encoding.UTF8);
            MakeDefaults();
            var pairs = new List<KeyValuePair<int, string>>();
            for (int i = 0; i + 1 < raw.Length; i += 2)
                pairs.Add(new KeyValuePair<int, string>(int.Parse(raw[i].Trim(), Inv), raw[i + 1].Trim()));
            string section = null;
            BlockTableRecord block = null;
            var handles = new Dictionary<string, long>();       // the file's entity handles to this drawing's
            var names = new Dictionary<string, string>();       // the file's object handles to their names
            var groups = new List<List<KeyValuePair<int, string>>>();
            for (int i = 0; i < pairs.Count; i++)
            {
                if (pairs[i].Key != 0) continue;
                string type = pairs[i].Value;
                var g = new List<KeyValuePair<int, string>>();
                for (int j = i + 1; j < pairs.Count && pairs[j].Key != 0; j++) g.Add(pairs[j]);
                if (type == "SECTION") { section = Val(g, 2); continue; }
                if (type == "ENDSEC") { section = null; continue; }
                if (section == "TABLES" && type == "LAYER") ReadLayer(g);
                else if (section == "BLOCKS")
                {
                    if (type == "BLOCK") block = ReadBlock(g);
                    else if (type == "ENDBLK") block = null;
                    else if (block != null) ReadEntity(type, g, block, handles);
                }
                else if (section == "OBJECTS")
                {
                    string key = null;
                    foreach (var kv in g)
                        if (type == "DICTIONARY" && kv.Key == 3) key = kv.Value;
                        else if (type == "DICTIONARY" && kv.Key == 350 && key != null) names[kv.Value] = key;
                    if (type == "GROUP") groups.Add(g);
                }
                else if (section == "ENTITIES" || section == null) ReadEntity(type, g, ModelSpace, handles);
            }
            var gd = (DBDictionary)Find(GroupDictionaryId.H);
            foreach (var g in groups)
            {
                string name;
                if (!names.TryGetValue(Val(g, 5, ""), out name)) name = "*A" + (gd.Count + 1);
                var grp = new Group(Val(g, 300, ""), Num(g, 71, 1) != 0);
                gd.SetAt(name, grp);
                long h;
                foreach (var kv in g) if (kv.Key == 340 && handles.TryGetValue(kv.Value, out h)) grp.Append(new ObjectId(this, h));
            }
        }

        /// <summary>A block definition of the BLOCKS section; null for the layouts' own blocks.</summary>
        BlockTableRecord ReadBlock(List<KeyValuePair<int, string>> g)
        {
            string name = Val(g, 2, "");
            var bt = (BlockTable)Find(BlockTableId.H);
            if (name.StartsWith("*") || bt.Has(name)) return null;
            var r = new BlockTableRecord { Name = name, Origin = new Point3d(Num(g, 10), Num(g, 20), Num(g, 30)) };
            bt.Add(r);
            return r;
        }

        static string Val(List<KeyValuePair<int, string>> g, int code, string def = null)
        {
            foreach (var kv in g) if (kv.Key == code) return kv.Value;
            return def;
        }
        static double Num(List<KeyValuePair<int, string>> g, int code, double def = 0)
        {
            string s = Val(g, code); return s == null ? def : double.Parse(s, Inv);
        }

        void ReadLayer(List<KeyValuePair<int, string>> g)
        {
            string name = Val(g, 2);
            if (name == null) return;
            var lt = (LayerTable)Find(LayerTableId.H);
            LayerTableRecord r = Layer(name);
            if (r == null) { r = new LayerTableRecord { Name = name }; lt.Add(r); }
            int c = (int)Num(g, 62, 7);
            r.IsOff = c < 0;
            r.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)Math.Max(1, Math.Min(255, Math.Abs(c))));
            string tc = Val(g, 420);
            if (tc != null) { int v = int.Parse(tc, Inv); r.Color = Color.FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v); }
            int flags = (int)Num(g, 70);
            r.IsFrozen = (flags & 1) != 0;
            r.IsLocked = (flags & 4) != 0;
        }

        void ReadEntity(string type, List<KeyValuePair<int, string>> g, BlockTableRecord into, Dictionary<string, long> handles)
        {
            Entity e = null;
            Point3d p10 = new Point3d(Num(g, 10), Num(g, 20), Num(g, 30));
            switch (type)
            {
                case "LINE": e = new Line(p10, new Point3d(Num(g, 11), Num(g, 21), Num(g, 31))); break;
                case "CIRCLE": e = new Circle(p10, Vector3d.ZAxis, Num(g, 40)); break;
                case "ARC": e = new Arc(p10, Num(g, 40), Num(g, 50) * Math.PI / 180, Num(g, 51) * Math.PI / 180); break;
                case "ELLIPSE": e = new Ellipse(p10, Vector3d.ZAxis, new Vector3d(Num(g, 11), Num(g, 21), Num(g, 31)), Num(g, 40, 1), Num(g, 41), Num(g, 42, 2 * Math.PI)); break;
                case "SPLINE":
                    // Control points (10) with their knots (40), or else the fit points (11) it passes through.
                    var ctrl = new Point3dCollection(); var fit = new Point3dCollection(); var knots = new DoubleCollection();
                    for (int k = 0; k + 1 < g.Count; k++)
                        if ((g[k].Key == 10 || g[k].Key == 11) && g[k + 1].Key == g[k].Key + 10)
                            (g[k].Key == 10 ? ctrl : fit).Add(new Point3d(double.Parse(g[k].Value, Inv), double.Parse(g[k + 1].Value, Inv), 0));
                        else if (g[k].Key == 40) knots.Add(double.Parse(g[k].Value, Inv));
                    e = ctrl.Count > 1 ? new Spline((int)Num(g, 71, 3), false, ((int)Num(g, 70) & 1) != 0, false, ctrl, knots, null, 0, 0) : new Spline(fit, 4, 0);
                    break;
                case "TEXT":
                    var t = new DBText { Position = p10, Height = Num(g, 40, 2.5), TextString = Val(g, 1, ""), Rotation = Num(g, 50) * Math.PI / 180, WidthFactor = Num(g, 41, 1) };
                    t.HorizontalMode = (TextHorizontalMode)(int)Num(g, 72); t.VerticalMode = (TextVerticalMode)(int)Num(g, 73);
                    t.AlignmentPoint = Val(g, 11) != null ? new Point3d(Num(g, 11), Num(g, 21), Num(g, 31)) : p10;
                    e = t; break;
                case "MTEXT":
                    var sb = new StringBuilder();
                    foreach (var kv in g) if (kv.Key == 3) sb.Append(kv.Value);
                    sb.Append(Val(g, 1, ""));
                    e = new MText { Location = p10, TextHeight = Num(g, 40, 2.5), Width = Num(g, 41), Attachment = (AttachmentPoint)(int)Num(g, 71, 1), Rotation = Num(g, 50) * Math.PI / 180, Contents = sb.ToString() };
                    break;
                case "LWPOLYLINE":
                    var pl = new Polyline { Closed = ((int)Num(g, 70) & 1) != 0, Elevation = Num(g, 38), ConstantWidth = Num(g, 43) };
                    double x = 0; bool haveX = false;
                    foreach (var kv in g)
                    {
                        if (kv.Key == 10) { x = double.Parse(kv.Value, Inv); haveX = true; }
                        else if (kv.Key == 20 && haveX) { pl.AddVertexAt(pl.NumberOfVertices, new Point2d(x, double.Parse(kv.Value, Inv)), 0, 0, 0); haveX = false; }
                        else if (kv.Key == 42 && pl.NumberOfVertices > 0) pl.SetBulgeAt(pl.NumberOfVertices - 1, double.Parse(kv.Value, Inv));
                    }
                    e = pl; break;
                case "INSERT":
                    var bt = (BlockTable)Find(BlockTableId.H);
                    if (!bt.Has(Val(g, 2, ""))) return;
                    e = new BlockReference(p10, bt[Val(g, 2)]) { Rotation = Num(g, 50) * Math.PI / 180, ScaleFactors = new Scale3d(Num(g, 41, 1), Num(g, 42, 1), Num(g, 43, 1)) };
                    break;
            }
            if (e == null) return;
            e.Layer = Val(g, 8, "0");
            if (Layer(e.Layer) == null) ((LayerTable)Find(LayerTableId.H)).Add(new LayerTableRecord { Name = e.Layer });
            string c = Val(g, 62), tc = Val(g, 420);
            if (c != null) e.ColorIndex = int.Parse(c, Inv);
            if (tc != null) { int v = int.Parse(tc, Inv); e.Color = Color.FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v); }
            into.AppendEntity(e);
            if (Val(g, 5) != null) handles[Val(g, 5)] = e.H;
        }

        /// <summary>Writes the layers, block definitions, model-space entities and groups as DXF.</summary>
        public void DxfOut(string fileName, int precision, DwgVersion version)
        {
            // The precision and version arguments are ignored in this stub. Numbers are written
            // with Convert.ToString's default invariant formatting, and no HEADER or CLASSES
            // section is written. The host, by contrast, rounds to the given number of decimal
            // places and writes the requested file version.
            var w = new StringBuilder();
            Action<int, object> P = (code, v) => w.Append(code).Append('\n').Append(Convert.ToString(v, Inv)).Append('\n');
            P(0, "SECTION"); P(2, "TABLES"); P(0, "TABLE"); P(2, "LAYER");
            foreach (ObjectId id in (LayerTable)Find(LayerTableId.H))
            {
                var r = (LayerTableRecord)id.Object;
                P(0, "LAYER"); P(2, r.Name); P(70, (r.IsFrozen ? 1 : 0) | (r.IsLocked ? 4 : 0));
                int ci = r.Color.IsByAci ? r.Color.ColorIndex : 7;
                P(62, r.IsOff ? -ci : ci);
                if (!r.Color.IsByAci) P(420, (r.Color.Red << 16) | (r.Color.Green << 8) | r.Color.Blue);
            }
            P(0, "ENDTAB"); P(0, "ENDSEC"); P(0, "SECTION"); P(2, "BLOCKS");
            foreach (ObjectId id in (BlockTable)Find(BlockTableId.H))
            {
                var b = (BlockTableRecord)id.Object;
                if (b.IsLayout || b.Name.StartsWith("*")) continue;
                P(0, "BLOCK"); P(2, b.Name); Pt(P, 10, b.Origin);
                foreach (ObjectId eid in b) WriteEntity(P, (Entity)eid.Object);
                P(0, "ENDBLK");
            }
            P(0, "ENDSEC"); P(0, "SECTION"); P(2, "ENTITIES");
            foreach (ObjectId id in ModelSpace) WriteEntity(P, (Entity)id.Object);
            P(0, "ENDSEC"); P(0, "SECTION"); P(2, "OBJECTS");
            var gd = (DBDictionary)Find(GroupDictionaryId.H);
            var live = new List<DBDictionaryEntry>();
            foreach (DBDictionaryEntry de in gd) if (!de.Value.IsErased) live.Add(de);
            P(0, "DICTIONARY"); P(5, gd.Handle);
            foreach (DBDictionaryEntry de in live) { P(3, de.Key); P(350, de.Value.Handle); }
            foreach (DBDictionaryEntry de in live)
            {
                var grp = (Group)de.Value.Object;
                P(0, "GROUP"); P(5, grp.Handle); P(300, grp.Description ?? ""); P(70, 0); P(71, grp.Selectable ? 1 : 0);
                foreach (ObjectId m in grp.GetAllEntityIds()) P(340, m.Handle);
            }
            P(0, "ENDSEC"); P(0, "EOF");
            File.WriteAllText(fileName, w.ToString(), new UTF8Encoding(false));
        }

        static void WriteEntity(Action<int, object> P, Entity e)
        {
            string type = e.GetRXClass().DxfName;
            // Entities of other kinds, such as dimensions, are left out of the file here, whereas
            // the host writes every entity.
            if (!(e is Line || e is Arc || e is Circle || e is Polyline || e is DBText || e is MText || e is BlockReference || e is Spline || e is Ellipse)) return;
            P(0, type); P(5, e.Handle); P(8, e.Layer);
            if (e.Color.IsByAci || e.Color.IsByBlock) P(62, e.Color.ColorIndex);
            else if (!e.Color.IsByLayer) P(420, (e.Color.Red << 16) | (e.Color.Green << 8) | e.Color.Blue);
            var l = e as Line; var a = e as Arc; var ci = e as Circle; var pl = e as Polyline; var t = e as DBText; var m = e as MText; var br = e as BlockReference;
            if (br != null)
            {
                P(2, br.Name); Pt(P, 10, br.Position);
                if (br.ScaleFactors.X != 1 || br.ScaleFactors.Y != 1) { P(41, br.ScaleFactors.X); P(42, br.ScaleFactors.Y); P(43, br.ScaleFactors.Z); }
                if (br.Rotation != 0) P(50, br.Rotation * 180 / Math.PI);
            }
            var sp = e as Spline; var el = e as Ellipse;
            if (sp != null)
            {
                P(70, sp.IsClosed ? 1 : 0); P(71, sp.Degree); P(72, sp.Knots.Count); P(73, sp.Ctrl.Count);
                foreach (double k in sp.Knots) P(40, k);
                foreach (Point3d c in sp.Ctrl) Pt(P, 10, c);
            }
            if (el != null) { Pt(P, 10, el.Center); Pt(P, 11, Point3d.Origin + el.MajorAxis); P(40, el.RadiusRatio); P(41, el.StartParam); P(42, el.EndParam); }
            if (l != null) { Pt(P, 10, l.StartPoint); Pt(P, 11, l.EndPoint); }
            if (ci != null) { Pt(P, 10, ci.Center); P(40, ci.Radius); }
            if (a != null) { Pt(P, 10, a.Center); P(40, a.Radius); P(50, a.StartAngle * 180 / Math.PI); P(51, a.EndAngle * 180 / Math.PI); }
            if (pl != null)
            {
                P(90, pl.NumberOfVertices); P(70, pl.Closed ? 1 : 0);
                if (pl.Elevation != 0) P(38, pl.Elevation);
                if (pl.ConstantWidth != 0) P(43, pl.ConstantWidth);
                for (int i = 0; i < pl.NumberOfVertices; i++) { P(10, pl.GetPoint2dAt(i).X); P(20, pl.GetPoint2dAt(i).Y); if (pl.GetBulgeAt(i) != 0) P(42, pl.GetBulgeAt(i)); }
            }
            if (t != null)
            {
                Pt(P, 10, t.Position); P(40, t.Height); P(1, t.TextString);
                if (t.Rotation != 0) P(50, t.Rotation * 180 / Math.PI);
                if (t.WidthFactor != 1) P(41, t.WidthFactor);
                if (!t.IsDefaultAlignment) { P(72, (int)t.HorizontalMode); P(73, (int)t.VerticalMode); Pt(P, 11, t.AlignmentPoint); }
            }
            if (m != null)
            {
                Pt(P, 10, m.Location); P(40, m.TextHeight); P(41, m.Width); P(71, (int)m.Attachment);
                if (m.Rotation != 0) P(50, m.Rotation * 180 / Math.PI);
                P(1, m.Contents);
            }
        }

        static void Pt(Action<int, object> P, int code, Point3d p) { P(code, p.X); P(code + 10, p.Y); P(code + 20, p.Z); }
    }
}
