/*
 * The host's part, standing in for the CAD host program: opens a drawing (a DXF file, or a new
 * empty one), loads AcutePanel.dll beside this program, creates each public IExtensionApplication
 * and calls Initialize, then runs typed lines as commands on the UI thread while the palette
 * window is live. A running command's prompts read the following lines. Host commands: LIST
 * (the objects, then the layers), SAVEAS path, QUIT (also at the end of input), TOOLBOXCLICK
 * [command...] (a user's click in the palette's toolbox engine).
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Application = System.Windows.Forms.Application;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.StandIn;
using CadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcuteHost
{
    static class Program
    {
        static readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        static bool _busy, _prompted;

        [STAThread]
        static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            var stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            Session.Echo = Console.IsInputRedirected;
            string dxf = args.Length > 0 ? args[0] : null;
            if (dxf != null && !File.Exists(dxf)) { Console.Error.WriteLine("No such drawing: " + dxf); return 2; }
            Document doc = Session.Open(dxf);
            Session.Write("Drawing: " + doc.Name + (dxf == null ? " (new)" : "") + "\n");

            new Thread(() => { string l; while ((l = stdin.ReadLine()) != null) _lines.Add(l); _lines.CompleteAdding(); }) { IsBackground = true }.Start();
            // A prompt waits for the next typed line while the windows stay live.
            Session.Reader = () =>
            {
                string s;
                while (true)
                {
                    Application.DoEvents();
                    if (_lines.TryTake(out s, 30)) return s;
                    if (_lines.IsCompleted) return null;
                }
            };

            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Session.Load(Assembly.LoadFrom(Path.Combine(dir, "AcutePanel.dll")));

            var timer = new System.Windows.Forms.Timer { Interval = 30 };
            timer.Tick += (s, e) => Step();
            timer.Start();
            Application.Run();
            return 0;
        }

        /// <summary>Runs queued text, then one typed line, unless a command is already running.</summary>
        static void Step()
        {
            if (_busy) return;
            _busy = true;
            try
            {
                Session.RunPending();
                if (!_prompted) { Session.Write("\nCommand: "); _prompted = true; }
                string line;
                if (!_lines.TryTake(out line)) { if (_lines.IsCompleted) Quit(); return; }
                _prompted = false;
                if (Session.Echo) Session.Write(line + "\n");
                Execute(line.Trim());
            }
            finally { _busy = false; }
        }

        static void Execute(string line)
        {
            if (line.Length == 0) return;
            // As on the host's command line, a space ends the command name; what follows answers its prompts.
            int sp = line.IndexOf(' ');
            string name = sp < 0 ? line : line.Substring(0, sp);
            if (name.ToUpperInvariant() == "TOOLBOXCLICK") { ToolboxClick(sp < 0 ? null : line.Substring(sp + 1).Trim()); return; }
            if (sp >= 0) Session.Type(line.Substring(sp + 1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            switch (name.ToUpperInvariant())
            {
                case "QUIT": case "EXIT": Quit(); return;
                case "LIST": List(); return;
                case "SAVEAS": SaveAs(); return;
            }
            Session.Run(name);
        }

        static void List()
        {
            Database db = CadApp.DocumentManager.MdiActiveDocument.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                int n = 0;
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead))
                {
                    var e = (Entity)tr.GetObject(id, OpenMode.ForRead);
                    Session.Write(String.Format("  {0,-5} {1,-12} layer {2,-10} color {3,-10} {4}\n", e.Handle, e.GetRXClass().DxfName,
                        e.Layer, e.Color.ColorNameForDisplay, e.Describe()));
                    n++;
                }
                Session.Write(n + " object(s)\n");
                foreach (ObjectId id in (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))
                {
                    var r = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    Session.Write(String.Format("  layer {0,-12} color {1,-10} {2}{3}{4}{5}\n", r.Name, r.Color.ColorNameForDisplay,
                        r.IsOff ? "off" : "on", r.IsFrozen ? " frozen" : "", r.IsLocked ? " locked" : "", id == db.Clayer ? " current" : ""));
                }
            }
        }

        static void SaveAs()
        {
            Document doc = CadApp.DocumentManager.MdiActiveDocument;
            string path = doc.Editor.GetString(new Autodesk.AutoCAD.EditorInput.PromptStringOptions("\nSave drawing as")).StringResult;
            if (String.IsNullOrEmpty(path)) return;
            doc.Database.SaveAs(path, DwgVersion.Current);
            Session.Write("Saved " + Path.GetFullPath(path) + "\n");
        }

        [DllImport("libdl.so.2")] static extern IntPtr dlopen(string path, int flags);
        [DllImport("libdl.so.2")] static extern IntPtr dlsym(IntPtr h, string name);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        delegate int ClickFn(string cmd, byte[] info, int cap);

        /// <summary>
        /// A click on a tool of the palette's toolbox: the engine in ACUTECAD_DIR, once the palette
        /// has loaded it, reports the command to the pane (it then runs from the queue) or refuses
        /// it; with no command it shows the size it was given and the spec it holds.
        /// </summary>
        static void ToolboxClick(string cmd)
        {
            string dir = Environment.GetEnvironmentVariable("ACUTECAD_DIR");
            IntPtr h = String.IsNullOrEmpty(dir) ? IntPtr.Zero : dlopen(Path.Combine(dir, "AcuteCADEngine.dll"), 2 | 4 /* RTLD_NOW | RTLD_NOLOAD */);
            IntPtr f = h == IntPtr.Zero ? IntPtr.Zero : dlsym(h, "AcuteToolboxClick");
            if (f == IntPtr.Zero) { Session.Write("No toolbox engine loaded (set ACUTECAD_DIR to its folder, then ACUTEPANEL).\n"); return; }
            var info = new byte[1 << 18];
            int rc = Marshal.GetDelegateForFunctionPointer<ClickFn>(f)(cmd, info, info.Length);
            string[] s = Encoding.UTF8.GetString(info, 0, Array.IndexOf(info, (byte)0)).Split(new[] { '\n' }, 2);
            if (rc < 0) Session.Write("The toolbox is not attached.\n");
            else if (cmd == null) Session.Write("Toolbox " + s[0] + ", spec:\n" + s[1] + "\n");
            else Session.Write("Toolbox " + s[0] + ": " + (rc > 0 ? "clicked " + cmd : cmd + " is not in its spec, refused") + ".\n");
        }

        static void Quit()
        {
            Session.Write("\n");
            Environment.Exit(0);
        }
    }
}
