/*
 * Projects selected 3D objects onto the current orthographic view through a native bridge library,
 * then rebuilds the result as flat 2D curves inside a new block. Run checks the license, loops
 * over an options dialog and an optional block pick, then calls Generate, which wraps
 * GenerateProjection in a busy cursor and a ProjectionSession. GenerateProjection fills a scratch
 * block natively, flattens and groups each curve into the output block, and shifts the set to the
 * origin. The output is then exported, swapped into a chosen block definition, or inserted, within
 * one transaction.
 */
using System; using System.Collections.Generic; using System.ComponentModel; using System.Diagnostics; using System.IO; using System.Linq; using System.Reflection; using System.Runtime.CompilerServices; using System.Runtime.InteropServices; using System.Text; using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices; using Autodesk.AutoCAD.ApplicationServices.Core; using Application=Autodesk.AutoCAD.ApplicationServices.Core.Application; using Db=Autodesk.AutoCAD.DatabaseServices; using Ee=Autodesk.AutoCAD.EditorInput; using Ge=Autodesk.AutoCAD.Geometry; using Rt=Autodesk.AutoCAD.Runtime; using Cl=Autodesk.AutoCAD.Colors;
[assembly: Rt.CommandClass(typeof(BravaTec.Commands))]
namespace BravaTec {
  public sealed class Commands {
    /// <summary>
    /// Handle of the bridge module; it stays zero until EnsureBridge loads it, after which later
    /// runs skip loading.
    /// </summary>
    static IntPtr bridge;
    [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern IntPtr LoadLibraryEx(string path,IntPtr file,uint flags);
    /// <summary>
    /// Takes raw object id pointers, the scratch block id, the view target and direction as
    /// three-element arrays, 0/1 flags, color indexes (-1 when not monochrome) and linetype id
    /// pointers. It reports visible/hidden counts and writes error text into the buffer up to the
    /// given capacity; callers treat 0 as success.
    /// </summary>
    [DllImport("CBProjectionBridge.dll",CallingConvention=CallingConvention.Cdecl,CharSet=CharSet.Unicode)] static extern int CbProjectionProject(IntPtr[] ids,int count,IntPtr targetId,double[] target,double[] direction,int showHidden,int tangents,short foregroundColor,short hiddenColor,IntPtr foregroundType,IntPtr hiddenType,out int visible,out int hidden,StringBuilder error,int capacity);
    /// <summary>
    /// Reports the layer and block reference a projected curve came from; GroupOwner treats a zero
    /// return as missing provenance.
    /// </summary>
    [DllImport("CBProjectionBridge.dll",CallingConvention=CallingConvention.Cdecl)] static extern int CbProjectionSource(IntPtr result,out IntPtr layer,out IntPtr block);

    /// <summary>
    /// Chooses the block record a flattened curve goes into: mode 0 is output itself, 1 groups by
    /// source layer, 2 by originating block reference, and any other value by true-color RGB. Each
    /// new group gets a child block record plus a reference to it inside output, cached in groups
    /// by key so later curves with the same key reuse it.
    /// </summary>
    static Db.BlockTableRecord GroupOwner(Db.Transaction tr,Db.BlockTable table,Db.BlockTableRecord output,Dictionary<string,Db.BlockTableRecord> groups,Db.Curve source,int mode){
      if(mode==0)return output;
      // Provenance is only queried when grouping is requested, and its failure aborts the whole
      // run through this exception.
      IntPtr layerId,block; if(CbProjectionSource(source.ObjectId.OldIdPtr,out layerId,out block)==0)throw new InvalidOperationException("Missing Projection provenance.");
      string key,prefix;
      // Keys use the layer handle or reference pointer so they are unique, while prefixes carry
      // readable names; loose objects (null block) share "B_0", and dynamic references are named
      // after their dynamic definition.
      if(mode==1){Db.LayerTableRecord layer=(Db.LayerTableRecord)tr.GetObject(new Db.ObjectId(layerId),Db.OpenMode.ForRead);key="L_"+layer.Handle;prefix="Layer_"+layer.Name;}
      else if(mode==2){key="B_"+block.ToInt64();prefix="Loose_objects";if(block!=IntPtr.Zero){var br=(Db.BlockReference)tr.GetObject(new Db.ObjectId(block),Db.OpenMode.ForRead);var btr=(Db.BlockTableRecord)tr.GetObject(br.IsDynamicBlock?br.DynamicBlockTableRecord:br.BlockTableRecord,Db.OpenMode.ForRead);prefix="Block_"+btr.Name+"_"+br.Handle;}}
      else{var c=source.Color.ColorValue;key="RGB_"+c.R+"_"+c.G+"_"+c.B;prefix=key;}
      // Cache hit: curves with equal keys, e.g. two on the layer with handle 1A, both map to
      // "L_1A" and share one child.
      Db.BlockTableRecord existing; if(groups.TryGetValue(key,out existing))return existing;
      // Every character other than a letter, digit, underscore or hyphen becomes an underscore,
      // e.g. "Block_Door 90_2F" becomes "Block_Door_90_2F", and the result is capped at 100
      // characters.
      string safe="";foreach(char ch in prefix)safe+=char.IsLetterOrDigit(ch)||ch=='_'||ch=='-'?ch:'_';if(safe.Length>100)safe=safe.Substring(0,100);
      // Because n++ is post-increment, the first suffix tried is _1, then _2, until the block
      // table has no such name.
      string name=output.Name+"_"+safe;int n=1;while(table.Has(name))name=output.Name+"_"+safe+"_"+(n++);
      var child=new Db.BlockTableRecord();child.Name=name;table.Add(child);tr.AddNewlyCreatedDBObject(child,true);groups.Add(key,child);
      // The reference sits at the origin on layer 0, so child contents appear at their own
      // coordinates; the later reset translation of output moves these references and with them
      // every grouped curve.
      var instance=new Db.BlockReference(Ge.Point3d.Origin,child.ObjectId);instance.SetDatabaseDefaults();instance.Layer="0";output.AppendEntity(instance);tr.AddNewlyCreatedDBObject(instance,true);
      return child;
    }
    [Rt.CommandMethod("BRAVATEC")] public void Run(){
      // The license is checked before the document is touched; on failure the reason is shown and
      // the command ends.
      BrineRo.Licensing.Grant grant;string reason; if(!BrineRo.Licensing.LicenseCore.Current(out grant,out reason)){MessageBox.Show("Activate BrineRo Tools using CBLICENSE before running Flatshot.\n\n"+reason,"BrineRo Tools");return;}
      Document doc=Application.DocumentManager.MdiActiveDocument; if(doc==null)return;
      // Restored in the finally block, so every early return or exception puts FILEDIA back.
      object oldDia=Application.GetSystemVariable("FILEDIA");
      try{
        var options=new ClassicOptions();
        // The dialog reopens after each block pick, returning the user to the options; PickBlock
        // is cleared each pass so only an explicit request triggers a pick.
        for(;;){
          options.PickBlock=false;
          DialogResult r;using(var dlg=new ClassicDialog(options))r=Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dlg);
          if(r==DialogResult.Cancel)return;
          // Checked after every dialog, so an active reference edit or block editor stops the
          // command before any picking or selection.
          RequireDrawingContext();
          if(!options.PickBlock)break;
          var pick=new Ee.PromptEntityOptions("\nSelect a block to replace: ");pick.SetRejectMessage("\nSelect a block reference.");pick.AddAllowedClass(typeof(Db.BlockReference),true);
          var selected=doc.Editor.GetEntity(pick);
          // A cancelled pick simply reopens the dialog with Replacement unchanged.
          if(selected.Status==Ee.PromptStatus.OK){
            using(Db.Transaction tr=doc.Database.TransactionManager.StartTransaction()){
              Db.BlockReference instance=(Db.BlockReference)tr.GetObject(selected.ObjectId,Db.OpenMode.ForRead);
              Db.BlockTableRecord definition=(Db.BlockTableRecord)tr.GetObject(instance.BlockTableRecord,Db.OpenMode.ForRead);
              // Dynamic, layout and external-reference definitions are refused and the dialog
              // reopens; the transaction only read objects, so disposing it uncommitted loses
              // nothing.
              if(instance.IsDynamicBlock||definition.IsLayout||definition.IsFromExternalReference){doc.Editor.WriteMessage("\nChoose a regular local block.");continue;}
              options.Replacement=definition.ObjectId;options.ReplacementName=definition.Name;
            }
          }
        }
        // Destination 2 is file export; an existing file needs confirmation before any selection
        // is made.
        if(options.Destination==2 && File.Exists(options.FileName) && MessageBox.Show("Replace the existing DWG file?","BrineRo - Flatshot",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
        var result=doc.Editor.GetSelection(new Ee.PromptSelectionOptions{MessageForAdding="\nSelect objects to project: ",AllowDuplicates=false});
        if(result.Status!=Ee.PromptStatus.OK)return;
        // Any exception from Generate is caught below and printed with the command prefix rather
        // than escaping to AutoCAD.
        Generate(doc,result.Value.GetObjectIds(),options);
      }catch(Exception ex){doc.Editor.WriteMessage("\n[CB FLATSHOT] "+ex.Message);}finally{Application.SetSystemVariable("FILEDIA",oldDia);}
    }
    class BusyCursor:IDisposable{
      readonly Cursor previous;
      /// <summary>
      /// The previous cursor is captured first so Dispose can restore it.
      /// </summary>
      public BusyCursor(){previous=Cursor.Current;Cursor.Current=Cursors.AppStarting;}
      public void Dispose(){Cursor.Current=previous;}
    }
    /// <summary>
    /// For its lifetime, makes the document database the working database and sets SAVETIME to 0,
    /// restoring both on dispose.
    /// </summary>
    class ProjectionSession:IDisposable{
      readonly Db.Database previousDatabase;
      readonly int saveTime;
      public ProjectionSession(Db.Database database){
        previousDatabase=Db.HostApplicationServices.WorkingDatabase;
        saveTime=Convert.ToInt32(Application.GetSystemVariable("SAVETIME"));
        // Only a positive value is changed, and restoring uses the same guard, so a zero setting
        // is never rewritten.
        if(saveTime>0)Application.SetSystemVariable("SAVETIME",0);
        try{Db.HostApplicationServices.WorkingDatabase=database;}
        catch{
          // Dispose never runs for an object whose constructor threw, so the constructor must undo
          // SAVETIME itself.
          if(saveTime>0)Application.SetSystemVariable("SAVETIME",saveTime);
          throw;
        }
      }
      public void Dispose(){
        // The finally block restores SAVETIME even if switching the working database back throws.
        try{Db.HostApplicationServices.WorkingDatabase=previousDatabase;}
        finally{if(saveTime>0)Application.SetSystemVariable("SAVETIME",saveTime);}
      }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void EnsureBridge(){
      // Once loaded, the bridge is reused; after a failed load bridge stays zero and the next run
      // retries.
      if(bridge!=IntPtr.Zero)return;
      // The runtime module is expected beside the AutoCAD database assembly and must exist before
      // anything is loaded.
      string source=Path.Combine(Path.GetDirectoryName(typeof(Db.Database).Assembly.Location),"AsdkHlrApi24.dbx");
      if(!File.Exists(source))throw new FileNotFoundException("The AutoCAD Projection runtime is missing.",source);
      LoadProjectionModule(source);
      // The bridge DLL is looked up in this assembly's own folder.
      string dll=Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),"CBProjectionBridge.dll");
      bridge=LoadBridgeLibrary(dll); if(bridge==IntPtr.Zero)throw new Win32Exception(Marshal.GetLastWin32Error(),"Cannot load the native Projection bridge."); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    static IntPtr LoadBridgeLibrary(string path){
      // Flag 0x8 is LOAD_WITH_ALTERED_SEARCH_PATH, so the bridge's own dependencies resolve from
      // its folder; the DllImport calls then bind to this already-loaded module.
      return LoadLibraryEx(path,IntPtr.Zero,0x8);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void LoadProjectionModule(string runtime){
      Rt.SystemObjects.DynamicLinker.LoadModule(runtime,false,true);
    }
    /// <summary>
    /// Loads the linetype from acadiso.lin only when the drawing lacks it, then returns its id.
    /// </summary>
    static Db.ObjectId LineType(Db.Database db,Db.Transaction tr,string name){Db.LinetypeTable t=(Db.LinetypeTable)tr.GetObject(db.LinetypeTableId,Db.OpenMode.ForRead);if(!t.Has(name))db.LoadLineTypeFile(name,"acadiso.lin");return t[name];}
    /// <summary>
    /// Rows are the view's right, up and direction axes, with right and up rotated by the twist, so
    /// transformed geometry lies with the view plane on XY. For near-vertical directions (|Z| ≥
    /// 0.999999) the Z cross product degenerates, so X is used; e.g. a top view with no twist
    /// yields the identity.
    /// </summary>
    static Ge.Matrix3d ViewRotation(Db.ViewTableRecord view){Ge.Vector3d f=view.ViewDirection.GetNormal();Ge.Vector3d right=Math.Abs(f.Z)<0.999999?Ge.Vector3d.ZAxis.CrossProduct(f).GetNormal():Ge.Vector3d.XAxis;Ge.Vector3d up=f.CrossProduct(right).GetNormal();double c=Math.Cos(-view.ViewTwist),s=Math.Sin(-view.ViewTwist);Ge.Vector3d tr=right*c-up*s,tu=right*s+up*c;return new Ge.Matrix3d(new double[]{tr.X,tr.Y,tr.Z,0,tu.X,tu.Y,tu.Z,0,f.X,f.Y,f.Z,0,0,0,0,1});}
    /// <summary>
    /// Projects a transformed clone onto XY; if that throws or returns null, it samples 129 evenly
    /// spaced parameters and returns a line between the extreme samples along the wider span, e.g.
    /// 10 wide by 2 tall gives min-X to max-X. It returns null below 1e-8 length; the caller owns
    /// the result.
    /// </summary>
    static Db.Curve Flatten(Db.Curve source,Ge.Matrix3d projection){using(Db.Curve c=(Db.Curve)source.Clone()){c.TransformBy(projection);using(var plane=new Ge.Plane(Ge.Point3d.Origin,Ge.Vector3d.ZAxis)){try{var ortho=c.GetOrthoProjectedCurve(plane);if(ortho!=null)return ortho;}catch(Rt.Exception){}}var pts=new List<Ge.Point3d>();double minx=double.PositiveInfinity,maxx=double.NegativeInfinity,miny=minx,maxy=maxx;for(int i=0;i<=128;i++){var p=c.GetPointAtParameter(c.StartParam+(c.EndParam-c.StartParam)*i/128.0);p=new Ge.Point3d(p.X,p.Y,0);pts.Add(p);minx=Math.Min(minx,p.X);maxx=Math.Max(maxx,p.X);miny=Math.Min(miny,p.Y);maxy=Math.Max(maxy,p.Y);}bool horizontal=maxx-minx>=maxy-miny;var a=pts[0];var b=a;foreach(var p in pts){if((horizontal?p.X:p.Y)<(horizontal?a.X:a.Y))a=p;if((horizontal?p.X:p.Y)>(horizontal?b.X:b.Y))b=p;}return a.DistanceTo(b)<1e-8?null:new Db.Line(a,b);}}
    [MethodImpl(MethodImplOptions.NoInlining)]
    static int ProjectNative(IntPtr[] ids,IntPtr output,double[] target,double[] direction,ClassicOptions o,IntPtr fg,IntPtr bg,out int visible,out int hidden,StringBuilder message){
      // True-color mode needs Monochrome plus at least one RGB ≥ 0; the native side then receives
      // placeholder indexes 254 and 255 so visible and hidden curves can be told apart and
      // recolored afterwards.
      bool monochrome=o.Monochrome&&(o.ForegroundRgb>=0||o.HiddenRgb>=0);
      int status=CbProjectionProject(ids,ids.Length,output,target,direction,o.ShowHidden?1:0,o.Tangencies?1:0,
        o.Monochrome?(monochrome?(short)254:o.ForegroundColor):(short)-1,
        o.Monochrome?(monochrome?(short)255:o.HiddenColor):(short)-1,
        fg,bg,out visible,out hidden,message,message.Capacity);
      // The recolor pass uses the caller's top transaction, so it must run inside
      // GenerateProjection's transaction.
      if(status==0&&monochrome){
        Db.Transaction tr=Db.HostApplicationServices.WorkingDatabase.TransactionManager.TopTransaction;
        var block=(Db.BlockTableRecord)tr.GetObject(new Db.ObjectId(output),Db.OpenMode.ForRead);
        foreach(Db.ObjectId id in block){
          var entity=(Db.Entity)tr.GetObject(id,Db.OpenMode.ForWrite);
          bool isHidden=entity.ColorIndex==255;
          int rgb=isHidden?o.HiddenRgb:o.ForegroundRgb;
          // RGB is packed as 0xRRGGBB: 0x336699 gives bytes 0x33, 0x66 and 0x99; a negative value
          // for that side falls back to its ACI color.
          entity.Color=rgb>=0?Cl.Color.FromRgb((byte)(rgb>>16),(byte)(rgb>>8),(byte)rgb):Cl.Color.FromColorIndex(Cl.ColorMethod.ByAci,isHidden?o.HiddenColor:o.ForegroundColor);
        }
      }
      return status;
    }
    [MethodImpl(MethodImplOptions.NoInlining|MethodImplOptions.NoOptimization)]
    static void Generate(Document doc,Db.ObjectId[] selected,ClassicOptions o){Ge.Point3d? insertion=null;if(o.Destination==0){var pr=doc.Editor.GetPoint("\nSpecify insertion point (lower-left corner): ");if(pr.Status!=Ee.PromptStatus.OK)return;insertion=pr.Value;}using(new BusyCursor()){GenerateCore(doc,selected,o,insertion);}}
    static void GenerateCore(Document doc,Db.ObjectId[] selected,ClassicOptions o,Ge.Point3d? insertion){
      // The context is checked again right before the working database is switched.
      RequireDrawingContext();
      using(new ProjectionSession(doc.Database))GenerateProjection(doc,selected,o,insertion);
    }

    static void RequireDrawingContext(){
      string refEdit=Convert.ToString(Application.GetSystemVariable("REFEDITNAME"));
      int blockEditor=Convert.ToInt32(Application.GetSystemVariable("BLOCKEDITOR"));
      if(!string.IsNullOrEmpty(refEdit)||blockEditor!=0)throw new InvalidOperationException("Close REFEDIT (REFCLOSE) or Block Editor (BCLOSE) before running BRAVATEC. Save or discard those edits explicitly, then run the command in the drawing.");
    }

    static void GenerateProjection(Document doc,Db.ObjectId[] selected,ClassicOptions o,Ge.Point3d? insertion){
      doc.Editor.WriteMessage("\nCB FLATSHOT: loading runtime...");
      EnsureBridge();
      Db.Database db=doc.Database;Ee.Editor ed=doc.Editor;
      ed.WriteMessage("\nCB FLATSHOT: preparing projection...");
      // Perspective views are rejected; rotation, UCS, direction and target are captured once for
      // the whole run.
      using(Db.ViewTableRecord view=ed.GetCurrentView()){if(view.PerspectiveEnabled)throw new InvalidOperationException("Use an orthographic view.");var rotation=ViewRotation(view);var ucs=ed.CurrentUserCoordinateSystem;var direction=view.ViewDirection.GetNormal();var target=view.Target;
      var stopwatch=Stopwatch.StartNew();
      using(var tr=db.TransactionManager.StartTransaction()){var bt=(Db.BlockTable)tr.GetObject(db.BlockTableId,Db.OpenMode.ForWrite);
        // The anonymous scratch block receives raw native output and is erased after flattening.
        Db.BlockTableRecord nativeBlock=new Db.BlockTableRecord();nativeBlock.Name="*U";bt.Add(nativeBlock);tr.AddNewlyCreatedDBObject(nativeBlock,true);
        // A random 12-character hex name is regenerated until unused.
        string name;do{name="CBF_"+Guid.NewGuid().ToString("N").Substring(0,12).ToUpperInvariant()+"_2D";}while(bt.Has(name));
        Db.BlockTableRecord output=new Db.BlockTableRecord();output.Name=name;bt.Add(output);tr.AddNewlyCreatedDBObject(output,true);
        Db.ObjectId fg=LineType(db,tr,o.ForegroundType),bg=LineType(db,tr,o.HiddenType);
        IntPtr[] ids=new IntPtr[selected.Length];for(int i=0;i<ids.Length;i++)ids[i]=selected[i].OldIdPtr;
        var message=new StringBuilder(2048);
        ed.WriteMessage("\nCB FLATSHOT: processing "+ids.Length+" selected objects...");
        int visible,hidden,status=ProjectNative(ids,nativeBlock.ObjectId.OldIdPtr,new double[]{target.X,target.Y,target.Z},new double[]{direction.X,direction.Y,direction.Z},o,fg.OldIdPtr,bg.OldIdPtr,out visible,out hidden,message);
        // On a nonzero status the exception disposes the transaction uncommitted, rolling back the
        // scratch and output blocks.
        if(status!=0)throw new InvalidOperationException(message+" Status="+status);
        if(message.Length>0)ed.WriteMessage("\nCB FLATSHOT: "+message);
        Db.Extents3d? extents=null;int count=0;var groups=new Dictionary<string,Db.BlockTableRecord>();
        // Non-curves and degenerate results are skipped; each kept curve goes on layer 0 with its
        // source color and linetype, and extents grow from the flattened curves only.
        foreach(Db.ObjectId id in nativeBlock){Db.Curve source=tr.GetObject(id,Db.OpenMode.ForRead) as Db.Curve;if(source==null)continue;Db.Curve curve=Flatten(source,rotation);if(curve==null)continue;if(curve is Db.Line line && line.Length<1e-8){curve.Dispose();continue;}curve.SetDatabaseDefaults(db);curve.Layer="0";curve.Color=source.Color;curve.LinetypeId=source.LinetypeId;GroupOwner(tr,bt,output,groups,source,o.GroupMode).AppendEntity(curve);tr.AddNewlyCreatedDBObject(curve,true);count++;if(extents==null)extents=curve.GeometricExtents;else{Db.Extents3d grown=extents.Value;grown.AddExtents(curve.GeometricExtents);extents=grown;}}
        foreach(Db.ObjectId id in nativeBlock)((Db.Entity)tr.GetObject(id,Db.OpenMode.ForWrite)).Erase();
        nativeBlock.Erase();
        // Returning without Commit aborts the transaction, so nothing is left in the drawing.
        if(extents==null || count==0){
          ed.WriteMessage(string.Format("\nProjection returned no projected curves. Selected={0}; native visible={1}, hidden={2}; REFEDITNAME={3}; BLOCKEDITOR={4}. No output was committed. Check that the selection contains supported 3D geometry and use an orthographic view.",selected.Length,visible,hidden,Application.GetSystemVariable("REFEDITNAME"),Application.GetSystemVariable("BLOCKEDITOR")));
          return;
        }
        // Moves the lower-left extent to the origin in X and Y only; a minimum of (12,5) gives a
        // shift of (-12,-5).
        Ge.Matrix3d reset=Ge.Matrix3d.Displacement(Ge.Point3d.Origin-new Ge.Point3d(extents.Value.MinPoint.X,extents.Value.MinPoint.Y,0));
        foreach(Db.ObjectId id in output)((Db.Entity)tr.GetObject(id,Db.OpenMode.ForWrite)).TransformBy(reset);
        stopwatch.Stop();
        ed.WriteMessage(string.Format("\nBRAVATEC_RESULT: {0} curves; native visible={1}, hidden={2}; processing={3:F3}s.",count,visible,hidden,stopwatch.Elapsed.TotalSeconds));
        // Export writes the output block to a new file, then returns without Commit, so the
        // current drawing keeps no trace.
        if(o.Destination==2){using(Db.Database exp=db.Wblock(output.ObjectId))exp.SaveAs(o.FileName,Db.DwgVersion.AC1032);ed.WriteMessage("\nExported: "+o.FileName);return;}
        // The old contents are copied to a list before erasing to avoid changing the record while
        // iterating; clones are shifted by the replacement's origin, then the output block is
        // erased.
        if(o.Destination==1){Db.BlockTableRecord replacement=(Db.BlockTableRecord)tr.GetObject(o.Replacement,Db.OpenMode.ForWrite);var old=new List<Db.ObjectId>();foreach(Db.ObjectId id in replacement)old.Add(id);foreach(Db.ObjectId id in old)((Db.Entity)tr.GetObject(id,Db.OpenMode.ForWrite)).Erase();foreach(Db.ObjectId id in output){Db.Entity item=(Db.Entity)tr.GetObject(id,Db.OpenMode.ForRead).Clone();item.TransformBy(Ge.Matrix3d.Displacement(replacement.Origin-Ge.Point3d.Origin));replacement.AppendEntity(item);tr.AddNewlyCreatedDBObject(item,true);}foreach(Db.ObjectId id in output)((Db.Entity)tr.GetObject(id,Db.OpenMode.ForWrite)).Erase();output.Erase();}
        else{if(insertion==null)throw new InvalidOperationException("An insertion point is required.");var reference=new Db.BlockReference(Ge.Point3d.Origin,output.ObjectId);reference.SetDatabaseDefaults(db);reference.BlockTransform=Ge.Matrix3d.Displacement(insertion.Value.TransformBy(ucs)-ucs.CoordinateSystem3d.Origin)*ucs;
          Db.BlockTableRecord space=(Db.BlockTableRecord)tr.GetObject(db.CurrentSpaceId,Db.OpenMode.ForWrite);space.AppendEntity(reference);tr.AddNewlyCreatedDBObject(reference,true);}
        // Only this path commits, followed by a regen to show the new geometry.
        tr.Commit();ed.Regen();ed.WriteMessage("\nCB FLATSHOT completed.");}}
    }
  }
}
