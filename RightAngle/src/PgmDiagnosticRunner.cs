/*
 * Runs a bend program with an RStatus panel in the content area instead of a part view. It records
 * the program and setup as the last run and does nothing on bend changes.
 */
using Flux.API;
using System;

namespace RightAngle {
  class PgmDiagnosticRunner : PgmRunner {
    public PgmDiagnosticRunner(BendProgram pgm, BendSetup setup) : base(pgm) {
      PgmSettings.SetLastRunProgram(pgm, setup);
    }
    RStatus mIOStatus;
    protected override void ConnectNumericEdit() {
      base.ConnectNumericEdit();
      if(mIOStatus != null) mIOStatus.Visibility = System.Windows.Visibility.Hidden;
    }
    protected override void OnClosed(EventArgs e) {
      base.OnClosed(e);
    }
    protected override void ConnectPgmInfoPanel() {
      base.ConnectPgmInfoPanel();
      // The status panel is created once, on the first switch to the info panel, and reused
      // afterwards.
      if(mIOStatus == null) {
        mIOStatus = new RStatus(ContentWidth, ContentHeight) {
          Left = ContentLeft, Top = ContentTop
        };
        Children.Add(mIOStatus);
      }
      mIOStatus.Visibility = System.Windows.Visibility.Visible;
      mIOStatus.InvalidateVisual();
    }
    /// <summary>
    /// Left empty, so changing the current bend updates no view here.
    /// </summary>
    protected override void SetCurrentBend(int bendNo) {
    }
  }

}
