/*
 * Mounts the menu file for the current interface language onto the menu bar and reaches the COM
 * application object only through reflection. At start-up AutoMount queues the menu command, whose
 * handler Menu calls Mount and turns the numeric result into a command-line message or an alert.
 * Mount locates the file and compares it with any loaded group of the same name. It then leaves,
 * reloads or loads the group and puts each of its menus on the bar.
 */
using System;
using System.IO;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace Acute.Panel
{
    /// <summary>
    /// 把 AcuteMenu 挂进 AutoCAD 菜单栏，全是后期绑定，
    /// COM 方法经 InvokeMember 调用。
    /// </summary>
    public static class MenuCommands
    {
        /// <summary>
        /// Set only by AutoMount and read-and-cleared by the next Menu run, so only the start-up
        /// run stays silent about an existing menu and shows no alert.
        /// </summary>
        static bool _quiet;  // 开机那次挂不出来时别冒警告框

        internal static void AutoMount(Document doc)
        {
            // Must be set before queuing, because the queued command runs later and reads the flag
            // at that point.
            _quiet = true;
            // 有文档时排进命令队列再挂，没有就当场挂。
            if (doc != null) doc.SendStringToExecute("ACUTEMENU ", true, false, false);
            else Menu();
        }

        [CommandMethod("ACUTEMENU", CommandFlags.Modal)]
        public static void Menu()
        {
            // The flag is cleared at once, so a later manual run is never quiet; any exception
            // from Mount becomes code -9 carrying its message.
            bool quiet = _quiet; _quiet = false;
            string why; int code;
            try { code = AcuteMenu.Mount(out why); }
            catch (System.Exception e) { code = -9; why = e.Message; }
            // Codes 0, 1 and 2 mean success; every other code, including -9, reaches the failure
            // message, and only a non-quiet run also raises an alert box.
            if (code == 0) { if (!quiet) Say("\n菜单栏上的【Acute】已经挂着了。\n"); return; }
            if (code == 1) { Say("\nAcute 菜单已挂到菜单栏上: " + why + "\n"); return; }
            if (code == 2) { Say("\nAcute 菜单已换成当前界面语言: " + why + "\n"); return; }
            Say("\nAcute 菜单没挂上: " + why + "\n");
            if (!quiet) { try { Application.ShowAlertDialog("Acute 锐角CAD插件\n\n菜单没挂上：\n" + why); } catch { } }
        }

        static void Say(string s)
        {
            try { Document doc = Application.DocumentManager.MdiActiveDocument; if (doc != null) doc.Editor.WriteMessage("{0}", s); } catch { }
        }
    }

    internal static class AcuteMenu
    {
        const string GroupName = "AcuteMenu";

        /// <summary>
        /// Indexed by L.Index, so the order must stay zh, en, ja, ko to match its values 0 to 3.
        /// </summary>
        static readonly string[] Tags = new[] { "zh", "en", "ja", "ko" };

        // ---------- 经后期绑定调 COM ----------
        static object Prop(object o, string name)
        {
            return o.GetType().InvokeMember(name, BindingFlags.GetProperty, null, o, null);
        }
        static object Call(object o, string name, params object[] args)
        {
            return o.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, o, args);
        }
        /// <summary>
        /// Any failure reads as zero, which makes the loops below do nothing and an insert go to
        /// bar position 0.
        /// </summary>
        static int Count(object o) { try { return Convert.ToInt32(Prop(o, "Count")); } catch { return 0; } }

        static bool IsR17()
        {
            try { object v = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("ACADVER"); return v != null && v.ToString().StartsWith("17."); }
            catch { return false; }
        }

        // 先找当前界面语言的菜单文件，再找中文的，两个目录依次找。
        static string FindFile()
        {
            // Uses .cui when ACADVER begins with 17., otherwise .cuix.
            string ext = IsR17() ? ".cui" : ".cuix";
            string[] dirs = new[] { @"C:\Acute\CAD\ui\legacy", @"E:\AcuteVS\Acute-RC\hosts\cad\ui\legacy" };
            // With Index 0 both entries are zh, so the zh file is simply checked twice.
            string[] langs = new[] { Tags[L.Index], "zh" };   // 当前语言的菜单文件比 zh 更准
            foreach (string lang in langs)
                foreach (string dir in dirs)
                {
                    string p = Path.Combine(dir, "AcuteMenu_" + lang + ext);
                    if (File.Exists(p)) return p;
                }
            return null;
        }

        // 比较菜单文件时不看扩展名和大小写。
        static string Norm(string s)
        {
            if (String.IsNullOrEmpty(s)) return "";
            // For example, dir\Menu_EN.CUIX and dir\menu_en.cui both become dir\menu_en.
            return Path.Combine(Path.GetDirectoryName(s) ?? "", Path.GetFileNameWithoutExtension(s)).ToLowerInvariant();
        }

        static void EnsureOnMenuBar(object app, object group)
        {
            object menus = Prop(group, "Menus");
            object bar = Prop(app, "MenuBar");
            int nm = Count(menus);
            for (int i = 0; i < nm; i++)
            {
                try
                {
                    // Each menu has its own try, so one that fails to insert does not stop the
                    // rest.
                    object m = Call(menus, "Item", i);   // ICadMenus.Item 方法
                    if (Convert.ToBoolean(Prop(m, "OnMenuBar"))) continue;
                    // Count(bar) is read again for every menu, so the menus are appended in group
                    // order.
                    Call(m, "InsertInMenuBar", Count(bar)); // 追加到菜单栏末尾
                }
                catch { }
            }
        }

        // 返回值: 0 已在位，1 首次挂上，2 换了语言，-1 文件不见了，-2 COM 不通，-4 Load 抛了异常
        internal static int Mount(out string why)
        {
            why = "";
            string file = FindFile();
            if (file == null)
            {
                why = "找不到 AcuteMenu_*" + (IsR17() ? ".cui" : ".cuix") + "(应在 C:\\Acute\\CAD\\ui\\legacy 下), 重装一次插件即可。";
                return -1;
            }

            object app = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
            if (app == null) { why = "取不到 AutoCAD 的 COM 对象。"; return -2; }
            object groups = Prop(app, "MenuGroups");          // ICadApplication.MenuGroups

            bool replacedOld = false;
            int n = Count(groups);
            for (int i = 0; i < n; i++)
            {
                object g = Call(groups, "Item", i);           // ICadMenuGroups.Item 方法
                if (!String.Equals(Convert.ToString(Prop(g, "Name")), GroupName, StringComparison.OrdinalIgnoreCase)) continue;
                // If the loaded group uses the same file, nothing is reloaded; only menus that
                // dropped off the bar are put back.
                if (Norm(Convert.ToString(Prop(g, "MenuFileName"))) == Norm(file)) { EnsureOnMenuBar(app, g); return 0; }
                Call(g, "Unload");   // 同名组是旧文件挂出来的，换掉，不然菜单内容不变
                replacedOld = true;
                // Stops at the first group with this name; replacedOld later turns the result into
                // 2.
                break;
            }

            object loaded;
            try { loaded = Call(groups, "Load", file, false); }
            catch (System.Exception e) { System.Exception inner = e.InnerException != null ? e.InnerException : e; why = "MenuGroups.Load 失败(" + inner.Message + "): " + file; return -4; }
            // Load's result is checked for null, and if it is null no menus are placed on the bar
            // here.
            if (loaded != null) EnsureOnMenuBar(app, loaded);
            // MENUBAR is switched on only for a first mount, not when languages are swapped.
            if (!replacedOld) { try { Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("MENUBAR", 1); } catch { } }
            why = file;
            return replacedOld ? 2 : 1;   // 0 已在位 1 首次挂上 2 换语言
        }
    }
}
