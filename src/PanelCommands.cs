/*
 * Registers the commands that create, show and inspect the docked palette, plus one that recolours
 * drawing objects. The palette set and whichever pane it holds live in static fields, which
 * EnsureCreated builds once on first use. The toolbox pane is chosen when QtToolbox.Ensure
 * succeeds, and otherwise the AcutePane is used. Both panes forward their focus requests to the
 * palette's KeepFocus. The colour command reads from whichever pane exists, and the recolour
 * command resolves a colour, gathers a selection and writes the colour to every entity in a single
 * transaction.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Color = Autodesk.AutoCAD.Colors.Color;
using ColorDialog = Autodesk.AutoCAD.Windows.ColorDialog;

namespace Acute.Panel
{
    public static class PanelCommands
    {
        /// <summary>
        /// Exactly one of _pane and _qt is set once _ps exists, and every command below branches on
        /// which one it is.
        /// </summary>
        private static PaletteSet _ps;
        private static AcutePane _pane;

        private static QtPane _qt;   // 挂了 Qt 工具箱就用这个

        private static void EnsureCreated()
        {
            if (_ps != null) return;
            // A fixed GUID gives the palette set the same identity every session, so AutoCAD can
            // restore its saved placement.
            _ps = new PaletteSet(L.T("Acute 锐角CAD插件"),new Guid("A7C41E93-2D6B-4F58-9E20-3B18C5D7A046"));
            _ps.Style = PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.ShowAutoHideButton
                      | PaletteSetStyles.ShowCloseButton;
            _ps.MinimumSize = new System.Drawing.Size(180, 200);
            if (QtToolbox.Ensure())
            {
                _qt = new QtPane();
                // The null check covers a hook that fires while the palette set is not yet
                // assigned or is being torn down.
                _qt.KeepFocusHook = on => { if (_ps != null) _ps.KeepFocus = on; };
                _ps.Add(L.T("功能"), _qt);
            }
            else
            {
                _pane = new AcutePane();
                _pane.KeepFocusHook = on => { if (_ps != null) _ps.KeepFocus = on; };
                _ps.Add(L.T("功能"), _pane);
            }
            // The first run docks the palette on the left at 220×700 and records Placed=1. Later
            // runs skip this block, so wherever the user moved the palette is kept.
            if (Ini.Get("C:\\Acute\\CAD\\ini\\acute_ui.ini", "Panel", "Placed", "") != "1")
            {
                _ps.Dock = DockSides.Left;
                _ps.Size = new System.Drawing.Size(220, 700);
                Ini.Set("C:\\Acute\\CAD\\ini\\acute_ui.ini", "Panel", "Placed", "1");
            }
        }

        // 把面板底色、采样到的宿主色和本次加载的 DLL 打到命令行上, 用来核对底色。
        [CommandMethod("ACUTEPANELCOLOR")]
        public static void DumpColor()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // Neither pane exists until ACUTEPANEL or ACUTEPANELSHOW has run EnsureCreated.
            if (_pane == null && _qt == null)
            {
                doc.Editor.WriteMessage("\n面板还没建, 先敲 ACUTEPANEL。\n");
                return;
            }
            doc.Editor.WriteMessage("\n面板 = {0}\n引擎 = {1}\n",
                _qt != null ? _qt.Attached ? "Qt 工具箱(已挂上)" : "Qt 工具箱(没挂上)"
                            : "老的文字树",
                QtToolbox.LoadedFrom.Length > 0 ? QtToolbox.LoadedFrom : "(没加载) " + QtToolbox.Why);
            var bg = _qt != null ? _qt.BackColor : _pane.BackColor;
            // LastSampled returns Color.Empty when no host colour was found, which the message
            // below reports as the default.
            var host = _qt != null ? _qt.LastSampled : _pane.LastSampled;
            // 对照用: 直接告诉我这条命令现在是不是最新的那个 DLL, 省得换一次再猜。
            string dll = Assembly.GetExecutingAssembly().Location;
            string when = "";
            // If reading the file time fails, the build time is simply printed as empty.
            try { when = File.GetLastWriteTime(dll).ToString("MM-dd HH:mm:ss"); } catch { }
            doc.Editor.WriteMessage(
                "\n面板底色 = RGB({0},{1},{2})   主题={3}\n采样到的宿主色 = {4}\n本次加载的 DLL = {5}\n构建时间 = {6}\n",
                bg.R, bg.G, bg.B, (_qt != null ? _qt.IsDark : _pane.IsDark) ? "深色" : "浅色",
                host.IsEmpty ? "(没取到, 用了默认值)"
                             : string.Format("RGB({0},{1},{2})", host.R, host.G, host.B),
                dll, when);
        }

        [CommandMethod("ACUTEPANEL")]
        public static void ShowPanel()
        {
            EnsureCreated();
            // Each run toggles visibility, so running it twice hides the palette again.
            _ps.Visible = !_ps.Visible;
            // Only AcutePane is asked to refresh here, because QtPane picks up host colour changes
            // through its own timer.
            if (_ps.Visible && _pane != null) _pane.RefreshHostColorLater();
        }

        [CommandMethod("ACUTEPANELSHOW")]
        public static void ShowPanelOnly()
        {
            EnsureCreated();
            _ps.Visible = true;
            if (_pane != null) _pane.RefreshHostColorLater();
        }

        // 改颜色: 先用当前选择集, 没有才让用户框选。
        [CommandMethod("ACUTESWATCH", CommandFlags.UsePickSet | CommandFlags.Redraw)]
        public static void Swatch()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;

            var po = new PromptStringOptions("\n" + L.T("颜色(R,G,B 或 pick)"));
            // With spaces disallowed, the space bar ends the input, so values must be written
            // without spaces, as in 255,0,0.
            po.AllowSpaces = false;
            var reply = ed.GetString(po);
            if (reply.Status != PromptStatus.OK) return;
            string spec = (reply.StringResult ?? "").Trim();

            Color col;
            // The word pick is matched in any letter case and opens the AutoCAD colour dialog, and
            // cancelling the dialog ends the command.
            if (string.Equals(spec, "pick", StringComparison.OrdinalIgnoreCase))
            {
                var dlg = new ColorDialog();
                if (dlg.ShowDialog() != DialogResult.OK) return;
                col = dlg.Color;
            }
            else
            {
                var parts = spec.Split(',');
                int rr, gg, bb;
                // Anything other than exactly three comma-separated integers is rejected before
                // any selection is made.
                if (parts.Length != 3 || !int.TryParse(parts[0], out rr) ||
                    !int.TryParse(parts[1], out gg) || !int.TryParse(parts[2], out bb))
                {
                    ed.WriteMessage("\n" + L.T("颜色要写成 R,G,B(如 255,0,0)或 pick。") + "\n");
                    return;
                }
                // RGB 能对上工具箱 ACI 表的就按 ACI 下, 对不上才退回直接 RGB。
                col = null;
                // Each Aci row is read as index, R, G, B. The first row with an exact RGB match
                // wins, and the colour is stored as that colour index.
                foreach (var a in QtToolbox.Aci)
                    if (a[1] == rr && a[2] == gg && a[3] == bb) { col = Color.FromColorIndex(ColorMethod.ByAci, (short)a[0]); break; }
                // Out-of-range values are clamped to 0–255. For example, 300,-5,128 becomes
                // 255,0,128.
                if (col == null) col = Color.FromRgb((byte)Math.Max(0, Math.Min(255, rr)),
                                                     (byte)Math.Max(0, Math.Min(255, gg)),
                                                     (byte)Math.Max(0, Math.Min(255, bb)));
            }

            // 选择顺序: 先取当前已有的选择集, 空了再框选。
            ObjectId[] ids = null;
            var sr = ed.SelectImplied();
            // The UsePickSet flag lets SelectImplied see objects that were selected before the
            // command started.
            if (sr.Status == PromptStatus.OK && sr.Value != null && sr.Value.Count > 0)
                ids = sr.Value.GetObjectIds();
            else
            {
                var so = new PromptSelectionOptions();
                so.MessageForAdding = "\n" + L.T("选择要改成这个颜色的对象");
                var sr2 = ed.GetSelection(so);
                // Cancelling the selection prompt ends the command with nothing changed.
                if (sr2.Status != PromptStatus.OK || sr2.Value == null) return;
                ids = sr2.Value.GetObjectIds();
            }

            int okCount = 0, lockedCount = 0;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids)
                {
                    try
                    {
                        // Objects that open but aren't entities are skipped and are counted
                        // neither as changed nor as locked.
                        var ent = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                        if (ent == null) continue;
                        ent.Color = col;
                        okCount++;
                    }
                    catch { lockedCount++; }   // 锁定图层会抛, 单独计数
                }
                // All successful changes are committed together, and objects whose open failed are
                // simply left out.
                tr.Commit();
            }
            // The report shows the colour through ColorNameForDisplay and adds the locked count
            // only when it is above zero.
            ed.WriteMessage("\n" + string.Format(L.T("改颜色：{0} 个对象改成 {1}。"),
                okCount, col.ColorNameForDisplay) +
                (lockedCount > 0 ? string.Format(L.T("有 {0} 个在锁定图层上，没改。"), lockedCount) : "") + "\n");
        }

    }
}
