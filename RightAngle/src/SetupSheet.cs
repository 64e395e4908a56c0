/*
 * Builds the setup sheets shown before a bend program runs, a runner for a single bend, and a
 * short-lived message window. SetupSheet fills the screen with a flat-blank thumbnail, a part-info
 * table and a 3D model thumbnail in a left column, and a machine image with a tool-mount panel to
 * the right. Its Next/Prev tool buttons cycle through the program's mounts, building and caching
 * each mount's panel and image the first time it is shown. MiniSetupSheet is a fixed-size dialog
 * with program data and one mount panel. Both dialogs share the additional back-gauge toggle
 * through PressBrake.IsManualBGAdded and the button bar's modal state, and they start
 * PgmRunner.Run from OnClosed only when Run was chosen. Toast keeps at most one message window
 * open through a static reference.
 */
using Flux.API;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Petrel;
using static RABase.RDefs;
using BitmapSource = System.Windows.Media.Imaging.BitmapSource;

namespace RightAngle
{
    /// <summary>
    /// Setup Sheet 
    /// </summary>
    class SetupSheet : RDialog
    {
        #region Vars/Constructor
        /// <summary>
        /// Pixel margins and offsets used by UpdatePosition and AddLines to stack the left column
        /// and to place the right-hand area.
        /// </summary>
        const int TitleTopMargin = 12, InfoTopAndBottomMargin = 45, FlatImageTopMargin = 15;
        const int TitleLeft = 20, ImgLeft = 30, HorizontalLineLeft = 12;
        /// <summary>
        /// Step value passed to the Round extension when placing the divider and the separator
        /// lines.
        /// </summary>
        const double Round = 4.0;

        const int MachineLeft = 10, ToolInfoLeft = 30, ToolInfoHeight = 200, ToolBottom = 70, ToolInfoTop = 100;

        /// <summary>
        /// These starting sizes are replaced in UpdatePosition before any thumbnail or machine
        /// image is requested.
        /// </summary>
        int mFlatImgWidth = 260, mFlatImgHeight = 230;
        int mModelImgWidth = 260, mModelImgHeight = 256;
        int mMachineImgWidth = 600, mMachineImgHeight = 450;

        int mToolPanelLeft = 350, mToolPanelTop = 530;
        readonly int mToolPanelWidth = 600;
        int mLineLeft = 320;
        /// <summary>
        /// Starting left margin of the info table; it also serves as the minimum side margin when
        /// UpdatePosition widens the column.
        /// </summary>
        int mInfoLeft = 10;

        readonly BendTech mTech;
        readonly Part mPart;
        /// <summary>
        /// One slot per mount, null until that mount is first shown; each slot pairs the mount's
        /// panel with its rendered machine image.
        /// </summary>
        Tuple<RToolInfoPanel, BitmapSource>[] mToolDetails;
        RToolInfoPanel mCurrentToolDetail;

        /// <summary>
        /// Copy of the program's mounts, indexed by mCurrentMnt and sized the same as mToolDetails.
        /// </summary>
        List<BendMount> mTotalMounts;

        RImage mFlatImg;
        RImage m3DImg;
        RImage mMachineImg;
        int mCurrentMnt;
        readonly BendProgram mPgm;
        RKVPair mInfo;
        RLabel mTitle;
        /// <summary>
        /// Option handed to PgmRunner.Run when the sheet closes after Run.
        /// </summary>
        readonly int mOption;
        /// <summary>
        /// Set only by the Run command; OnClosed reads it so the program starts after this dialog
        /// has closed.
        /// </summary>
        bool mRunPgmOnExit;

