/*
 * Loads a native toolbox engine at run time and describes the command tree to it as a JSON spec.
 * Ensure must succeed before Attach, Detach or Reload do anything: it probes a list of folders
 * once per process, binds three exports, and records where the library came from or why binding
 * failed. Spec walks Content.Build() as the WinForms panel does, adding short group captions,
 * swatch colours and per-command icon paths, and returns UTF-8 bytes ending in a zero byte. Attach
 * passes the engine a ClickFn, which the engine can call with a command string.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace Acute.Panel
{
    // The toolbox drawn by Qt — the same widget the desktop app uses, so there is
    // one toolbox to maintain instead of two.
    //
    // This plugin has to work in every AutoCAD it ships to, so it never depends on
    // Qt being present: it loads the engine at runtime and, if that is not possible
    // (old version, or Qt not resolvable), the caller falls back to the WinForms
    // AcutePane.
    internal static class QtToolbox
    {
        /// <summary>
        /// Set on the first Ensure call; later calls only report whether _attach was bound, so a
        /// failed load is never retried.
        /// </summary>
        static bool _tried;
        static AttachFn _attach;
        static VoidFn _detach;
        static ReloadFn _reload;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibraryW(string path);
        [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Ansi)]
        static extern IntPtr GetProcAddress(IntPtr h, string name);

        /// <summary>
        /// Signatures of the engine's exports, all cdecl; the spec is passed as the raw byte array
        /// built by Spec.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate IntPtr AttachFn(IntPtr parent, byte[] spec, ClickFn onClick, IntPtr ctx);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int ReloadFn(byte[] spec);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal delegate void ClickFn(IntPtr ctx, [MarshalAs(UnmanagedType.LPWStr)] string cmd);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void VoidFn();

        static string EngineName
        {
            // An 8-byte IntPtr means a 64-bit process, which loads the first name; a 32-bit
            // process loads the other.
            get { return IntPtr.Size == 8 ? "AcuteCADEngine.dll" : "AcuteCADEngine32.dll"; }
        }

        // Try to bring in the Qt toolbox. True means Attach will work.
        internal static bool Ensure()
        {
            if (_tried) return _attach != null;
            _tried = true;
            try
            {
                var cand = new List<string>();
                // Search order: the ACUTECAD_DIR folder and its bin subfolder when that variable
                // is set, a fixed install folder, this assembly's own folder, then a second fixed
                // folder.
                string env = Environment.GetEnvironmentVariable("ACUTECAD_DIR");
                if (!string.IsNullOrEmpty(env)) { cand.Add(env); cand.Add(System.IO.Path.Combine(env, "bin")); }
                cand.Add(@"C:\Acute\CAD\bin");
                string self = System.IO.Path.GetDirectoryName(
                    System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrEmpty(self)) cand.Add(self);
                cand.Add(@"E:\AcuteVS\Acute-RC\hosts\cad\bin");

                IntPtr h = IntPtr.Zero;
                foreach (string dir in cand)
                {
                    string p = System.IO.Path.Combine(dir, EngineName);
                    // Absent files are skipped silently; a file that exists but fails to load is
                    // noted in Why and the search moves on, so Why keeps the last such failure.
                    if (!System.IO.File.Exists(p)) continue;
                    h = LoadLibraryW(p);
                    if (h != IntPtr.Zero) { LoadedFrom = p; break; }
                    Why = p + " 加载失败, Win32 错误码 " + Marshal.GetLastWin32Error();
                }
                // If nothing loaded and no load error was noted, Why reports that the engine was
                // not found.
                if (h == IntPtr.Zero) { if (Why.Length == 0) Why = "找不到 " + EngineName; return false; }

                IntPtr pa = GetProcAddress(h, "AcuteToolboxAttach");
                IntPtr pd = GetProcAddress(h, "AcuteToolboxDetach");
                IntPtr pr = GetProcAddress(h, "AcuteToolboxReload");
                // All three exports must exist; otherwise Why records the reason and _attach stays
                // null, so Attach keeps returning IntPtr.Zero.
                if (pa == IntPtr.Zero || pd == IntPtr.Zero || pr == IntPtr.Zero)
                { Why = LoadedFrom + " 是老版本(没有工具箱面板的导出)"; return false; }

                _attach = Marshal.GetDelegateForFunctionPointer<AttachFn>(pa);
                _detach = Marshal.GetDelegateForFunctionPointer<VoidFn>(pd);
                _reload = Marshal.GetDelegateForFunctionPointer<ReloadFn>(pr);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception leaves the engine unusable, with its message in Why.
                Why = ex.Message;
                _attach = null;
                return false;
            }
        }

        internal static IntPtr Attach(IntPtr parent, byte[] spec, ClickFn cb)
        {
            // Returns IntPtr.Zero until Ensure has succeeded, and always passes IntPtr.Zero as the
            // context; if the engine calls cb later, the caller must keep that delegate referenced
            // so the garbage collector cannot reclaim it.
            return _attach == null ? IntPtr.Zero : _attach(parent, spec, cb, IntPtr.Zero);
        }
        /// <summary>
        /// Does nothing until Ensure has bound the exports; Reload below behaves the same.
        /// </summary>
        internal static void Detach()
        {
            if (_detach != null) _detach();
        }
        internal static void Reload(byte[] spec)
        {
            if (_reload != null) _reload(spec);
        }

        // Which library supplied the exports, and why the Qt toolbox did not load.
        internal static string LoadedFrom = "";     // which library supplied the exports
        internal static string Why = "";            // last problem, empty if none

        // ---- serialisation --------------------------------------------------

        // Short group captions, one per language index. The group's name remains
        // the full label for search and, once expanded, for reading.
        static readonly Dictionary<string, string[]> Shorts = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "排版",     new[]{ "排版", "Nest",  "ネスト", "배치" } },
            { "钣金",     new[]{ "钣金", "Sheet", "板金",   "판금" } },
            { "尺寸标注", new[]{ "尺寸", "Dims",  "寸法",   "치수" } },
            { "标注工具", new[]{ "标注", "Annot", "注記",   "주석" } },
            { "零件",     new[]{ "零件", "Parts", "部品",   "부품" } },
            { "定制",     new[]{ "定制", "Custom","カスタム","맞춤" } },
            { "文字",     new[]{ "文字", "Text",  "文字",   "문자" } },
            { "线工具",   new[]{ "线条", "Lines", "線",     "선"   } },
            { "图层颜色", new[]{ "图层", "Layers","画層",   "레이어" } },
            { "常用",     new[]{ "常用", "Common","常用",   "자주" } },
        };

        // Short caption for a group, by its Zh key (canonical, not the
        // active-language group.Title).
        static string ShortOf(string zh)
        {
            // Uses the table entry at the current index when it is present and non-empty;
            // otherwise index 0 or below keeps at most the first two characters of the key, e.g. a
            // four-character key not in the table gives its first two, and any other index passes
            // the key through L.T.
            int li = L.Index;
            string[] arr;
            if (Shorts.TryGetValue(zh, out arr) && li >= 0 && li < arr.Length && !string.IsNullOrEmpty(arr[li]))
                return arr[li];
            if (li <= 0)
                return zh.Length > 2 ? zh.Substring(0, 2) : zh;
            return L.T(zh);
        }

        // Swatch popup colours: AutoCAD's standard ACIs, each with its RGB.
        internal static readonly int[][] Aci = new[]
        {
            new[]{   1, 255,   0,   0 }, new[]{  30, 255, 127,   0 },
            new[]{   2, 255, 255,   0 }, new[]{   3,   0, 255,   0 },
            new[]{   4,   0, 255, 255 }, new[]{   5,   0,   0, 255 },
            new[]{   6, 255,   0, 255 }, new[]{   7, 255, 255, 255 },
            new[]{   8, 128, 128, 128 }, new[]{   9, 192, 192, 192 },
        };

        /// <summary>
        /// Escapes text for a JSON string literal: quote and backslash get a leading backslash and
        /// control characters below 0x20 become spaces, so a"b is written as a\"b; null or empty
        /// gives an empty string.
        /// </summary>
        static string JsonEscape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var b = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') b.Append('\\').Append(c);
                else if (c < 0x20) b.Append(' ');
                else b.Append(c);
            }
            return b.ToString();
        }

        static string IconDir(bool dark)
        {
            // The first existing base folder wins, and its dark subfolder is used only when
            // requested and present. Backslashes become forward slashes so JsonEscape need not
            // double them; with no folder the result is empty and Spec omits icons.
            foreach (string baseDir in new[] { @"C:\Acute\CAD\ui\tbicons",
                                              @"E:\AcuteVS\Acute-RC\hosts\cad\ui\tbicons" })
            {
                if (!System.IO.Directory.Exists(baseDir)) continue;
                string darkDir = System.IO.Path.Combine(baseDir, "dark");
                return ((dark && System.IO.Directory.Exists(darkDir)) ? darkDir : baseDir).Replace('\\', '/');
            }
            return "";
        }

        // The Qt toolbox's UTF-8 JSON spec, zero-terminated. skin = exact swatch
        // color, or Color.Empty for the host palette.
        internal static byte[] Spec(System.Drawing.Color skin)
        {
            // Dark icons are chosen only for an explicit skin whose luma is under 128; with
            // Color.Empty the light set is used.
            bool dk = !skin.IsEmpty && ((skin.R * 299 + skin.G * 587 + skin.B * 114) / 1000) < 128;
            string iconDir = IconDir(dk);

            var sb = new StringBuilder(16 * 1024);
            sb.Append("{\"lang\":\"zh\",\"title\":\"").Append(JsonEscape(L.T("Acute 锐角CAD插件"))).Append('"');
            if (!skin.IsEmpty)
                sb.Append(",\"skin\":\"#").Append(((skin.R << 16) | (skin.G << 8) | skin.B).ToString("x6")).Append('"');
            sb.Append(",\"compact\":1,\"store\":\"CadToolbox\"");
            sb.Append(",\"swatchCmd\":\"ACUTESWATCH %1,%2,%3\",\"swatchPick\":\"ACUTESWATCH pick\",\"swatches\":[");
            // Only columns 1 to 3 of each Aci row are written, as hex, so {30,255,127,0} becomes
            // #ff7f00; column 0 is not part of the spec.
            for (int i = 0; i < Aci.Length; i++)
                sb.Append(i == 0 ? "" : ",").Append("\"#")
                  .Append(((Aci[i][1] << 16) | (Aci[i][2] << 8) | Aci[i][3]).ToString("x6")).Append('"');
            sb.Append("],\"groups\":[");

            bool firstG = true;
            foreach (Group g in Content.Build())
            {
                // Groups without items are left out entirely, so the firstG flag, not the loop
                // position, decides where commas go.
                if (g.Items.Count == 0) continue;
                if (!firstG) sb.Append(',');
                firstG = false;
                sb.Append("{\"title\":\"").Append(JsonEscape(g.Title)).Append("\",\"short\":\"").Append(JsonEscape(ShortOf(g.Zh))).Append('"');
                // One particular Zh key marks its group as pinned.
                if (g.Zh == "系统") sb.Append(",\"pinned\":1");
                sb.Append(",\"items\":[");
                bool first = true;
                foreach (Item it in g.Items)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    // The tip carries the Zh text only when it differs from the label; otherwise
                    // it is an empty string.
                    sb.Append("{\"cmd\":\"").Append(JsonEscape(it.Cmd)).Append("\",\"label\":\"").Append(JsonEscape(it.Text))
                      .Append("\",\"tip\":\"").Append(JsonEscape(it.Text == it.Zh ? "" : it.Zh))
                      .Append("\",\"tier\":\"").Append(it.Vip ? "vip" : "normal").Append('"');
                    if (iconDir.Length > 0)
                        sb.Append(",\"icon\":\"").Append(JsonEscape(iconDir + "/" + it.Cmd + ".png")).Append('"');
                    sb.Append(",\"iconOnly\":1}");
                }
                sb.Append("]}");
            }
            sb.Append("]}");
            // A new array is zero-filled, so copying the UTF-8 bytes into one a byte longer leaves
            // the final zero terminator in place.
            byte[] raw = Encoding.UTF8.GetBytes(sb.ToString());
            byte[] z = new byte[raw.Length + 1];
            Buffer.BlockCopy(raw, 0, z, 0, raw.Length);
            return z;
        }
    }
}
