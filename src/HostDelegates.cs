/*
 * Declares the function-pointer types that join this plug-in and the native core, all cdecl: the
 * slots of the host table AcHostVtbl (the managed callbacks the core calls), the callbacks of the
 * sinks the core hands to those slots, and the core's exports. Also the two sinks no other file
 * declares: AcTextSink (GetTexts) and AcGroupSink (GetGroups). Strings are UTF-16 throughout.
 */
using System;
using System.Runtime.InteropServices;

namespace Acute.Panel
{
    // Slots of AcHostVtbl, each made once in a Fill line (Host2008.Vtbl, Dim32.Fill, Nest32.Fill).
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate double FnTolerance(IntPtr ctx);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnGetSelection(IntPtr ctx, int allowPrompt, IntPtr sinkPtr);
    /// <summary>
    /// Nest32.BeginEdit ignores ctx and opens a Host2008 edit scope. The core is expected to close
    /// it through EndEdit, and RunNest's AbortStrayEdit closes any scope it leaves open.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FnBeginEdit(IntPtr ctx);
    /// <summary>
    /// commit is a plain 32-bit int, not a bool, so both sides agree on its size. Nest32.EndEdit
    /// treats any nonzero value as commit and zero as closing without committing.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FnEndEdit(IntPtr ctx, int commit);
    /// <summary>
    /// orderPtr points at an AcPlaceOrder and sinkPtr at an optional AcHandleSink. Nest32.PlaceCopy
    /// returns 1 when at least one copy was appended and 0 otherwise, so the result is a flag, not
    /// a count.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnPlaceCopy(IntPtr ctx, IntPtr orderPtr, IntPtr sinkPtr);
    /// <summary>
    /// colorref arrives as a uint in COLORREF byte order, and widthMm is a double by value.
    /// handleOut and handleCap describe a buffer owned by the caller, which Host2008.Append fills
    /// with the new entity's handle. The int result is Append's own result.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnDrawFrame(IntPtr ctx, IntPtr boxPtr, uint colorref, double widthMm, IntPtr handleOut, int handleCap);
    /// <summary>
    /// Same color and handle-buffer tail as FnDrawFrame, with a point pointer and a UTF-16 text
    /// pointer in place of the box. Nest32.DrawLabel returns 0 for empty text or a height that is
    /// not finite and positive.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnDrawLabel(IntPtr ctx, IntPtr atPtr, double height, IntPtr textPtr, uint colorref, IntPtr handleOut, int handleCap);
    /// <summary>
    /// The handle list comes as a pointer plus a separate count n, the same pair FnSelect,
    /// FnScaleEntities, FnDissolveGroups, FnTransformEnts, FnStretchEnts and FnScaleXY take.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnErase(IntPtr ctx, IntPtr handlesPtr, int n);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FnSelect(IntPtr ctx, IntPtr handlesPtr, int n);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FnPrompt(IntPtr ctx, IntPtr msg);
    /// <summary>
    /// Returns nothing, so the core never learns whether the dialog appeared. Nest32.Alert swallows
    /// any failure.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FnAlert(IntPtr ctx, IntPtr titlePtr, IntPtr msgPtr);
    /// <summary>
    /// The returned window handle is IntPtr.Zero when neither the AutoCAD main window nor the
    /// process main window can be obtained. The core has to accept a zero parent.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate IntPtr FnMainWindow(IntPtr ctx);
    /// <summary>
    /// No result flows back to the core. Nest32 counts failures of DoEvents for PumpTrouble, which
    /// RunNest prints after the run.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FnPumpMessages(IntPtr ctx);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnPickChain(IntPtr ctx, IntPtr sinkPtr, IntPtr whyBuf, int whyCap);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnAskReal(IntPtr ctx, IntPtr prompt, double def, IntPtr outVal);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnAskPoint(IntPtr ctx, IntPtr prompt, IntPtr outPt);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnEnsureLayer(IntPtr ctx, IntPtr namePtr, int colorIndex);
    /// <summary>
    /// Like DrawFrame and DrawLabel, this ends with handleOut and a capacity, a buffer owned by the
    /// caller that receives the new entity's handle. FnDrawSegment, FnDrawTextOn, FnCreateDim,
    /// FnCreateLeader, FnEditEnt, FnCreateEnt and FnMakeBlock end the same way.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnDrawPolyline(IntPtr ctx, IntPtr ptsPtr, IntPtr bulgesPtr, int n, int closed, IntPtr layer, IntPtr handleOut, int cap);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnDrawSegment(IntPtr ctx, IntPtr aPtr, IntPtr bPtr, IntPtr layer, IntPtr handleOut, int cap);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnDrawTextOn(IntPtr ctx, IntPtr atPtr, double height, IntPtr textPtr, IntPtr layer, IntPtr handleOut, int cap);
    /// <summary>
    /// Shares the (ctx, int allowPrompt, sinkPtr) shape with FnGetSelection, FnGetCircles,
    /// FnGetTexts, FnGetTextGeoms and FnGetGroups. allowPrompt is an int flag for the same reason
    /// as EndEdit's commit.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnGetDims(IntPtr ctx, int allowPrompt, IntPtr sinkPtr);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnGetCircles(IntPtr ctx, int allowPrompt, IntPtr sinkPtr);
    /// <summary>
    /// The dimension setters take a single handle pointer rather than a list with a count, so each
    /// call edits one dimension.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnSetDimText(IntPtr ctx, IntPtr handle, IntPtr text);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnSetDimTextPos(IntPtr ctx, IntPtr handle, IntPtr atPtr);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnSetDimLinePos(IntPtr ctx, IntPtr handle, IntPtr atPtr);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnSetDimScale(IntPtr ctx, IntPtr handle, double scale);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnSetDimLinearFactor(IntPtr ctx, IntPtr handle, double f);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnCreateDim(IntPtr ctx, IntPtr orderPtr, IntPtr handleOut, int handleCap);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnCreateLeader(IntPtr ctx, IntPtr ptsPtr, int nPts, IntPtr textPtr, double textHeight, IntPtr layerPtr, IntPtr handleOut, int handleCap);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnAskString(IntPtr ctx, IntPtr promptPtr, IntPtr defPtr, IntPtr outBuf, int cap);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnScaleEntities(IntPtr ctx, IntPtr handlesPtr, int n, IntPtr basePtr, double factor);
    /// <summary>
    /// Returns the double directly, as FnTolerance does, so it has no failure code. Its setter
    /// FnSetDimStyleScale returns an int instead.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate double FnDimStyleScale(IntPtr ctx);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnSetDimStyleScale(IntPtr ctx, double scale);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnSetDimLayer(IntPtr ctx, IntPtr handle, IntPtr layerPtr);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnGetTexts(IntPtr ctx, int allowPrompt, IntPtr sinkPtr);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnGetTextGeoms(IntPtr ctx, int allowPrompt, IntPtr sinkPtr);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnGetLayerNames(IntPtr ctx, IntPtr sinkPtr);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnGetCurveSegs(IntPtr ctx, int allowPrompt, IntPtr promptPtr, IntPtr sinkPtr);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnSetEntityLayer(IntPtr ctx, IntPtr handlesPtr, int n, IntPtr layerPtr, int colorByLayer);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnSetLayerColor(IntPtr ctx, IntPtr namePtr, int colorIndex);
    /// <summary>
    /// outBuf and cap are a reply buffer owned by the caller, the same buffer-plus-capacity pair
    /// used by FnAskString, FnPickEntityLayer, FnAskKeyword and FnGetDocPath.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnGetCurrentLayer(IntPtr ctx, IntPtr outBuf, int cap);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnPickEntityLayer(IntPtr ctx, IntPtr promptPtr, IntPtr outBuf, int cap);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnGetEnts(IntPtr ctx, IntPtr qPtr, IntPtr sinkPtr);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnEditEnt(IntPtr ctx, IntPtr ePtr, IntPtr newHandle, int cap);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnCreateEnt(IntPtr ctx, IntPtr nPtr, IntPtr handleOut, int cap);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnBreakCurve(IntPtr ctx, IntPtr handlePtr, IntPtr p1Ptr, IntPtr p2Ptr, IntPtr dropPtr, IntPtr outPtr);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnSampleCurve(IntPtr ctx, IntPtr handlePtr, int mode, double step, IntPtr sinkPtr);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnAskColor(IntPtr ctx, int def, IntPtr outVal);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnAskKeyword(IntPtr ctx, IntPtr promptPtr, IntPtr kwPtr, IntPtr defPtr, IntPtr outBuf, int cap);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnAskPointFrom(IntPtr ctx, IntPtr promptPtr, IntPtr basePtr, IntPtr outPt);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnFixFonts(IntPtr ctx, IntPtr ioPtr);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnSplitCurveAt(IntPtr ctx, IntPtr handlePtr, IntPtr ptsPtr, IntPtr distsPtr, int n, IntPtr outPtr);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnIntersectPts(IntPtr ctx, IntPtr h1, IntPtr h2, IntPtr sinkPtr);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnOffsetCurve(IntPtr ctx, IntPtr handlePtr, double dist, int side, IntPtr towardPtr, IntPtr outPtr);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnExplodeEnt(IntPtr ctx, IntPtr handlePtr, int flags, IntPtr outPtr);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnDissolveGroups(IntPtr ctx, IntPtr handlesPtr, int n);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnTransformEnts(IntPtr ctx, IntPtr handlesPtr, int n, IntPtr mPtr);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnStretchEnts(IntPtr ctx, IntPtr handlesPtr, int n, IntPtr c1Ptr, IntPtr c2Ptr, IntPtr dPtr);
    /// <summary>
    /// In AcHostVtbl the ExportFile slot comes after the six Dim32.Blocks edit slots, not before
    /// them. The order of these declarations has no effect; only the struct's field order is read
    /// by the core.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnExportFile(IntPtr ctx, IntPtr ePtr, IntPtr why, int whyCap);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnInsertFile(IntPtr ctx, IntPtr fPtr, IntPtr nameOut, int nameCap, IntPtr refOut, int refCap);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnScaleXY(IntPtr ctx, IntPtr handlesPtr, int n, IntPtr basePtr, double sx, double sy);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnPlotJob(IntPtr ctx, IntPtr jPtr, IntPtr msg, int msgCap);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnListPlotNames(IntPtr ctx, int what, IntPtr sinkPtr);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnRegionOutline(IntPtr ctx, IntPtr handlesPtr, int n, IntPtr sinkPtr);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnOpenDrawing(IntPtr ctx, IntPtr pathPtr, IntPtr why, int whyCap);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnCloseDrawing(IntPtr ctx);

