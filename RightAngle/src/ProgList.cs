/*
 * A WPF control that shows the program files of the current program folder in a FolderView, with a
 * VerticalToolbar of commands beside it and a clickable breadcrumb title drawn above both. Toolbar
 * clicks come through Action(object, ERAProp) into Action(ECmd), which edits, runs, renames,
 * deletes, links, searches, imports, exports, clones, converts or locks programs and then calls
 * Refresh to enable or disable buttons. Three sub-modes (transfer, link, search) each swap the
 * toolbar's command array and the folder view's selection rules. Leaving transfer or link mode
 * goes through RestoreCmds, which puts the main set back. Program source, folder and sort order
 * come from the shared RALib settings, and the control reloads when those settings fire a change.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;

namespace RightAngle
{
  // Displays list of programs
  [PStatic]
  class ProgList : RControl, INotifyRAPropChanged
  {
    /// <summary>
    /// Builds the title, folder view and toolbar on one canvas. Regenerate runs here because the
    /// folder view's and toolbar's Top offsets depend on the title's height. Settings and selection
    /// events are watched only while the control is loaded; toolbar and main-window mode events are
    /// watched for the control's whole lifetime.
    /// </summary>
    public ProgList()
    {
      mTFace = UIExtensions.GetNormalTypeface(UILib.BigFont);

      // The most recently constructed instance becomes the one returned by It.
      sIt = this;
      Name = ERNames.ProgramList.ToString();
      Content = mCanvas;
      mFolderView = new FolderView<PgmDetail>(RALib.PgmSrc, "*.fx", (int)RMisc.CellMargin,
                                                                    RALib.ProgramSortBy);
      // Splits and AvailableHeight are passed straight to the toolbar; its height is the screen
      // height less 60.
      mToolbar = new() { AvailableHeight = UILib.ScreenSize.Item2 - 60, Splits = [1, 5],
                         Name = ERNames.ToolBar.ToString() };
      mCanvas.Children.Add(mFolderView);
      mCanvas.Children.Add(mToolbar);
      Regenerate();
      Loaded += (a, b) => { RALib.PWatch(RAPropChanged); 
                            mFolderView.PWatch(OnSelectionChanged);
                          };
      Unloaded += (a, b) => { RALib.PUnwatch(RAPropChanged);
                              mFolderView.PUnwatch(OnSelectionChanged);
                            };
      mToolbar.PWatch(Action);
      mToolbar.AddDisabledReason(ECmd.Delete, "zz$688");
      RA.MainWin.PWatch(OnModeChanged);
    }

    /// <summary>
    /// Returns whichever ProgList was constructed last, or null before any exists.
    /// </summary>
    public static ProgList It => sIt;
    static private ProgList sIt;

    // Defines the connections between hometab and program list
    public System.Windows.Point[] ConnectionPts
    {
      // The same two-element array is reused and overwritten on every read, so a caller holding an
      // earlier result sees it change. Point 0 is the left middle of the title, offset by
      // TextLeft; point 1 is the control's bottom-left corner.
      get
      {
        mConnectionPts[0] = new Point(Left + TextLeft, mTitle.Height/2 + Top);  // Left middle of the title
        mConnectionPts[1] = new Point(Left, Top + Height);
        return mConnectionPts;
      }
    }
    private readonly Point[] mConnectionPts = new Point[2];

    public bool EditMode
    {
      set
      {
        // A change cancels any open transfer or link mode first, so that RestoreCmds runs before
        // slot 0 of the main set is swapped and pushed to the toolbar.
        if( miEditMode != value )
        { if (TransferMode || LinkMode) { Action(ECmd.Cancel); }  // Cancel the work
          // Slot 0 of the main command set is Edit in edit mode and Run in run mode.
          Cmds[0] = value ? ECmd.Edit : ECmd.Run;
          mToolbar.Cmds = Cmds;
          Refresh();
          miEditMode = value;
        }
      }
    }
    /// <summary>
    /// Starts true because the main command set is built with Edit in slot 0.
    /// </summary>
    private bool miEditMode = true;  // Cmds start with Edit

    public string Status
    {
      get => mStatus;
      // Only a real change is stored, and it is announced to watchers as ERAProp.Selection rather
      // than under a property of its own.
      set 
      {  if( mStatus != value )
         {
           mStatus = value;
           PFire(ERAProp.Selection);
         }
      }
    }
    private string mStatus = "";

    /// <summary>
    /// Opens the program in the editor that matches its kind. A load error is shown but does not
    /// stop the attempt; any exception on the way ends in a single error toast. After a successful
    /// edit the files are re-sorted, and the buttons are refreshed in every case.
    /// </summary>
    public void Edit( string fileName ) // fileName is guarenteed to be a valid filename
    {
      try
      {
        BendProgram pgm;
        (pgm, var error) = BendProgram.GetFromFile(fileName, -1, true);
        if( !StringExtensions.IsBlank(error) ) { PromptBox.Alert(RA.MainWin, error, false); }  // Something wrong with the File
        bool done = false;
        // Direct programs open the direct editor dialog with no checkout. 3D programs must be
        // checked out first, and the finally block checks them back in even if the editor throws.
        if (pgm.DirectPgm)
        { BUtils.PgmChanged(pgm.Name, Petrel.EAppState.EditDirect);
          done = new DirectPgmEditor(pgm as PgmDirect, false).ShowDialog() ?? false;
        }
        else
        { if (!RA.CanCheckOut(pgm, ECheckoutReason.EditProgram, 664) ) { return; }
          BUtils.PgmChanged(pgm.Name, Petrel.EAppState.Edit3D);
          try
          { if (RA.Lite) { PromptBox.Alert(RA.MainWin, "zz$565", false); }  // Lite version
            else { done = Edit3DProg.Run(pgm as Pgm3D); }
          }
          finally { pgm.Checkin(); }
        }
        if (done) { mFolderView.ReArrangeFiles(RALib.ProgramSortBy); }
        Refresh();
      }
      catch { Toast.Error("zz$214"); }
    }

    /// <summary>
    /// Builds the title text. Under PraxisLink it is a fixed string; otherwise it is the last
    /// segment of the root folder followed by each deeper segment of the current folder. For
    /// example, root C:\Progs and folder C:\Progs\A\B give "Progs  •  A  •  B". The folder view and
    /// toolbar are then moved down to sit below the new title height.
    /// </summary>
    public void Regenerate()
    {
      string title;
      if (RALib.PraxisLink) { title = "zz$659"; }  // Projects/Setup Sheets
      else
      {
        var path = Path.GetFullPath(RALib.ProgramFolder).Split(['\\'], StringSplitOptions.RemoveEmptyEntries);
        var rootFldr = Path.GetFullPath(RALib.ProgramRootFolder).Split(['\\']);
        title = rootFldr.Last();
        for (int i = rootFldr.Length; i < path.Length; i++)
        {
          if (title.Length > 0) { title += "  •  "; }
          title += path[i];
        }
      }
      mTitle = UI.MakeText(title, TextSize, mTFace);
      mFolderView.Top = mTitle.Height + TextGap;
      mToolbar.Top = mFolderView.Top + ToolBarTopMargin;
      InvalidateVisual();
    }

    /// <summary>
    /// Recomputes which toolbar buttons are enabled. While a search is running everything is
    /// disabled except StopSearch. Otherwise the selection-based commands follow whether a file is
    /// selected. Later steps override earlier ones, so the Delete parameter check has to stay after
    /// the selection step.
    /// </summary>
    public void Refresh()  // Update buttons
    {
      UpdateSetups();
      if (mSearching) 
      { mToolbar.Disable(mToolbar.Cmds.ToArray()); 
        mToolbar.Enable(ECmd.StopSearch);
      }
      else
      { ECmd[] selectionList = [ECmd.Delete, ECmd.Edit, ECmd.Rename, ECmd.Clone,
                                ECmd.Run, ECmd.SaveFlat, ECmd.Link, ECmd.Optimize];
        if (mFolderView.SelectedFile == null) { mToolbar.Disable(selectionList); }
        else { mToolbar.Enable(selectionList); }
      }
      if (SearchMode) { mToolbar.Disable([ECmd.Organize, ECmd.Import, ECmd.Clone]); }
      else { mToolbar.Enable(ECmd.Organize); }
      if (mFolderView.CanScrollUp()) { mToolbar.Enable(ECmd.ScrollUp); }
      else { mToolbar.Disable(ECmd.ScrollUp); }
      if (mFolderView.CanScrollDown()) { mToolbar.Enable(ECmd.ScrollDown); }
      else { mToolbar.Disable(ECmd.ScrollDown); }
      if (!Parameters.AllowDeleteBtn) { mToolbar.Disable(ECmd.Delete); }
      UpdateCurrentPgmDetail();
    }

    /// <summary>
    /// The toolbar is sized for the union of the main, link and transfer command sets, so switching
    /// modes never needs a relayout. The folder view gets the remaining width less RightGap and the
    /// height below the title. Lite builds use the narrower cell sizes.
    /// </summary>
    public void UpdateSizeAndReload(double width, double height)
    {
      var toolbarSize = VerticalToolbar.GetPossibleWidth([.. mCmds, .. mLinkCmds, .. TransferCmds]); // Enough width for all the icons
      var folderWidth = width - toolbarSize.Item1 - RMisc.RightGap;

      mFolderView.CellSize = RALib.ShowThumbnails ? mMinCellSizeWithThumbnails : mMinCellSizeWithoutThumbnails;
      if(RA.Lite) { mFolderView.CellSize = RALib.ShowThumbnails ? mMinCellSizeWithThumbnailsLite : mMinCellSizeWithoutThumbnailsLite; }
      mFolderView.UpdateSizeAndLoadCells(folderWidth, height - mTitle.Height - TextGap);
      mToolbar.Left = folderWidth + RMisc.RightGap;
		  mToolbar.MinWidth = toolbarSize.Item1; // Never any narrower
		  mToolbar.Regenerate();
      Width = width;
      Height = height;
      Refresh();
    }

    /// <summary>
    /// Selects the file and then runs the normal Edit command on that selection.
    /// </summary>
    public void EditFile( string fileName )  // The file MUST BE IN THIS FOLDER
    {
      mFolderView.Select(fileName);
      Action(ECmd.Edit);
    }

    public void SourceChanged(){ ReloadFiles(RALib.ProgramSortBy); }

    /// <summary>
    /// Reloads with the given sort, moves the selection to the first valid file, and updates the
    /// buttons.
    /// </summary>
    public void ReloadFiles(ESortBy option)
    { mFolderView.ReloadFiles(option);
      mFolderView.SelectFirstValid();
      Refresh();
    }

    public void ReloadSelected() { mFolderView.ReloadSelected(); } // First seletected file

    public void Select(string fileName ){ mFolderView.Select(fileName); UpdateCurrentPgmDetail(); }
    public IReadOnlyList<string> Files => mFolderView.Files;

    /// <summary>
    /// Reloads the list in the finally block, so any setups already changed show up even if the
    /// optimization throws.
    /// </summary>
    private void Optimize(bool yes)
    { try { RALib.PgmSrc.OptimizeSetups(yes, mFolderView.SelectedFiles); } 
      finally { ReloadFiles(RALib.ProgramSortBy); }
    }

    /// <summary>
    /// Used only with PraxisLink outside transfer and link mode. It rebuilds the setup chooser from
    /// the program source on every refresh. The chooser is created once, then removed from the
    /// canvas and re-added, so it never appears twice. Choice 0 is a fixed leading entry placed
    /// before the enumerated setups.
    /// </summary>
    private void UpdateSetups()
    { if (TransferMode || LinkMode || !RALib.PraxisLink) { return; } // Nothing special to be done
      try
      { mSolutions = null;
        if (mSetups == null)
        { mSetups = new RTextChoice( 180, 30, RBrushes.DlgBgrd, 21) { Right = 80, Top = 0, LMargin = 2, TMargin = 2, Focusable = true };
          mSetups.PWatch(Action);
        }
        else { mCanvas.Children.Remove(mSetups); }
        var Solutions = RALib.PgmSrc.EnumerateSetups();  // Some are delivered as ReadOnly arrays
        if (Solutions != null) { mSolutions = new[] { "zz$4000" }.Concat(Solutions).ToArray(); }
        if (mSolutions != null) { mSetups.Choices = mSolutions;  mCanvas.Children.Add(mSetups); }
      }
      finally 
      { bool null4Setup = mSolutions.IsNull();
        // Slot 2 of the main set shows Setups only while setup choices exist. The selection is
        // reset to 0 when there are none or when it falls past the end of the new list.
        mCmds[2] = null4Setup ? ECmd.None : ECmd.Setups; mToolbar.Cmds = Cmds;
        if (null4Setup || mSetups.Selection >= mSolutions.Length) { mSetups.Selection = 0; }
      }
    }
    private RTextChoice mSetups;
    private string[] mSolutions;

    /// <summary>
    /// A click inside the title's height band acts like the Organize command; clicks elsewhere are
    /// ignored here.
    /// </summary>
    protected override void OnMouseDown(MouseButtonEventArgs e)
    { var pnt = e.GetPosition(this);
      if (pnt.Y > 0 && pnt.Y < mTitle.Height ) { Action(ECmd.Organize); return; }  // Clicked on title
    }

    protected override void OnRender(DrawingContext dc)
    { dc.DrawText(mTitle, new Point(TextLeft, 0));
      base.OnRender(dc);
    }

    protected override void UILibPropertyChanged(object sender, ERAProp prop)
    { if (prop == ERAProp.Language) { Regenerate(); }
    }

    /// <summary>
    /// A toolbar click runs the clicked command and then refreshes the buttons. A selection in the
    /// setup chooser makes that setup current, with choice 0 passed as an empty string, and reloads
    /// the files.
    /// </summary>
    private void Action( object s, ERAProp prop )
    { if (prop == ERAProp.Click) { Action(mToolbar.ClickedCmd); Refresh(); }
      if (prop == ERAProp.Selection && s == mSetups )
      { RALib.PgmSrc.SetCurrentSetup(mSetups.Selection == 0 ? "" : mSetups.SelectedChoice);
        ReloadFiles(RALib.ProgramSortBy);
      }
    }

    /// <summary>
    /// Central dispatcher for every toolbar command, also called internally to cancel modes after
    /// multi-file work.
    /// </summary>
    internal void Action(ECmd cmd)
    {
      switch (cmd)
      {
        case ECmd.Edit: Edit(mFolderView.SelectedFile); break;
        case ECmd.Run:
          try { RA.MainWin.CheckAndRun(mFolderView.SelectedFile); }
          catch { RA.MainWin.UnMask(); Toast.Error("zz$215"); }  // Error while Running the program
          break;
        case ECmd.Rename:
          { var pnt = mToolbar.GetDlgLoc(ECmd.Rename);
            var renameDlg = new FileRenameDlg(mFolderView.SelectedFile, pnt) { Name = ERNames.RenameWindow.ToString() };
            if (!(renameDlg.ShowDialog2(pnt, true, 0.5, -15) ?? false)) { return; }
            mFolderView.ChangeSelectedDetails(renameDlg.FileName);
          }
          break;

        // ScrollUp passes +1 and ScrollDown passes -1 to the folder view.
        case ECmd.ScrollUp: mFolderView.Scroll(1); break;
        case ECmd.ScrollDown: mFolderView.Scroll(-1); break;
        case ECmd.Delete:
          // In transfer mode Delete removes all selected files after a prompt whose wording
          // depends on the count, reloads, leaves the mode and reselects. Outside transfer mode it
          // removes only the single selected file.
          if (TransferMode)
          { var N = mFolderView.SelectedFiles.Count;
            if (N == 0) { Toast.Error("zz$219"); return; }  // No files selected
            if (!PromptBox.AskYesNo(RA.MainWin, N == 1 ? 
                                                string.Format(StringExtensions.X(StringIndex.Hlv, "zz$216"),// Delete {0}
                                                              Path.GetFileNameWithoutExtension(mFolderView.SelectedFiles.First()))
                                                       : string.Format(StringExtensions.X(StringIndex.Hlv, "zz$5000"), N), false))  // Delete {0} files?
            { return; }
            mFolderView.DeletePrograms();
            mFolderView.ReloadFiles(RALib.ProgramSortBy);
            Action(ECmd.Cancel);  // Similar to pressing 'cancel'
            mFolderView.SelectFirstValid();
          }
          else
          { if (mFolderView.SelectedFile == null) { return; }
            var pgm = string.Format( StringExtensions.X(StringIndex.Hlv, "zz$216"),  // "Delete {0}"
                                     Path.GetFileNameWithoutExtension(mFolderView.SelectedFile));
            if (!PromptBox.AskYesNo(RA.MainWin, pgm, false)) { return; }
            mFolderView.DeleteProgram(mFolderView.SelectedFile);
          }
          break;

        case ECmd.Organize: 
          // Clicking the title or Organize always closes transfer and link mode, even when the
          // organizer dialog is not shown.
          TransferMode = LinkMode = false; // Close whatever modes are open
          if (!SearchMode && !RALib.PraxisLink) { new FolderOrganizer().ShowDialog(); } 
          break;
        case ECmd.Transfer: TransferMode = true; break;
        case ECmd.SaveFlat: SaveAsFlat(); break;
        case ECmd.Export: DoExport(); break;
        case ECmd.Import: DoImport(); break;
        // Link mode is left in preference to transfer mode; one Cancel leaves only one mode.
        case ECmd.Cancel: if(LinkMode) { LinkMode = false; } else { TransferMode = false; } break;
        case ECmd.SaveDirect: DoConvert(); break;
        case ECmd.Clone: DoClone(); break;
        case ECmd.Lock: DoLockUnlockSelected(true); break;
        case ECmd.Unlock: DoLockUnlockSelected(false); break;
        case ECmd.SelectAll: mFolderView.SelectAll(); UpdateStatus(); mFolderView.RefreshCells(); break;
        case ECmd.Optimize: Optimize(true); break;
        case ECmd.CancelOptimize: Optimize(false); break;
        case ECmd.Search: StartSearch(); break;

        case ECmd.Back: SearchMode = false; break;
        case ECmd.StopSearch: StopSearch(); break;
        case ECmd.Link:
          // The Link button is modal when the selected program already has a next program (see
          // UpdateCurrentPgmDetail). In that case pressing it offers to clear the link; otherwise
          // it enters link mode to pick a partner.
          if (mToolbar.IsModal(ECmd.Link))
          { if( !PromptBox.AskYesNo(RA.MainWin, "zz$570", false) )  // Decouple this program and the next program?
            { return; }
            AddOrRemoveLink(mFolderView.SelectedFile, null);
          }
          else if (mFolderView.SelectedFile == null) { return; }
          else { LinkMode = true; }
          break;
        case ECmd.Done :  // In Transfer / Link mode
          // The selection and the origin file are read before leaving link mode, because
          // RestoreCmds resets the folder view's selection rules. Exactly two files must be
          // selected; the one that is not the origin becomes its next program.
          var selectedFiles = mFolderView.SelectedFiles.ToList();
          var toLink = mToLinkFile;
          LinkMode = false;
          if (selectedFiles.Count != 2 || toLink is null) { return; }
          var nextFileName = selectedFiles.FirstOrDefault(a => a != toLink);
          AddOrRemoveLink(mToLinkFile, nextFileName);
          break;
      }      
    }

    /// <summary>
    /// Only non-direct programs can be saved as flat patterns. The DXF takes the program's name in
    /// the chosen folder and is shown right away. The folder is remembered in a static only after
    /// the save succeeds.
    /// </summary>
    private void SaveAsFlat()
    { var fileName = mFolderView.SelectedFiles.FirstOrDefault();
      var pgm = BendProgram.GetFromFile(fileName, -1, false).Item1;
      if (pgm == null) { return; }  // Shouldn't happen
      if (!pgm.DirectPgm)
      { var dlg = new FileOpenDlg("zz$217", sSaveFlatFolder, "", true);  // Save flat pattern
        if (dlg.ShowDialog() ?? false)
        { try
          { var fName = Path.ChangeExtension(Path.Combine(dlg.SelectedFolder, pgm.Name), "dxf");
            pgm.SaveFlat(fName);
            sSaveFlatFolder = dlg.SelectedFolder;
            new ShowDXF(Flux.API.Part.Load(fName), Path.GetFileNameWithoutExtension(fName)).ShowDialog();
          }
          catch { Toast.Error("zz$218"); }  // Failed to save flat pattern
        }
      }
    }

    /// <summary>
    /// Copies each selected file into the chosen folder, overwriting files there. A file whose
    /// destination equals its source (compared case-insensitively) is skipped. Transfer mode is
    /// left whatever the outcome.
    /// </summary>
    private void DoExport()
    { var N = mFolderView.SelectedFiles.Count;
      if (N == 0) { Toast.Error("zz$219"); return; }  // No files selected
      var msg = string.Format(StringExtensions.X(StringIndex.Hlv,"zz$220"), N); // {n} programs will be exported.
      if(N == 1) { msg = "zz$221"; }  // This program will be exported.
      var dlg = new FileOpenDlg(msg, sExport, "", true);
      if (dlg.ShowDialog() ?? false)
      { try
        { foreach( var file in mFolderView.SelectedFiles)
          { var Dest = Path.Combine(dlg.SelectedFolder, Path.GetFileName(file));
            if (file.ToUpper() != Dest.ToUpper()) { File.Copy(file, Dest, true); }
          }
          sExport = dlg.SelectedFolder;
        }
        catch { Toast.Error(N == 1 ? "zz$222" : "zz$223"); }  // Failed to export the file / program
      }
      TransferMode = false;
    }

    // For Standard files, copy into the program folder. For dlc files, call the importer
    private void DoImport()
    { var dlg = new FileOpenDlg("zz$224", sImport, "*.fx;*.dlc", false)  // Select program file to import
                 {  MultiSelect = true };
      if( dlg.ShowDialog() ?? false )      
      { List<string> files = [], dest = [];
        bool askOverwrite = false;
        Dictionary<string, (PgmDirect pgm, IImmutableList<string> missingComp, IImmutableList<string> missingHW)> dlcData = null;  // Helps avoid loading twice
        foreach( var file in dlg.SelectedFiles )
        { var tgt = Path.Combine(RALib.ProgramFolder, Path.GetFileName(file));
          if ( file.ToUpper() != tgt.ToUpper() )
          { if (file.EndsWithIC(".dlc"))
            { dlcData ??= [];
              var data = DLCImporter.Load(file);
              dlcData[file] = data;
              // When the importer returns a program, the target takes that program's file name
              // instead of the .dlc name.
              if (data.pgm != null)  // Handle the possible case when a fake program has to be imported. This happens when the dlc file cannot be picked up by the scanner
              { tgt = Path.Combine(RALib.ProgramFolder, Path.GetFileName(data.pgm.FileName)); }  // Programs always have .fx extensions
            }
            files.Add(file);
            dest.Add(tgt);
            askOverwrite |= File.Exists(tgt);
          }
        }
        if (askOverwrite && !PromptBox.AskYesNo(RA.MainWin, "zz$225", false)) 
        { return; }  // Do not overwrite?
        Toast.Show("zz$226");  // Importing {0}...
        try
        { for (int i = 0; i < files.Count; i++)
          { string file = files[i];
            if (file.EndsWithIC(".dlc"))
            { var (pgm, missingComp, missingHW) = dlcData[file];
              // A .dlc with missing components is reported and not saved. The progress toast is
              // hidden during the alert and shown again afterwards.
              if ( missingComp.Count > 0)
              { Toast.Show(null);
                var f = Path.GetFileName(file);
                var s = string.Join("\r\n", missingComp) + "\r\n" + string.Format(StringExtensions.X(StringIndex.Hlv,"zz$585"), f);
                PromptBox.Alert(RA.MainWin, s, false);
                Toast.Show("zz$226");  // Importing {0}...
              }
              else
              { pgm.Save(dest[i]); }
            }
            else { File.Copy(files[i], dest[i], true); }
          }
          sImport = dlg.SelectedFolder;
        }
        catch { Toast.Error("zz$227"); }  // Failed to import the selected files
        Toast.Show(null);
      }
      mFolderView.ReloadFiles(RALib.ProgramSortBy);
      TransferMode = false;
    }

    /// <summary>
    /// Only selected files that load as Pgm3D count, so N can be smaller than the selection. Each
    /// converted program is saved under a newly generated file name, so the source file stays as it
    /// is.
    /// </summary>
    private void DoConvert()
    { var pgms = mFolderView.SelectedFiles.Select(a => BendProgram.GetFromFile(a, -1, false).Item1).OfType<Pgm3D>().ToList();
      int N  = pgms.Count;
      if (N == 0) { Toast.Error("zz$219"); return; }  // No files selected
      if (N > 1)
      { var msg = string.Format(StringExtensions.X(StringIndex.Hlv,"zz$228"), N);  // Convert {0} programs to have Generic Setup Sheets?
        if (!PromptBox.AskYesNo(RA.MainWin, msg, false )) { return; }
      }
      foreach (var pgm in pgms)
      { var name = RA.GenerateNextFilename(pgm.FileName).Item1;
        if (pgm.ToDirectPgm() is var dir_pgm && dir_pgm != null) { dir_pgm.Save(name); }  // Convert them to Direct input program
      }
      mFolderView.ReloadFiles(RALib.ProgramSortBy);
      Action(ECmd.Cancel);  // Things are done, nothing further doing
    }

    /// <summary>
    /// Each selected file is copied to a newly generated name, and the copy is then unlocked. The
    /// prompt appears only for more than one file.
    /// </summary>
    private void DoClone()
    {
      var N = mFolderView.SelectedFiles.Count;
      if (N == 0) { Toast.Error("zz$219"); return; }  // No files selected
      if (N > 1)
      { var msg = string.Format(StringExtensions.X(StringIndex.Hlv,"zz$229"), N);  // Clone {0} programs?
        if (!PromptBox.AskYesNo(RA.MainWin, msg, false)) { return; }  // Do not clone
      }
      foreach (var SourceFile in mFolderView.SelectedFiles)
      { var DestFName = RA.GenerateNextFilename(SourceFile).Item1;
        File.Copy(SourceFile, DestFName);
        LockUnlock(DestFName, false);  // Clone should always be unlocked
      }
      mFolderView.ReloadFiles(RALib.ProgramSortBy);
      Action(ECmd.Cancel);  // Things are done, nothing further doing
    }

    private void DoLockUnlockSelected(bool lockPgm)
    { var selected = mFolderView.SelectedFiles.Count;
      if (selected == 0) { Toast.Error("zz$219"); return; }  // No files selected
      foreach (var file in mFolderView.SelectedFiles) { LockUnlock(file, lockPgm); }
      TransferMode = false;
    }

    /// <summary>
    /// Loads the program and saves it only when its lock state differs from the request, so files
    /// already in that state are not rewritten. Failures are written to the log rather than shown
    /// to the user.
    /// </summary>
    private static void LockUnlock(string fileName, bool lockPgm )
    {
      try
      {
        if( (BendProgram.GetFromFile(fileName, -1, false).Item1 is BendProgram pgm) && pgm.IsLocked != lockPgm)
        { UILib.CreateInvisibleLuxPanel();
          if (lockPgm) { pgm.LockPgm(); }
          else { pgm.UnLockPgm(); }
          pgm.Save(fileName);
        }
      }
      catch (Exception e) { PLog.OutL(ELog.Error, "Error while locking / unlocking " + fileName + "\r\n" + e.Message); }
    }

    /// <summary>
    /// A change of sort order keeps the current selection; a folder change moves the selection to
    /// the first valid file. A thumbnail change only resizes and refreshes the cells.
    /// </summary>
    private void RAPropChanged(object s, ERAProp prop)
    { if(prop == ERAProp.ProgramRootFolder || prop == ERAProp.ProgramFolder || prop == ERAProp.ProgramSortBy)
      { mFolderView.ReloadFiles(RALib.ProgramSortBy);
        if (prop != ERAProp.ProgramSortBy) { mFolderView.SelectFirstValid(); }
        Regenerate();
        Refresh();
      }
      if (prop == ERAProp.ShowThumbnails)
      { mFolderView.CellSize = RALib.ShowThumbnails ? mMinCellSizeWithThumbnails : mMinCellSizeWithoutThumbnails;
        mFolderView.RefreshCells();
      }
    }

    /// <summary>
    /// In transfer mode a selection change only updates the count in the status. In link mode the
    /// status keeps its fixed prompt. Otherwise the Link button's modal state is updated.
    /// </summary>
    private void OnSelectionChanged(object o, ERAProp prop)
    { if (TransferMode) { UpdateStatus(); return; }
      if( LinkMode) { Status = "zz$571"; return; }  // Select partner program to decouple
      UpdateCurrentPgmDetail();
    }
    /// <summary>
    /// One of three message keys is chosen for zero, one or many files, and the count is formatted
    /// into it; for example, 3 selected uses the many-files key with 3.
    /// </summary>
    private void UpdateStatus()
    { var selected = mFolderView.SelectedFiles.Count;
      // {0} File(s) selected
      Status = string.Format(StringExtensions.X(StringIndex.Hlv, selected == 0 ? "zz$219" : selected == 1 ? "zz$230" : "zz$231"), selected);
    }

    /// <summary>
    /// Switching the main window to any mode other than Edit or Run drops transfer, search and link
    /// mode.
    /// </summary>
    private void OnModeChanged(object o, ERAProp prop)
    { var mw = RA.MainWin;
      if (mw.Mode != EMasterMode.Edit && mw.Mode != EMasterMode.Run) { TransferMode = false; SearchMode = false; LinkMode = false; }
    }

    /// <summary>
    /// Edits the main command array in place and does nothing when the command is absent. Callers
    /// must push Cmds to the toolbar themselves.
    /// </summary>
    private void ReplaceCmd( ECmd toReplace, ECmd cmd )
    { int i = Cmds.IndexOf(toReplace);
      if( i != -1 ) { Cmds[i] = cmd; }
    }
    
    // fileName will be modified. nextFileName cannot be modified
    private void AddOrRemoveLink( string fileName, string nextFileName)
    {
      if( !StringExtensions.IsFile(fileName) ) { return; }
      UILib.CreateInvisibleLuxPanel();
      if (BendProgram.GetFromFile(fileName, -1, false).Item1 is BendProgram pgm)
      { pgm.NextProgram = nextFileName;
        pgm.Save(pgm.FileName);
        mFolderView.ReArrangeFiles(RALib.ProgramSortBy);
        UpdateCurrentPgmDetail();
        if (SearchMode) { Action(ECmd.Back); }
      }
    }

    /// <summary>
    /// The Link button is shown as modal exactly when the selected cell has a non-blank next
    /// program.
    /// </summary>
    private void UpdateCurrentPgmDetail()
    { var pgm = mFolderView.SelectedCellDetail;
      if (pgm == null || StringExtensions.IsBlank(pgm.NextPgm)) { mToolbar.ClearModal(ECmd.Link); return; }
      mToolbar.SetModal(ECmd.Link);
    }

    /// <summary>
    /// Creates the file search once and subscribes to its updates once. Transfer and link mode are
    /// closed before search mode is turned on, so that the Search-to-StopSearch swap is made in the
    /// main set.
    /// </summary>
    internal void StartSearch(string searchString)
    { if(StringExtensions.IsBlank(searchString)){ return; }  // Empty Search String
      if (mSearch == null) { mSearch = new FileSearch(["*.fx"]); mSearch.PWatch(UpdateFileList); }
      TransferMode = false; LinkMode = false;
      SearchMode = true;  // Turn on Search mode
      mSearch.StartSearch(RALib.ProgramFolder, searchString);
      mSearching = true;
      // With PraxisLink the search string is also handed to the folder view.
      if (RALib.PraxisLink) { mFolderView.SearchString = searchString; }  // Only negative adv.of this is that index might get a little bigger
      Title = "zz$232";  // Searching ...
      InvalidateVisual();
    }

    private void StartSearch()  // Prompt for the string
    { var pnt = mToolbar.GetDlgLoc(ECmd.Search);
      var dlg = new SmallDlg("", pnt );
      if (dlg.ShowDialog2(pnt, true, 0.6, -15)?? false) { StartSearch(dlg.Text); } 
    }

    private void StopSearch()
    { if (!mSearching) { return; }
      mSearching = false;
      mSearch.StopSearch();
      Title = string.Format(StringExtensions.X(StringIndex.Hlv, "zz$233"), mSearch.SearchText );  // Search results for '{0}'
      ReplaceCmd(ECmd.StopSearch, ECmd.Back);
      mToolbar.Cmds = Cmds;
      InvalidateVisual();
      PFire(ERAProp.SearchCompleted);  // Will be communicated to setup sheet to load the top file
    }

    /// <summary>
    /// Search updates are run through UILib.UIExec. Results that arrive after search mode has been
    /// left are dropped. When the completion event arrives, StopSearch swaps StopSearch for Back
    /// and passes the completion on.
    /// </summary>
    private void UpdateFileList(object o, ERAProp prop)
    {
      UILib.UIExec( () =>
      { if (!mSearchMode) return;
        var files = mSearch.Files;
        var cnt = files.Count;
        mFolderView.LoadFiles(files, RALib.ProgramSortBy);
        mFolderView.SelectFirstValid();
        mSearchStatus = string.Format(StringExtensions.X(StringIndex.Hlv, cnt == 1 ? "zz$234" : "zz$235"), cnt);// {0} file found : {0} files found
        Status = mSearchStatus;
        if (prop == ERAProp.SearchCompleted) { StopSearch(); }
        Refresh();
      });
    }

    /// <summary>
    /// Entering search mode swaps Search for StopSearch. Leaving it stops a running search first;
    /// StopSearch turns that slot into Back, which is what lets the following Back-to-Search swap
    /// find it. Then it clears the search status and string, reloads, reselects and rebuilds the
    /// title.
    /// </summary>
    private bool SearchMode
    { get  => mSearchMode;
      set
      { if (mSearchMode != value)
        { mSearchMode = value;
          if (mSearchMode) 
          { ReplaceCmd(ECmd.Search, ECmd.StopSearch);
            mToolbar.Cmds = Cmds;
          }
          else
          { if( mSearching) { StopSearch(); }  // Just in case
            ReplaceCmd(ECmd.Back, ECmd.Search);
            mToolbar.Cmds = Cmds;
            Status = ""; mSearchStatus = "";
            mFolderView.SearchString = "";
            mFolderView.ReloadFiles(RALib.ProgramSortBy);
            mFolderView.SelectFirstValid();
            Regenerate(); // Regenerate the title
          }
        }
      }
    }
    private bool mSearchMode = false;
    private string mSearchStatus = "";
    private FileSearch mSearch;
    private bool mSearching;

    /// <summary>
    /// Lets other components watch this control. Status changes are sent as Selection, and a
    /// finished search as SearchCompleted.
    /// </summary>
    public void PWatch(RAPropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
    { RA.PWatch(ref mPropChangedHandler, handler, file, line); }
    public void PUnwatch(RAPropChangedHandler handler) { RA.PUnwatch(ref mPropChangedHandler, handler); }
    public void PFire(ERAProp prop) { mPropChangedHandler.Fire(this, prop); }
    RAPropChangedHandler mPropChangedHandler;

    private const double TextGap = 5;   // Space between title and the file browser
    private const double TextLeft = 28;
    private const double TextSize = 22;
    private const double ToolBarTopMargin = 12;

    /// <summary>
    /// Transfer mode shows the transfer commands and allows multiple selection. Its Lock slot
    /// becomes Unlock, Lock or None from the access level and the selected program's lock state.
    /// The mapped array is a new one, so TransferCmds keeps Lock for the next entry.
    /// </summary>
    private bool TransferMode
    { get => mTransferMode;
      set
      { if( mTransferMode != value )
        { mTransferMode = value;
          if (mTransferMode)
          { mToolbar.Cmds = TransferCmds;
            mFolderView.AllowMultipleSelection = true;
            Status = StringExtensions.X((mFolderView.SelectedFile == null) ? 219 : 236); // No programs selected / 0 program(s) selected
            var lockUnlockCmd = ECmd.None;
            if (mFolderView.SelectedCellDetail is { } pd)
            { lockUnlockCmd = (Parameters.AccessLevel is EAccessLevel.UnKnown or EAccessLevel.Standard) ? ECmd.None : pd.IsPgmLocked ? ECmd.Unlock : pd.IsPgmLocked == false ? ECmd.Lock : ECmd.None; }
            mToolbar.Cmds = mToolbar.Cmds.Select(a => a == ECmd.Lock ? lockUnlockCmd : a).ToArray();
          }
          else { RestoreCmds(); }
          InvalidateVisual();
        }
      }
    }
    private bool mTransferMode = false;
    
    /// <summary>
    /// Link mode records the origin file, keeps it from being deselected, and caps the selection at
    /// two, so that Done receives exactly the origin and one partner.
    /// </summary>
    private bool LinkMode
    { get => mLinkMode;
      set
      { if (mLinkMode != value)
        { mLinkMode = value;
          if (mLinkMode) 
          { mToolbar.Cmds = mLinkCmds; 
            mToLinkFile = mFolderView.SelectedFile;
            mFolderView.AllowMultipleSelection = true;
            Status = "zz$571";
            mFolderView.DontDeselect = mFolderView.SelectedFile;
            mFolderView.MaxSelectionCnt = 2;
          }
          else { RestoreCmds(); }
          InvalidateVisual();
        }
      }
    }
    private bool mLinkMode = false;
    
    /// <summary>
    /// Puts the main command set back and undoes the selection rules of transfer and link mode. The
    /// status falls back to the search summary if a search is showing.
    /// </summary>
    private void RestoreCmds()
    {
      mToolbar.Cmds = Cmds;
      mFolderView.AllowMultipleSelection = false;
      Status = SearchMode ? mSearchStatus : "";
      mFolderView.DontDeselect = null;
      mFolderView.MaxSelectionCnt = -1;
    }

    private string mToLinkFile;
    /// <summary>
    /// Only rebuilds the formatted text; callers invalidate the visual themselves.
    /// </summary>
    private string Title { set => mTitle = UI.MakeText(value, TextSize, mTFace); }
    private FormattedText mTitle;
    
    /// <summary>
    /// Built once, on first read. Slot 0 is toggled by EditMode and slot 2 is set by UpdateSetups.
    /// Under PraxisLink, Rename, Delete, Transfer and Organize are blanked and Optimize replaces
    /// Link.
    /// </summary>
    private ECmd[] Cmds 
    { get
      { if (mCmds == null)
        { mCmds = [ECmd.Edit, ECmd.Link, ECmd.Rename, ECmd.Delete, ECmd.None, ECmd.Search, ECmd.Transfer, ECmd.Organize,
                   ECmd.ScrollUp, ECmd.ScrollDown];
          if (RALib.PraxisLink) { mCmds[2] = mCmds[3] = mCmds[6] = mCmds[7] = ECmd.None; mCmds[1] = ECmd.Optimize; }
        }
        return mCmds;
      }
    }
    private ECmd[] mCmds;

    private ECmd[] TransferCmds {
      get
      { if (mTransferCmds == null)
        { mTransferCmds = [ECmd.SaveDirect, ECmd.Clone, ECmd.SaveFlat, ECmd.Lock, ECmd.SelectAll, ECmd.Export, ECmd.Import, ECmd.Delete, ECmd.Cancel, ECmd.ScrollUp, ECmd.ScrollDown];
          // Under PraxisLink only the last three entries, Cancel, ScrollUp and ScrollDown, stay.
          if (RALib.PraxisLink) { for (int i = 0; i < mTransferCmds.Length - 3; i++) { mTransferCmds[i] = ECmd.None; } }
        }
        return mTransferCmds;
      }
    }
    private ECmd[] mTransferCmds;
    private readonly ECmd[] mLinkCmds = [ECmd.None, ECmd.Cancel, ECmd.Done, ECmd.None, ECmd.None, ECmd.None, ECmd.None, ECmd.ScrollUp, ECmd.ScrollDown];

    readonly Canvas mCanvas = new Canvas();
    readonly FolderView<PgmDetail> mFolderView;
    readonly VerticalToolbar mToolbar;

    /// <summary>
    /// The remembered flat-pattern, export and import folders are static, so they are shared by all
    /// instances and start at a path relative to the working directory.
    /// </summary>
    [PStatic] static private string sSaveFlatFolder = Path.GetFullPath(@"..\Samples"), sExport = sSaveFlatFolder, sImport = sSaveFlatFolder;
    /// <summary>
    /// Pairs passed to the folder view as cell sizes. The thumbnail variants differ only in the
    /// second value (95 against 75); the Lite variants use 200 in place of 220.
    /// </summary>
    readonly Tuple<int,int> mMinCellSizeWithThumbnails = Tuple.Create(220,95);
    readonly Tuple<int,int> mMinCellSizeWithoutThumbnails = Tuple.Create(220,75);
    readonly Tuple<int,int> mMinCellSizeWithThumbnailsLite = Tuple.Create(200,95);
    readonly Tuple<int,int> mMinCellSizeWithoutThumbnailsLite = Tuple.Create(200,75);
    readonly Typeface mTFace;
  }
}
