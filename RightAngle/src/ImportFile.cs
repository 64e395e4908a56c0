/*
 * Runs a full-screen dialog that imports a part from a file, shows it, and lets the user adjust
 * material settings, fold it or run tooling on it. On load, the dialog loads the given file if it
 * exists, otherwise asks the user to pick one, and closes if either step fails. Refresh then calls
 * the subclass's SetupUI, rebuilds the title and status, and reconciles the material settings with
 * the part. Action handles toolbar commands; it is watched from the constructor and unwatched in
 * OnClosed. ImportDXF shows the unfolded 2D drawing in an editor beside a zoom/pan control and
 * adds a Fold command.
 */
using Petrel;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Flux.API;

namespace RightAngle
{
    [PStatic]
    abstract class ImportFile : RDialog
    {
        /// <summary>
        /// Toolbar docked on the right; Action reads its ClickedCmd to decide what to do.
        /// </summary>
        protected VerticalToolbar mBar = new VerticalToolbar();
        /// <summary>
        /// DockPanel whose child order matters: AddUI puts the bar at index 0, AddTitle inserts at
        /// index 1 and UpdateUI inserts the status at index 2, ahead of the controls a subclass
        /// appends.
        /// </summary>
        protected DockPanel mPanel;
        protected string mFile;
        /// <summary>
        /// Stays null until LoadFile runs; OnLoaded uses null to decide whether a file must still
        /// be loaded or picked.
        /// </summary>
        protected Part mPart;

        private RLabel mStatus, mTitle;
        private MatlSettings mSettings;
        /// <summary>
        /// Reset to true whenever a new file is picked, and set from RetainBendRadiusAndDeduct
        /// after the settings dialog; when false, bend radius and k-factor are recomputed from the
        /// settings.
        /// </summary>
        private bool mBendPropFromSource = true;
        private readonly bool mSource2D;

        public ImportFile(bool isSource2D, string fileName = null) : base(null, false, false, true, true, false, double.NaN)
        {
            mFile = fileName;
            mSource2D = isSource2D;
            
            mBar.PWatch(Action);
            mBar.Margin = Geo.Thk(0, 0, RMisc.RightGap, 0);
            mBar.AvailableHeight = UILib.ScreenSize.Item2 - 60;    // Maximized window is still taller by the size of taskbar
            Children.Add(mPanel = new DockPanel { Width = UILib.ScreenSize.Item1, Height = UILib.ScreenSize.Item2});
            Loaded += OnLoaded;
            // Starts as the global material settings; SanitizeSettings and the Settings command
            // may replace it with settings for the part's material.
            mSettings = PgmSettings.MatlSettings;
        }

        public virtual string DisplayName => Path.GetFileName(mFile);
        protected abstract string ErrorMessage { get; }
        protected virtual string Header => "";
        protected abstract string ImportMessage { get; }
        protected abstract string ImportTitle { get; }
        protected abstract string Info { get; }
        protected abstract string MainTitle { get; }
        protected abstract string SelectedFolder { get; set; }
        protected abstract string Spec { get; }



