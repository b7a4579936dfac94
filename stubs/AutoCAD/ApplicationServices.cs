/*
 * Stand-in of the host's application services: the application with its system variables and
 * alert box, the document manager, documents with their editor and lock, and the COM
 * application object (menu groups and the menu bar) that the plug-in reaches late-bound.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public class Application
    {
        static readonly DocumentCollection _docs = new DocumentCollection();
        static readonly Dictionary<string, object> _vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "ACADVER", "19.1s (LMS Tech)" }, { "COLORTHEME", (short)0 }, { "MENUBAR", (short)0 },
            { "DIMSCALE", 1.0 }, { "BACKGROUNDPLOT", (short)2 }, { "OSMODE", (short)4133 }, { "FILEDIA", (short)1 },
            { "CMDECHO", (short)1 }, { "ORTHOMODE", (short)0 }, { "PDMODE", (short)0 }, { "LWDISPLAY", (short)0 }, { "MIRRTEXT", (short)0 },
        };
        static Windows.Window _main;

        public static DocumentCollection DocumentManager { get { return _docs; } }
        public static object GetSystemVariable(string name)
        {
            object v;
            if (!_vars.TryGetValue(name, out v)) throw new ArgumentException("eInvalidInput: " + name);
            return v;
        }
        /// <summary>Sets a variable the host knows; an unknown name or a value of the wrong kind is refused.</summary>
        public static void SetSystemVariable(string name, object value)
        {
            object old;
            if (name == null || !_vars.TryGetValue(name, out old)) throw new ArgumentException("eInvalidInput: " + name);
            object v = value is int && old is short ? (object)Convert.ToInt16(value) : value;
            if (v == null || v.GetType() != old.GetType()) throw new ArgumentException("eInvalidInput: " + name);
            _vars[name] = v;
        }
        public static void ShowAlertDialog(string message) { Session.Write("\n[alert] " + message + "\n"); }
        public static Windows.Window MainWindow { get { return _main ?? (_main = new Windows.Window()); } }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Application : Core.Application
    {
        static readonly Com.AcadApplication _com = new Com.AcadApplication();
        public static object AcadApplication { get { return _com; } }
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document d) { Document = d; }
        public Document Document { get; private set; }
    }

    public class DocumentCollection : IEnumerable
    {
        readonly List<Document> _docs = new List<Document>();
        Document _active;

        public Document MdiActiveDocument
        {
            get { return _active; }
            set { _active = value; if (value != null) HostApplicationServices.WorkingDatabase = value.Database; }
        }
        public int Count { get { return _docs.Count; } }
        /// <summary>True while a command registered with the Session flag runs.</summary>
        public bool IsApplicationContext { get { return (Session.Running & Runtime.CommandFlags.Session) != 0; } }
        public event DocumentCollectionEventHandler DocumentCreated;

        public Document Open(string path, bool forReadOnly)
        {
            if (!File.Exists(path)) throw new Runtime.Exception("eFileNotFound");
            return Session.Open(path);
        }

        internal Document Add(Document d)
        {
            _docs.Add(d);
            MdiActiveDocument = d;
            DocumentCollectionEventHandler h = DocumentCreated;
            if (h != null) h(this, new DocumentCollectionEventArgs(d));
            return d;
        }

        internal void Remove(Document d)
        {
            _docs.Remove(d);
            if (_active == d) MdiActiveDocument = _docs.Count > 0 ? _docs[_docs.Count - 1] : null;
        }

        public IEnumerator GetEnumerator() { return _docs.ToArray().GetEnumerator(); }
    }

    public class Document
    {
        static long _nextPtr = 0x1000;
        readonly IntPtr _ptr = new IntPtr(_nextPtr += 0x10);

        internal Document(Database db) { Database = db; Editor = new Editor(this); }

        public Database Database { get; private set; }
        public Editor Editor { get; private set; }
        /// <summary>The drawing's full path; a drawing never saved has only a name, DrawingN.dwg.</summary>
        public string Name { get { return String.IsNullOrEmpty(Database.Filename) ? _untitled : Database.Filename; } }
        readonly string _untitled = "Drawing" + (++_count) + ".dwg";
        static int _count;
        public IntPtr UnmanagedObject { get { return _ptr; } }
        /// <summary>The current view (Editor.GetCurrentView / SetCurrentView).</summary>
        internal ViewTableRecord View = new ViewTableRecord { CenterPoint = new Geometry.Point2d(210, 148.5), Width = 420, Height = 297 };
        /// <summary>The pick-first selection: what was selected before a command started.</summary>
        public ObjectId[] PickFirst { get; set; } = new ObjectId[0];

        public DocumentLock LockDocument() { return new DocumentLock(); }
        public void CloseAndDiscard() { Application.DocumentManager.Remove(this); }

        /// <summary>Queues text as if typed; a space or a line end is Enter.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            Session.Queue(command);
        }
    }

    public class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }
}
