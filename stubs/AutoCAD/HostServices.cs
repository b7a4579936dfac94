/*
 * Stand-in of the host's application services for databases: the working drawing, file search
 * along the support path (the drawing's folder, then the working folder), and the typed values
 * of selection filters.
 */
using System;
using System.IO;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum FindFileHint { Default = 0, FontFile = 1, CompiledShapeFile = 2, TrueTypeFontFile = 3, XRefDrawing = 11 }

    public class HostApplicationServices
    {
        static readonly HostApplicationServices _current = new HostApplicationServices();
        public static HostApplicationServices Current { get { return _current; } }
        public static Database WorkingDatabase { get; set; }

        /// <summary>The full path of a file found beside the drawing or in the working folder.</summary>
        public string FindFile(string fileName, Database db, FindFileHint hint)
        {
            if (File.Exists(fileName)) return Path.GetFullPath(fileName);
            string dir = db != null && !String.IsNullOrEmpty(db.Filename) ? Path.GetDirectoryName(db.Filename) : null;
            if (dir != null && File.Exists(Path.Combine(dir, fileName))) return Path.Combine(dir, fileName);
            throw new Runtime.Exception("eFileNotFound");
        }
    }

    public enum DxfCode { Start = 0, Text = 1, LayerName = 8, Color = 62 }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; private set; }
        public object Value { get; private set; }
    }
}
