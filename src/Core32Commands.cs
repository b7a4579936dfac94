/*
 * Runs two AutoCAD commands that call exports of a native core library once Core32.Ensure has
 * loaded it. ACUTEBEND resets the edit statistics and passes a zeroed unmanaged block, with its
 * size written in, to AcuteCad_RunUnfold90 while the document is locked. It always calls
 * Host2008.AbortStrayEdit afterwards, and an edit fault recorded by Host2008 takes the place of
 * the core's own message. ACUTEINFO32 prints where the library loaded from and the text returned
 * by AcuteCad_FeatureEnsure. Both commands stop without output when no document is active, and
 * otherwise print the load error or the missing export name.
 */
using System;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;

namespace Acute.Panel {

    /// <summary>
    /// AutoCAD 专属命令：调内核 AcuteCadCore(32).dll 的导出，并把结果报告到命令行。
    /// </summary>
    public static class Core32Commands {

        // 输出布局
        const int OFF_OK     =   4;
        /// <summary>
        /// These are byte offsets into the output block; offset 0 holds the block size, and the
        /// message is UTF-16 text starting at byte 32.
        /// </summary>
        const int OFF_BENDS  =   8;
        const int OFF_TOTAL  =  16;
        const int OFF_DED    =  24;
        const int OFF_MSG    =  32;
        const int UNFOLD_SIZE = 2080;   // sizeof(UnfoldInfoBlock)

        [CommandMethod("ACUTEBEND", CommandFlags.UsePickSet)]
        public static void Unfold90() {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;

            /* 告警是非阻断的，照常往下跑。 */
            Host2008.WarnIfDirty(ed);
            /* 记账开始。EditTrouble 只在本轮产生新故障时才算数。 */
            Host2008.ResetEditStats();

            string dllErr = Core32.Ensure();
            if (dllErr != null) { ed.WriteMessage("{0}", "\n" + dllErr + "\n"); return; }

            FnRunUnfold90 run = Core32.Get<FnRunUnfold90>("AcuteCad_RunUnfold90");
            if (run == null) {
                ed.WriteMessage("{0}", "\n" + Core32.CoreName + " 里没有 AcuteCad_RunUnfold90 导出。\n");
                return;
            }

            IntPtr p = Marshal.AllocHGlobal(UNFOLD_SIZE);
            try {
                // The block is cleared in 4-byte steps; 2080 / 4 = 520 writes cover it exactly, so
                // fields the core leaves untouched read as zero.
                for (int i = 0; i < UNFOLD_SIZE; i += 4) Marshal.WriteInt32(p, i, 0);
                Marshal.WriteInt32(p, 0, UNFOLD_SIZE);      // size 字段是调用方先写好的
                using (doc.LockDocument()) {
                    // The finally clause runs even if the export throws, so stray transactions are
                    // aborted while the document lock is still held.
                    try { run(Host2008.Vtbl(), IntPtr.Zero, p); }
                    finally {
                        /* 把「本轮新开且没关掉」的事务清掉。
                           详见 Host2008.AbortStrayEdit。 */
                        Host2008.AbortStrayEdit();
                    }
                }

                int ok    = Marshal.ReadInt32(p, OFF_OK);
                string msg = Marshal.PtrToStringUni(new IntPtr(p.ToInt64() + OFF_MSG));

                /* 返回值不足为凭——账由 Host2008 记，这里只管翻出来。 */
                string trouble = Host2008.EditTrouble("展开结果");
                // An edit fault is checked before the result message, so the fault is reported
                // instead of whatever the core wrote.
                if (trouble != null) {
                    ed.WriteMessage("{0}", "\n× " + trouble + "\n");
                    return;
                }

                ed.WriteMessage("{0}", "\n" + (string.IsNullOrEmpty(msg) ? (ok != 0 ? "完成。" : "失败。") : msg) + "\n");
            } finally { Marshal.FreeHGlobal(p); }
        }

        [CommandMethod("ACUTEINFO32", CommandFlags.UsePickSet)]
        public static void Info() {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            Host2008.WarnIfDirty(ed);

            string dllErr = Core32.Ensure();
            if (dllErr != null) { ed.WriteMessage("{0}", "\n" + dllErr + "\n"); return; }
            ed.WriteMessage("{0}", "\n" + Core32.CoreName + ": " + Core32.LoadedFrom
                                 + "\nABI 代次: 1（已校验）\n");

            FnFeatureEnsure f = Core32.Get<FnFeatureEnsure>("AcuteCad_FeatureEnsure");
            if (f == null) { ed.WriteMessage("{0}", "没有 AcuteCad_FeatureEnsure 导出。\n"); return; }

            // The 2048 bytes hold 1024 UTF-16 characters, which matches the 1024 passed as the
            // capacity below.
            IntPtr p = Marshal.AllocHGlobal(2048);
            try {
                // A leading null character makes the buffer read as an empty string if the export
                // writes nothing.
                Marshal.WriteInt16(p, 0, 0);
                int rc = f(0, p, 1024);
                ed.WriteMessage("{0}", "授权闸: rc=" + rc + "  " + System.Runtime.InteropServices.Marshal.PtrToStringUni(p) + "\n");
            } finally { Marshal.FreeHGlobal(p); }
        }
    }
}
