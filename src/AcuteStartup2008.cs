/*
 * Starts the add-in when AutoCAD loads the assembly. Initialize calls Boot at once if a drawing is
 * already active; otherwise it waits for the first DocumentCreated event. Boot prints a banner
 * and, outside the core console, mounts the menu and opens the side panel, and it runs at most
 * once per process.
 */
using System;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Windows;

namespace Acute.Panel
{
    /// <summary>AutoCAD 的托管薄壳（.NET 4 + WinForms）：启动时挂菜单、打开侧边栏。</summary>
    public class AcuteStartup2008 : IExtensionApplication
    {
        public void Initialize()
        {
            try
            {
                DocumentCollection dm = Application.DocumentManager;
                if (dm == null) return;

                // With a drawing already open, boot now; the event path covers start-up before any
                // drawing exists.
                if (dm.MdiActiveDocument != null) { Boot(); return; }

                dm.DocumentCreated += OnDocumentCreated;   // 无界面内核里可能一张也没有
            }
            catch { }
        }

        static void OnDocumentCreated(object sender, DocumentCollectionEventArgs e)
        {
            // Unsubscribes first so that later drawings do not boot again; the _booted flag also
            // guards against a second call.
            try { Application.DocumentManager.DocumentCreated -= OnDocumentCreated; } catch { }
            Boot();
        }

        static string ShellVer()
        {
            string host = "?";
            try { object o = Application.GetSystemVariable("ACADVER"); if (o != null) host = o.ToString(); } catch { }
            return ".NET 4 档，按 acmgd v19.0.0.0 编，宿主 ACADVER " + host;
        }

        static bool Headless()
        {
            // Compares the process name case-insensitively against the core console executable,
            // where no panel can be shown.
            try { return System.Diagnostics.Process.GetCurrentProcess().ProcessName.IndexOf("accoreconsole", StringComparison.OrdinalIgnoreCase) >= 0; }
            catch { return false; }
        }

        static bool _booted;
        static void Boot()
        {
            // The flag is set before any work, so a throw later in the method still leaves the
            // shell marked as booted.
            if (_booted) return;
            _booted = true;
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null) { doc.Editor.WriteMessage("{0}", "\nAcute 锐角CAD插件 已加载（托管薄壳）。命令: ACUTEPANEL\n"); try { doc.Editor.WriteMessage("{0}", "（" + ShellVer() + "）\n"); } catch { } }
                if (Headless())
                {
                    if (doc != null) doc.Editor.WriteMessage("{0}", "（无界面内核控制台，跳过侧边栏；命令照常可用）\n");
                    return;
                }
                // A menu failure is swallowed here so the side panel still opens; a panel failure
                // falls through to the catch below.
                try { MenuCommands.AutoMount(doc); } catch { }
                PanelCommands.ShowPanelOnly();
            }
            catch (System.Exception ex)
            {
                try { Document doc = Application.DocumentManager.MdiActiveDocument; if (doc != null) doc.Editor.WriteMessage("\nAcute 侧边栏启动失败: {0}\n", ex.Message); } catch { }
            }
        }

        public void Terminate() { }
    }
}
