/*
 * Stand-in of the host's layouts and plotting, a plain stand-in: plot settings and layouts as
 * objects of the drawing, a layout manager that makes and switches layouts of the working
 * drawing, a validator that knows three devices ("None", a PDF writer and a plot-file writer,
 * both with a few ISO sheets) and two style sheets, and a plot engine that, plotting to a file,
 * writes a short text record of the job (device, sheet, window, scale and the entities plotted)
 * instead of a real sheet.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum PlotRotation { Degrees000 = 0, Degrees090 = 1, Degrees180 = 2, Degrees270 = 3 }
    public enum PlotPaperUnit { Inches = 0, Millimeters = 1, Pixels = 2 }
    public enum PlotType { Display = 0, Extents = 1, Limits = 2, View = 3, Window = 4, Layout = 5 }
    public enum StdScaleType { ScaleToFit = 0, StdScale1To1 = 16 }

    public struct Extents2d
    {
        public Extents2d(Point2d min, Point2d max) { MinPoint = min; MaxPoint = max; }
        public Point2d MinPoint { get; private set; }
        public Point2d MaxPoint { get; private set; }
    }

    /// <summary>Paper units per drawing unit.</summary>
    public class CustomScale
    {
        public CustomScale(double numerator, double denominator) { Numerator = numerator; Denominator = denominator; }
        public double Numerator { get; private set; }
        public double Denominator { get; private set; }
    }

    public class PlotSettings : DBObject
    {
        public PlotSettings(bool modelType) { ModelType = modelType; PlotConfigurationName = "None"; CanonicalMediaName = ""; CurrentStyleSheet = ""; }
        public bool ModelType { get; private set; }
        public string PlotConfigurationName { get; internal set; }
        public string CanonicalMediaName { get; internal set; }
        public string CurrentStyleSheet { get; internal set; }
        public PlotRotation PlotRotation { get; internal set; }
        public PlotPaperUnit PlotPaperUnits { get; internal set; }
        public PlotType PlotType { get; internal set; }
        public Extents2d PlotWindowArea { get; internal set; }
        public bool UseStandardScale { get; internal set; }
        public StdScaleType StdScaleType { get; internal set; }
        public CustomScale CustomPrintScale { get; internal set; }
        public bool PlotCentered { get; internal set; }
        public bool PlotPlotStyles { get; set; }
        public bool PrintLineweights { get; set; }

        /// <summary>Sheet size in millimetres, as the sheet's name gives it (0 × 0 without a sheet).</summary>
        public Point2d PlotPaperSize { get { double[] s = PlotSettingsValidator.Sheet(CanonicalMediaName); return new Point2d(s[0], s[1]); } }
        /// <summary>Unprintable margins: left/bottom in MinPoint, right/top in MaxPoint; none on a full-bleed sheet.</summary>
        public Extents2d PlotPaperMargins
        {
            get
            {
                // Margins are a fixed 5 mm on every side, or 0 on full-bleed sheets. AutoCAD
                // instead takes them from the plot device's configuration.
                double m = CanonicalMediaName.Length == 0 || CanonicalMediaName.IndexOf("full_bleed", StringComparison.OrdinalIgnoreCase) >= 0 ? 0 : 5;
                return new Extents2d(new Point2d(m, m), new Point2d(m, m));
            }
        }

        public void CopyFrom(DBObject other)
        {
            var o = other as PlotSettings;
            if (o == null) throw new Runtime.Exception("eWrongObjectType");
            PlotConfigurationName = o.PlotConfigurationName; CanonicalMediaName = o.CanonicalMediaName; CurrentStyleSheet = o.CurrentStyleSheet;
            PlotRotation = o.PlotRotation; PlotPaperUnits = o.PlotPaperUnits; PlotType = o.PlotType; PlotWindowArea = o.PlotWindowArea;
            UseStandardScale = o.UseStandardScale; StdScaleType = o.StdScaleType; CustomPrintScale = o.CustomPrintScale; PlotCentered = o.PlotCentered;
            PlotPlotStyles = o.PlotPlotStyles; PrintLineweights = o.PrintLineweights;
        }
        internal override string DxfName { get { return "PLOTSETTINGS"; } }
    }

    public class Layout : PlotSettings
    {
        internal long BtrH;
        internal Layout(bool modelType) : base(modelType) { }
        public string LayoutName { get; set; }
        public int TabOrder { get; set; }
        public ObjectId BlockTableRecordId { get { return Db == null || BtrH == 0 ? ObjectId.Null : new ObjectId(Db, BtrH); } }
        internal override string DxfName { get { return "LAYOUT"; } }
    }

    /// <summary>The layouts of the working drawing.</summary>
    public class LayoutManager
    {
        static readonly LayoutManager _current = new LayoutManager();
        public static LayoutManager Current { get { return _current; } }
        static Database Db { get { return HostApplicationServices.WorkingDatabase ?? throw new Runtime.Exception("eNoDatabase"); } }

        public string CurrentLayout
        {
            get { return Db.CurrentLayoutName; }
            set
            {
                ObjectId id = GetLayoutId(value);
                if (id.IsNull) throw new Runtime.Exception("eKeyNotFound");
                var l = (Layout)id.Object;
                Db.CurrentLayoutName = l.LayoutName;
                Db.CurrentSpaceId = l.BlockTableRecordId;
            }
        }

        public ObjectId GetLayoutId(string name)
        {
            var d = (DBDictionary)Db.Find(Db.LayoutDictionaryId.H);
            return d.Contains(name) ? d.GetAt(name) : ObjectId.Null;
        }

        /// <summary>A paper layout with a paper space block of its own, last in tab order.</summary>
        public ObjectId CreateLayout(string name)
        {
            Database db = Db;
            if (String.IsNullOrEmpty(name) || name.IndexOfAny("<>/\\\":;?*|,=`".ToCharArray()) >= 0) throw new Runtime.Exception("eInvalidInput");
            var d = (DBDictionary)db.Find(db.LayoutDictionaryId.H);
            if (d.Contains(name)) throw new Runtime.Exception("eDuplicateKey");
            db.KeepForUndo(d);
            var bt = (BlockTable)db.Find(db.BlockTableId.H);
            db.KeepForUndo(bt);
            var btr = new BlockTableRecord { Name = "*Paper_Space" + (d.Count - 1), IsLayout = true };
            bt.Add(btr);
            var l = new Layout(false) { LayoutName = name, TabOrder = d.Count };
            d.SetAt(name, l);
            l.BtrH = btr.H; btr.LayoutH = l.H;
            return l.ObjectId;
        }
    }

    /// <summary>Sets plot settings, refusing devices, sheets and style sheets it does not know.</summary>
    public class PlotSettingsValidator
    {
        static readonly PlotSettingsValidator _current = new PlotSettingsValidator();
        public static PlotSettingsValidator Current { get { return _current; } }
        internal const string Pdf = "DWG To PDF.pc3";
        /// <summary>
        /// Only these three devices exist here, unlike AutoCAD, which lists the plotter
        /// configurations installed on the system.
        /// </summary>
        static readonly string[] Devices = { "None", "DWF6 ePlot.pc3", Pdf };
        static readonly string[] Sheets = { "ISO_full_bleed_A4_(297.00_x_210.00_MM)", "ISO_A4_(297.00_x_210.00_MM)", "ISO_full_bleed_A3_(420.00_x_297.00_MM)", "ISO_A3_(420.00_x_297.00_MM)", "ISO_expand_A3_(420.00_x_297.00_MM)" };
        static readonly string[] StyleSheets = { "acad.ctb", "monochrome.ctb" };

        /// <summary>Width and height in millimetres from a sheet name ending in (W_x_H_MM).</summary>
        internal static double[] Sheet(string name)
        {
            var m = System.Text.RegularExpressions.Regex.Match(name ?? "", @"\(([\d.]+)_x_([\d.]+)_MM\)");
            return m.Success ? new[] { double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) } : new[] { 0.0, 0.0 };
        }

        public StringCollection GetPlotDeviceList() { var c = new StringCollection(); c.AddRange(Devices); return c; }
        public StringCollection GetCanonicalMediaNameList(PlotSettings ps)
        {
            var c = new StringCollection();
            if (ps.PlotConfigurationName != "None") c.AddRange(Sheets);
            return c;
        }
        /// <summary>
        /// Does nothing in this stub; in AutoCAD it reloads the device and sheet lists for the
        /// settings.
        /// </summary>
        public void RefreshLists(PlotSettings ps) { }

        public void SetPlotConfigurationName(PlotSettings ps, string plotDeviceName, string mediaName)
        {
            if (Array.IndexOf(Devices, plotDeviceName) < 0) throw new Runtime.Exception("eInvalidInput");
            if (mediaName != null && (plotDeviceName == "None" || Array.IndexOf(Sheets, mediaName) < 0)) throw new Runtime.Exception("eInvalidInput");
            ps.PlotConfigurationName = plotDeviceName;
            // A null sheet picks the second listed sheet, ISO A4 with margins, for any device
            // other than None. AutoCAD instead uses the device's default sheet.
            ps.CanonicalMediaName = mediaName ?? (plotDeviceName != "None" ? Sheets[1] : "");
        }
        public void SetCanonicalMediaName(PlotSettings ps, string mediaName)
        {
            if (ps.PlotConfigurationName == "None" || Array.IndexOf(Sheets, mediaName) < 0) throw new Runtime.Exception("eInvalidInput");
            ps.CanonicalMediaName = mediaName;
        }
        public void SetCurrentStyleSheet(PlotSettings ps, string styleSheetName)
        {
            if (Array.IndexOf(StyleSheets, (styleSheetName ?? "").ToLowerInvariant()) < 0) throw new Runtime.Exception("eInvalidInput");
            ps.CurrentStyleSheet = styleSheetName;
        }
        public void SetPlotPaperUnits(PlotSettings ps, PlotPaperUnit units) { ps.PlotPaperUnits = units; }
        public void SetPlotRotation(PlotSettings ps, PlotRotation rotation) { ps.PlotRotation = rotation; }
        public void SetPlotType(PlotSettings ps, PlotType type) { ps.PlotType = type; }
        public void SetPlotWindowArea(PlotSettings ps, Extents2d window) { ps.PlotWindowArea = window; }
        public void SetUseStandardScale(PlotSettings ps, bool useStandard) { ps.UseStandardScale = useStandard; }
        public void SetStdScaleType(PlotSettings ps, StdScaleType scaleType) { ps.StdScaleType = scaleType; }
        public void SetCustomPrintScale(PlotSettings ps, CustomScale scale)
        {
            if (!(scale.Numerator > 0) || !(scale.Denominator > 0)) throw new Runtime.Exception("eInvalidInput");
            ps.CustomPrintScale = scale;
        }
        public void SetPlotCentered(PlotSettings ps, bool isCentered) { ps.PlotCentered = isCentered; }
    }

    /// <summary>A window on a paper layout looking at model space.</summary>
    public class Viewport : Entity
    {
        public Point3d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Point2d ViewCenter { get; set; }
        public double ViewHeight { get; set; }
        public bool On { get; set; }
        public override void TransformBy(Matrix3d m) { CenterPoint = CenterPoint.TransformBy(m); Width *= m.ScaleXY; Height *= m.ScaleXY; }
        internal override IEnumerable<Point3d> Points()
        {
            yield return new Point3d(CenterPoint.X - Width / 2, CenterPoint.Y - Height / 2, CenterPoint.Z);
            yield return new Point3d(CenterPoint.X + Width / 2, CenterPoint.Y + Height / 2, CenterPoint.Z);
        }
        internal override string Describe() { return "center " + P(CenterPoint) + " size " + F(Width) + "x" + F(Height) + " view height " + F(ViewHeight); }
    }
}

namespace Autodesk.AutoCAD.PlottingServices
{
    using Autodesk.AutoCAD.DatabaseServices;

    public enum ProcessPlotState { NotPlotting = 0, ForegroundPlotting = 1, BackgroundPlotting = 2 }
    public enum MatchingPolicy { MatchDisabled = 0, MatchEnabled = 1, MatchEnabledCustom = 2, MatchEnabledTmpCustom = 3 }

    public class PlotInfo
    {
        public PlotInfo() { }
        public ObjectId Layout { get; set; }
        public PlotSettings OverrideSettings { get; set; }
        public bool IsValidated { get; internal set; }
    }

    public class PlotInfoValidator
    {
        public PlotInfoValidator() { }
        /// <summary>
        /// Stored but never read here; the library uses it to decide how a sheet the device lacks
        /// is matched or replaced.
        /// </summary>
        public MatchingPolicy MediaMatchingPolicy { get; set; }
        /// <summary>A plot needs a layout, a device other than "None" and one of its sheets.</summary>
        public void Validate(PlotInfo info)
        {
            PlotSettings ps = info.OverrideSettings ?? info.Layout.Object as PlotSettings;
            if (info.Layout.IsNull || ps == null) throw new Runtime.Exception("eInvalidInput");
            if (ps.PlotConfigurationName == "None" || ps.CanonicalMediaName.Length == 0) throw new Runtime.Exception("eNoPlotDevice");
            info.IsValidated = true;
        }
    }

    public class PlotPageInfo { public PlotPageInfo() { } }
    public class PlotProgressDialog { }

    public static class PlotFactory
    {
        internal static bool Busy;
        public static ProcessPlotState ProcessPlotState { get { return Busy ? ProcessPlotState.ForegroundPlotting : ProcessPlotState.NotPlotting; } }
        public static PlotEngine CreatePublishEngine() { return new PlotEngine(); }
    }

    /// <summary>Runs the steps of a plot in order; to a file it writes the job as text.</summary>
    public class PlotEngine : IDisposable
    {
        int _step;
        PlotInfo _info;
        string _file, _doc;
        bool _toFile;

        void Step(int expect, int next) { if (_step != expect) throw new Runtime.Exception("eInvalidPlotState"); _step = next; }

        public void BeginPlot(PlotProgressDialog dialog, object parameters) { Step(0, 1); PlotFactory.Busy = true; }
        public void BeginDocument(PlotInfo plotInfo, string documentName, object parameters, int copies, bool plotToFile, string fileName)
        {
            Step(1, 2);
            if (plotInfo == null || !plotInfo.IsValidated) throw new Runtime.Exception("eInvalidInput");
            _info = plotInfo; _doc = documentName; _toFile = plotToFile; _file = fileName;
        }
        public void BeginPage(PlotPageInfo pageInfo, PlotInfo plotInfo, bool lastPage, object parameters) { Step(2, 3); }
        public void BeginGenerateGraphics(object parameters) { Step(3, 4); }
        public void EndGenerateGraphics(object parameters) { Step(4, 5); }
        public void EndPage(object parameters) { Step(5, 6); }
        public void EndDocument(object parameters)
        {
            Step(6, 7);
            // No output of the device is produced: the file gets the text record of the job, and
            // the number of copies is ignored.
            if (_toFile) File.WriteAllText(_file, Record(), new UTF8Encoding(false));
        }
        public void EndPlot(object parameters) { Step(7, 8); PlotFactory.Busy = false; }
        public void Dispose() { PlotFactory.Busy = false; }

        /// <summary>The job as text: settings, then each entity of the plotted layout inside the window.</summary>
        string Record()
        {
            PlotSettings ps = _info.OverrideSettings ?? (PlotSettings)_info.Layout.Object;
            var l = (Layout)_info.Layout.Object;
            Func<double, string> F = v => Math.Round(v, 4).ToString(CultureInfo.InvariantCulture);
            var sb = new StringBuilder("%PLOT stand-in\n");
            sb.Append("document: ").Append(_doc).Append('\n');
            sb.Append("layout: ").Append(l.LayoutName).Append('\n');
            sb.Append("device: ").Append(ps.PlotConfigurationName).Append('\n');
            sb.Append("sheet: ").Append(ps.CanonicalMediaName).Append('\n');
            sb.Append("rotation: ").Append(ps.PlotRotation).Append('\n');
            sb.Append("style sheet: ").Append(ps.CurrentStyleSheet).Append('\n');
            Extents2d w = ps.PlotWindowArea;
            if (ps.PlotType == PlotType.Window)
                sb.Append("window: ").Append(F(w.MinPoint.X)).Append(',').Append(F(w.MinPoint.Y)).Append(" - ").Append(F(w.MaxPoint.X)).Append(',').Append(F(w.MaxPoint.Y)).Append('\n');
            sb.Append("scale: ").Append(ps.UseStandardScale ? ps.StdScaleType.ToString() : ps.CustomPrintScale == null ? "" : F(ps.CustomPrintScale.Numerator) + ":" + F(ps.CustomPrintScale.Denominator)).Append('\n');
            foreach (ObjectId id in (BlockTableRecord)l.BlockTableRecordId.Object)
            {
                var e = (Entity)id.Object;
                if (ps.PlotType == PlotType.Window)
                {
                    Extents3d x;
                    try { x = e.GeometricExtents; } catch { continue; }
                    // An entity is left out unless its whole extents lie inside the window, and
                    // one whose extents throw is skipped. A real plot would instead clip partly
                    // visible entities to the window.
                    if (x.MinPoint.X < w.MinPoint.X || x.MinPoint.Y < w.MinPoint.Y || x.MaxPoint.X > w.MaxPoint.X || x.MaxPoint.Y > w.MaxPoint.Y) continue;
                }
                sb.Append(e.GetRXClass().DxfName).Append(' ').Append(e.Describe()).Append('\n');
            }
            return sb.ToString();
        }
    }
}
