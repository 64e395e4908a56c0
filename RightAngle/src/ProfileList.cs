/*
 * Shows saved profile files as a scrollable grid of drawn cells next to a command button bar.
 * Button clicks arrive through a property watch on the bar and are dispatched on the clicked
 * command. The commands create, edit, clone, rename, delete, import or extrude profiles, after
 * which the folder view is reloaded and Refresh resets which buttons are enabled. Extrusion builds
 * a part, runs tooling and, once this dialog has closed, opens the resulting program. ProfDetail
 * loads one file per cell and draws its name and scaled outline.
 */
#pragma warning disable IDE1006  // Naming Styles

using System;
using System.IO;
using System.Windows;
using Flux.API;
using static RightAngle.StringResources;



namespace RightAngle {
   [PStatic]
   internal class ProfileList: RDialog {
      private static ProfileList? sIt;

      public ProfileList() : base(null, true, false, true, true, false) {
         mSortOption = ESortBy.Newest;
         // It returns the most recently constructed list.
         sIt = this;
         Name = ERNames.ProfileList.ToString();
         mFolderView = new FolderView<ProfDetail>(RALib.ProfileSrc, "*.fxprf", 4, mSortOption) {
            Top = FolderViewTop
         };
         mFolderView.CellSize = new Tuple<int, int>(MinCellWidth, MinCellHeight);
         ButtonBar = true;
         mButtonBar.Top = mFolderView.Top + ToolBarTopMargin;
         BtnBarRightGap = RMisc.RightGap;
         // The bar may use the space from its top down to the bottom of the screen.
         mButtonBar.AvailableHeight = UILib.ScreenSize.Item2 - mButtonBar.Top;
         mButtonBar.Splits = new[] { 7 };
         mButtonBar.Cmds = new[] { ECmd.New, ECmd.Edit, ECmd.Clone, ECmd.Rename, ECmd.Delete,
                                   ECmd.Extrude, ECmd.Import, ECmd.ScrollUp, ECmd.ScrollDown, ECmd.Done };
         Children.Add(mFolderView);
         Caption = X(2) + "  •  " + X(33);
         mFolderView.Top = FolderViewTop;
         mFolderView.Left = FolderViewLeft;
         // The folder view's width is derived from the regenerated bar width, so this must run
         // after the bar's commands are set.
         UpdateSize();
         // OnClosed removes this watch, so each subscription is paired with one unsubscription.
         mButtonBar.PWatch(RAPropChanged);
         Refresh();
      }


      public static ProfileList? It => sIt;


      // Extrudes the selected profile to make a part & tooling
      public void ExtrudeProfile(Flux.API.Profile prof, string fileName) {
         // errMsg is reassigned before each stage so the catch reports the stage that threw:
         // extrusion and saving first, then tooling.
         string errMsg = X(34);  // Couldn't extrude
         try {
            UILib.CreateInvisibleLuxPanel();
            Toast.Show(X(35));  // Extruding and finding tool set
            Flux.API.Part fPart = prof.MakeExtrudeDwg();
            // The profile is round-tripped through a temporary file so its saved text can be
            // stored in the part's MiscData under "RAProfile".
            string save = RA.DataFile("temp.curl");
            prof.Save(save);
            fPart.MiscData.Add("RAProfile", File.ReadAllText(save));
            errMsg = X(36);  // Error doing bend sequencing and tooling
            var tpl = RA.DoTooling(fPart, MatlSettings.Get(prof.MiscData), fileName, false);
            Pgm3D pgm = tpl.Item1;
            string? fName = tpl.Item2;
            int errId = -1;    // -1 means no error, display "success" message
            // In Lite mode the 3D program is converted to a direct program. A null conversion
            // deletes the written file and clears fName, which later shows the too-many-bends
            // alert.
            if (RA.Lite) {
               PgmDirect? dpgm = pgm.ToDirectPgm();
               if (dpgm == null) {
                  File.Delete(fName);
                  fName = null;
               } else {
                  dpgm.Save(fName);
                  if (fPart.BendTech.ErrorCount > 0) {
                     errId = 567;  // Program has sequencing "Error" warnings
                  }
                  // This check runs after the error check, so a program with both errors and
                  // warnings ends with errId 568.
                  if (fPart.BendTech.WarningCount > 0) {
                     errId = 568;  // Program has sequencing "Warning" warnings
                  }
               }
            }
            Toast.Kill();
            Close();
            // The follow-up runs through DoAfter after Close, so the alerts and the editor or
            // runner appear over the main window rather than over this list.
            UILib.DoAfter(0, () => {
               if (fName == null) {
                  PromptBox.Alert(RA.MainWin, X(566), false);  // Too many total bends for LITE
                  return;
               }
               if (errId > 0) {
                  PromptBox.Alert(RA.MainWin, X(errId), false);
               }
               ImportFile.EditOrRun(fName, fPart);
            });
         } catch {
            Toast.Error(errMsg);
         }
      }