        public SetupSheet(BendProgram pgm, int option):base(null, false, false, true, false, false, double.NaN, EAppState.SetupSheet)
        {
            // Only -1 is rejected here; MiniSetupSheet passes -1 to PgmRunner.Run itself.
            if (option == -1) throw new NotSupportedException("SetupSheet option should be set first");
            Toast.Show("Please wait...");

            UILib.CreateInvisibleLuxPanel(); //UILib INIT

            ButtonBar = true;
            mButtonBar.Top = 60;
            BtnBarRightGap = RMisc.RightGap;
            // The button bar's height runs from its top down to the bottom of the screen.
            mButtonBar.AvailableHeight = UILib.ScreenSize.Item2 - mButtonBar.Top;

            mButtonBar.Splits = [1, 7];
            // The IsAdditionalBG slot becomes None when the feature is not available, so the
            // toggle button only appears when it is enabled.
            mButtonBar.Cmds = [ECmd.Run, ECmd.None, ECmd.None, ECmd.None, MiniSetupSheet.IsAdditionalBG, ECmd.NextTool, ECmd.PrevTool, ECmd.None, ECmd.None, ECmd.Cancel];

            // Shows the shared back-gauge state as a modal (held) button when the sheet opens.
            if (AdditionalBGON)
                mButtonBar.SetModal(ECmd.AdditionalBG);

            // Action runs on each button-bar property change; OnClosed unhooks it.
            mButtonBar.PWatch(Action);

            mPart = pgm.Part;
            // Without BendTech no layout is built, and the dialog closes as soon as it has loaded.
            if (mPart.BendTech is null)
            {
                Toast.Error("Something is Wrong with Part!");
                Loaded += (o, e) => Close();
                return;
            }
            mTech = mPart.BendTech;

            mPgm = pgm;
            // Order matters: AddUI creates the title, info table, images and mount arrays;
            // UpdatePosition needs their sizes; the image and tool updates need the computed sizes
            // and positions; AddLines needs the divider position and the image tops.
            AddUI();
            UpdatePosition();
            UpdateImgSrc();
            UpdateToolInfo();
            AddLines();

            // Keeps the button bar drawn above the images and the panels added later.
            SetZIndex(mButtonBar, 1);

            mPgm = pgm;
            mOption = option;
            // Closes the "Please wait" toast opened at the start of the constructor.
            Toast.Kill();
        }
        #endregion

        #region Events
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // The program is launched only after the base close has finished.
            if (mRunPgmOnExit)
                PgmRunner.Run(RA.MainWin, mPgm, mOption);
            mButtonBar.PUnwatch(Action);
        }

        void Action(object? o, ERAProp prop)
        {
            switch (mButtonBar.ClickedCmd)
            {
                // Checks the program back in and closes without running it.
                case ECmd.Cancel:
                    mPgm.Checkin();
                    Close();
                    break;
                case ECmd.AdditionalBG:
                    // The setter ignores the assigned value and flips the button's modal state, so
                    // this acts as a toggle.
                    AdditionalBGON = !this.AdditionalBGON;
                    break;
                case ECmd.NextTool:
                case ECmd.PrevTool:
                    int delta = mButtonBar.ClickedCmd is ECmd.PrevTool ? -1 : 1;
                    // Adding Count keeps the left operand non-negative, because C# % keeps the
                    // sign. With 3 mounts, Prev from 0 gives (0+3-1)%3 = 2, and Next from 2 gives
                    // (2+3+1)%3 = 0.
                    mCurrentMnt = (mCurrentMnt + mTotalMounts.Count + delta) % mTotalMounts.Count;
                    UpdateToolInfo();
                    break;
                case ECmd.Run:
                    // Confirmation is asked only when the setup has changed since the last run.
                    // Otherwise, or on Yes, the flag is set and closing triggers the run.
                    if (!mPgm.SetupChangedSinceLastRun(true) || PromptBox.AskYesNo(this, "APROGRAM HAS BEEN CHANGED (SINCE LAST RUN).\nAre you sure to Run the Program?"))
                    {
                        mRunPgmOnExit = true;
                        Close();
                    }
                    break;
            }
        }
        #endregion

