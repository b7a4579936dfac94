/*
 * Turns every registered command into one call of the native core's AcuteCad_RunDimTool export,
 * identified only by an integer tool number. Every command method funnels into Run, which checks
 * for an active document, resets shared state in Dim32 and Host2008, loads the core through
 * Core32, allocates and zero-fills an unmanaged result block, calls the core under a document
 * lock, and then prints the message found in the block. Most tools can be started under several
 * names that all pass the same number, so behaviour depends only on that number. The batch PDF
 * commands wrap Run with setup and teardown of Dim32.s_bpdfHome, and AC002 and AC004 bypass Run
 * entirely.
 */
using System;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace Acute.Panel
{
    /// <summary>
    /// Command entry points. Each command hands its tool number to the native core
    /// through AcuteCad_RunDimTool and prints the message the core leaves in the result block.
    /// </summary>
    public static class DimCommands
    {

        // ---- result block as handed to the core ---------------------------------------

        private const int OFF_OK = 4;
        /// <summary>
        /// Byte offset of a UTF-16 text that the core writes and Run reads up to its first null
        /// character; the bytes from OFF_OK + 4 up to this offset are zeroed before the call but
        /// never read afterwards.
        /// </summary>
        private const int OFF_MSG = 24;
        /// <summary>
        /// Total block size in bytes, which is also written into the first four bytes before the
        /// call; it is a multiple of four, so the zero-fill loop covers it exactly, and it leaves
        /// 2072 − 24 = 2048 bytes after the message offset, room for 1024 UTF-16 code units
        /// including the terminating null.
        /// </summary>
        private const int DIM_RESULT_SIZE = 2072;

        // Every command takes the pickfirst set; the selection-keeping ones also redraw.
        private const CommandFlags kCmdFlags = CommandFlags.UsePickSet;
        /// <summary>
        /// Used by the commands bound to tools 223, 406, 501, 510, 701 and 1401; in the AutoCAD API
        /// the Redraw flag stops the pickfirst set and grips from being cleared when the command
        /// retrieves them.
        /// </summary>
        private const CommandFlags kKeepSelFlags = CommandFlags.UsePickSet | CommandFlags.Redraw;

        /// <param name="tool">the tool number the command is bound to</param>
        private static void Run(int tool)
        {
            // The active document is read at call time, so each command works on whichever drawing
            // is current when it is typed; the later steps depend on this order, because the core
            // is called only after its export has been found and the block has been prepared.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no drawing open, MdiActiveDocument is null; the command then ends without a
            // message and without touching any of the shared state reset below.
            if (doc == null)
                return;
            // The editor is taken once and used for every message, so everything Run prints goes
            // to this document's command line.
            Editor ed = doc.Editor;

            // These three calls run on every command before the core is loaded, so they still
            // happen when the command later stops because the core or its export cannot be found.
            Dim32.ResetLayerCache();
            // WarnIfDirty receives the editor, so any output it writes appears on the command line
            // ahead of the core's message.
            Host2008.WarnIfDirty(ed);
            // This runs before each core call, and EditTrouble is read only after the call, so
            // these two calls fall on either side of every core run.
            Host2008.ResetEditStats();

            // Ensure returns null on success; any other string is printed as it stands and the
            // command stops, so the result block is never allocated in that case.
            string miss = Core32.Ensure();
            // The text from Ensure is wrapped in newlines so it starts on its own command-line
            // row.
            if (miss != null) { ed.WriteMessage("{0}", "\n" + miss + "\n"); return; }
            // The export is looked up by name on every run; a null result is treated as the export
            // being absent and is reported together with Core32.CoreName and Core32.LoadedFrom, so
            // the user can see which module was loaded and from where.
            var fn = Core32.Get<FnRunDimTool>("AcuteCad_RunDimTool");
            if (fn == null)
            {
                // The text, in Chinese, tells the user that this core module lacks the export and
                // that the plug-in should be updated.
                ed.WriteMessage("{0}", "\n这个核心模块版本还不带尺寸标注（" + Core32.CoreName
                    + " 里没有 AcuteCad_RunDimTool 导出），请更新插件。\n" + Core32.LoadedFrom + "\n");
                return;
            }

            // AllocHGlobal returns uninitialised memory, so the block is cleared by hand before
            // use; the try starts right after the allocation, so every exit path, including the
            // early return on an empty message, frees the block.
            IntPtr result = Marshal.AllocHGlobal(DIM_RESULT_SIZE);
            try
            {
                // Writes 518 zero integers (2072 / 4). A core that fills in nothing therefore
                // leaves the OK slot at 0 and an empty message, and Run returns silently.
                for (int i = 0; i < DIM_RESULT_SIZE; i += 4)
                    Marshal.WriteInt32(result, i, 0);
                // The block starts with its own size.
                Marshal.WriteInt32(result, 0, DIM_RESULT_SIZE);

                // The core works on the database, so the document stays locked while it runs.
                using (doc.LockDocument())
                {
                    // The core receives four arguments: whatever Host2008.Vtbl returns, a zero
                    // pointer, the tool number and the block address. The using block releases the
                    // lock when the call returns or throws, before the finally frees the block.
                    fn(Host2008.Vtbl(), IntPtr.Zero, tool, result);
                }

                // Zero is treated as failure, and the printed message gets a "× " prefix; any
                // non-zero value is treated as success.
                int ok = Marshal.ReadInt32(result, OFF_OK);
                // The address is built through ToInt64, so the offset arithmetic stays correct for
                // 64-bit pointers; PtrToStringUni reads UTF-16 until the first null character.
                string msg = Marshal.PtrToStringUni(new IntPtr(result.ToInt64() + OFF_MSG));

                // An empty message ends the command with nothing printed, whatever the OK slot
                // holds.
                if (string.IsNullOrEmpty(msg))
                    return;

                // On success, EditTrouble is consulted with the label passed here, and a non-null
                // answer replaces the core's message. For example, ok = 1 with msg "done" and
                // EditTrouble returning "x" prints "× x"; ok = 1 with EditTrouble returning null
                // prints "done"; ok = 0 prints "× done" without consulting EditTrouble.
                string edit = (ok == 0) ? null : Host2008.EditTrouble("标注改动");
                // Passing the text through "{0}" keeps any braces in the core or editor messages
                // from being read as format placeholders by WriteMessage.
                if (edit != null)
                    ed.WriteMessage("{0}", "\n× " + edit + "\n");
                else
                    ed.WriteMessage("{0}", "\n" + (ok == 0 ? "× " : "") + msg + "\n");
            }
            finally
            {
                // This runs on every path after the allocation, so the block never outlives one
                // command; a pointer the core kept past its return would point at freed memory.
                Marshal.FreeHGlobal(result);
            }
        }

        // ---- the commands --------------------------------------------------------------

        [CommandMethod("AC101", kCmdFlags)] public static void Ac101() { Run(101); }
        /// <summary>
        /// Every numbered command passes its own number as the tool, and all of them in this list
        /// except AC223 share kCmdFlags, so changing that constant changes pickfirst handling for
        /// all of them at once.
        /// </summary>
        [CommandMethod("AC102", kCmdFlags)] public static void Ac102() { Run(102); }
        [CommandMethod("AC103", kCmdFlags)] public static void Ac103() { Run(103); }
        [CommandMethod("AC104", kCmdFlags)] public static void Ac104() { Run(104); }
        [CommandMethod("AC105", kCmdFlags)] public static void Ac105() { Run(105); }
        [CommandMethod("AC106", kCmdFlags)] public static void Ac106() { Run(106); }
        [CommandMethod("AC107", kCmdFlags)] public static void Ac107() { Run(107); }
        [CommandMethod("AC108", kCmdFlags)] public static void Ac108() { Run(108); }
        [CommandMethod("AC109", kCmdFlags)] public static void Ac109() { Run(109); }
        [CommandMethod("AC110", kCmdFlags)] public static void Ac110() { Run(110); }
        [CommandMethod("AC111", kCmdFlags)] public static void Ac111() { Run(111); }
        [CommandMethod("AC112", kCmdFlags)] public static void Ac112() { Run(112); }
        [CommandMethod("AC113", kCmdFlags)] public static void Ac113() { Run(113); }
        [CommandMethod("AC114", kCmdFlags)] public static void Ac114() { Run(114); }
        [CommandMethod("AC115", kCmdFlags)] public static void Ac115() { Run(115); }
        [CommandMethod("AC116", kCmdFlags)] public static void Ac116() { Run(116); }
        /// <summary>
        /// Tools in the 200 range begin here; many of them also have ACUTEDIM names further down
        /// that pass the same numbers.
        /// </summary>
        [CommandMethod("AC201", kCmdFlags)] public static void Ac201() { Run(201); }
        [CommandMethod("AC202", kCmdFlags)] public static void Ac202() { Run(202); }
        [CommandMethod("AC203", kCmdFlags)] public static void Ac203() { Run(203); }
        [CommandMethod("AC204", kCmdFlags)] public static void Ac204() { Run(204); }
        [CommandMethod("AC205", kCmdFlags)] public static void Ac205() { Run(205); }
        [CommandMethod("AC206", kCmdFlags)] public static void Ac206() { Run(206); }
        [CommandMethod("AC207", kCmdFlags)] public static void Ac207() { Run(207); }
        [CommandMethod("AC208", kCmdFlags)] public static void Ac208() { Run(208); }
        [CommandMethod("AC209", kCmdFlags)] public static void Ac209() { Run(209); }
        [CommandMethod("AC210", kCmdFlags)] public static void Ac210() { Run(210); }
        [CommandMethod("AC211", kCmdFlags)] public static void Ac211() { Run(211); }
        [CommandMethod("AC212", kCmdFlags)] public static void Ac212() { Run(212); }
        [CommandMethod("AC213", kCmdFlags)] public static void Ac213() { Run(213); }
        [CommandMethod("AC214", kCmdFlags)] public static void Ac214() { Run(214); }
        [CommandMethod("AC215", kCmdFlags)] public static void Ac215() { Run(215); }
        [CommandMethod("AC216", kCmdFlags)] public static void Ac216() { Run(216); }
        [CommandMethod("AC217", kCmdFlags)] public static void Ac217() { Run(217); }
        [CommandMethod("AC218", kCmdFlags)] public static void Ac218() { Run(218); }
        [CommandMethod("AC219", kCmdFlags)] public static void Ac219() { Run(219); }
        [CommandMethod("AC220", kCmdFlags)] public static void Ac220() { Run(220); }
        [CommandMethod("AC221", kCmdFlags)] public static void Ac221() { Run(221); }
        [CommandMethod("AC222", kCmdFlags)] public static void Ac222() { Run(222); }
        /// <summary>
        /// AC223 is the only command in this list that uses kKeepSelFlags, and its other name,
        /// ACUTEDIMCHK, uses the same flags, so both names behave identically.
        /// </summary>
        [CommandMethod("AC223", kKeepSelFlags)] public static void Ac223() { Run(223); }
        [CommandMethod("AC224", kCmdFlags)] public static void Ac224() { Run(224); }
        /// <summary>
        /// AC301 to AC305 end the numbered dimension list; each of 301 to 305 also has one named
        /// form below.
        /// </summary>
        [CommandMethod("AC301", kCmdFlags)] public static void Ac301() { Run(301); }
        [CommandMethod("AC302", kCmdFlags)] public static void Ac302() { Run(302); }
        [CommandMethod("AC303", kCmdFlags)] public static void Ac303() { Run(303); }
        [CommandMethod("AC304", kCmdFlags)] public static void Ac304() { Run(304); }
        /// <summary>
        /// ACUTEDIMBND below also passes 305, so tool 305 can be started under two names.
        /// </summary>
        [CommandMethod("AC305", kCmdFlags)] public static void Ac305() { Run(305); }

        // Named aliases of the numbered commands.
        [CommandMethod("ACUTEDIMBND", kCmdFlags)]
        public static void AcuteDimBnd() { Run(305); }

        /// <summary>
        /// Every name here passes a number already bound to an ACnnn command; for example,
        /// ACUTEDIMALGN and AC201 both run tool 201. Renumbering a tool means updating every name
        /// that passes it.
        /// </summary>
        [CommandMethod("ACUTEDIMALGN", kCmdFlags)] public static void AcuteDimAlgn() { Run(201); }
        [CommandMethod("ACUTEDIMSCLA", kCmdFlags)] public static void AcuteDimScla() { Run(215); }
        [CommandMethod("ACUTEDIMSIZE", kCmdFlags)] public static void AcuteDimSize() { Run(216); }
        [CommandMethod("ACUTEDIMSCL", kCmdFlags)] public static void AcuteDimScl() { Run(214); }
        [CommandMethod("ACUTEDIMT", kCmdFlags)] public static void AcuteDimT() { Run(207); }
        [CommandMethod("ACUTEDIMTT", kCmdFlags)] public static void AcuteDimTt() { Run(208); }
        [CommandMethod("ACUTEDIMPHI", kCmdFlags)] public static void AcuteDimPhi() { Run(209); }
        [CommandMethod("ACUTEDIMFIX", kCmdFlags)] public static void AcuteDimFix() { Run(220); }
        [CommandMethod("ACUTEDIMADJ", kCmdFlags)] public static void AcuteDimAdj() { Run(221); }
        [CommandMethod("ACUTEDIMTDY", kCmdFlags)] public static void AcuteDimTdy() { Run(222); }
        [CommandMethod("ACUTEDIMDEL", kCmdFlags)] public static void AcuteDimDel() { Run(213); }
        /// <summary>
        /// ACUTEDIMHOLE passes 113 while ACUTEDIMHOL below passes 116, so these two similar names
        /// run different tools.
        /// </summary>
        [CommandMethod("ACUTEDIMHOLE", kCmdFlags)] public static void AcuteDimHole() { Run(113); }
        [CommandMethod("ACUTEDIMTOL", kCmdFlags)] public static void AcuteDimTol() { Run(211); }
        [CommandMethod("ACUTEDIMOUT", kCmdFlags)] public static void AcuteDimOut() { Run(110); }
        [CommandMethod("ACUTEDIMOUTB", kCmdFlags)] public static void AcuteDimOutb() { Run(111); }
        [CommandMethod("ACUTEDIMCHN", kCmdFlags)] public static void AcuteDimChn() { Run(109); }
        [CommandMethod("ACUTEDIMORD", kCmdFlags)] public static void AcuteDimOrd() { Run(107); }
        [CommandMethod("ACUTEDIMXY", kCmdFlags)] public static void AcuteDimXy() { Run(114); }
        [CommandMethod("ACUTEDIMLTP", kCmdFlags)] public static void AcuteDimLtp() { Run(115); }
        [CommandMethod("ACUTEDIMALL", kCmdFlags)] public static void AcuteDimAll() { Run(112); }
        [CommandMethod("ACUTEDIMGRV", kCmdFlags)] public static void AcuteDimGrv() { Run(304); }
        [CommandMethod("ACUTEDIMHOL", kCmdFlags)] public static void AcuteDimHol() { Run(116); }
        [CommandMethod("ACUTEDIMMRG", kCmdFlags)] public static void AcuteDimMrg() { Run(203); }
        [CommandMethod("ACUTEDIMSPL", kCmdFlags)] public static void AcuteDimSpl() { Run(204); }
        [CommandMethod("ACUTEDIMJOIN", kCmdFlags)] public static void AcuteDimJoin() { Run(205); }
        [CommandMethod("ACUTEDIMRST", kCmdFlags)] public static void AcuteDimRst() { Run(206); }
        [CommandMethod("ACUTEDIMSUM", kCmdFlags)] public static void AcuteDimSum() { Run(212); }
        [CommandMethod("ACUTEDIMFRM", kCmdFlags)] public static void AcuteDimFrm() { Run(219); }
        [CommandMethod("ACUTEDIMARC", kCmdFlags)] public static void AcuteDimArc() { Run(106); }
        [CommandMethod("ACUTEDIMTAP", kCmdFlags)] public static void AcuteDimTap() { Run(301); }
        [CommandMethod("ACUTEDIMCSK", kCmdFlags)] public static void AcuteDimCsk() { Run(302); }
        [CommandMethod("ACUTEDIMNUT", kCmdFlags)] public static void AcuteDimNut() { Run(303); }
        /// <summary>
        /// Carries kKeepSelFlags to match AC223, the numbered command for the same tool.
        /// </summary>
        [CommandMethod("ACUTEDIMCHK", kKeepSelFlags)] public static void AcuteDimChk() { Run(223); }
        [CommandMethod("ACUTEDIMNRM", kCmdFlags)] public static void AcuteDimNrm() { Run(224); }
        /// <summary>
        /// ACUTEDIM11 and ACUTEGEOM11 run the neighbouring tools 217 and 218.
        /// </summary>
        [CommandMethod("ACUTEDIM11", kCmdFlags)] public static void AcuteDim11() { Run(217); }
        [CommandMethod("ACUTEGEOM11", kCmdFlags)] public static void AcuteGeom11() { Run(218); }

        // ---- text -------------------------------------------------------------------------
        [CommandMethod("ACUTETXTLINE", kCmdFlags)]     public static void AcuteTxtLine()     { Run(401); }
        /// <summary>
        /// From here on, most tools get three names: a plain name, the same name with a trailing 2,
        /// and ACnnn. All three pass the same number, so they differ only in what the user types.
        /// </summary>
        [CommandMethod("ACUTETXTLINE2", kCmdFlags)]    public static void AcuteTxtLine2()    { Run(401); }
        /// <summary>
        /// The ACnnn form keeps the numeric naming of the dimension commands above, so the tool can
        /// also be started by its number.
        /// </summary>
        [CommandMethod("AC401", kCmdFlags)]            public static void Ac401()            { Run(401); }

        // ---- lines ------------------------------------------------------------------------
        [CommandMethod("ACUTELINEDUP", kKeepSelFlags)]  public static void AcuteLineDup()  { Run(501); }
        /// <summary>
        /// All three names for tool 501 carry kKeepSelFlags; giving one of them kCmdFlags would
        /// make that name handle the pickfirst set differently from the others.
        /// </summary>
        [CommandMethod("ACUTELINEDUP2", kKeepSelFlags)] public static void AcuteLineDup2() { Run(501); }
        [CommandMethod("AC501", kKeepSelFlags)]         public static void Ac501()        { Run(501); }

        /// <summary>
        /// Tool 402 is declared among the line tools although its names start with TXT; only the
        /// number decides which tool the core runs.
        /// </summary>
        [CommandMethod("ACUTETXTH", kCmdFlags)]  public static void AcuteTxtH()  { Run(402); }
        [CommandMethod("ACUTETXTH2", kCmdFlags)] public static void AcuteTxtH2() { Run(402); }
        [CommandMethod("AC402", kCmdFlags)]      public static void Ac402()      { Run(402); }

        [CommandMethod("ACUTEFONTFIX", kCmdFlags)]  public static void AcuteFontFix()  { Run(403); }
        [CommandMethod("ACUTEFONTFIX2", kCmdFlags)] public static void AcuteFontFix2() { Run(403); }
        [CommandMethod("AC403", kCmdFlags)]         public static void Ac403()         { Run(403); }

        [CommandMethod("ACUTEJOIN", kCmdFlags)]     public static void AcuteJoin()     { Run(502); }
        [CommandMethod("ACUTEJOIN2", kCmdFlags)]    public static void AcuteJoin2()    { Run(502); }
        [CommandMethod("AC502", kCmdFlags)]         public static void Ac502()         { Run(502); }

        [CommandMethod("ACUTEMJEND", kCmdFlags)]    public static void AcuteMjEnd()    { Run(503); }
        [CommandMethod("ACUTEMJEND2", kCmdFlags)]   public static void AcuteMjEnd2()   { Run(503); }
        [CommandMethod("AC503", kCmdFlags)]         public static void Ac503()         { Run(503); }

        [CommandMethod("ACUTEMJMID", kCmdFlags)]    public static void AcuteMjMid()    { Run(504); }
        [CommandMethod("ACUTEMJMID2", kCmdFlags)]   public static void AcuteMjMid2()   { Run(504); }
        [CommandMethod("AC504", kCmdFlags)]         public static void Ac504()         { Run(504); }

        [CommandMethod("ACUTESPL2PL", kCmdFlags)]   public static void AcuteSpl2Pl()   { Run(505); }
        [CommandMethod("ACUTESPL2PL2", kCmdFlags)]  public static void AcuteSpl2Pl2()  { Run(505); }
        [CommandMethod("AC505", kCmdFlags)]         public static void Ac505()         { Run(505); }

        [CommandMethod("ACUTEARROW", kCmdFlags)]    public static void AcuteArrow()    { Run(506); }
        [CommandMethod("ACUTEARROW2", kCmdFlags)]   public static void AcuteArrow2()   { Run(506); }
        [CommandMethod("AC506", kCmdFlags)]         public static void Ac506()         { Run(506); }

        /// <summary>
        /// Tool 601 is declared between line tools; declaration order has no effect, because
        /// AutoCAD finds each command by the name in its attribute.
        /// </summary>
        [CommandMethod("ACUTECOLOR", kCmdFlags)]   public static void AcuteColor()   { Run(601); }
        [CommandMethod("ACUTECOLOR2", kCmdFlags)]  public static void AcuteColor2()  { Run(601); }
        [CommandMethod("AC601", kCmdFlags)]        public static void Ac601()        { Run(601); }

        [CommandMethod("ACUTEBRKN", kCmdFlags)]    public static void AcuteBrkN()    { Run(507); }
        [CommandMethod("ACUTEBRKN2", kCmdFlags)]   public static void AcuteBrkN2()   { Run(507); }
        [CommandMethod("AC507", kCmdFlags)]        public static void Ac507()        { Run(507); }

        [CommandMethod("ACUTEOFFS", kCmdFlags)]    public static void AcuteOffs()    { Run(508); }
        [CommandMethod("ACUTEOFFS2", kCmdFlags)]   public static void AcuteOffs2()   { Run(508); }
        [CommandMethod("AC508", kCmdFlags)]        public static void Ac508()        { Run(508); }

        [CommandMethod("ACUTEFILLET", kCmdFlags)]  public static void AcuteFillet()  { Run(509); }
        [CommandMethod("ACUTEFILLET2", kCmdFlags)] public static void AcuteFillet2() { Run(509); }
        [CommandMethod("AC509", kCmdFlags)]        public static void Ac509()        { Run(509); }

        /// <summary>
        /// Tool 510 keeps the selection flags under all three of its names.
        /// </summary>
        [CommandMethod("ACUTECHKCLOSE", kKeepSelFlags)]  public static void AcuteChkClose()  { Run(510); }
        [CommandMethod("ACUTECHKCLOSE2", kKeepSelFlags)] public static void AcuteChkClose2() { Run(510); }
        [CommandMethod("AC510", kKeepSelFlags)]          public static void Ac510()         { Run(510); }

        [CommandMethod("ACUTEZ0", kCmdFlags)]    public static void AcuteZ0()    { Run(511); }
        [CommandMethod("ACUTEZ02", kCmdFlags)]   public static void AcuteZ02()   { Run(511); }
        [CommandMethod("AC511", kCmdFlags)]      public static void Ac511()      { Run(511); }

        [CommandMethod("ACUTEXPLODE", kCmdFlags)]  public static void AcuteXplode()  { Run(512); }
        [CommandMethod("ACUTEXPLODE2", kCmdFlags)] public static void AcuteXplode2() { Run(512); }
        [CommandMethod("AC512", kCmdFlags)]        public static void Ac512()        { Run(512); }

        [CommandMethod("ACUTELENSUM", kCmdFlags)]  public static void AcuteLenSum()  { Run(513); }
        [CommandMethod("ACUTELENSUM2", kCmdFlags)] public static void AcuteLenSum2() { Run(513); }
        [CommandMethod("AC513", kCmdFlags)]        public static void Ac513()        { Run(513); }

        [CommandMethod("ACUTECENLINE", kCmdFlags)]  public static void AcuteCenLine()  { Run(514); }
        [CommandMethod("ACUTECENLINE2", kCmdFlags)] public static void AcuteCenLine2() { Run(514); }
        [CommandMethod("AC514", kCmdFlags)]         public static void Ac514()         { Run(514); }

        [CommandMethod("ACUTESTRAIGHT", kCmdFlags)]  public static void AcuteStraight()  { Run(515); }
        [CommandMethod("ACUTESTRAIGHT2", kCmdFlags)] public static void AcuteStraight2() { Run(515); }
        [CommandMethod("AC515", kCmdFlags)]          public static void Ac515()          { Run(515); }

        [CommandMethod("ACUTEROT2P", kCmdFlags)]    public static void AcuteRot2P()    { Run(516); }
        [CommandMethod("ACUTEROT2P2", kCmdFlags)]   public static void AcuteRot2P2()   { Run(516); }
        [CommandMethod("AC516", kCmdFlags)]         public static void Ac516()         { Run(516); }

        /// <summary>
        /// Tool 517 has a DIM name but a number in the 500 range; only the number reaches the core.
        /// </summary>
        [CommandMethod("ACUTEDIMDRV", kCmdFlags)]   public static void AcuteDimDrv()   { Run(517); }
        [CommandMethod("ACUTEDIMDRV2", kCmdFlags)]  public static void AcuteDimDrv2()  { Run(517); }
        [CommandMethod("AC517", kCmdFlags)]         public static void Ac517()         { Run(517); }

        [CommandMethod("ACUTEARCLEN", kCmdFlags)]   public static void AcuteArcLen()   { Run(518); }
        [CommandMethod("ACUTEARCLEN2", kCmdFlags)]  public static void AcuteArcLen2()  { Run(518); }
        [CommandMethod("AC518", kCmdFlags)]         public static void Ac518()         { Run(518); }

        [CommandMethod("ACUTEERASEP", kCmdFlags)]   public static void AcuteEraseP()   { Run(519); }
        [CommandMethod("ACUTEERASEP2", kCmdFlags)]  public static void AcuteEraseP2()  { Run(519); }
        [CommandMethod("AC519", kCmdFlags)]         public static void Ac519()         { Run(519); }

        [CommandMethod("ACUTECIRCLE", kCmdFlags)]   public static void AcuteCircle()   { Run(520); }
        [CommandMethod("ACUTECIRCLE2", kCmdFlags)]  public static void AcuteCircle2()  { Run(520); }
        [CommandMethod("AC520", kCmdFlags)]         public static void Ac520()         { Run(520); }

        [CommandMethod("ACUTEMJAUTO", kCmdFlags)]   public static void AcuteMjAuto()   { Run(521); }
        [CommandMethod("ACUTEMJAUTO2", kCmdFlags)]  public static void AcuteMjAuto2()  { Run(521); }
        [CommandMethod("AC521", kCmdFlags)]         public static void Ac521()         { Run(521); }

        [CommandMethod("ACUTEEXTEND", kCmdFlags)]   public static void AcuteExtend()   { Run(522); }
        [CommandMethod("ACUTEEXTEND2", kCmdFlags)]  public static void AcuteExtend2()  { Run(522); }
        [CommandMethod("AC522", kCmdFlags)]         public static void Ac522()         { Run(522); }

        [CommandMethod("ACUTETXTEDIT", kCmdFlags)]  public static void AcuteTxtEdit()  { Run(404); }
        [CommandMethod("ACUTETXTEDIT2", kCmdFlags)] public static void AcuteTxtEdit2() { Run(404); }
        [CommandMethod("AC404", kCmdFlags)]         public static void Ac404()         { Run(404); }

        [CommandMethod("ACUTENUMBER", kCmdFlags)]   public static void AcuteNumber()   { Run(405); }
        [CommandMethod("ACUTENUMBER2", kCmdFlags)]  public static void AcuteNumber2()  { Run(405); }
        [CommandMethod("AC405", kCmdFlags)]         public static void Ac405()         { Run(405); }

        /// <summary>
        /// Tool 406 uses kKeepSelFlags under all three names, like tools 501 and 510.
        /// </summary>
        [CommandMethod("ACUTETXTFIND", kKeepSelFlags)]  public static void AcuteTxtFind()  { Run(406); }
        [CommandMethod("ACUTETXTFIND2", kKeepSelFlags)] public static void AcuteTxtFind2() { Run(406); }
        [CommandMethod("AC406", kKeepSelFlags)]         public static void Ac406()         { Run(406); }

        /// <summary>
        /// Tools 602 to 605 continue the 600 range begun by tool 601 above.
        /// </summary>
        [CommandMethod("ACUTEMKLAYER", kCmdFlags)]  public static void AcuteMkLayer()  { Run(602); }
        [CommandMethod("ACUTEMKLAYER2", kCmdFlags)] public static void AcuteMkLayer2() { Run(602); }
        [CommandMethod("AC602", kCmdFlags)]         public static void Ac602()         { Run(602); }

        [CommandMethod("ACUTELAYER0", kCmdFlags)]   public static void AcuteLayer0()   { Run(603); }
        [CommandMethod("ACUTELAYER02", kCmdFlags)]  public static void AcuteLayer02()  { Run(603); }
        [CommandMethod("AC603", kCmdFlags)]         public static void Ac603()         { Run(603); }

        [CommandMethod("ACUTELAYISO", kCmdFlags)]   public static void AcuteLayIso()   { Run(604); }
        [CommandMethod("ACUTELAYISO2", kCmdFlags)]  public static void AcuteLayIso2()  { Run(604); }
        [CommandMethod("AC604", kCmdFlags)]         public static void Ac604()         { Run(604); }

        [CommandMethod("ACUTELAYON", kCmdFlags)]    public static void AcuteLayOn()    { Run(605); }
        [CommandMethod("ACUTELAYON2", kCmdFlags)]   public static void AcuteLayOn2()   { Run(605); }
        [CommandMethod("AC605", kCmdFlags)]         public static void Ac605()         { Run(605); }

        /// <summary>
        /// AC701 is aligned differently from its neighbours but carries the same flags as its two
        /// named forms.
        /// </summary>
        [CommandMethod("ACUTEQSEL", kKeepSelFlags)]  public static void AcuteQSel()  { Run(701); }
        [CommandMethod("ACUTEQSEL2", kKeepSelFlags)] public static void AcuteQSel2() { Run(701); }
        [CommandMethod("AC701", kKeepSelFlags)]         public static void Ac701()         { Run(701); }

        [CommandMethod("ACUTEDELTYPE", kCmdFlags)]  public static void AcuteDelType()  { Run(702); }
        [CommandMethod("ACUTEDELTYPE2", kCmdFlags)] public static void AcuteDelType2() { Run(702); }
        [CommandMethod("AC702", kCmdFlags)]         public static void Ac702()         { Run(702); }

        [CommandMethod("ACUTEDELIN", kCmdFlags)]    public static void AcuteDelIn()    { Run(703); }
        [CommandMethod("ACUTEDELIN2", kCmdFlags)]   public static void AcuteDelIn2()   { Run(703); }
        [CommandMethod("AC703", kCmdFlags)]         public static void Ac703()         { Run(703); }

        [CommandMethod("ACUTEOSNAP", kCmdFlags)]    public static void AcuteOsnap()    { Run(801); }
        [CommandMethod("ACUTEOSNAP2", kCmdFlags)]   public static void AcuteOsnap2()   { Run(801); }
        [CommandMethod("AC801", kCmdFlags)]         public static void Ac801()         { Run(801); }

        [CommandMethod("ACUTEDWGDIR", kCmdFlags)]   public static void AcuteDwgDir()   { Run(802); }
        [CommandMethod("ACUTEDWGDIR2", kCmdFlags)]  public static void AcuteDwgDir2()  { Run(802); }
        [CommandMethod("AC802", kCmdFlags)]         public static void Ac802()         { Run(802); }

        /// <summary>
        /// Tools 901 to 909 follow in order, each with the same three-name pattern.
        /// </summary>
        [CommandMethod("ACUTENOTCH", kCmdFlags)]    public static void AcuteNotch()    { Run(901); }
        [CommandMethod("ACUTENOTCH2", kCmdFlags)]   public static void AcuteNotch2()   { Run(901); }
        [CommandMethod("AC901", kCmdFlags)]         public static void Ac901()         { Run(901); }

        [CommandMethod("ACUTEHOLES", kCmdFlags)]    public static void AcuteHoles()    { Run(902); }
        [CommandMethod("ACUTEHOLES2", kCmdFlags)]   public static void AcuteHoles2()   { Run(902); }
        [CommandMethod("AC902", kCmdFlags)]         public static void Ac902()         { Run(902); }

        [CommandMethod("ACUTEPUNCH", kCmdFlags)]    public static void AcutePunch()    { Run(903); }
        [CommandMethod("ACUTEPUNCH2", kCmdFlags)]   public static void AcutePunch2()   { Run(903); }
        [CommandMethod("AC903", kCmdFlags)]         public static void Ac903()         { Run(903); }

        [CommandMethod("ACUTEGRAIN", kCmdFlags)]    public static void AcuteGrain()    { Run(904); }
        [CommandMethod("ACUTEGRAIN2", kCmdFlags)]   public static void AcuteGrain2()   { Run(904); }
        [CommandMethod("AC904", kCmdFlags)]         public static void Ac904()         { Run(904); }

        [CommandMethod("ACUTESPRAY", kCmdFlags)]    public static void AcuteSpray()    { Run(905); }
        [CommandMethod("ACUTESPRAY2", kCmdFlags)]   public static void AcuteSpray2()   { Run(905); }
        [CommandMethod("AC905", kCmdFlags)]         public static void Ac905()         { Run(905); }

        [CommandMethod("ACUTESIZETXT", kCmdFlags)]  public static void AcuteSizeTxt()  { Run(906); }
        [CommandMethod("ACUTESIZETXT2", kCmdFlags)] public static void AcuteSizeTxt2() { Run(906); }
        [CommandMethod("AC906", kCmdFlags)]         public static void Ac906()         { Run(906); }

        [CommandMethod("ACUTERECTS", kCmdFlags)]    public static void AcuteRects()    { Run(907); }
        [CommandMethod("ACUTERECTS2", kCmdFlags)]   public static void AcuteRects2()   { Run(907); }
        [CommandMethod("AC907", kCmdFlags)]         public static void Ac907()         { Run(907); }

        [CommandMethod("ACUTECUTMARK", kCmdFlags)]  public static void AcuteCutMark()  { Run(908); }
        [CommandMethod("ACUTECUTMARK2", kCmdFlags)] public static void AcuteCutMark2() { Run(908); }
        [CommandMethod("AC908", kCmdFlags)]         public static void Ac908()         { Run(908); }

        [CommandMethod("ACUTEBENDMARK", kCmdFlags)]  public static void AcuteBendMark()  { Run(909); }
        [CommandMethod("ACUTEBENDMARK2", kCmdFlags)] public static void AcuteBendMark2() { Run(909); }
        [CommandMethod("AC909", kCmdFlags)]          public static void Ac909()          { Run(909); }

        /// <summary>
        /// The four-digit tools pass through the same int parameter unchanged.
        /// </summary>
        [CommandMethod("ACUTEAUTODIM", kCmdFlags)]  public static void AcuteAutoDim()  { Run(1001); }
        [CommandMethod("ACUTEAUTODIM2", kCmdFlags)] public static void AcuteAutoDim2() { Run(1001); }
        [CommandMethod("AC1001", kCmdFlags)]        public static void Ac1001()        { Run(1001); }

        [CommandMethod("ACUTEROUNDDIM", kCmdFlags)]  public static void AcuteRoundDim()  { Run(1002); }
        [CommandMethod("ACUTEROUNDDIM2", kCmdFlags)] public static void AcuteRoundDim2() { Run(1002); }
        [CommandMethod("AC1002", kCmdFlags)]         public static void Ac1002()         { Run(1002); }

        [CommandMethod("ACUTEAUTOANG", kCmdFlags)]  public static void AcuteAutoAng()  { Run(1003); }
        [CommandMethod("ACUTEAUTOANG2", kCmdFlags)] public static void AcuteAutoAng2() { Run(1003); }
        [CommandMethod("AC1003", kCmdFlags)]        public static void Ac1003()        { Run(1003); }

        [CommandMethod("ACUTEAREADIM", kCmdFlags)]  public static void AcuteAreaDim()  { Run(1004); }
        [CommandMethod("ACUTEAREADIM2", kCmdFlags)] public static void AcuteAreaDim2() { Run(1004); }
        [CommandMethod("AC1004", kCmdFlags)]        public static void Ac1004()        { Run(1004); }

        // ---- blocks and parts ---------------------------------------------------------------
        [CommandMethod("ACUTEMKBLK", kCmdFlags)]    public static void AcuteMkblk()    { Run(1101); }
        /// <summary>
        /// The four-digit tools continue through 1114 with the same pattern.
        /// </summary>
        [CommandMethod("ACUTEMKBLK2", kCmdFlags)]   public static void AcuteMkblk2()   { Run(1101); }
        [CommandMethod("AC1101", kCmdFlags)]        public static void Ac1101()        { Run(1101); }

        [CommandMethod("ACUTEAUTOBLK", kCmdFlags)]   public static void AcuteAutoblk()   { Run(1102); }
        [CommandMethod("ACUTEAUTOBLK2", kCmdFlags)]  public static void AcuteAutoblk2()  { Run(1102); }
        [CommandMethod("AC1102", kCmdFlags)]         public static void Ac1102()         { Run(1102); }

        [CommandMethod("ACUTEPARTBLK", kCmdFlags)]   public static void AcutePartblk()   { Run(1103); }
        [CommandMethod("ACUTEPARTBLK2", kCmdFlags)]  public static void AcutePartblk2()  { Run(1103); }
        [CommandMethod("AC1103", kCmdFlags)]         public static void Ac1103()         { Run(1103); }

        [CommandMethod("ACUTEPARTINFO", kCmdFlags)]  public static void AcutePartinfo()  { Run(1104); }
        [CommandMethod("ACUTEPARTINFO2", kCmdFlags)] public static void AcutePartinfo2() { Run(1104); }
        [CommandMethod("AC1104", kCmdFlags)]         public static void Ac1104()         { Run(1104); }

        [CommandMethod("ACUTEMATLIB", kCmdFlags)]    public static void AcuteMatlib()    { Run(1105); }
        [CommandMethod("ACUTEMATLIB2", kCmdFlags)]   public static void AcuteMatlib2()   { Run(1105); }
        [CommandMethod("AC1105", kCmdFlags)]         public static void Ac1105()         { Run(1105); }

        [CommandMethod("ACUTEPARTCLS", kCmdFlags)]   public static void AcutePartcls()   { Run(1106); }
        [CommandMethod("ACUTEPARTCLS2", kCmdFlags)]  public static void AcutePartcls2()  { Run(1106); }
        [CommandMethod("AC1106", kCmdFlags)]         public static void Ac1106()         { Run(1106); }

        [CommandMethod("ACUTEPARTEXP", kCmdFlags)]   public static void AcutePartexp()   { Run(1107); }
        [CommandMethod("ACUTEPARTEXP2", kCmdFlags)]  public static void AcutePartexp2()  { Run(1107); }
        [CommandMethod("AC1107", kCmdFlags)]         public static void Ac1107()         { Run(1107); }

        [CommandMethod("ACUTEPARTLIST", kCmdFlags)]  public static void AcutePartlist()  { Run(1108); }
        [CommandMethod("ACUTEPARTLIST2", kCmdFlags)] public static void AcutePartlist2() { Run(1108); }
        [CommandMethod("AC1108", kCmdFlags)]         public static void Ac1108()         { Run(1108); }

        [CommandMethod("ACUTEPARTLIB", kCmdFlags)]   public static void AcutePartlib()   { Run(1109); }
        [CommandMethod("ACUTEPARTLIB2", kCmdFlags)]  public static void AcutePartlib2()  { Run(1109); }
        [CommandMethod("AC1109", kCmdFlags)]         public static void Ac1109()         { Run(1109); }

        [CommandMethod("ACUTEFILLBLK", kCmdFlags)]   public static void AcuteFillblk()   { Run(1110); }
        [CommandMethod("ACUTEFILLBLK2", kCmdFlags)]  public static void AcuteFillblk2()  { Run(1110); }
        [CommandMethod("AC1110", kCmdFlags)]         public static void Ac1110()         { Run(1110); }

        [CommandMethod("ACUTEREGNO", kCmdFlags)]     public static void AcuteRegno()     { Run(1111); }
        [CommandMethod("ACUTEREGNO2", kCmdFlags)]    public static void AcuteRegno2()    { Run(1111); }
        [CommandMethod("AC1111", kCmdFlags)]         public static void Ac1111()         { Run(1111); }

        [CommandMethod("ACUTEROTEACH", kCmdFlags)]   public static void AcuteRoteach()   { Run(1112); }
        [CommandMethod("ACUTEROTEACH2", kCmdFlags)]  public static void AcuteRoteach2()  { Run(1112); }
        [CommandMethod("AC1112", kCmdFlags)]         public static void Ac1112()         { Run(1112); }
        /// <summary>
        /// Tool 1112 has five names: ACUTEROTEACH, ACUTEROTEACH2, AC1112 and these two
        /// ACUTEBATCHROT forms, all running the same tool.
        /// </summary>
        [CommandMethod("ACUTEBATCHROT", kCmdFlags)]  public static void AcuteBatchRot()  { Run(1112); }
        [CommandMethod("ACUTEBATCHROT2", kCmdFlags)] public static void AcuteBatchRot2() { Run(1112); }

        [CommandMethod("ACUTESMARRAY", kCmdFlags)]   public static void AcuteSmarray()   { Run(1113); }
        [CommandMethod("ACUTESMARRAY2", kCmdFlags)]  public static void AcuteSmarray2()  { Run(1113); }
        [CommandMethod("AC1113", kCmdFlags)]         public static void Ac1113()         { Run(1113); }

        [CommandMethod("ACUTEXYSCALE", kCmdFlags)]   public static void AcuteXyscale()   { Run(1114); }
        [CommandMethod("ACUTEXYSCALE2", kCmdFlags)]  public static void AcuteXyscale2()  { Run(1114); }
        [CommandMethod("AC1114", kCmdFlags)]         public static void Ac1114()         { Run(1114); }

        // ---- drawings ---------------------------------------------------------------------
        [CommandMethod("ACUTEBPLOT", kCmdFlags)]     public static void AcuteBplot()     { Run(1201); }
        /// <summary>
        /// Tools 1201 to 1203 use ordinary flags, while tool 1204 below runs in session context.
        /// </summary>
        [CommandMethod("ACUTEBPLOT2", kCmdFlags)]    public static void AcuteBplot2()    { Run(1201); }
        [CommandMethod("AC1201", kCmdFlags)]         public static void Ac1201()         { Run(1201); }

        [CommandMethod("ACUTEMERGEDWG", kCmdFlags)]  public static void AcuteMergedwg()  { Run(1202); }
        [CommandMethod("ACUTEMERGEDWG2", kCmdFlags)] public static void AcuteMergedwg2() { Run(1202); }
        [CommandMethod("AC1202", kCmdFlags)]         public static void Ac1202()         { Run(1202); }
        /// <summary>
        /// Tool 1203 follows directly in the drawings group and also uses kCmdFlags.
        /// </summary>
        [CommandMethod("ACUTEOUTER", kCmdFlags)]     public static void AcuteOuter()     { Run(1203); }
        [CommandMethod("ACUTEOUTER2", kCmdFlags)]    public static void AcuteOuter2()    { Run(1203); }
        [CommandMethod("AC1203", kCmdFlags)]         public static void Ac1203()         { Run(1203); }

        // Batch PDF runs in the session context; the drawing it opened is closed afterwards.
        [CommandMethod("ACUTEBPDF", CommandFlags.Session | kCmdFlags)]   public static void AcuteBpdf()    { RunBpdf(); }
        /// <summary>
        /// In session context AutoCAD does not lock the document for the command, so the explicit
        /// LockDocument in Run is what covers the core call for these three names.
        /// </summary>
        [CommandMethod("ACUTEBPDF2", CommandFlags.Session | kCmdFlags)]  public static void AcuteBpdf2()   { RunBpdf(); }
        [CommandMethod("AC1204", CommandFlags.Session | kCmdFlags)]      public static void Ac1204()      { RunBpdf(); }
        private static void RunBpdf()
        {
            // The active document is recorded before Run reads it again; if it is null, Run
            // returns at once, but the finally below still calls Dim32.CloseDrawing and clears the
            // field.
            Dim32.s_bpdfHome = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // The finally runs whether Run returns or throws, so s_bpdfHome is set back to null
            // after every batch PDF command and never carries a document into the next run.
            try { Run(1204); }
            finally { Dim32.CloseDrawing(IntPtr.Zero); Dim32.s_bpdfHome = null; }
        }

        // ---- ducts and nesting --------------------------------------------------------------
        [CommandMethod("ACUTEDUCT", kCmdFlags)]      public static void AcuteDuct()      { Run(1301); }
        /// <summary>
        /// The duct and nesting tools follow the same three-name pattern with ordinary flags.
        /// </summary>
        [CommandMethod("ACUTEDUCT2", kCmdFlags)]     public static void AcuteDuct2()     { Run(1301); }
        [CommandMethod("AC1301", kCmdFlags)]         public static void Ac1301()         { Run(1301); }
        /// <summary>
        /// Tool 1302 has three names, while tool 1303 right after it has only one.
        /// </summary>
        [CommandMethod("ACUTECNEST", kCmdFlags)]     public static void AcuteCnest()     { Run(1302); }
        [CommandMethod("ACUTECNEST2", kCmdFlags)]    public static void AcuteCnest2()    { Run(1302); }
        [CommandMethod("AC1302", kCmdFlags)]         public static void Ac1302()         { Run(1302); }
        /// <summary>
        /// ACUTECNESTDO is the only name for tool 1303; it has no numbered form and no form ending
        /// in 2.
        /// </summary>
        [CommandMethod("ACUTECNESTDO", kCmdFlags)]   public static void AcuteCnestDo()   { Run(1303); }

        /// <summary>
        /// Tool 1401 keeps the selection flags under all three of its names.
        /// </summary>
        [CommandMethod("ACUTEQUOTE", kKeepSelFlags)]  public static void AcuteQuote()   { Run(1401); }
        [CommandMethod("ACUTEQUOTE2", kKeepSelFlags)] public static void AcuteQuote2()  { Run(1401); }
        [CommandMethod("AC1401", kKeepSelFlags)]      public static void Ac1401()       { Run(1401); }

        /// <summary>
        /// AC002 does not go through Run, so this class applies none of Run's steps to it (document
        /// check, state resets, lock and result block); it calls Core32Commands.Unfold90 directly.
        /// </summary>
        [CommandMethod("AC002", kCmdFlags)] public static void Ac002() { Core32Commands.Unfold90(); }

        /// <summary>
        /// AC004 likewise bypasses Run and calls Core32Commands.Info directly.
        /// </summary>
        [CommandMethod("AC004", kCmdFlags)] public static void Ac004() { Core32Commands.Info(); }
    }
}