    // Slots whose methods live in Dim32.Blocks.cs: names/layer edit, a box, a variable, a path, a block, attributes.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnEditLayers(IntPtr ctx, IntPtr namesPtr, int n, IntPtr editPtr);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnZoomTo(IntPtr ctx, IntPtr boxPtr);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnSetVarInt(IntPtr ctx, IntPtr namePtr, int value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnGetDocPath(IntPtr ctx, IntPtr outBuf, int cap);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnMakeBlock(IntPtr ctx, IntPtr reqPtr, IntPtr handleOut, int cap);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnSetAttribs(IntPtr ctx, IntPtr reqPtr);
    /// <summary>
    /// Although declared with the Dim32.Blocks slots, GetGroups sits in AcHostVtbl between GetTexts
    /// and GetTextGeoms. Moving that field would shift every later slot the core reads.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnGetGroups(IntPtr ctx, int allowPrompt, IntPtr sinkPtr);

    // Callbacks of the sinks the core hands in; self comes back first, the record is freed after the call.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FnAddCurve(IntPtr self, IntPtr curveIn);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FnAddOther(IntPtr self, IntPtr otherIn);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FnAddText(IntPtr self, IntPtr textIn);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FnAddSeg(IntPtr self, IntPtr seg);
    /// <summary>
    /// PlaceCopy calls this once for each copy, after AddNewlyCreatedDBObject. A reported handle
    /// therefore belongs to an entity already added to the open transaction, and the string is
    /// freed as soon as the call returns.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FnAddHandle(IntPtr self, IntPtr handle);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FnAddDim(IntPtr self, IntPtr dimIn);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FnAddCircle(IntPtr self, IntPtr circleIn);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FnAddTextGeom(IntPtr self, IntPtr textGeomIn);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FnAddName(IntPtr self, IntPtr name);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FnAddSegCurve(IntPtr self, IntPtr segCurveIn);
    /// <summary>
    /// Carries no record at all, only self, so the receiver can learn how many items were skipped
    /// but nothing about them.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FnAddSkipped(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FnAddEnt(IntPtr self, IntPtr entIn);
    /// <summary>
    /// AcEntSink holds a setPick pointer in its third field next to addEnt. This callback's
    /// argument is a point pointer rather than an entity record.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FnSetPick(IntPtr self, IntPtr pt);
    /// <summary>
    /// The only sink callback with more than one data argument: the member handles and their count
    /// n arrive as separate arguments instead of inside a record.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FnAddGroup(IntPtr self, IntPtr name, IntPtr handles, int n);