        /// <summary>
        /// Handles any property change the bar reports by reading ClickedCmd; ImportDXF calls this
        /// first and then handles its own commands, so commands not listed here fall to default.
        /// </summary>
        protected virtual void Action(object o, ERAProp prop)
        {
            var cmd = mBar.ClickedCmd;

            switch (cmd)
            {
                case ECmd.Done:
                case ECmd.Cancel:
                case ECmd.Back:
                    // Done gives true; Cancel and Back both give false.
                    DialogResult = (mBar.ClickedCmd == ECmd.Done);
                    break;

                case ECmd.PickFile:
                    // SelectFile reloads mPart, so the UI is rebuilt only when a file was chosen
                    // and loaded.
                    if (SelectFile())
                    {
                        // File changed. Retrieve default values from source.
                        mBendPropFromSource = true;
                        Refresh();
                    }
                    break;

                case ECmd.Settings:
                    // Settings whose material differs from the part's are replaced, so the
                    // settings dialog opens on the part's own material.
                    if (mSettings.Material != BendMaterial.Get(mPart.Info.MatlName))
                        mSettings = new MatlSettings(mPart.Info.MatlName);

                    // If the settings dialog returns false, nothing changes; on success the chosen
                    // settings are read back from PgmSettings.MatlSettings.
                    if (!PgmSettings.Run(this, mSettings, mPart.Info.Thickness, PgmSettings.EMode.Import2D3D, true, mBendPropFromSource))
                        break;
                    mSettings = PgmSettings.MatlSettings;

                    // Thickness is written only when it differs by EQ's comparison.
                    if (!mPart.Info.Thickness.EQ(mSettings.Thickness))
                        mPart.Info.Thickness = mSettings.Thickness;

                    mPart.Info.MatlName = mSettings.Material.Name;
                    mBendPropFromSource = mSettings.RetainBendRadiusAndDeduct;

                    // When source values are not kept, bend radius and k-factor are recomputed
                    // from the new settings, with mSource2D passed along.
                    if (!mBendPropFromSource)
                        RA.UpdateBendRadiusAndKFactor(mPart, mSource2D, mSettings);

                    // Only the status is rebuilt, because Info shows the material and thickness
                    // that may have changed.
                    UpdateUI(true);
                    break;

                case ECmd.DoTooling:
                    Toast.Show(79.X());
                    string path = "";
                    try
                    {
                        // Here the reconciliation runs the other way: the part's thickness and
                        // material override the settings before tooling.
                        mSettings = PgmSettings.MatlSettings;

                        if (!mPart.Info.Thickness.EQ(mSettings.Thickness))
                            mSettings.Thickness = mPart.Info.Thickness;

                        if (mSettings.Material != BendMaterial.Get(mPart.Info.MatlName))
                            mSettings = new MatlSettings(mPart.Info.MatlName){ Thickness = mPart.Info.Thickness };

                        // Only the path (Item2) from the tooling result is kept; it is passed to
                        // EditOrRun.
                        path = RA.DoTooling(mPart, mSettings, mFile, true).Item2;
                    }
                    catch
                    {
                        // On any exception the error toast stays up and the dialog remains open.
                        Toast.Error(80.X());
                        break;
                    }
                    DialogResult = true;
                    Toast.Kill();

                    // Switching mode and updating the program list are scheduled through
                    // UILib.DoAfter with zero delay rather than run inside this handler.
                    UILib.DoAfter(0, () => {
                        EditOrRun(path, mPart);
                    });
                    break;

                default:
                    break;
            }
        }
        /// <summary>
        /// Chooses the mode from the part's bend errors: with ErrorCount 0 it goes to Run and
        /// selects the path; with ErrorCount 2, say, it goes to Edit and also opens the file in the
        /// editor.
        /// </summary>
        public static void EditOrRun(string path, Part prt)
        {
            var err = prt.BendTech.ErrorCount;

            RA.MainWin.GoToMode(err == 0 ? EMasterMode.Run : EMasterMode.Edit);

            // The list is reloaded before Select so that a newly created path can be found in it.
            ProgList.It.ReloadFiles(RALib.ProgramSortBy);
            ProgList.It.Select(path);
            ProgList.It.Refresh();
            if (err > 0) ProgList.It.EditFile(path);
        }
        protected void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribed at once so the load logic runs only for the first Loaded event.
            Loaded -= OnLoaded;

            // With no part, an existing file is loaded; otherwise the user must pick one. Cancelling
            // or failing to load closes the dialog.
            if (mPart is null)
                if (File.Exists(mFile) ? !LoadFile() : !SelectFile())
                {
                    Close();
                    return;
                }

            AddUI();
            Refresh();
        }

