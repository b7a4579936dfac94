/*
 * Reads and writes one key of a plain ini file. Get never throws and never returns null: a
 * missing file, section or key gives the caller's default. Set rewrites the file with the key
 * changed, adding the section or the key when absent and keeping every other line as it was.
 * Section and key names compare case-insensitively, as the Windows profile functions do.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Acute.Panel
{
    /// <summary>ini 文件的读写：[节] 键=值，读不到就给默认值。</summary>
    internal static class Ini
    {
        public static string Get(string path, string section, string key, string def)
        {
            try
            {
                if (!File.Exists(path)) return def ?? "";
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                int at = Find(lines, section, key);
                if (at < 0) return def ?? "";
                string line = lines[at];
                return line.Substring(line.IndexOf('=') + 1).Trim();
            }
            catch { return def ?? ""; }
        }

        public static void Set(string path, string section, string key, string value)
        {
            var lines = new List<string>(File.Exists(path) ? File.ReadAllLines(path, Encoding.UTF8) : new string[0]);
            int at = Find(lines.ToArray(), section, key);
            if (at >= 0) lines[at] = key + "=" + value;
            else
            {
                // The key goes after the last line of its section; a missing section is appended
                // at the end of the file.
                int sec = -1, end = lines.Count;
                for (int i = 0; i < lines.Count; i++)
                {
                    string s = SectionOf(lines[i]);
                    if (s == null) continue;
                    if (sec >= 0) { end = i; break; }
                    if (String.Equals(s, section, StringComparison.OrdinalIgnoreCase)) sec = i;
                }
                if (sec < 0) { lines.Add("[" + section + "]"); lines.Add(key + "=" + value); }
                else
                {
                    while (end > sec + 1 && lines[end - 1].Trim().Length == 0) end--;
                    lines.Insert(end, key + "=" + value);
                }
            }
            string dir = Path.GetDirectoryName(path);
            if (!String.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllLines(path, lines.ToArray(), new UTF8Encoding(false));
        }

        // 行号：[section] 里的 key=，找不到给 -1。
        static int Find(string[] lines, string section, string key)
        {
            bool inSec = false;
            for (int i = 0; i < lines.Length; i++)
            {
                string s = SectionOf(lines[i]);
                if (s != null) { inSec = String.Equals(s, section, StringComparison.OrdinalIgnoreCase); continue; }
                if (!inSec) continue;
                int eq = lines[i].IndexOf('=');
                if (eq > 0 && String.Equals(lines[i].Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        static string SectionOf(string line)
        {
            string t = line.Trim();
            return t.Length >= 2 && t[0] == '[' && t[t.Length - 1] == ']' ? t.Substring(1, t.Length - 2).Trim() : null;
        }
    }
}
