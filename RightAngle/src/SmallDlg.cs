/*
 * Small dialogs built on RDialog. SmallDlg is a compact inline editor: a text box followed by done
 * and cancel icons. The mouse-up position picks the result, and an overridable IsValid gates
 * acceptance. FileRenameDlg uses it to give a file a new base name, checking the characters and
 * name collisions, then copying and deleting the file. SelectSetup lists runs of consecutive
 * operations that share a setup number as buttons and reports the chosen index, or -1 when
 * cancelled.
 */
using System.Windows.Controls;
using System.Windows;
using Petrel;
using Flux.API;
using System;
using static RightAngle.ResUtils;
using System.Windows.Input;
using System.Linq;
using System.Collections.Generic;
using System.IO;

namespace RightAngle {
  internal class SmallDlg : RDialog {
    #region Constructors
    /// <summary>
    /// The base call gives the main window as parent, closes on outside click, sets an owner and
    /// pushes the SmallDlg state; no parent masking is requested.
    /// </summary>
    public SmallDlg(string text, Point point) : base(null, false, true, true, state: EAppState.SmallDlg) {
      WindowStartupLocation = WindowStartupLocation.Manual;
      Background = RBrushes.DlgBgrd;
      BorderThickness = RBorderThickness;
      var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10) };
      // The StackPanel replaces the base canvas as Content, so RDialog's caption strip and
      // separator lines are not shown here.
      Content = panel;
      SizeToContent = SizeToContent.WidthAndHeight;
      panel.Children.Add(mTextBox = new RTextBox(200, UILib.MonospacedFont, 20) { Text = text, Owner = this });
      mTextBox.Margin = new Thickness(0, 0, 10, 0);
      panel.Children.Add(new Image() { Source = GetImage("VerySmallDone.png"), Width = 30, Height = 30, Margin = new Thickness(0, 0, 10, 0) });
      panel.Children.Add(new Image() { Source = GetImage("VerySmallCancel.png"), Width = 30, Height = 30 });
      Width = 290;
      Height = 48;
      Loaded += OnLoaded;
    }

    #endregion

    #region Properties
    public string Text => mTextBox.Text;
    public virtual bool IsValid => true;
    #endregion

    #region Overrides and events
    void OnLoaded(object sender, RoutedEventArgs e) {
      UILib.DoAfter(0, () => {
        mTextBox.Focus();
      });
    }

    protected override void OnMouseUp(MouseButtonEventArgs e) {
      base.OnMouseUp(e);
      var pos = e.GetPosition(this);
      // Hit-tests by x alone against the panel layout: 10 margin, text box, 10 gap, 30-wide done
      // icon, 10 gap, cancel icon. With a 200-wide text box, x over 245 cancels, x from 216 to 245
      // accepts, and anything left of that does nothing.
      if(pos.X > mTextBox.ActualWidth + 45)
        DialogResult = false;
      else if(pos.X > mTextBox.ActualWidth + 15) {
        // Invalid input keeps the dialog open, leaving DialogResult unset.
        if(!IsValid)
          return;
        DialogResult = true;
      }
    }
    #endregion

    #region Member variables
    protected RTextBox mTextBox;
    #endregion
  }

  internal class FileRenameDlg : SmallDlg {
    #region Constructors
    public FileRenameDlg(string fileName, Point point) : base(Path.GetFileNameWithoutExtension(fileName), point) { mFileName = fileName; }

    #endregion

    #region Properties
    /// <summary>
    /// Keeps the folder and the original extension and swaps only the base name; for example,
    /// C:\a\b.txt with text "c" gives C:\a\c.txt.
    /// </summary>
    public string FileName => Path.ChangeExtension(Path.Combine(Path.GetDirectoryName(mFileName), mTextBox.Text), Path.GetExtension(mFileName));
    public override bool IsValid {
      get {
        if(mTextBox.Text.IsBlank())
          return false;
        // A dot is also rejected, so the user cannot change the extension.
        if(mTextBox.Text.Any(a => ".$:\\/?\"<>|*".Contains(a))) {
          Toast.Error(666.X() + " $:\\/?.\"<>|* ");
          return false;
        }
        if(FileName.IsFile()) {
          Toast.Error(667.X());
          return false;
        }
        return true;
      }
    }
    #endregion

    #region Overrides and events
    protected override void OnMouseUp(MouseButtonEventArgs e) {
      base.OnMouseUp(e);
      // Setting DialogResult to true in the base handler closes the dialog; the copy then delete
      // below runs only on that accepted path.
      if(DialogResult.GetValueOrDefault()) {
        var fileName = FileName;
        // Checked again here because IsValid ran before DialogResult was set.
        if(File.Exists(fileName))
          return;
        try {
          File.Copy(mFileName, fileName);
          File.Delete(mFileName);
        }
        catch(Exception err) { Toast.Error(err.Message); }
      }
    }

    #endregion

    #region Member variables
    readonly string mFileName;
    #endregion
  }

  /// <summary>
  /// 重複MAクリップの削除のため補正セットアップを選択する
  /// </summary>
  internal class SelectSetup : RDialog {
    #region Constructors
    public SelectSetup(List<Tuple<int, int, int>> range) : base(null, true, false, true, false, true) {
      Caption = 317.X();
      Background = RBrushes.DlgBgrd;
      Width = 340;
      // Each option takes 48 units of height plus a fixed 206. For example, two ranges give a
      // height of 302, buttons at tops 128 and 176, and Cancel at 244.
      Height = range.Count * 48 + 206;
      Children.Add(new RLabel(318.X(), 100) { Left = 15, Top = 50 });
      Children.Add(new RLabel(319.X(), 100) { Left = 15, Top = 78 });
      var number = 1;
      mOptions = new RButton[range.Count];
      for(int i = 0; i < range.Count; i++) {
        var (fStart, fEnd, bSetup) = range[i];
        var j = i;
        var itemText = $"{number}   •   ";
        // Sequence numbers are zero-based, so 1 is added for display; a single-operation run shows
        // one number, otherwise a range.
        if(fStart == fEnd)
          itemText += 320.X(fStart + 1);
        else
          itemText += String.Format(321.X(), fStart + 1, fEnd + 1);
        Children.Add(mOptions[i] = MakeButton(itemText, 20, i * 48 + 128, 300));
        mOptions[i].PWatch(Select);
        // The Tag holds the zero-based option index that Select reads back.
        mOptions[i].Tag = j;
        number++;
      }
      Children.Add(mCancel = MakeButton(300.X(), 20, range.Count * 48 + 148, 300));
      mCancel.PWatch(Cancel);
    }
    #endregion

    #region Properties
    public int Selected {
      get;
      private set;
    } = -1;
    #endregion

    #region Public functions
    /// <summary>
    /// 等価なMAクリップのグループごとにセットアップ番号を出力する。複数グループある場合は重複MAと見なす
    /// </summary>
    public static List<Tuple<int, int, int>> GetOptions(BendTech tech) {
      var rtn = new List<Tuple<int, int, int>>();
      // Only operations with CanProcess are grouped, so a run may skip sequence numbers that
      // cannot be processed.
      var fOps = tech.Ops.Where(a => a.CanProcess).ToList();
      if(fOps.Count == 0)
        return rtn;
      var fStart = fOps.First().SeqNo;
      var fEnd = fOps.First().SeqNo;
      var fSetup = fOps.First().SetupNo;
      for(int i = 1; i < fOps.Count; i++) {
        var op = fOps[i];
        var bSetup = op.SetupNo;
        // A change of setup number closes the current run as (first seq, last seq, setup). For
        // example, setups 1, 1, 2 at seqs 0, 1, 2 give (0, 1, 1) when i is 2.
        if(bSetup != fSetup) {
          rtn.Add(Tuple.Create(fStart, fEnd, fSetup));
          fSetup = bSetup;
          fStart = op.SeqNo;
        }
        fEnd = op.SeqNo;
      }
      // The last run is added only when NCCount differs from the number of runs collected so far.
      if(tech.NCCount != rtn.Count)
        rtn.Add(Tuple.Create(fStart, fEnd, fSetup));
      return rtn;
    }

    /// <summary>
    /// 重複MAを選択する。重複がない場合は0:オリジナルを返す
    /// </summary>
    public static int Select(BendProgram pgm) {
      var dlg = new SelectSetup(GetOptions(pgm.Part.BendTech));
      // Runs modally, so Selected is final once ShowDialog returns.
      dlg.ShowDialog();
      return dlg.Selected;
    }
    #endregion

    #region Overrides and events
    protected override void OnClosed(EventArgs e) {
      base.OnClosed(e);
      mCancel.PUnwatch(Cancel);
      // Removes the handlers registered in the constructor from every button.
      mOptions.ForEach(a => a.PUnwatch(Select));
    }

    void Select(object o, ERAProp prop) {
      var b = o as RButton;
      Selected = (int)b.Tag;
      Close();
    }

    void Cancel(object o, ERAProp prop) => Close();
    #endregion

    #region Member variables
    readonly RButton mCancel;
    readonly RButton[] mOptions;
    #endregion

    #region Helper functions
    static RButton MakeButton(string text, int left, int top, int width) {
      var b = new RButton(ERTag.RawText, minWidth: width, fontFamily: UILib.BigFont, fontSize: 22) { Text = text, Left = left, Top = top};
      return b;
    }
    #endregion
  }
}