        /// <summary>
        /// Hook called inside LoadFile's try block, so an exception here counts as a load failure.
        /// </summary>
        protected virtual void ProcessPart()
        {
        }
        /// <summary>
        /// Returns error text; blank means success, and any other text makes Refresh show it and
        /// close the dialog.
        /// </summary>
        protected abstract string SetupUI();

        protected override void OnClosed(EventArgs e)
        {
            // Pairs with the PWatch in the constructor.
            mBar.PUnwatch(Action);
            base.OnClosed(e);
        }

        private void AddTitle()
        {
            // A non-blank Header replaces the composed three-part title.
            string title = Header.IsBlank()
                ? $"{2.X()}  •  {MainTitle}  •  {DisplayName}"
                : Header;
            // Each Insert(1, …) pushes the previous one down, so after AddUI the order is bar, bar
            // separator, title separator, title.
            mPanel.Children.Insert(1, mTitle = new RLabel(title, double.NaN, double.NaN, null, 27, TextAlignment.Right)
            {
                Margin = Geo.Thk(20, 12, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
            });
            // The title is docked to the top.
            mTitle.SetDock(Dock.Top);

            // Separator for Title
            mPanel.Children.Insert(1, new RLine(0, -10, Width, -10, RPens.Separator));
            // Separator for Bar
            mPanel.Children.Insert(1, new RLine(Width - mBar.Width, mTitle.Height + 2, Width - mBar.Width, Height, RPens.Separator));
        }
        private void AddUI()
        {
            // Clearing first lets AddUI rebuild the bar and title from an empty panel.
            mPanel.Children.Clear();

            mPanel.Children.Add(mBar);
            mBar.SetDock(Dock.Right);

            AddTitle();
        }

        private bool LoadFile()
        {
            Toast.Show(ImportMessage);
            try
            {
                // Load and ProcessPart share one try, so mPart is already assigned if ProcessPart
                // throws, yet the method returns false.
                mPart = Part.Load(mFile);
                ProcessPart();
            }
            catch
            {
                Toast.Error(ErrorMessage);
                return false;
            }
            // The progress toast is removed only on success; on failure the error toast replaces
            // it.
            Toast.Kill();
            return true;
        }
        private void Refresh()
        {
            // SetupUI runs before UpdateUI, so the subclass's controls already exist when the
            // title and status are re-inserted.
            var err = SetupUI();

            if (err.IsBlank())
            {
                UpdateUI(false);
                // Settings are reconciled after the UI is rebuilt, using the part that was just
                // set up.
                SanitizeSettings();
                return;
            }

            // On error, the panel is emptied, the message is shown and the dialog closes.
            mPanel.Children.Clear();
            Toast.Error(err);
            Close();
        }
        private bool SelectFile()
        {
            var fd = new FileOpenDlg(ImportTitle, SelectedFolder, Spec, false, this);
            if (fd.ShowDialog() is true)
            {
                mFile = fd.SelectedFile;
                // Remembers the chosen folder so the next file dialog opens there.
                SelectedFolder = Path.GetDirectoryName(mFile);
                return LoadFile();
            }
            return false;
        }
        /// <summary>
        /// With onlyStatus true, only the status label is replaced; otherwise the title is rebuilt
        /// too.
        /// </summary>
        protected void UpdateUI(bool onlyStatus)
        {
            mPanel.Children.Remove(mStatus);

            if (!onlyStatus)
            {
                mPanel.Children.Remove(mTitle);
                AddTitle();
            }
            mStatus = new RLabel(Info, double.NaN, double.NaN, null, 20, TextAlignment.Right)
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = Geo.Thk(20, 0, 0, 18)
            };
            // Index 2 keeps the status ahead of the subclass's appended controls, so it claims
            // bottom space before they lay out.
            mPanel.Children.Insert(2, mStatus);
            mStatus.SetDock(Dock.Bottom);
        }

