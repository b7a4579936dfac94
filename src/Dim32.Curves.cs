/*
 * Serves native callers through pointer-based structs and callbacks: it samples curves into 2D
 * segments, asks the user for a color, keyword or point, replaces fonts in open or folder
 * drawings, splits curves, and reports intersection points. Each entry point reads its input
 * struct or strings, does the work inside a transaction, and only then pushes results out. Results
 * go out through a callback pointer called once per item, or are written back into the caller's
 * struct. Failures of any kind are caught and turned into a return of 0, so no exception crosses
 * back into native code.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Windows;
using acApp = Autodesk.AutoCAD.ApplicationServices.Application;
#pragma warning disable 618
#pragma warning disable 1591

namespace Acute.Panel {
 internal static partial class Dim32 {
  // 曲线一段自适应折线：中点偏离弦超过容差就二分，越密越贴曲线。
  private static void AdaptiveSample(Curve cv, double t0, Point3d p0, double t1, Point3d p1,
                                     double tol, int depth, List<Point3d> outPts){
   // Recursion splits the parameter range in half and appends only each piece's end point, so the
   // caller must add the start point once beforehand.
   double tm=(t0+t1)/2.0;
   // Hard stops keep runaway curves bounded: past depth 18 or 20000 collected points, the piece is
   // closed with its end point and not refined.
   if(depth>=18 || outPts.Count>=20000){ outPts.Add(p1); return; }
   Point3d pm; bool ok=true; try{ pm=cv.GetPointAtParameter(tm);}catch{pm=Point3d.Origin;ok=false;}
   if(!ok){ outPts.Add(p1); return; }
   // 偏离：中点到弦的距离（弦长为0就退化成到端点的距离）
   Vector3d chord=p1-p0; double clen=chord.Length;
   double dev = clen>1e-15 ? chord.CrossProduct(pm-p0).Length/clen : pm.DistanceTo(p0);
   // The first three levels always split, giving at least 8 pieces, so an S-shaped span whose
   // midpoint happens to lie on the chord is not taken as straight.
   bool mustSplit = (depth<3);          // 至少细分几层，防止“直线误判”
   if(dev>tol || mustSplit){
     AdaptiveSample(cv,t0,p0,tm,pm,tol,depth+1,outPts);
     AdaptiveSample(cv,tm,pm,t1,p1,tol,depth+1,outPts);
   }else outPts.Add(p1);
  }
  // 曲线采样：mode0 按固定弦长、1 按容差自适应折线、2 只取样条控制点（多段线取顶点）。
  private static int SampleCurve(IntPtr ctx, IntPtr handlePtr, int mode, double step, IntPtr sinkPtr){
   try{
    if(sinkPtr==IntPtr.Zero) return 0;
    // The sink struct is copied out once; its self pointer is handed back unchanged on every
    // callback.
    AcChainSink s=(AcChainSink)Marshal.PtrToStructure(sinkPtr,typeof(AcChainSink));
    if(s.addSeg==IntPtr.Zero) return 0;
    FnAddSeg add=(FnAddSeg)Marshal.GetDelegateForFunctionPointer(s.addSeg,typeof(FnAddSeg));
    ObjectId id; if(!Host2008.IdOf(Str(handlePtr),out id)) return 0;
    List<Point3d> pts=new List<Point3d>();
    using(Transaction tr=Db.TransactionManager.StartTransaction()){
      Curve cv=tr.GetObject(id,OpenMode.ForRead) as Curve;
      if(cv==null){ tr.Commit(); return 0; }
      double t0=cv.StartParam, t1=cv.EndParam;
      // Mode 2 takes spline control points or polyline vertices, repeating the first point on
      // closed shapes so the last edge is emitted; any other curve falls back to mode 1.
      if(mode==2){   // 样条控制点（对着它量控制点距离）
       Spline sp=cv as Spline;
       if(sp!=null){ for(int i=0;i<sp.NumControlPoints;i++) pts.Add(sp.GetControlPointAt(i));
        if(sp.Closed && pts.Count>0) pts.Add(pts[0]); }
       else { Polyline pl=cv as Polyline;          // 多段线取顶点
        if(pl!=null){ for(int i=0;i<pl.NumberOfVertices;i++) pts.Add(pl.GetPoint3dAt(i));
         if(pl.Closed && pts.Count>0) pts.Add(pts[0]); }
        else mode=1; }                                  // 不是样条 -> 贴着走
      }
      if(mode==0){                                   // 固定弦长
       double total=cv.GetDistanceAtParameter(t1);
       if(!(step>0)) step=1.0;
       // Example: a length of 10 with step 3 gives n=ceil(3.33)=4, so points lie at distances 0,
       // 3, 6, 9 and 10, because Math.Min clamps the last one. The count is capped at 100000.
       int n=(int)Math.Ceiling(total/step); if(n<1)n=1; if(n>100000)n=100000;
       // A point whose lookup throws is skipped, so the two neighbours of the missing point are
       // joined by one longer segment.
       for(int i=0;i<=n;i++){ try{ pts.Add(cv.GetPointAtDist(Math.Min(total,step*i)));}catch{} }
      } else if(mode==1){                            // 自适应折线（按容差）
       // In mode 1, step is the allowed midpoint deviation from the chord rather than a length;
       // zero, negative or NaN values fall back to 0.01.
       if(!(step>0)) step=0.01;
       Point3d a=cv.GetPointAtParameter(t0), b=cv.GetPointAtParameter(t1);
       pts.Add(a);
       AdaptiveSample(cv,t0,a,t1,b,step,0,pts);
      }
      tr.Commit();
    }
    if(pts.Count<2) return 0;
    // One unmanaged buffer is reused for every segment, so the callback must copy the data before
    // it returns. The buffer is freed even when the callback throws.
    int sz=Marshal.SizeOf(typeof(AcChainSeg));
    IntPtr one=Marshal.AllocHGlobal(sz);
    try{
     // N points become N-1 segments joining consecutive points; Z is dropped.
     for(int i=0;i+1<pts.Count;i++){
      AcChainSeg seg=new AcChainSeg();
      seg.a.x=pts[i].X;   seg.a.y=pts[i].Y;
      seg.b.x=pts[i+1].X; seg.b.y=pts[i+1].Y;
      Marshal.StructureToPtr(seg,one,false);
      add(s.self,one);
     }
    }finally{ Marshal.FreeHGlobal(one); }
    return 1;
   }catch{return 0;}
  }
  // 颜色选择器：弹 AutoCAD 自带的颜色对话框（索引色 + 随层 + ByBlock）。
  // 返回 0=取消 1=选定（*outVal 是 ACI，256=随层 0=随块）。
  private static int AskColor(IntPtr ctx, int def, IntPtr outVal){
   try{
    if(outVal==IntPtr.Zero) return 0;
    Autodesk.AutoCAD.Windows.ColorDialog dlg=new Autodesk.AutoCAD.Windows.ColorDialog();
    // Defaults outside 0..256 start the dialog on index 7.
    dlg.Color=AciColor(def>=0 && def<=256?def:7);
    // The ByLayer/ByBlock option is set by reflection and only when that property exists and is
    // writable; any error is ignored and the dialog still opens.
    try{ var p=dlg.GetType().GetProperty("IncludeByBlockByLayerButtons");
         if(p!=null && p.CanWrite) p.SetValue(dlg,true,null); }catch{}
    if(dlg.ShowDialog()!=System.Windows.Forms.DialogResult.OK) return 0;
    Autodesk.AutoCAD.Colors.Color c=dlg.Color;
    // ByLayer maps to 256 and ByBlock to 0; any other result outside 0..256 is replaced by 7.
    int v=c.IsByLayer?256:(c.IsByBlock?0:c.ColorIndex);
    if(v<0 || v>256) v=7;
    Marshal.WriteInt32(outVal, v);
    return 1;
   }catch{return 0;}
  }

  // kwPtr 形如 "L P"（用空格分开的关键字表）；返回 1=选到 2=回车直接用默认 0=取消
  private static int AskKeyword(IntPtr ctx, IntPtr promptPtr, IntPtr kwPtr, IntPtr defPtr,
                                IntPtr outBuf, int cap){
   try{
    if(outBuf==IntPtr.Zero || cap<=0) return 0;
    string def=Str(defPtr), pm=Str(promptPtr), kws=Str(kwPtr);
    // Example: prompt "Mode" with default "L" shows "\nMode <L>: "; the keywords are not appended
    // to the message.
    string ask="\n"+pm; if(def.Length>0) ask+=" <"+def+">"; ask+=": ";
    PromptKeywordOptions o=new PromptKeywordOptions(ask);
    o.AppendKeywordsToMessage=false;
    // Splitting on single spaces yields empty tokens for repeated spaces, and those are skipped.
    foreach(string k in kws.Split(new char[]{' '})) if(k.Length>0) o.Keywords.Add(k);
    o.AllowNone=true;
    PromptResult r=Ed.GetKeywords(o);
    // Enter alone copies the default into the buffer even when it is empty, and returns 2.
    if(r.Status==PromptStatus.None){ PutStr(outBuf,cap,def); return 2; }
    if(r.Status!=PromptStatus.OK) return 0;
    PutStr(outBuf,cap,r.StringResult);
    return 1;
   }catch{return 0;}
  }
  // 取一点（给了基点就从基点拉线）；返回 1=取到 2=回车 0=取消
  private static int AskPointFrom(IntPtr ctx, IntPtr promptPtr, IntPtr basePtr, IntPtr outPt){
   try{
    if(outPt==IntPtr.Zero) return 0;
    FocusHost();
    PromptPointOptions o=new PromptPointOptions("\n"+Str(promptPtr)+": ");
    o.AllowNone=true;
    if(basePtr!=IntPtr.Zero){ AcPt b=Pt(basePtr); o.UseBasePoint=true; o.BasePoint=new Point3d(b.x,b.y,0); }
    PromptPointResult r=Ed.GetPoint(o);
    // Enter returns 2 and Esc returns 0; other non-OK statuses also return 0.
    if(r.Status==PromptStatus.None || r.Status==PromptStatus.Cancel) return (r.Status==PromptStatus.None)?2:0;
    if(r.Status!=PromptStatus.OK) return 0;
    AcPt p=new AcPt(); p.x=r.Value.X; p.y=r.Value.Y;
    Marshal.StructureToPtr(p,outPt,false);
    return 1;
   }catch{return 0;}
  }
  // 本机装没装这个 TrueType 字体。
  private static bool TrueTypeInstalled(string face){
   // Only an ArgumentException from the constructor counts as "not installed"; any other failure
   // is taken as installed so the font is left alone.
   if(string.IsNullOrEmpty(face)) return false;
   try{ using(new FontFamily(face)){} return true; }
   catch(ArgumentException){ return false; }     // 没装才是这个异常，别的当成可能有
   catch{ return true; }
  }
  // 搜索路径里找得到这个形文件吗（没带 .shx 扩展名时再补上试一次）。
  private static bool ShxFound(string name, Database db){
   // An empty name counts as found, so there is nothing to replace.
   if(string.IsNullOrEmpty(name)) return true;
   if(FoundFile(name, db)) return true;
   // Example: "txt" is tried as given and then as "txt.shx"; a name that already ends in ".shx" is
   // tried once.
   return !name.EndsWith(".shx", StringComparison.OrdinalIgnoreCase) && FoundFile(name+".shx", db);
  }
  private static bool FoundFile(string name, Database db){
   try{ string p=HostApplicationServices.Current.FindFile(name, db, FindFileHint.FontFile);
        return !string.IsNullOrEmpty(p); }catch{ return false; }
  }
  // 列 .dwg（顶层一层，子文件夹按需递归）。
  private static void ListDwgs(string dir, bool recurse, List<string> outFiles){
   try{
    // Files in a folder are added before its subfolders are walked; an unreadable folder is
    // skipped silently and what was already collected stays.
    foreach(string f in Directory.GetFiles(dir, "*.dwg")) outFiles.Add(f);
    if(recurse) foreach(string d in Directory.GetDirectories(dir)) ListDwgs(d,true,outFiles);
   }catch{}
  }
  // 把图里用了而本机没有的字体换成选定的字体。
  //   scope 0 当前图 1 所有打开的图 2 当前图所在文件夹（顶层） 3 同上并含子文件夹。
  //   force 非 0 时无条件写成新选的字体。
  private static int FixFonts(IntPtr ctx, IntPtr ioPtr){
   try{
    if(ioPtr==IntPtr.Zero) return 0;
    AcFontFixIo io=(AcFontFixIo)Marshal.PtrToStructure(ioPtr,typeof(AcFontFixIo));
    string shx=Str(io.shxFont), big=Str(io.bigFont), tt=Str(io.ttFont);
    // force 紧跟在 reportCap 之后；结构体不够长时当作 0
    int forceOff=(int)Marshal.OffsetOf(typeof(AcFontFixIo),"reportCap")+4;
    // The force flag is read only when the caller's size field covers its 4 bytes, so a shorter
    // struct behaves as force off.
    bool force=io.size>=forceOff+4 && Marshal.ReadInt32(ioPtr,forceOff)!=0;
    StringBuilder rep=new StringBuilder();
    int docs=0, styles=0, failed=0;
    Document cur=acApp.DocumentManager.MdiActiveDocument;
    List<Document> all=new List<Document>();foreach(Document d in acApp.DocumentManager) all.Add(d);
    // Every drawing goes through this handler, which locks the document while editing, adds to the
    // shared counters and report, and regenerates only the active drawing.
    DocFn onDoc=delegate(Document d){
     try{
      StringBuilder sb=new StringBuilder();
      int n=0;
      using(d.LockDocument()) n=FixDbFonts(d.Database,shx,big,tt,sb,force);
      docs++; styles+=n;
      if(n>0){ rep.Append(d.Name+"\n"+sb.ToString());
        if(d==cur) try{ Ed.Regen(); }catch{} }
     }catch{ failed++; rep.Append("✗ "+d.Name+"："+"改不了\n"); }
    };
    // Scope 0 does nothing when no drawing is active; any scope other than 0 or 1 takes the folder
    // path, and only 3 recurses into subfolders.
    if(io.scope==0){ if(cur!=null) onDoc(cur); }
    else if(io.scope==1){ foreach(Document d in all) onDoc(d); }
    else {
     string curName=cur!=null?(cur.Name??""):"";
     string dir="";
     try{ dir=Path.GetDirectoryName(curName); }catch{ dir=""; }
     if(string.IsNullOrEmpty(dir) || !Directory.Exists(dir)){
      PutStr(io.report,io.reportCap,"当前图还没存过盘，找不到它所在的文件夹。请先保存，或改选“当前图”。");
      return 0;
     }
     List<string> files=new List<string>();
     ListDwgs(dir, io.scope==3, files);
     foreach(string f in files){
      // A file that is already open is matched by full path without regard to case and edited in
      // place rather than reloaded from disk.
      Document hit=null; foreach(Document d in all) if(string.Compare(d.Name,f,StringComparison.OrdinalIgnoreCase)==0){hit=d;}
      if(hit!=null) onDoc(hit);
      else {
       // 没开着就打开、改、另存；只读的/被别的程序占着的跳过并记一笔，不阻断全部
       try{
        using(Database wdb=new Database(false,true)){
         // The file is read without a document window; CloseInput loads it fully and releases the
         // file, so the later SaveAs can write back over the same path.
         wdb.ReadDwgFile(f, FileShare.Read, true, "");
         // 先把整个文件读进内存并关掉输入，另存回原文件时才不会撞“被占用”
         wdb.CloseInput(true);
         StringBuilder sb=new StringBuilder();
         int n=FixDbFonts(wdb,shx,big,tt,sb,force);
         docs++;
         // Unchanged files are neither backed up nor saved; changed ones overwrite any earlier
         // .bak and are saved in their own original DWG version.
         if(n>0){
          // 原图先留一份 .bak
          File.Copy(f, Path.ChangeExtension(f,".bak"), true);
          wdb.SaveAs(f, wdb.OriginalFileVersion);
          styles+=n; rep.Append(f+"\n"+sb.ToString());
         }
        }
       }catch{ failed++; rep.Append("✗ "+f+"：打不开或存不回去（只读/被占用）\n"); }
      }
     }
    }
    // Counts go back into the caller's struct at the field offsets of its declared layout.
    Marshal.WriteInt32(ioPtr,(int)Marshal.OffsetOf(typeof(AcFontFixIo),"docs"),docs);
    Marshal.WriteInt32(ioPtr,(int)Marshal.OffsetOf(typeof(AcFontFixIo),"styles"),styles);
    Marshal.WriteInt32(ioPtr,(int)Marshal.OffsetOf(typeof(AcFontFixIo),"failed"),failed);
    PutStr(io.report,io.reportCap,rep.ToString());
    // Returns 1 when at least one drawing was processed, even if nothing in it was changed.
    return docs>0?1:0;
   }catch{return 0;}
  }
  // ---------- 图元句柄清单 ----------
  // 句柄出口：outPtr 指向 C++ 的 AcHandleSink（self, addHandle）；每个句柄（UTF-16 C 串）投递一次
  private static FnAddHandle HandleAdder(IntPtr outPtr, out IntPtr self){
   // self is set to zero first so the out value is defined on every early return; a missing
   // callback yields null, which ReportHandles treats as "report nothing".
   self=IntPtr.Zero;
   if(outPtr==IntPtr.Zero) return null;
   AcHandleSink s=(AcHandleSink)Marshal.PtrToStructure(outPtr,typeof(AcHandleSink));
   self=s.self;
   if(s.addHandle==IntPtr.Zero) return null;
   return (FnAddHandle)Marshal.GetDelegateForFunctionPointer(s.addHandle,typeof(FnAddHandle));
  }
  private static void ReportHandles(FnAddHandle add, IntPtr self, List<string> hs){
   if(add==null) return;
   foreach(string h in hs){
    // Each handle goes out as a temporary UTF-16 string that is freed right after the callback, so
    // the receiver must copy it.
    IntPtr p=Marshal.StringToHGlobalUni(h);
    try{ add(self,p); }finally{ Marshal.FreeHGlobal(p); }
   }
  }
  private static string[] ReadHandles(IntPtr p, int n){
   if(p==IntPtr.Zero || n<=0) return new string[0];
   string[] hs=new string[n];
   for(int i=0;i<n;i++){
    // The input is an array of n string pointers laid out IntPtr.Size apart.
    IntPtr sp=Marshal.ReadIntPtr(p,i*IntPtr.Size);
    hs[i]=Str(sp);
   }
   return hs;
  }
  private static AcPt[] ReadPts(IntPtr p, int n){
   if(p==IntPtr.Zero || n<=0) return new AcPt[0];
   int sz=Marshal.SizeOf(typeof(AcPt));
   AcPt[] o=new AcPt[n];
   // Offsets are computed in 64-bit arithmetic so that large indices do not overflow on 32-bit
   // processes.
   for(int i=0;i<n;i++) o[i]=(AcPt)Marshal.PtrToStructure(new IntPtr(p.ToInt64()+(long)i*sz),typeof(AcPt));
   return o;
  }

  private static bool OnLockedLayer(Transaction tr, Entity e){
   try{ LayerTableRecord lr=tr.GetObject(e.LayerId,OpenMode.ForRead) as LayerTableRecord;
        // Any failure to read the layer is reported as not locked.
        return lr!=null && lr.IsLocked; }catch{return false;}
  }
  private static void AppendAll(Transaction tr, ObjectId ownerId, List<Entity> ents, Entity like,
                                List<string> hs, List<ObjectId> ids){
   BlockTableRecord owner=(BlockTableRecord)tr.GetObject(ownerId,OpenMode.ForWrite);
   foreach(Entity e in ents){
    // Until AppendEntity succeeds the entity belongs to no database and is disposed here; once
    // appended, the database owns it and it is left alone. A failure on one entity does not stop
    // the rest.
    bool owned=true;
    try{
     if(like!=null) e.SetPropertiesFrom(like);
     owner.AppendEntity(e); owned=false; tr.AddNewlyCreatedDBObject(e,true);
     if(hs!=null) hs.Add(e.Handle.ToString());
     if(ids!=null) ids.Add(e.ObjectId);
    }catch{ /* 单个出问题不影响别的 */ }
    finally{ if(owned) e.Dispose(); }
   }
  }
  private static void DisposeAll(DBObjectCollection c){
   if(c==null) return;
   foreach(DBObject o in c){ try{ o.Dispose(); }catch{} }
  }
  private static List<Entity> EntsOf(DBObjectCollection c){
   List<Entity> r=new List<Entity>();
   if(c==null) return r;
   // Non-entity results are disposed at once; the returned entities belong to the caller.
   foreach(DBObject o in c){ Entity e=o as Entity; if(e!=null) r.Add(e); else o.Dispose(); }
   return r;
  }

  // 在给定点/距离处把曲线打断：拆出的各段沿用原线属性加回原来的块，然后删掉原线，
  // 新段句柄经 outPtr 回报。点都落在端点上、拆不开时返回 0。
  private static int SplitCurveAt(IntPtr ctx, IntPtr handlePtr, IntPtr ptsPtr, IntPtr distsPtr,
                                  int n, IntPtr outPtr){
   try{
    if(n<=0 || (ptsPtr==IntPtr.Zero && distsPtr==IntPtr.Zero)) return 0;
    string handle=Str(handlePtr);
    // 给了距离就按距离取参数，否则按点
    double[] dists=(distsPtr!=IntPtr.Zero)?ReadDoubles(distsPtr,n):null;
    AcPt[] pts=(dists==null)?ReadPts(ptsPtr,n):null;
    IntPtr outSelf; FnAddHandle add=HandleAdder(outPtr,out outSelf);
    List<string> made=new List<string>();
    int r=Host2008.WithTx<int>(delegate(Transaction tr){
     ObjectId id; if(!Host2008.IdOf(handle,out id)) return 0;
     // The final false means a curve on a locked layer is not force-opened for write.
     Curve cv=tr.GetObject(id,OpenMode.ForWrite,false,false) as Curve;
     if(cv==null) return 0;
     // The tolerance scales with the parameter span: a range of 0 to 4 gives 5e-9.
     double t0=cv.StartParam, t1=cv.EndParam, tol=1e-9*(Math.Abs(t1-t0)+1);
     bool closed=cv.Closed; double z=cv.StartPoint.Z;
     List<double> ps=new List<double>();
     for(int i=0;i<n;i++){
      double p;
      try{ p=(dists!=null)?cv.GetParameterAtDistance(dists[i])
          : cv.GetParameterAtPoint(cv.GetClosestPointTo(new Point3d(pts[i].x,pts[i].y,z),false));}catch{ continue; }
      // 落在端点上等于没东西可拆（也避免生成零长线）
      if(!closed && (Math.Abs(p-t0)<=tol || Math.Abs(p-t1)<=tol)) continue;
      // On a closed curve the end parameter is the same place as the start, so it is folded onto
      // t0.
      if(closed && Math.Abs(p-t1)<=tol) p=t0;
      ps.Add(p);
     }
     ps.Sort();
     DoubleCollection dc=new DoubleCollection();
     // After sorting, values within tol of the previous one are dropped. Example: 1.0, 1.0+1e-12
     // and 2.5 leave 1.0 and 2.5.
     for(int i=0;i<ps.Count;i++) if(i==0 || ps[i]-ps[i-1]>tol) dc.Add(ps[i]);
     if(dc.Count==0) return 0;
     List<Entity> segs=EntsOf(cv.GetSplitCurves(dc));
     if(segs.Count==0) return 0;
     // New pieces take the original's properties and go into the block that owns it; the original
     // is erased only if at least one piece was added.
     AppendAll(tr,cv.OwnerId,segs,cv,made,null);
     if(made.Count==0) return 0;
     cv.Erase();
     return 1;
    });
    // Handles are sent only after the transaction work returns a success.
    if(r!=0) ReportHandles(add,outSelf,made);
    return r;
   }catch{return 0;}
  }

  // 两实体求交点的唯一入口（IntersectWith 的签名跨版本漂移，所以反射找那个 5 参数重载）。
  // 找不到这个重载就返回 false。
  private static bool IntersectWith(Entity a, Entity b, Point3dCollection pts){
   // The lookup runs once and its result is cached, including a miss, so later calls skip the
   // reflection scan.
   if(!s_isectLooked){
    s_isectLooked=true;
    foreach(System.Reflection.MethodInfo mi in typeof(Entity).GetMethods()){
     if(mi.Name!="IntersectWith") continue;
     System.Reflection.ParameterInfo[] ps=mi.GetParameters();
     if(ps.Length!=5 || ps[1].ParameterType!=typeof(Intersect) || ps[2].ParameterType!=typeof(Point3dCollection)) continue;
     // 后两个参数的类型随版本不同，优先取 IntPtr 的那个
     if(s_isect==null || ps[3].ParameterType==typeof(IntPtr)) s_isect=mi;
    }
   }
   if(s_isect==null) return false;
   Type t3=s_isect.GetParameters()[3].ParameterType;
   // The two trailing zeros are boxed to the exact parameter type (IntPtr, long or int) so that
   // Invoke accepts them.
   object z=(t3==typeof(IntPtr))?(object)IntPtr.Zero:(t3==typeof(long))?(object)(long)0:(object)0;
   // OnBothOperands keeps only points that lie on both entities without extending either one.
   s_isect.Invoke(a,new object[]{b,Intersect.OnBothOperands,pts,z,z});
   return true;
  }
  // 两个对象的交点，每个交点作为一条零长线段投递出去
  private static int IntersectPts(IntPtr ctx, IntPtr h1, IntPtr h2, IntPtr sinkPtr){
   try{
    if(sinkPtr==IntPtr.Zero) return 0;
    AcChainSink s=(AcChainSink)Marshal.PtrToStructure(sinkPtr,typeof(AcChainSink));
    if(s.addSeg==IntPtr.Zero) return 0;
    FnAddSeg add=(FnAddSeg)Marshal.GetDelegateForFunctionPointer(s.addSeg,typeof(FnAddSeg));
    ObjectId i1,i2; if(!Host2008.IdOf(Str(h1),out i1)||!Host2008.IdOf(Str(h2),out i2)) return 0;
    Point3dCollection pts=new Point3dCollection();
    int r=Host2008.WithTx<int>(delegate(Transaction tr){
     Entity e1=tr.GetObject(i1,OpenMode.ForRead) as Entity;
     Entity e2=tr.GetObject(i2,OpenMode.ForRead) as Entity;
     if(e1==null||e2==null) return 0;
     // Points are collected into a collection that is shared with the code below, so they are
     // still available after the transaction returns.
     return IntersectWith(e1,e2,pts)?1:0;
    });
    if(r==0) return 0;
    int sz=Marshal.SizeOf(typeof(AcChainSeg));
    IntPtr one=Marshal.AllocHGlobal(sz);
    try{
     foreach(Point3d p in pts){
      // Each point is sent as a zero-length segment with a equal to b; Z is dropped.
      AcChainSeg seg=new AcChainSeg(); seg.a.x=seg.b.x=p.X; seg.a.y=seg.b.y=p.Y;
      Marshal.StructureToPtr(seg,one,false); add(s.self,one);
     }
    }finally{ Marshal.FreeHGlobal(one);}
    // Returns 1 whenever the intersection lookup ran, even when no points were found.
    return 1;
   }catch{return 0;}
  }
  // 曲线侧向偏移一侧（d>0 为正侧）。没有对应的那条就返回空。
  private static DBObjectCollection OffsetSide(Curve cv, double d){
   try{
    DBObjectCollection r=cv.GetOffsetCurves(d);
    // An empty result is disposed and turned into null, as is any exception, so callers test only
    // for null.
    if(r!=null && r.Count>0) return r;
    DisposeAll(r); return null;
   }catch{return null;}
  }
 }
}