      protected override void OnClosed(EventArgs e) {
         mButtonBar.PUnwatch(RAPropChanged);
         base.OnClosed(e);
      }


      // Event handler for a toolbar button click
      private void RAPropChanged(object? o, ERAProp prop) {
         switch (mButtonBar.ClickedCmd) {
         case ECmd.New: {  // Make new profile
            var eProfile = new EditProfile(null);
            eProfile.ShowDialog();
            // After the editor closes, the files are reloaded with the list's sort option. If
            // nothing is selected, the first valid file is picked, and then the new profile's file
            // is selected.
            mFolderView.ReloadFiles(mSortOption);
            if (mFolderView.SelectedFile == null)
               mFolderView.SelectFirstValid();
            Refresh();
            mFolderView.Select(eProfile.FileName);
            break;
         }
         case ECmd.Edit: {  // Edit selected profile
            // The editor opens only when the selected file loads as a profile, and afterwards only
            // the selected cell is reloaded.
            var prof = Flux.API.Profile.Load(mFolderView.SelectedFile);
            if (prof != null) {
               new EditProfile(mFolderView.SelectedFile).ShowDialog();
               mFolderView.ReloadSelected();
            }
            break;
         }
         case ECmd.Clone: {  // Clone
            // The copy gets a name from GenerateNextFilename, and the list is reloaded newest
            // first so the copy shows up.
            File.Copy(
               mFolderView.SelectedFile!,
               RA.GenerateNextFilename(mFolderView.SelectedFile!).Item1);
            mFolderView.ReloadFiles(ESortBy.Newest);
            Refresh();
            break;
         }
         case ECmd.Rename: {  // Rename profile
            var loc = mButtonBar.GetDlgLoc(ECmd.Rename);
            var fileRenameDlg = new FileRenameDlg(mFolderView.SelectedFile, loc) {
               Name = ERNames.RenameWindow.ToString()
            };
            // The rename dialog is placed next to the Rename button, and only an accepted rename
            // updates the selected cell's details.
            if (fileRenameDlg.ShowDialog2(loc, true, .5, -15) == true) {
               mFolderView.ChangeSelectedDetails(fileRenameDlg.FileName);
            }
            break;
         }
         case ECmd.Delete: {  // Delete profile
            string? fileName = mFolderView.SelectedFile;
            // The confirmation names the file without its extension. Refresh runs whether or not
            // the file was deleted.
            if (fileName != null && PromptBox.AskYesNo(this, string.Format(X(37), Path.GetFileNameWithoutExtension(fileName)), false)) {
               mFolderView.DeleteProgram(fileName);
            }
            Refresh();
            break;
         }
         case ECmd.Extrude: {  // Extrude
            var prof = Flux.API.Profile.Load(mFolderView.SelectedFile);
            // Extrusion goes ahead only when the profile loads and the settings dialog is
            // accepted. The chosen material settings are copied onto the profile and saved to its
            // file before extruding.
            if (prof != null && PgmSettings.Run(this, MatlSettings.Get(prof.MiscData), prof.Thickness, PgmSettings.EMode.Extrusion)) {
               EditProfile.CopyProfProperty(prof, PgmSettings.MatlSettings);
               prof.Save(mFolderView.SelectedFile!);
               ExtrudeProfile(prof, mFolderView.SelectedFile!);
            }
            break;
         }
         case ECmd.Import: {  // Import .DXF file
            var dlg = new FileOpenDlg(X(72), sImportDir, "*.dxf", false, null);
            if (dlg.ShowDialog() == true) {
               string dxfFile = dlg.SelectedFile;
               // The static sImportDir remembers the folder, so the next import dialog opens
               // there.
               sImportDir = Path.GetDirectoryName(dxfFile)!;
               Flux.API.Profile? prof = RA.ImportProfile(dxfFile);
               if (prof != null) {  // Valid dxf file
                  // Generate profile name and save it
                  string profName = EditProfile.GetNextProfileName(Path.GetFileNameWithoutExtension(dxfFile));
                  // The imported profile is saved under a generated name and opened in the editor.
                  // Then the list is reloaded newest first and that file is selected.
                  prof.ExtrudeLength = 500;  // Override extrusion length
                  prof.Save(profName);
                  new EditProfile(profName).ShowDialog();
                  mFolderView.ReloadFiles(ESortBy.Newest);
                  mFolderView.SelectedFile = profName;
                  Refresh();
               } else {
                  Toast.Error(X(73));
               }
            }
            break;
         }
         case ECmd.ScrollDown:  // Scroll down list of programs
         case ECmd.ScrollUp: {  // Scroll up list of programs
            // ScrollDown passes -1 and ScrollUp passes +1 to Scroll.
            mFolderView.Scroll(mButtonBar.ClickedCmd == ECmd.ScrollDown ? -1 : 1);
            Refresh();
            break;
         }
         case ECmd.Done:   // Done
            Close();
            break;
         }
      }


