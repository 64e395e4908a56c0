/*
 * Runs a bend program while showing the part in a 3D scene beside the program info panel. It keeps
 * that scene on the current bend and step. The constructor selects the NC setup, records the
 * program as the last one run, and defers moving the scene to the first step. Switching to numeric
 * edit hides the 3D panel and the pan-and-zoom control. Switching back to the info panel creates
 * both on first use and then shows them. Closing resets the UI scene.
 */
using Flux.API;
using Petrel;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RightAngle {
  class Pgm3DRunner : PgmRunner {
    readonly Part mPart;
    readonly BendTech mTech;
    internal Pgm3DRunner(BendProgram pgm, int setupNo) : base(pgm) {
      mPart = pgm.Part;
      mTech = mPart.BendTech;
      // Clears the tech's CodeDirty flag before the run starts.
      mTech.CodeDirty = false;
      mTech.SetNCIndex(setupNo, false); //ok when setupNo = 0
      PgmSettings.SetLastRunProgram(pgm, mTech.Setup);
      // Moving to the first step and resetting CurrentBend are deferred with UILib.DoAfter rather
      // than done inside the constructor.
      UILib.DoAfter(0, () => {
        mTech.GoToBending(pgm.Steps.First().SeqNo);
        CurrentBend = 0;
      });
    }
    public override int CurrentStep {
      get { return base.CurrentStep; }
      set {
        base.CurrentStep = value;
        Refresh();
      }
    }
    RPanAndZoom mPanAndZoom;
    UserControl mFXPanel;
    protected override void Action(ECmd cmd) {
      base.Action(cmd);
      if(cmd == ECmd.Display) {
        // ViewSettings receives the screen area left of the button bar, minus 60 px of height.
        var dlg = new ViewSettings(Lux.UIScene, mTech, UILib.ScreenSize.Item1 - mButtonBar.Width, UILib.ScreenSize.Item2 - 60);
        dlg.Show();
      }
    }
    protected override void ConnectNumericEdit() {
      base.ConnectNumericEdit();
      if(mPanAndZoom != null) mPanAndZoom.Visibility = Visibility.Hidden;
      if(mFXPanel != null) mFXPanel.Visibility = Visibility.Hidden;
    }
    protected override void ConnectPgmInfoPanel() {
      base.ConnectPgmInfoPanel();
      if(mFXPanel == null) {
        mFXPanel = UILib.CreateVisibleLuxPanel();
        var editor = new PartEditor(mPart, PartEditor.ESkin.NoButtonPed);
        Canvas.SetLeft(mFXPanel, ContentLeft);
        Canvas.SetTop(mFXPanel, ContentTop);
        mFXPanel.Width = ContentWidth;
        mFXPanel.Height = ContentHeight - 5;
        //We can't have two LuxScenes showing at the same time so use the main LuxScene for panning. when clicked pass scene to ViewSettings
        mPanAndZoom = new RModelViewChanger(UILib.CurrentUIScene, false) {
          Left = ContentLeft + 5, Top = UILib.ScreenSize.Item2 - 50
        };
        Children.Add(mFXPanel);
        Children.Add(mPanAndZoom);    //Must add this after we show FormX panel: z-order issue
        // Once the panel has loaded, the scene is refreshed so it shows the current bend.
        mFXPanel.Loaded += (o, e) => UILib.DoAfter(0, () => { Refresh(); });
      }
      mPanAndZoom.Visibility = Visibility.Visible;
      mFXPanel.Visibility = Visibility.Visible;
    }
    /// <summary>
    /// Masking collapses the 3D panel only outside numeric mode, where ConnectNumericEdit has
    /// already hidden it.
    /// </summary>
    protected override void MaskBgrd() { if(mFXPanel != null && !sNumericMode) mFXPanel.Visibility = Visibility.Collapsed; }
    protected override void UnmaskBgrd() { if(mFXPanel != null && !sNumericMode) mFXPanel.Visibility = Visibility.Visible; }
    protected override void SetCurrentBend(int bendNo) { mPgm.SetCurrentBend(bendNo); }
    protected override void OnClosed(EventArgs e) {
      base.OnClosed(e);
      UILib.ResetScene();
    }
    void Refresh() {
      var seqNo = mPgm[CurrentBend].SeqNo;
      // For a bumping bend, the scene goes to the fraction of bump steps done; the double cast
      // avoids integer division, so step 2 of 4 gives 0.5 rather than 0.
      if(mTech.Ops[CurrentBend].IsBumping) mTech.GoToBending(seqNo, (double)CurrentStep / mTech.Ops[CurrentBend].BumpStepCount);
      else mTech.GoToBending(seqNo);
    }
  }
}