        #region Positioning
        /// <summary>
        /// Derives the whole layout from the screen height: the flat image, info table and 3D image
        /// stack left of a divider, and the machine image with the tool panel sits right of it.
        /// </summary>
        void UpdatePosition()
        {
            // Height of the content other than the two thumbnails: the title, margins, the info
            // table and a fixed 90.
            var mDialogContentHeight = TitleTopMargin + (int)mTitle.Height + FlatImageTopMargin + 90 + (int)mInfo.Height + FlatImageTopMargin;

            // The remaining screen height is split equally between the two thumbnails. For
            // example, a height of 1080 with 400 of other content gives 340 each.
            mFlatImgHeight = mModelImgHeight = (int)(((UILib.ScreenSize.Item2 - mDialogContentHeight)) / 2.0);

            // The column is the image height plus 60. If the info table with its margins is wider,
            // the column grows to fit it; otherwise the table is centered. For example, a 340
            // image gives a 400 column, and a 290-wide table then gets mInfoLeft = 55.
            double columnWidth = mFlatImgHeight + 60.0;
            if (columnWidth < mInfo.Width + (2 * mInfoLeft))
                columnWidth = mInfo.Width + (2 * mInfoLeft);
            else mInfoLeft = (int)((columnWidth - mInfo.Width) / 2.0);

            // When the column was not widened, the thumbnails come out square.
            mFlatImgWidth = mModelImgWidth = (int)(columnWidth - 60.0);

            mLineLeft = (int)DoubleExtensions.Round(columnWidth, Round);
            // The machine image spans from just right of the divider to the button bar, and is
            // never narrower than MachineLeft.
            mMachineImgWidth = Math.Max(MachineLeft, (int)(mButtonBar.Left - mLineLeft - 20.0));

            mTitle.Left = TitleLeft;
            mTitle.Top = TitleTopMargin;

            mFlatImg.Left = ImgLeft;
            mFlatImg.Top = TitleTopMargin + (int)mTitle.Height + FlatImageTopMargin;

            mInfo.Left = mInfoLeft;
            mInfo.Top = mFlatImg.Top + mFlatImgHeight + InfoTopAndBottomMargin;

            m3DImg.Left = ImgLeft;
            m3DImg.Top = mInfo.Top + (int)mInfo.Height + InfoTopAndBottomMargin;

            mMachineImg.Left = mLineLeft + MachineLeft;
            mMachineImg.Top = mFlatImg.Top;
            // Leaves ToolInfoTop + ToolInfoHeight + ToolBottom below the machine image for the
            // tool panel.
            mMachineImgHeight = (int)(UILib.ScreenSize.Item2 - (mFlatImg.Top + ToolInfoHeight + ToolBottom + ToolInfoTop));

            // Centers the panel under the machine image but keeps it at least ToolInfoLeft from
            // the divider. A width of 800 gives an offset of 100; a width of 500 gives -50, which
            // is raised to 30.
            mToolPanelLeft = mLineLeft + Math.Max(ToolInfoLeft, (mMachineImgWidth - mToolPanelWidth) / 2);
            mToolPanelTop = (int)(mFlatImg.Top + mMachineImgHeight + ToolInfoTop);
        }
        #endregion

        #region ImgUpdate
        /// <summary>
        /// The images start empty; UpdateImgSrc and UpdateToolInfo set their sources.
        /// </summary>
        void AddImage()
        {
            Children.Add(mFlatImg = new RImage());
            Children.Add(m3DImg = new RImage());
            Children.Add(mMachineImg = new RImage());
        }

        void UpdateImgSrc()
        {
            // Each thumbnail is encoded to PNG bytes and decoded into a WPF BitmapFrame through a
            // memory stream.
            var data = mPart.Dwg.GetThumbnail(mFlatImgWidth, mFlatImgHeight, RColors.Bgrd).ToBytes("png");
            mFlatImg.Source = System.Windows.Media.Imaging.BitmapFrame.Create(new System.IO.MemoryStream(data));

            // The 3D thumbnail uses fixed view arguments -60 and 45 at the model image size.
            data = mPart.Model.GetThumbnail(RColors.Bgrd, mModelImgWidth, mModelImgHeight, -60, 45).ToBytes("png");
            m3DImg.Source = System.Windows.Media.Imaging.BitmapFrame.Create(new System.IO.MemoryStream(data));

        }
        #endregion

