/*
 * Imports a 3D model, or folds a part's DXF into 3D, and shows it in an editor panel with a
 * command bar. ShowDXF is an ImportDXF dialog for a part's existing source file; it ends its
 * command bar with Back or Cancel depending on whether a header was given. In Import3D,
 * ProcessPart can split the loaded part into several parts, and SetupUI builds the model through
 * Create3D before it lays out the bar. Next and Previous step through the split parts, rebuilding
 * the 3D model and reusing the same viewer each time. The static folder value is shared by every
 * instance, so a later dialog opens where the last one browsed.
 */
namespace RightAngle;

using System.Windows.Controls;
using System.Windows.Media.Media3D;

using Flux.API;
using EnterpriseRA;

#pragma warning disable CAC001 // ConfigureAwaitChecker
class ShowDXF : ImportDXF
{
   readonly string mHeader;

   public
   ShowDXF(Part prt, string header = null) : base(false, prt.Info.SrcFilename, false)
   {
      mPart = prt;
      mHeader = header;
   }

   /// <summary>
   /// Of the six slots only the last is used: Cancel when no header was passed, Back when one was.
   /// </summary>
   protected override ECmd[] DefaultCmds => [ ECmd.None, ECmd.None, ECmd.None, ECmd.None, ECmd.None, mHeader == null ? ECmd.Cancel : ECmd.Back ];

   public override string
      DisplayName => "Unfolded Model".X();

   protected override string MainTitle => "Import DXF".X();
   protected override string Header => mHeader;
}
#pragma warning restore

#pragma warning disable CAC001 // ConfigureAwaitChecker
[PStatic]
class Import3D : ImportFile
{
   /// <summary>
   /// Read and written through SelectedFolder; it starts at the sample folder.
   /// </summary>
   [PStatic]
   static string sModelImport = RALib.SampleFolder;
   readonly string mTitle;
   string mSpec;
   RModelViewChanger mZoomPan;
   readonly string mErrorMessage;
   UserControl mFXPanel;
   readonly bool mFrom3dModel;
   int mPartNo;
   Part[] mParts;

   /// <summary>
   /// With fromDxf set, the part's own source file becomes the file to load and the title and error
   /// text change; mFrom3dModel is then false, which sends Create3D to FoldTo3D and gives SetupUI
   /// its shorter command set.
   /// </summary>
   public
   Import3D(Part prt, bool fromDxf) : base(fromDxf)
   {
      mTitle = "Import 3D".X();
      mErrorMessage = "Model could not be loaded...";
      mFrom3dModel = !fromDxf;
      mPart = prt;

      if (fromDxf)
      {
         mFile = prt.Info.SrcFilename;
         mErrorMessage = "Cannot Generate Unfolded Model".X();
         mTitle = "DXF check".X();
      }

      Name = ERNames.Import3D.ToString();
   }

   public override string
      DisplayName
   {
      get
      {
         string il8n = base.DisplayName;

         // The part name is appended only after ProcessPart has filled mParts.
         if (mParts != null)
            il8n += "  •  " + mPart.Info.Name;

         return il8n;
      }
   }

   protected override string ErrorMessage => "Model could not be loaded...".X();
   protected override string ImportMessage => "Processing 3D Model".X();
   protected override string ImportTitle => "Importing 3D file".X();
   protected override string
      Info => $"{mPart.Info.MatlName}, {mPart.Info.Thickness.ToSWithUnit()} ({mPart.Info.ModelSize.ToSizeWithUnit()})";

   protected override string MainTitle => mTitle;

   protected override string SelectedFolder { get => sModelImport; set => sModelImport = value; }

   protected override string
      Spec
   {
      get
      {
         // Built once and cached; the long list is offered only when the Import3DFile feature is
         // permitted.
         if (mSpec == null)
         {
            if (Permit.IsFeatureValid(EFeature.Import3DFile))

               mSpec = "*.sat;*.sab;*.iam;*.ipt;*.dlv;*.exp;*.model;*.session;" +
                          "*.CATDrawing;*.CATPart;*.CATProduct;*.CATShape;*.CGM;*.3dxml;*.arc;*.mf1;*.unv;*.pkg;" +
                          "*.igs;*.iges;*.ifc;*.ifczip;*.3d;*.x_t;*.x_b;*.xmt;*.xmt_txt;*.jt;*.prc;" +
                          "*.asm;*.neu;*.prt;*.prt.*;*.xas;*.xpr;*.rdm;*.asm;*.par;*.pwd;" +
                          "*.psm;*.sldasm;*.sldprt;" +
                          "*.stp;*.step;*.stp.z;*.u3d;*.vda;*.vrml;*.wrl;";
            else mSpec = "*.iges;*.igs;*.3d";
         }

         return mSpec;
      }
   }

