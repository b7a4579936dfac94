/*
 * Stand-in of the host's editor: messages to the command line and prompts answered by typed
 * lines. An empty line is Enter, ESC cancels, a selection prompt takes ALL or handles separated
 * by commas, a point prompt takes x,y or x,y,z.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { Error = -5001, Cancel = -5002, None = 5000, Modeless = 5027, Other = 5028, Keyword = -5005, OK = 5100 }

    public class PromptResult
    {
        internal PromptResult(PromptStatus s, string text) { Status = s; StringResult = text; }
        public PromptStatus Status { get; private set; }
        public string StringResult { get; private set; }
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
        public bool AllowNone { get; set; }
    }

    public class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
        public string DefaultValue { get; set; }
    }

    public class SelectedObject
    {
        internal SelectedObject(ObjectId id) { ObjectId = id; }
        public ObjectId ObjectId { get; private set; }
    }

    public class SelectionSet : IEnumerable
    {
        readonly ObjectId[] _ids;
        internal SelectionSet(ObjectId[] ids) { _ids = ids; }
        public int Count { get { return _ids.Length; } }
        public ObjectId[] GetObjectIds() { return (ObjectId[])_ids.Clone(); }
        public IEnumerator GetEnumerator() { return Array.ConvertAll(_ids, i => new SelectedObject(i)).GetEnumerator(); }
    }

    public class SelectionFilter
    {
        public SelectionFilter(TypedValue[] values) { Values = values ?? new TypedValue[0]; }
        internal TypedValue[] Values { get; private set; }

        /// <summary>Group 0 is a comma-separated list of type patterns with * and ?; 8 a layer pattern.</summary>
        internal bool Accepts(Entity e)
        {
            // Group codes other than 0 and 8, including the -4 operator codes, are skipped here,
            // so they never reject an entity, unlike AutoCAD, which filters on them.
            foreach (TypedValue v in Values)
            {
                string pat = Convert.ToString(v.Value, CultureInfo.InvariantCulture);
                if (v.TypeCode == (int)DxfCode.Start && !Matches(e.GetRXClass().DxfName, pat)) return false;
                if (v.TypeCode == (int)DxfCode.LayerName && !Matches(e.Layer, pat)) return false;
            }
            return true;
        }

        internal static bool Matches(string name, string patterns)
        {
            foreach (string p in patterns.Split(','))
            {
                string rx = "^" + System.Text.RegularExpressions.Regex.Escape(p.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                if (System.Text.RegularExpressions.Regex.IsMatch(name ?? "", rx, System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return true;
            }
            return false;
        }
    }

    public class PromptSelectionOptions
    {
        public PromptSelectionOptions() { }
        public string MessageForAdding { get; set; }
        public bool SingleOnly { get; set; }
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus s, SelectionSet v) { Status = s; Value = v; }
        public PromptStatus Status { get; private set; }
        public SelectionSet Value { get; private set; }
    }

    public partial class Editor
    {
        readonly Document _doc;
        internal Editor(Document doc) { _doc = doc; }
        public Document Document { get { return _doc; } }

        public void WriteMessage(string message, params object[] parameter)
        {
            Session.Write(parameter == null || parameter.Length == 0 ? message : String.Format(message, parameter));
        }

        /// <summary>Shows the prompt and reads a line; null means ESC or the end of input.</summary>
        internal string Ask(string message)
        {
            Session.Write(message ?? "");
            string s = Session.NextInput();
            if (s == null || String.Equals(s.Trim(), "ESC", StringComparison.OrdinalIgnoreCase)) { Session.Write("*Cancel*\n"); return null; }
            return s;
        }

        /// <summary>A prompt that does not end in a colon gets one.</summary>
        static string Colon(string m) { string t = (m ?? "").TrimEnd(); return t.EndsWith(":") || t.EndsWith("：") ? m : m + ": "; }

        public PromptResult GetString(PromptStringOptions o)
        {
            string s = Ask(Colon(o.Message));
            if (s == null) return new PromptResult(PromptStatus.Cancel, null);
            if (!o.AllowSpaces) { int sp = s.IndexOf(' '); if (sp >= 0) s = s.Substring(0, sp); }
            if (s.Length == 0 && o.DefaultValue != null) s = o.DefaultValue;
            return new PromptResult(s.Length == 0 && o.AllowNone ? PromptStatus.None : PromptStatus.OK, s);
        }

        public PromptResult GetString(string message) { return GetString(new PromptStringOptions(message)); }

        // ---- selection ----
        IEnumerable<Entity> SpaceEntities()
        {
            BlockTableRecord ms = _doc.Database.ModelSpace;
            foreach (ObjectId id in ms) { var e = id.Object as Entity; if (e != null) yield return e; }
        }

        PromptSelectionResult Result(List<ObjectId> ids)
        {
            return ids.Count > 0 ? new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids.ToArray()))
                                 : new PromptSelectionResult(PromptStatus.Error, null);
        }

        public PromptSelectionResult GetSelection() { return GetSelection(new PromptSelectionOptions(), null); }
        public PromptSelectionResult GetSelection(PromptSelectionOptions o) { return GetSelection(o, null); }
        public PromptSelectionResult GetSelection(SelectionFilter f) { return GetSelection(new PromptSelectionOptions(), f); }

        public PromptSelectionResult GetSelection(PromptSelectionOptions o, SelectionFilter f)
        {
            string s = Ask(Colon(String.IsNullOrEmpty(o.MessageForAdding) ? "\nSelect objects" : o.MessageForAdding));
            if (s == null) return new PromptSelectionResult(PromptStatus.Cancel, null);
            List<ObjectId> ids;
            if (String.Equals(s.Trim(), "ALL", StringComparison.OrdinalIgnoreCase)) ids = AllIn(f);
            else
            {
                ids = new List<ObjectId>();
                foreach (string part in s.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    Entity e = ByHandle(part);
                    if (e != null && (f == null || f.Accepts(e)) && !ids.Contains(e.ObjectId)) ids.Add(e.ObjectId);
                }
            }
            Session.Write(ids.Count + " found\n");
            if (o.SingleOnly && ids.Count > 1) ids.RemoveRange(1, ids.Count - 1);
            return Result(ids);
        }

        public PromptSelectionResult SelectAll() { return SelectAll(null); }
        public PromptSelectionResult SelectAll(SelectionFilter f) { return Result(AllIn(f)); }

        /// <summary>The entities of the current space that the filter (when given) accepts.</summary>
        List<ObjectId> AllIn(SelectionFilter f)
        {
            var ids = new List<ObjectId>();
            foreach (Entity e in SpaceEntities()) if (f == null || f.Accepts(e)) ids.Add(e.ObjectId);
            return ids;
        }

        public PromptSelectionResult SelectImplied()
        {
            var ids = new List<ObjectId>();
            foreach (ObjectId id in _doc.PickFirst) if (id.IsValid && !id.IsErased) ids.Add(id);
            return Result(ids);
        }

        public void SetImpliedSelection(ObjectId[] ids) { _doc.PickFirst = ids ?? new ObjectId[0]; }
        /// <summary>
        /// Does nothing in this stub, unlike AutoCAD, where Regen regenerates the drawing display.
        /// </summary>
        public void Regen() { }
    }
}