    // Exports of AcuteCadCore.dll, bound by Core32.Get.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnAbiVersion();
    /// <summary>
    /// Same host, ctx and result arguments as FnRunSuperNest, with an extra tool int before result.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnRunDimTool(IntPtr host, IntPtr ctx, int tool, IntPtr result);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnRunUnfold90(IntPtr host, IntPtr ctx, IntPtr result);
    /// <summary>
    /// RunNest binds both AcuteCad_RunSuperNest and AcuteCad_RunSuperNestGrouped to this one
    /// signature. It passes Host2008.Vtbl(), IntPtr.Zero for ctx and a zero-filled 2068-byte block
    /// whose first int holds its size. The int return value is not read; the outcome comes from the
    /// block.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnRunSuperNest(IntPtr host, IntPtr ctx, IntPtr result);
    /// <summary>
    /// cap counts UTF-16 characters: Auth passes 1024 for its 2048-byte buffer. A zero return means
    /// the panel was not started, and the buffer then holds the reason, if any.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnShowLicensePanel(IntPtr parentHwnd, IntPtr buf, int cap);
    /// <summary>
    /// Takes no host table, so it can run as soon as the core is loaded. Info passes DIAG_CAP,
    /// 16384 characters for a 32768-byte buffer, and ignores the return value.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnDiagnostics(IntPtr buf, int cap);
    /// <summary>
    /// Receives the same table the nest run gets. Its return value is a problem count, and Info
    /// reports zero as all checks passed.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnSelfTestHost(IntPtr host, IntPtr ctx, IntPtr buf, int cap);
    /// <summary>
    /// Like FnDiagnostics it takes no host table, only a feature number and a reply buffer with its
    /// capacity.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FnFeatureEnsure(int feature, IntPtr buf, int cap);

    /// <summary>
    /// Same self-plus-callback layout as AcTextGeomSink, kept as a separate type so the two sinks
    /// cannot be confused where they are read from native memory.
    /// </summary>
    internal struct AcTextSink
    {
        public IntPtr self;
        /// <summary>
        /// A raw cdecl pointer of the FnAddText shape. Marshal.GetDelegateForFunctionPointer
        /// rejects IntPtr.Zero, which is why PlaceCopy checks the matching addHandle field before
        /// converting it.
        /// </summary>
        public IntPtr addText;
    }

    /// <summary>
    /// GetGroups reports each group once: addGroup(self, name, handles, n), the name and the n
    /// member handles as UTF-16 strings that live only for the call.
    /// </summary>
    internal struct AcGroupSink
    {
        /// <summary>
        /// self must stay the first field and addGroup the second, because the struct's sequential
        /// layout is read directly from the core's memory.
        /// </summary>
        public IntPtr self;
        public IntPtr addGroup;
    }
}
