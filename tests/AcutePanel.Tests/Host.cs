// Test helper: a drawing in the host stand-in, typed answers for prompts, and what the command line printed.
using System;
using System.IO;
using System.Reflection;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Acute.Panel.Tests
{
    internal sealed class Host : IDisposable
    {
        readonly StringWriter _out = new StringWriter();
        public readonly Document Doc;
        public Database Db { get { return Doc.Database; } }

        /// <summary>A new drawing as the active document, with the settings files in the working folder.</summary>
        public Host(string lang = "zh")
        {
            Ini("C:\\Acute\\CAD\\ini\\acute.ini", "[UI]\nLang=" + lang + "\n");
            Set(typeof(L), "_first", true);   // L.Index rereads the ini now rather than after 2 s
            // The menu files where the plug-in's fixed install path names them.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "ui/legacy"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            Directory.CreateDirectory("C:\\Acute\\CAD\\ui\\legacy");
            foreach (string f in Directory.GetFiles(Path.Combine(root, "ui/legacy")))
                File.Copy(f, Path.Combine("C:\\Acute\\CAD\\ui\\legacy", Path.GetFileName(f)), true);
            Session.ClearInput();
            Session.Out = _out;
            Session.Register(typeof(PanelCommands).Assembly);
            Doc = Session.Open(null);
        }

        /// <summary>As at a new start of the host: no palette, not booted, no menu group loaded.</summary>
        public static void Fresh()
        {
            var ps = Get(typeof(PanelCommands), "_ps") as Autodesk.AutoCAD.Windows.PaletteSet;
            if (ps != null) ps.Window.Dispose();
            foreach (string f in new[] { "_ps", "_pane", "_qt" }) Set(typeof(PanelCommands), f, null);
            Set(typeof(AcuteStartup2008), "_booted", false);
            dynamic groups = ((dynamic)Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication).MenuGroups;
            while (groups.Count > 0) groups.Item(0).Unload();
            if (File.Exists("C:\\Acute\\CAD\\ini\\acute_ui.ini")) File.Delete("C:\\Acute\\CAD\\ini\\acute_ui.ini");
        }

        const BindingFlags Any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        public static object Get(Type t, string field, object self = null) { return t.GetField(field, Any).GetValue(self); }
        public static void Set(Type t, string field, object v) { t.GetField(field, Any).SetValue(null, v); }
        public static object Call(object self, string method, params object[] args) { return self.GetType().GetMethod(method, Any).Invoke(self, args); }

        /// <summary>The next text queued for the command line (by SendStringToExecute), read as a prompt reads it.</summary>
        public string Queued() { return Doc.Editor.GetString(new PromptStringOptions("")).StringResult; }

        public static void Ini(string path, string text) { File.WriteAllText(path, text); }

        public string Output { get { return _out.ToString(); } }

        public ObjectId Add(Entity e, string layer = "0")
        {
            using (Transaction tr = Db.TransactionManager.StartTransaction())
            {
                var lt = (LayerTable)tr.GetObject(Db.LayerTableId, OpenMode.ForWrite);
                if (!lt.Has(layer)) { var r = new LayerTableRecord { Name = layer }; lt.Add(r); tr.AddNewlyCreatedDBObject(r, true); }
                var ms = (BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForWrite);
                e.Layer = layer;
                ObjectId id = ms.AppendEntity(e);
                tr.AddNewlyCreatedDBObject(e, true);
                tr.Commit();
                return id;
            }
        }

        public ObjectId Line(double x0, double y0, double x1, double y1, string layer = "0")
        {
            return Add(new Line(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0)), layer);
        }

        public void Lock(string layer)
        {
            using (Transaction tr = Db.TransactionManager.StartTransaction())
            {
                var lt = (LayerTable)tr.GetObject(Db.LayerTableId, OpenMode.ForRead);
                ((LayerTableRecord)tr.GetObject(lt[layer], OpenMode.ForWrite)).IsLocked = true;
                tr.Commit();
            }
        }

        /// <summary>An object as it stands in the drawing now.</summary>
        public T Open<T>(ObjectId id) where T : DBObject
        {
            using (Transaction tr = Db.TransactionManager.StartTransaction()) return (T)tr.GetObject(id, OpenMode.ForRead);
        }

        public void Dispose() { Session.Out = Console.Out; Session.ClearInput(); Doc.CloseAndDiscard(); }
    }
}