        #region ToolMountDetail
        void UpdateToolInfo()
        {
            // Only one tool panel is on screen at a time; the previous one is removed before the
            // next is added.
            if (mCurrentToolDetail != null) Children.Remove(mCurrentToolDetail);
            var current=mToolDetails[mCurrentMnt];

            if (current is null)
            {
                var detail = new RToolInfoPanel(mTotalMounts[mCurrentMnt], false, mToolPanelWidth);

                detail.Left = mToolPanelLeft;
                detail.Top = mToolPanelTop;

                // Only the current mount is marked selected while the image is rendered. The flag
                // is cleared afterwards so the selection does not persist on the mounts.
                mTotalMounts.ForEach(a => a.IsSelected = false);
                mTotalMounts[mCurrentMnt].IsSelected = true;

                // The image comes from the first step for every mount; mounts differ here only by
                // their selection flag.
                Figure f = mPgm.Steps[0].GetImage(mMachineImgWidth, mMachineImgHeight, 0.0, Color32.Transparent, -90, 0, BendTech.EView.Tls3x00b);

                current=Tuple.Create(detail, f.Bitmap);
                mTotalMounts[mCurrentMnt].IsSelected = false;
                // Caches the panel and image, so revisiting a mount reuses them without rendering
                // again.
                mToolDetails[mCurrentMnt] = current;
                
            }
            mMachineImg.Source = current.Item2;
            Children.Add(mCurrentToolDetail = current.Item1);
        }

        #endregion

        #region Additional Manual BG
        /// <summary>
        /// Draws the dotted vertical divider and two horizontal separators across the left column.
        /// </summary>
        void AddLines()
        {
            var brush = RPens.DarkDot;

            //line right after the flatimg
            Children.Add(new RLine(new Point(mLineLeft, mFlatImg.Top.Round(Round)), new Point(mLineLeft, (UILib.ScreenSize.Item2 - 28.0).Round(Round)), brush));
            // Midway through the gap between the flat image and the info table. With top 70,
            // height 340 and margin 45, this is 70 + 340 + 22.5 = 432.5 before rounding.
            var p = (int)(mFlatImg.Top + mFlatImgHeight + InfoTopAndBottomMargin / 2.0).Round(Round);

            //line above 3dImg
            Children.Add(new RLine(new Point(HorizontalLineLeft, p), new Point(mLineLeft, p), brush));


            // Shifting by the table height plus one margin puts the second separator midway
            // between the table and the 3D image.
            var p2 = p + (int)(mInfo.Height + InfoTopAndBottomMargin).Round(Round);

            Children.Add(new RLine(new Point(HorizontalLineLeft, p2), new Point(mLineLeft, p2), brush));

        }
        /// <summary>
        /// The getter reads the shared static flag, so both dialogs see the same state.
        /// </summary>
        bool AdditionalBGON
        {
            get
            {
                return PressBrake.IsManualBGAdded;
            }
            set
            {
                Parameters.UpdateAdditionalBGStatus(MiniSetupSheet.UpdateManualBGUI(mButtonBar));
            }
        }

        void AddUI()
        {
            var partInfo = mPart.Info;

            // Caption texts go through X() and are joined with the program name by bullet
            // separators.
            var caption = $"{"Program Setup Sheet".X()}  •  {mPgm.Name}  •  {"Root Program".X()}";

            Children.Add(mTitle = new RLabel(caption, double.NaN, double.NaN, UILib.BigFont, 25));
            CaptionHeight = mTitle.Height;

            // Runs before UpdateImgSrc asks the part drawing for its thumbnail.
            mPart.UnfoldTo2D();

            var data = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string,string>("Material".X(), partInfo.MatlName),
                new KeyValuePair<string,string>("Thickness".X(), partInfo.Thickness.ToSWithUnit()),
                new KeyValuePair<string,string>("Blank size".X(), partInfo.FlatSize.ToSizeWithUnit()),
                new KeyValuePair<string,string>("Model size".X(), partInfo.ModelSize.ToSizeWithUnit()),
                new KeyValuePair<string,string>("Bend Count".X(), mTech.BendCount.ToString()),
            };
            mInfo = new RKVPair([.. data], 290, 100, null, UILib.BigFont);

            Children.Add(mInfo);

