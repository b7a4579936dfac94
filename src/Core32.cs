/*
 * Finds the native core library that matches the process bitness, loads it once per process and
 * checks its ABI generation before any export is used. Ensure tries the directories from Dirs in
 * order, keeps the module handle in _mod and the path in LoadedFrom, and Get then turns named
 * exports into delegates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Acute.Panel
{
    /// <summary>
    /// 在用户进程里加载 cad 内核。位数跟着宿主走（32 位宿主用 32 位内核，64 位宿主用 64 位内核）。
    /// </summary>
    internal static class Core32
    {
        /// <summary>
        /// IntPtr.Size is 8 in a 64-bit process, so 64-bit hosts load the name without the 32
        /// suffix.
        /// </summary>
        internal static readonly string CoreName = IntPtr.Size == 8 ? "AcuteCadCore.dll" : "AcuteCadCore32.dll";

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string path);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr h, string name);

        private static IEnumerable<string> Dirs()
        {
            string env = Environment.GetEnvironmentVariable("ACUTECAD_DIR");
            // An environment override is tried first, both as given and with a bin subfolder.
            if (!String.IsNullOrEmpty(env)) { yield return env; yield return Path.Combine(env, "bin"); }
            yield return @"C:\Acute\CAD\bin";
            string asmDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            if (!String.IsNullOrEmpty(asmDir)) yield return asmDir;
            yield return @"E:\AcuteVS\Acute-RC\hosts\cad\bin";
        }

        /// <summary>加载并验证 ABI；返回 null 表示可用，否则是人话原因。</summary>
        internal static string Ensure()
        {
            if (_mod != IntPtr.Zero) return null;
            List<string> tried = new List<string>();
            foreach (string d in Dirs())
            {
                string p = Path.Combine(d, CoreName);
                tried.Add(p);
                if (!File.Exists(p)) continue;
                // Only the first existing file is tried: if it fails to load, the search stops
                // with that error instead of moving to later directories.
                IntPtr m = LoadLibraryW(p);
                if (m == IntPtr.Zero)
                {
                    int err = Marshal.GetLastWin32Error();   // 193 位数不对, 126 模块没找到
                    return "找不到可用的 " + CoreName + "。\n" + p + "\n加载失败，Win32 错误码 " + err
                        + (err == 193 ? "（193 = 位数不对：本进程是 " + (IntPtr.Size * 8) + " 位，这个 DLL 不是。32 位宿主要 AcuteCadCore32.dll，64 位宿主要 AcuteCadCore.dll）"
                         : err == 126 ? "（126 = 依赖的 DLL 缺失）" : "");
                }
                _mod = m;
                LoadedFrom = p;
                break;
            }
            if (_mod == IntPtr.Zero) return "找不到 " + CoreName + "。已找过：\n  " + String.Join("\n  ", tried.ToArray());

            // This point is reached only with _mod set, so Get resolves exports from the loaded
            // core. A core that fails the check is not kept, so the next call checks it again.
            FnAbiVersion abi = Get<FnAbiVersion>("AcuteCad_AbiVersion");
            if (abi == null) { _mod = IntPtr.Zero; return CoreName + " 里没有 AcuteCad_AbiVersion 导出。\n" + LoadedFrom; }
            int v = abi();
            // Only generation 1 is accepted; any other value is reported together with the path
            // the core was loaded from.
            if (v != 1) { _mod = IntPtr.Zero; return CoreName + " 的 ABI 代次是 " + v + "，本薄壳要的是 1。\n两者不是同一次发布的，请一起更新。\n" + LoadedFrom; }
            return null;
        }

        internal static T Get<T>(string name) where T : class
        {
            IntPtr p = GetProcAddress(_mod, name);
            // A missing export gives null rather than an exception, and Ensure turns that null
            // into a message.
            if (p == IntPtr.Zero) return null;
            return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }

        private static IntPtr _mod = IntPtr.Zero;
        internal static string LoadedFrom = "";
    }
}