   protected override void
      Action(object o, ERAProp prop)
   {
      base.Action(o, prop);

      switch (mBar.ClickedCmd)
      {
         case ECmd.UnFold:
            new ShowDXF(mPart).ShowDialog();
            break;

         case ECmd.Next:
         case ECmd.Previous:
            GoTo(mBar.ClickedCmd == ECmd.Next ? 1 : -1);
            UpdateUI(false);
            break;
      }

      void
      GoTo(int delta)
      {
         // Adding Length keeps the left side non-negative so the index wraps: with 3 parts,
         // Previous from 0 gives (0-1+3)%3 = 2, and Next from 2 gives (2+1+3)%3 = 0.
         mPartNo = (mPartNo + delta + mParts.Length) % mParts.Length;
         mPart = mParts[mPartNo];

         Create3D();
         RefreshEditor();
      }
   }

   EResult
      Create3D()
   {
      EResult result = PopulateModel();

      // A compound material is retried once as "Steel"; the second result is returned whatever it
      // is.
      if (result == EResult.CompoundMaterialFound)
      {
         // handle it as regular material
         mPart.Info.MatlName = "Steel";
         result = PopulateModel();
      }

      return result;

      EResult
      PopulateModel()
      {
         // A surface model is sheet-metalized first; failing that, DXF mode folds the part to 3D;
         // in 3D mode an existing model counts as success, and with no model the result is
         // Aborted.
         if (mPart.SurfaceModel != null)
            return RA.SheetMetalize(mPart, false);
         else if (!mFrom3dModel)
            return RA.FoldTo3D(mPart, true);
         else if (mPart.Model != null)
            return EResult.Success;

         return EResult.Aborted;
      }
   }

   protected override string
      SetupUI()
   {
      // A failed result or any exception returns the error text before the bar is built; the empty
      // string returned at the end means setup succeeded.
      try
      {
         var result = Create3D();

         if (result != EResult.Success)
            return GetErrorMessage();
      }
      catch
      {
         return GetErrorMessage();
      }

      mBar.Splits = [2];

      ECmd[] cmds =
      [
         ECmd.PickFile, ECmd.Settings, ECmd.None, ECmd.None,
         ECmd.None, ECmd.UnFold, ECmd.DoTooling, ECmd.Cancel
      ];

      // Previous and Next take the empty slots 2 and 3 only when there is more than one part,
      // which also adds a second split.
      if (mParts is not null and { Length: > 1 })
      {
         cmds[2] = ECmd.Previous;
         cmds[3] = ECmd.Next;
         mBar.Splits = [2, 4];
      }

      // DXF mode replaces the whole set, so it has no navigation, unfolding or file picking, and
      // it ends with Back.
      if (!mFrom3dModel)
         cmds = [ECmd.None, ECmd.None, ECmd.None, ECmd.DoTooling, ECmd.Back];

      mBar.Cmds = cmds;
      RefreshEditor();
      return "";
   }

   protected override void
      OnClosed(EventArgs e)
   {
      base.OnClosed(e);
      try
      {
         UILib.ResetScene();
      }
      catch (Exception ex) { RA.OutL(ex.StackTrace); }
   }

   protected override void ProcessPart()
   {
      mParts = mPart.ExplodePart();

      // When ExplodePart returns null, the original part stays current and navigation never
      // appears.
      if (mParts is not null)
      {
         mPartNo = 0;
         mPart = mParts[mPartNo];
      }
   }

   void
   RefreshEditor()
   {
      // The first call creates the viewer panel and zoom-pan control and adds both to mPanel;
      // later calls only build a PartEditor for the current part, which is not stored, and point
      // zoom-pan at the current scene.
      if (mFXPanel == null)
      {
         mFXPanel = UILib.CreateVisibleLuxPanel();
         new PartEditor(mPart, PartEditor.ESkin.DragonFlyEmbossed);

         mZoomPan = new(UILib.CurrentUIScene, true);
         mPanel.Children.Add(mZoomPan);

         mZoomPan.SetDock(Dock.Left);
         mPanel.Children.Add(mFXPanel);
      }
      else
      {
         new PartEditor(mPart, PartEditor.ESkin.DragonFlyEmbossed);
         mZoomPan.Scene = UILib.CurrentUIScene;
      }
   }

   string GetErrorMessage()
   {
      string il8n = mErrorMessage;

      // The bendline message is used only when a drawing exists and has no E2Bendline entities; a
      // null drawing keeps the default text.
      if (mPart.Dwg?.Entities.OfType<E2Bendline>().None() == true)
         il8n = "No embedded bendlines found...".X();

      return il8n;
   }
}
#pragma warning restore