      /// <summary>
      /// The scroll buttons follow the folder view's scroll limits. The five file commands are
      /// enabled only while a file is selected, because their handlers use SelectedFile.
      /// </summary>
      private void Refresh() {
         // Enable scroll buttons as needed
         if (mFolderView.CanScrollUp()) {
            mButtonBar.Enable(ECmd.ScrollUp);
         } else {
            mButtonBar.Disable(ECmd.ScrollUp);
         }
         if (mFolderView.CanScrollDown()) {
            mButtonBar.Enable(ECmd.ScrollDown);
         } else {
            mButtonBar.Disable(ECmd.ScrollDown);
         }

         // Enable or disable command buttons that need a selected file
         if (mFolderView.SelectedFile != null) {
            mButtonBar.Enable(ECmd.Clone, ECmd.Delete, ECmd.Edit, ECmd.Extrude, ECmd.Rename);
         } else {
            mButtonBar.Disable(ECmd.Clone, ECmd.Delete, ECmd.Edit, ECmd.Extrude, ECmd.Rename);
         }
      }


      private void UpdateSize() {
         mButtonBar.Regenerate();
         // The folder width is the screen width less the bar width, Gap, the right gap and the
         // left margin. For example, a 1920-wide screen with a 100-wide bar gives 1920 − 100 − 53
         // − 15 − 22 = 1730. The height is the screen height less the top offset of 80 and the
         // bottom gap of 70.
         double nx = (UILib.ScreenSize.Item1 - mButtonBar.Width) - Gap - ToolBarRightGap - FolderViewLeft;
         mFolderView.UpdateSizeAndLoadCells(nx, UILib.ScreenSize.Item2 - FolderViewTop - BottomGap);
         // The bar is placed ToolBarRightGap in from the screen's right edge.
         mButtonBar.Left = UILib.ScreenSize.Item1 - mButtonBar.Width - ToolBarRightGap;
      }