        /// <summary>
        /// Switches to settings for the part's material if needed; unless the die hint is ForceUse,
        /// picks a die suitable for the part's thickness, starting from the current die.
        /// </summary>
        private void SanitizeSettings()
        {
            if (mSettings.Material != BendMaterial.Get(mPart.Info.MatlName))
                mSettings = new MatlSettings(mPart.Info.MatlName);

            if (mSettings.DieHint == EToolHint.ForceUse) return;

            mSettings.Die = mSettings.GetSuitableDie(mSettings.Die, mPart.Info.Thickness);
        }
    }

    [PStatic]
    class ImportDXF : ImportFile
    {
        /// <summary>
        /// Static, so the last folder picked is shared by all ImportDXF dialogs; it starts at the
        /// sample folder.
        /// </summary>
        [PStatic] static string sFoldDXF = RALib.SampleFolder;
        private RDWGViewChanger mZoomPan;
        private DwgEditor mEditor;
        private readonly bool mCanEdit;

        // --------------------------------- publics ---------------------------
        public ImportDXF(bool isSource2D, string fileName, bool canEdit) : base(isSource2D, fileName)
        {
            mCanEdit = canEdit;
            Name = ERNames.ImportDXF.ToString();
        }

        // --------------------------------- privates ---------------------------
        protected override string ErrorMessage => 81.X();
        /// <summary>
        /// Bar commands for this dialog; SetupUI sets Splits to [3] alongside them.
        /// </summary>
        protected virtual ECmd[] DefaultCmds => [ECmd.PickFile, ECmd.Settings, ECmd.EditBend, ECmd.None, ECmd.Fold, ECmd.Cancel];
        protected override string ImportMessage => 82.X();
        protected override string ImportTitle => 83.X();
        protected override string Info => $"{mPart.Info.MatlName}, {mPart.Info.Thickness.ToSWithUnit()} " +
                                          $"({mPart.Info.FlatSize.ToSizeWithUnit()})";
        protected override string MainTitle => 84.X();
        protected override string SelectedFolder { get => sFoldDXF; set => sFoldDXF = value; }
        protected override string Spec => "*.dxf;*.geo;*.pdg";
        /// <summary>
        /// Runs the base handler first, then adds Fold; the base switch sends Fold to its default
        /// case.
        /// </summary>
        protected override void Action(object o, ERAProp prop)
        {
            base.Action(o, prop);

            var cmd = mBar.ClickedCmd;

            switch (cmd)
            {
                case ECmd.Fold:
                    // Folding needs a thickness, so a zero thickness shows an error and stops.
                    if (mPart.Info.Thickness.IsZero())
                    {
                        Toast.Error(658.X());
                        break;
                    }
                    // If the Import3D dialog returns true, this dialog returns true as well.
                    if (new Import3D(mPart, true).ShowDialog() is true)
                        DialogResult = true;
                    break;

                default:
                    break;
            }
        }

        protected override string SetupUI()
        {
            mBar.Splits = [3];
            mBar.Cmds = DefaultCmds;

            if (mCanEdit)
                mBar.SetModal(ECmd.EditBend);

            // Failure to unfold returns error text, which makes Refresh close the dialog.
            try { mPart.UnfoldTo2D(true); }
            catch { return 85.X(); }


            // The old editor and zoom/pan control are removed so a Refresh after picking another
            // file does not stack them.
            mPanel.Children.Remove(mEditor);
            mPanel.Children.Remove(mZoomPan);

            // The editor opens in View mode when the drawing has no E2Bendline entities, and in
            // Folding mode otherwise.
            mEditor = new DwgEditor(mPart.Dwg, mCanEdit, mPart.Dwg.Entities.OfType<E2Bendline>().None() ? EDrawMode.View: EDrawMode.Folding);

            mZoomPan = new RDWGViewChanger(mEditor, true);
            mPanel.Children.Add(mZoomPan);
            mZoomPan.SetDock(Dock.Left);

            // Added last, so it stays the DockPanel's last child and fills the space left over
            // when LastChildFill is at its default of true.
            mPanel.Children.Add(mEditor);
            return "";
        }
    }
}
