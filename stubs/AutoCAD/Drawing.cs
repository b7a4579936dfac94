/*
 * Stand-in of the rest of the host's drawing database, a plain stand-in over the in-memory
 * drawing: the dimension style and layout dictionaries made with a new drawing, reading and
 * saving a drawing file (the stand-in's DXF subset, whatever the extension), linetypes loaded
 * from a plain .lin file found along the support path, the font of a text style, and the view
 * record that the editor keeps for each document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    /// <summary>A TrueType font of a text style; an empty type face means the style uses shape files.</summary>
    public struct FontDescriptor
    {
        public FontDescriptor(string typeFace, bool bold, bool italic, int characterSet, int pitchAndFamily)
        {
            TypeFace = typeFace ?? ""; Bold = bold; Italic = italic; CharacterSet = characterSet; PitchAndFamily = pitchAndFamily;
        }
        public string TypeFace { get; private set; }
        public bool Bold { get; private set; }
        public bool Italic { get; private set; }
        public int CharacterSet { get; private set; }
        public int PitchAndFamily { get; private set; }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class DimStyleTable : SymbolTable { internal override string DxfName { get { return "TABLE"; } } }

    public class DimStyleTableRecord : SymbolTableRecord { internal override string DxfName { get { return "DIMSTYLE"; } } }

    public partial class TextStyleTableRecord
    {
        public GraphicsInterface.FontDescriptor Font { get; set; }
        /// <summary>True for a style that only loads shapes (complex linetypes), not text.</summary>
        public bool IsShapeFile { get; set; }
    }

    public partial class BlockTableRecord
    {
        internal long LayoutH;
        public ObjectId LayoutId { get { return Db == null || LayoutH == 0 ? ObjectId.Null : new ObjectId(Db, LayoutH); } }
        public bool HasAttributeDefinitions { get { foreach (ObjectId id in this) if (id.Object is AttributeDefinition) return true; return false; } }
        public bool Explodable { get; set; } = true;
    }

    /// <summary>A view: the centre of the screen in drawing units and the width and height it shows.</summary>
    public class ViewTableRecord : SymbolTableRecord
    {
        public ViewTableRecord() { Width = 1; Height = 1; }
        public Point2d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        internal ViewTableRecord Copy() { return new ViewTableRecord { Name = Name, CenterPoint = CenterPoint, Width = Width, Height = Height }; }
        internal override string DxfName { get { return "VIEW"; } }
    }

    public partial class Database
    {
        /// <summary>The dictionaries and the standard dimension style, made with every drawing.</summary>
        void InitExtras(bool buildDefaultDrawing)
        {
            DimStyleTableId = AddObject(new DimStyleTable(), 0);
            LayoutDictionaryId = AddObject(new DBDictionary(), 0);
            PlotSettingsDictionaryId = AddObject(new DBDictionary(), 0);
            if (buildDefaultDrawing) MakeDefaults();
        }

        /// <summary>Model space with its layout, layer 0, the standard linetypes, text and dimension styles.</summary>
        void MakeDefaults()
        {
            var bt = (BlockTable)Find(BlockTableId.H);
            if (!bt.Has(BlockTableRecord.ModelSpace))
            {
                var ms = new BlockTableRecord { Name = BlockTableRecord.ModelSpace, IsLayout = true };
                bt.Add(ms);
                CurrentSpaceId = ms.ObjectId;
                var l0 = new LayerTableRecord { Name = "0" };
                ((LayerTable)Find(LayerTableId.H)).Add(l0);
                Clayer = l0.ObjectId;
                foreach (string lt in new[] { "ByBlock", "ByLayer", "Continuous" })
                    ((LinetypeTable)Find(LinetypeTableId.H)).Add(new LinetypeTableRecord { Name = lt });
                ((TextStyleTable)Find(TextStyleTableId.H)).Add(new TextStyleTableRecord { Name = "Standard", FileName = "txt", BigFontFileName = "" });
            }
            var ds = (DimStyleTable)Find(DimStyleTableId.H);
            if (!ds.Has("Standard")) ds.Add(new DimStyleTableRecord { Name = "Standard" });
            Dimstyle = ds["Standard"];
            var ld = (DBDictionary)Find(LayoutDictionaryId.H);
            if (!ld.Contains("Model"))
            {
                var model = new Layout(true) { LayoutName = "Model", TabOrder = 0 };
                ld.SetAt("Model", model);
                model.BtrH = CurrentSpaceId.H;
                ModelSpace.LayoutH = model.H;
            }
        }

        public ObjectId DimStyleTableId { get; private set; }
        public ObjectId Dimstyle { get; set; }
        public ObjectId LayoutDictionaryId { get; private set; }
        public ObjectId PlotSettingsDictionaryId { get; private set; }
        /// <summary>The layout shown; model space unless a paper layout was made current.</summary>
        internal string CurrentLayoutName = "Model";
        public bool TileMode { get { return String.Equals(CurrentLayoutName, "Model", StringComparison.OrdinalIgnoreCase); } }
        public DwgVersion OriginalFileVersion { get; private set; }

        /// <summary>Reads a drawing file (the stand-in's DXF subset) into this drawing.</summary>
        public void ReadDwgFile(string fileName, FileShare fileSharing, bool allowCPConversion, string password)
        {
            if (!File.Exists(fileName)) throw new Runtime.Exception("eFileNotFound");
            MakeDefaults();
            DxfIn(fileName, null);
            Filename = Path.GetFullPath(fileName);
            OriginalFileVersion = DwgVersion.Current;
        }

        /// <summary>The whole file is read at once, so there is nothing left to close.</summary>
        public void CloseInput(bool closeFile) { }

        public void SaveAs(string fileName, DwgVersion version)
        {
            DxfOut(fileName, 16, version);
            Filename = Path.GetFullPath(fileName);
        }

        /// <summary>Loads a linetype ("*" for all) from a .lin file found along the support path.</summary>
        public void LoadLineTypeFile(string ltName, string filename)
        {
            string path = HostApplicationServices.Current.FindFile(filename, this, FindFileHint.Default);
            var lt = (LinetypeTable)Find(LinetypeTableId.H);
            string[] lines = File.ReadAllLines(path);
            bool any = false;
            for (int i = 0; i < lines.Length; i++)
            {
                string l = lines[i].Trim();
                if (!l.StartsWith("*")) continue;
                int comma = l.IndexOf(',');
                string name = (comma < 0 ? l.Substring(1) : l.Substring(1, comma - 1)).Trim();
                if (ltName != "*" && !String.Equals(name, ltName, StringComparison.OrdinalIgnoreCase)) continue;
                any = true;
                if (lt.Has(name)) { if (ltName == "*") continue; throw new Runtime.Exception("eDuplicateRecordName"); }
                KeepForUndo(lt);
                lt.Add(new LinetypeTableRecord { Name = name, AsciiDescription = comma < 0 ? "" : l.Substring(comma + 1) });
            }
            if (!any) throw new Runtime.Exception("eUndefinedLineType");
        }
    }
}
