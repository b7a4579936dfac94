// Test helper: a drawing in the host stand-in, typed answers for prompts, and what the command line printed.
using System;
using System.IO;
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
            System.Threading.Thread.Sleep(lang == "zh" && _lang == "zh" ? 0 : 2100);   // L.Index rereads the ini every 2 s
            _lang = lang;
            Session.ClearInput();
            Session.Out = _out;
            Doc = Session.Open(null);
        }
        static string _lang = "zh";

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