      private const double Gap = 53;
      private const double TextTop = 12;
      private const double TextLeft = 20;
      private const double TextSize = 27;
      private const double ToolBarTopMargin = -20;
      private const double BottomGap = 70;
      private const double FolderViewTop = 80, FolderViewLeft = 22;
      private const double ToolBarRightGap = 15;

      // Sort option when displaying profiles
      private readonly ESortBy mSortOption;

      private readonly FolderView<ProfDetail> mFolderView;

      private const int CellMargin = 4;
      private const int MinCellWidth = 170;
      private const int MinCellHeight = 150;

      /// <summary>
      /// sImportDir starts at the sample folder and persists between lists.
      /// </summary>
      [PStatic]
      private static string sImportDir = RALib.SampleFolder;
   }



   // Describes each profile cell
   internal class ProfDetail: CellDetail {
      private static readonly System.Windows.Media.Typeface sTf = UIExtensions.GetNormalTypeface(UILib.SmallFont);

      private Flux.API.Profile? mProfile;
      private string mName = null!;

      /// <summary>
      /// Draws the file name at the top, then the outline scaled into the area below it, or the
      /// shared error text when the file did not load.
      /// </summary>
      public override void Draw(System.Windows.Media.DrawingContext dc, Rect size) {
         // Draw name at the top

         var formatedText = mName.MakeText(15, sTf);
         dc.DrawText(formatedText, new Point(size.Left + 2, size.Top + 2));
         // Render next part
         var next = new Rect(size.Left, size.Top + 2 + formatedText.Height, size.Width, size.Height - formatedText.Height); // Remainder of cell below name

         if (mProfile == null) {
            System.Windows.Media.FormattedText errorFormattedText = PgmDetail.sError;
            dc.DrawText(errorFormattedText, new Point(size.Width / 2, size.Height / 2 - errorFormattedText.Height / 2));
         } else {
            // Draw profile
            var bnd = mProfile.Pline.Bound.InflatedF(1.2);
            // The inflated bound leaves a margin, and the scale fits the tighter dimension. For
            // example, an inflated bound of 100×50 in a 170×130 area scales by min(1.7, 2.6) =
            // 1.7. Scaling Y by −scale about the midpoint flips the outline to screen orientation,
            // and the translation centres the midpoint in the area, shifted down by the name
            // height.
            var mTransform = System.Windows.Media.Matrix.Identity;
            double scale = Math.Min(next.Width / bnd.Width, next.Height / bnd.Height);
            var mid = bnd.MidPoint();
            mTransform.ScaleAt(scale, -scale, mid.X, mid.Y);   // Flip it on Y axis
            mTransform.Translate(next.Width / 2 - mid.X, next.Height / 2 - mid.Y + formatedText.Height);  // Center it
            foreach (PrSeg seg in mProfile.Segments) {
               var p1 = new Point(seg.Ain.X, seg.Ain.Y);
               var p2 = new Point(seg.Bin.X, seg.Bin.Y);
               dc.DrawLine(RPens.WhiteThick, mTransform.Transform(p1), mTransform.Transform(p2));
               // Each segment is drawn as a straight line. Where a next segment exists, an arc
               // around Cen joins this segment's end to the next one's start, and its direction
               // follows the sign of Angle.
               var nextBin = seg.Next;
               if (nextBin != null) {
                  dc.DrawArc(RPens.WhiteThick, mTransform.Transform(p2).ToPoint2(), mTransform.Transform(new Point(seg.Cen.X, seg.Cen.Y)).ToPoint2(),
                     mTransform.Transform(new Point(nextBin.Ain.X, nextBin.Ain.Y)).ToPoint2(), seg.Angle < 0);
               }
            }
         }
      }


      public override void Regenerate() {
      }


      /// <summary>
      /// mProfile stays null when loading fails, which Draw shows as the error text.
      /// </summary>
      protected override void GetDetails(string fileName) {
         mProfile = Flux.API.Profile.Load(fileName);
         mName = Path.GetFileNameWithoutExtension(fileName);
      }
   }
}