            // The mount list and the cache array are created together so their indexes match.
            mTotalMounts = [.. mPgm.Mounts];
            mToolDetails=new Tuple<RToolInfoPanel,BitmapSource>[mTotalMounts.Count];
            AddImage();
        }
        #endregion
    }

    /// <summary>
    /// Mini Setup  Sheet
    /// </summary>
    class MiniSetupSheet : RDialog
    {
        readonly BendProgram mPgm;
        RToolInfoPanel? mToolInfo;
        int mMountNo;
        bool mRunPgmOnExit;
        #region Constructor
        /// <summary>
        /// Fixed 650×530 dialog, smaller than the full-screen SetupSheet.
        /// </summary>
        public MiniSetupSheet(BendProgram pgm):base(null, true, false, true, false, false, double.NaN, EAppState.MiniSetupSheet)
        {
            mPgm = pgm;
            Width = 650;
            Height = 530;

            ButtonBar = true;
            // Same command set as SetupSheet without the spacer slots; the back-gauge slot also
            // resolves to None when the feature is unavailable.
            mButtonBar.Cmds = [ECmd.Run, ECmd.None, ECmd.None, IsAdditionalBG, ECmd.NextTool, ECmd.PrevTool, ECmd.Cancel];
            if (AdditionalBGON)
                mButtonBar.SetModal(ECmd.AdditionalBG);

            SetZIndex(mButtonBar, 2);

            mButtonBar.PWatch(Action);

            Background = RBrushes.DlgBgrd;

            Caption = "Program Setup Sheet".X() + "  •  " + pgm.Name;
            AddUI();


        }
        #endregion
        #region Additional Bend Gauge
        /// <summary>
        /// Shared by both sheets so the toggle button is only offered when the parameters allow it.
        /// </summary>
        public static ECmd IsAdditionalBG
        {
            get
            {
                if (!Parameters.IsAdditionalBGAvailable)
                    return ECmd.None;
                return ECmd.AdditionalBG;
            }
        }
        #endregion
        #region Event Handling
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Launched with option -1, after the base close has completed.
            if (mRunPgmOnExit)
                PgmRunner.Run(RA.MainWin, mPgm, -1);
            mButtonBar.PUnwatch(Action);
        }
    

        void Action(object? e, ERAProp prop)
        {
            switch (mButtonBar.ClickedCmd)
            {
                case ECmd.Cancel:
                    mPgm.Checkin();
                    Close();
                    break;
                case ECmd.AdditionalBG:
                    AdditionalBGON = !AdditionalBGON;
                    break;
                case ECmd.NextTool:
                    // With 4 mounts, Next from 3 gives 0, and Prev from 0 gives (0-1+4)%4 = 3.
                    // Mounts come from the first step only.
                    mMountNo = (mMountNo + 1) % mPgm.Steps[0].Mounts.Length;
                    AddToolInfo();
                    break;
                case ECmd.PrevTool:
                    mMountNo = (mMountNo - 1 + mPgm.Steps[0].Mounts.Length) % mPgm.Steps[0].Mounts.Length;
                    AddToolInfo();
                    break;
                case ECmd.Run:
                    if (!mPgm.SetupChangedSinceLastRun(true) || PromptBox.AskYesNo(this, "APROGRAM HAS BEEN CHANGED (SINCE LAST RUN).\nAre you sure to Run the Program?"))
                    {
                        mRunPgmOnExit = true;
                        Close();
                    }
                    break;
            }

        }
        #endregion
        #region AddUI

        void AddUI()
        {
            // The first step supplies the punch, die and holders shown. The maximum bend length is
            // taken over all steps, and a missing holder shows as "-".
            var bs = mPgm.Steps.First();
            var val = new KeyValuePair<string, string>[]
            {
            new KeyValuePair<string, string>("Bend Count".X(),mPgm.Count.ToString()),
            new KeyValuePair<string, string>("Material".X(), $"{mPgm.MatlName} {mPgm.Thickness.ToSWithUnit()}"),
            new KeyValuePair<string, string>("Maximum Bend Length".X(), mPgm.Steps.Max(a=>a.BendLength).ToSWithUnit()),
            new KeyValuePair<string, string>("Punch Type".X(),bs.Punch.Name),
            new KeyValuePair<string, string>("Die Type".X(), bs.Die.Name),
            new KeyValuePair<string, string>("Punch Holder".X(), bs.PunchHolders.FirstOrDefault()?.Name??"-"),
            new KeyValuePair<string, string>("Die Holder".X(), bs.DieHolders.FirstOrDefault()?.Name??"-"),
            };

            var info = new RKVPair(val, 470, 255, null, null, 17, 17, null, RBrushes.HighlightValueText) { Top = 65 };
            Children.Add(info);

            // Centers the 470-wide table on XCenterPos.
            info.Left = info.XCenterPos - 470 / 2.0;

            AddToolInfo();
        }

        /// <summary>
        /// Replaces the current tool panel with one for mMountNo, placed at a fixed position below
        /// the info table.
        /// </summary>
        void AddToolInfo()
        {
            Children.Remove(mToolInfo);

            mToolInfo = new RToolInfoPanel(mPgm.Steps[0].Mounts[mMountNo], true, 485, 75, 165, 120, -10);
            Children.Add(mToolInfo);
            mToolInfo.Left = 25+20+5;
            mToolInfo.Top = 330;
        }

        #endregion
        #region Additional Manual BG
        /// <summary>
        /// Flips the AdditionalBG modal state on the given bar, stores the new state in
        /// PressBrake.IsManualBGAdded and returns it. Both AdditionalBGON setters pass the result
        /// to Parameters.UpdateAdditionalBGStatus.
        /// </summary>
        public static bool UpdateManualBGUI(VerticalToolbar vBar)
        {
            if (vBar.IsModal(ECmd.AdditionalBG)) vBar.ClearModal(ECmd.AdditionalBG);
            else vBar.SetModal(ECmd.AdditionalBG);

            PressBrake.IsManualBGAdded = vBar.IsModal(ECmd.AdditionalBG);
            return PressBrake.IsManualBGAdded;
        }
        bool AdditionalBGON
        {
            get
            {
                return PressBrake.IsManualBGAdded;
            }
            set
            {
                Parameters.UpdateAdditionalBGStatus(UpdateManualBGUI(mButtonBar));
            }
        }

        #endregion
    }

    /// <summary>
    /// Runs and edits only the program's first step. SetCurrentBend is empty, so the runner stays
    /// on that step.
    /// </summary>
    sealed class SingleBendRunner : PgmRunner
    {
        ECmd[]? mCmds;
        BendStepEditor? mEditor;
        bool mIsInPause;
        public SingleBendRunner(BendProgram pgm) : base(pgm)
        {
            mAlwaysSave = true;
            // Options are shown for the runner's lifetime and hidden again in OnClosed.
            OptionsDlg.ShowOptions();
        }

        /// <summary>
        /// The command array is built on first access and reused afterwards.
        /// </summary>
        protected override ECmd[] Cmds => mCmds ??=
        [
            ECmd.Settings,
            ECmd.Jog,
            ECmd.None,
            ECmd.Corrections,
            ECmd.EditCycle,
            ECmd.Trace,
            ECmd.Trigger,
            ECmd.Numeric,
            ECmd.None,
            ECmd.Done,
        ];
        protected override void Action(ECmd cmd)
        {
            // Commits pending editor edits before the base class handles the command.
            mEditor?.Commit();
            // While Corrections, EditCycle or Settings is being handled, OnValueChanged does not
            // call Stop. The flag is reset at the end of this method.
            mIsInPause = cmd == ECmd.Corrections || cmd == ECmd.EditCycle || cmd == ECmd.Settings;
            base.Action(cmd);
            switch (cmd)
            {
                case ECmd.Jog:
                    // For Jog, the runner stops and aborts the step, runs the jog panel for step
                    // 0, restores run mode, stops again, and reloads the bend.
                    Stop();
                    mRTBrake.AbortCurrentBendStep();
                    AxisJogPanel.Run(this, mPgm[0]);
                    SetMode(sRunMode);
                    Stop();
                    LoadCurrentBend(true);
                    break;

                case ECmd.Corrections:
                    mEditor?.RefreshUI();
                    break;

                case ECmd.Settings:
                    Pause();
                    var (needReloadPgm, needRedrawBend, hasBendChanged, needRedrawDetailPanel) = RA.RunSettingsPage(this, mPgm);
                    // Only a reload request marks the mounts dirty and reloads the title, program
                    // and bend. The editor is refreshed only if another flag is also set.
                    if (needReloadPgm)
                    {
                        ((PgmDirect)mPgm).MountDirty();
                        RefreshTitle();
                        LoadCurrentPgm();
                        LoadCurrentBend(true);
                        if (needRedrawBend || hasBendChanged || needRedrawDetailPanel)
                            mEditor?.RefreshUI();

                        RedrawDetailPanel();
                    }
                    Resume();
                    break;
            }
            mIsInPause = false;
        }

        protected override void ConnectNumericEdit()
        {
            base.ConnectNumericEdit();
            // The step editor is hidden while the numeric edit is shown.
            if (mEditor is not null)
                mEditor.Visibility = Visibility.Hidden;
        }

        protected override void ConnectPgmInfoPanel()
        {
            base.ConnectPgmInfoPanel();
            // The editor is created once and fills the space between the info panel and the button
            // bar, bound to step 0; later calls only show it again.
            if (mEditor is null)
            {


                mEditor = new BendStepEditor(
                    mButtonBar.Left - mInfoRight,
                    UILib.ScreenSize.Item2 - 80,
                    this,
                    false)
                {
                    Left = mInfoRight + 10,
                    Top = 80,
                    Step = mPgm[0]
                };
                Children.Add(mEditor);
                mEditor.OnValChanged += OnValueChanged;
            }
            mEditor.Visibility = Visibility.Visible;
            mEditor.BringToFocus();
        }

        protected override void SetCurrentBend(int bendNo)
        {
        }

    

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            OptionsDlg.HideOptions();
            // Clears the last-run program record.
            PgmSettings.SetLastRunProgram(mPgm, null); //Reset after last program run
        }

        void OnValueChanged(BendSheet.E prop, object? a)
        {
            // Changes to angle, length, position, step count, radius or the Y values reload the
            // whole program; any other change reloads only the current bend.
            bool ShouldReloadProgram(BendSheet.E b)
            {
                if (b == BendSheet.E.Angle || b == BendSheet.E.Length || b == BendSheet.E.Position)
                    return true;
                if (b == BendSheet.E.StepCount || b == BendSheet.E.Radius)
                    return true;
                if (b == BendSheet.E.DirectY || b == BendSheet.E.Y1 || b == BendSheet.E.Y2)
                    return true;
                return false;
            }
            // Outside a paused command, editing a value stops the machine first.
            if (!mIsInPause)
                Stop();
            if (ShouldReloadProgram(prop))
                LoadCurrentPgm();
            LoadCurrentBend(true);
            RedrawDetailPanel();
        }
    }

   sealed class Toast : Window
   {
        #region Vars/Constructor
        const double TextSize = 25.0, MarginGap = 20.0;
        /// <summary>
        /// The open toast, if any; Kill closes it and clears this field.
        /// </summary>
        static Toast? sIt;

        readonly FormattedText mTextUI;

        Toast(string msg)
        {
            // Registers this window as the current toast so a later Kill can close it.
            sIt = this;
            Topmost = true;
            Owner = RA.MainWin;
            ShowInTaskbar = false;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Brushes.Transparent;
            AllowsTransparency = true;
            mTextUI = UI.MakeText(msg, TextSize, null, RBrushes.ToastText, TextAlignment.Center); 


            // The window is sized to the text plus a 20-pixel margin.
            Width = mTextUI.Width + MarginGap;
            Height = mTextUI.Height + MarginGap;
        }
        #endregion

        #region Events
        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(RBrushes.ToastBgrd, null, new Rect(0, 0, Width, Height));
            // With centered text alignment, x is the text's center, so the text sits in the middle
            // horizontally and vertically.
            dc.DrawText(mTextUI, new Point(Width / 2, Height / 2 - mTextUI.Height / 2));
        }
        #endregion

        #region Static Functions
        /// <summary>
        /// Shows the message for 2000 ms, then calls Kill.
        /// </summary>
        public static async void Error(string msg)
        {
            Kill();
            var it = new Toast(msg);
            it.Show();
            await System.Threading.Tasks.Task.Delay(2000);
            Kill();
        }
        /// <summary>
        /// The toast stays open until Kill runs. Nothing is shown when msg is null or RA.Testing is
        /// set, but any existing toast is still closed first.
        /// </summary>
        public static void Show(string msg, params object[] args)
        {
            Kill();
            if (msg == null)        return;
            if (RA.Testing)         return;
            
            var it = new Toast(string.Format(msg, args)); 
             
            it.Show(); 
        }
        public static void Kill()
        {
            if (sIt != null)
            {
                sIt.Close();
                sIt = null;
            }
        }
        #endregion




   }
}
