/*
 * Draws a vertical list of options as radio buttons, one row every Pitch units, with an optional
 * line of small-font aux text under each option. A press maps its Y position to a row. A disabled
 * row shows its stored error as a toast; any other row becomes Selection, which fires a Selection
 * notification to PWatch handlers. Formatted texts are cached in arrays: Dirty drops them, and
 * OnRender then calls Regenerate to rebuild them and resize the control.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using static RightAngle.StringExtensions;
using static RightAngle.DoubleExtensions;
using static RightAngle.StringResources;

namespace RightAngle
{
  internal sealed class Radiobutton : RControl
  {
    private const int RMargin = 5;
    private const int TextSize = 21;
    private const int AuxTextSize = 13;
    private string[]? mAuxText;
    private Typeface? mAuxTypeFace;
    private double mMaxAuxWidth = double.MinValue;
    private int mDotMargin = 2;

    private int mPitch;
    private int mSelection;
    private Brush mDotBrush = RBrushes.DotBrush;
    private Brush mDotBgrdBrush = RBrushes.TextBoxBgrd;
    /// <summary>
    /// Keys are the indexes of disabled options; values are the messages shown when one of them is
    /// pressed.
    /// </summary>
    private readonly Dictionary<int, string> mDisabled = new();
    private RAPropChangedHandler? mPropChangedHandler;

    private readonly string[] mOptions;
    private FormattedText[]? mTextUI;
    private FormattedText[]? mAuxTextUI;

    public Radiobutton(params string[] options)
    {
      mOptions = options;
      FontFamily = UILib.BigFont;
      Regenerate();
    }

    public string[]?  AuxText    { set { mAuxText = value; RegenerateAuxText(); } }
    public double     MaxAuxWidth => mMaxAuxWidth;

    public int DotMargin
    {
      get => mDotMargin;
      set => mDotMargin = value;
    }

    public int Pitch
    {
      get
      {
        // Computed once from the font: a line height of 28 gives 28 + 10 = 38. Dirty does not
        // reset it, so a later font change keeps the old pitch unless Pitch is set.
        if (mPitch == 0)
          mPitch = (int)FontFamily.GetHeight(TextSize) + RMargin * 2;
        return mPitch;
      }
      set => mPitch = value;
    }

    public int Selection
    {
      get => mSelection;
      set
      {
        // There is no equality or range check, so each assignment fires Selection, even for the
        // current index.
        mSelection = value;
        PFire(ERAProp.Selection);
        InvalidateVisual();
      }
    }

    public FontFamily TextFont
    {
      get => FontFamily;
      set
      {
        FontFamily = value;
        Dirty();
      }
    }

    public Brush DotBrush
    {
      get => mDotBrush;
      set
      {
        mDotBrush = value;
        InvalidateVisual();
      }
    }

    public Brush DotBgrdBrush
    {
      get => mDotBgrdBrush;
      set
      {
        mDotBgrdBrush = value;
        InvalidateVisual();
      }
    }

    public bool IsChoiceEnabled(int choice) => !mDisabled.ContainsKey(choice);

    public void DisableChoice(int n, string error)
    {
      mDisabled[n] = error;
      Dirty();
    }

    public void DisableAll(string? error = null)
    {
      for (int i = 0; i < mOptions.Length; i++)
        mDisabled[i] = error ?? X(ECommonStr.Invalid);
      Dirty();
    }

    public void EnableChoice(int n)
    {
      mDisabled.Remove(n);
      Dirty();
    }

    public void EnableAll()
    {
      mDisabled.Clear();
      Dirty();
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
      Point pos = e.GetPosition(this);
      // With Pitch 38, a press at Y = 80 gives row 2.
      int idx = (int)(pos.Y / Pitch);

      if (idx >= 0 && idx < mOptions.Length)
      {
        if (mDisabled.TryGetValue(idx, out string? error))
        {
          Toast.Error(error);
          return;
        }

        Selection = idx;
        InvalidateVisual();
      }
    }

    protected override void OnRender(DrawingContext dc)
    {
      if (mTextUI == null)
        Regenerate();

      // sz is the outer circle's radius and dz the inner dot's. A line height of 28 with DotMargin
      // 2 gives 14 and 12, and both circles share the centre (sz, y + sz).
      int sz = (int)FontFamily.GetHeight(TextSize)/2;
      int dz = sz - DotMargin;

      for (int i = 0; i < mOptions.Length; i++)
      {
        // The 5 equals RMargin, the top gap of each row.
        int y = i * Pitch + 5;
        bool en = mDisabled.ContainsKey(i) ? false : true;
        dc.DrawEllipse(en ? DotBgrdBrush : RBrushes.ReadOnlyRadioBtn, RPens.Border, new Point(sz, y + sz), sz, sz);
        if (i == mSelection)
          dc.DrawEllipse(DotBrush, null, new Point(dz + DotMargin, y + dz + DotMargin), dz, dz);

        dc.DrawText(mTextUI[i], new Point(2 * sz + 10, y));
        if (mAuxText != null)
          dc.DrawText(mAuxTextUI[i], Geo.Pt(2 * sz + 10, y + 2 * sz));
      }
    }

    private void Dirty()
    {
      mAuxTextUI = null;
      mTextUI = null;
      InvalidateVisual();
    }

    private void Regenerate()
    {
      mTextUI = new FormattedText[mOptions.Length];
      var tf = FontFamily.GetNormalTypeface();
      // Here sz is a full row: the line height plus both margins. It is also the space reserved to
      // the left of the text.
      int sz = (int)FontFamily.GetHeight(TextSize) + 2 * RMargin;
      Width = sz;
      Height = 0;

      for (int i = 0; i < mOptions.Length; i++)
      {
        bool en = mDisabled.ContainsKey(i) ? false : true;
        mTextUI[i] = UI.MakeText(mOptions[i], TextSize, tf, en ? RBrushes.Text : RBrushes.ReadOnlyText);
        Width = Math.Max(Width, sz + mTextUI[i].Width);
      }

      // Three options with Pitch 38 and sz 38 give 2 × 38 + 5 + 38 = 119.
      Height = (mOptions.Length - 1) * Pitch + RMargin + sz;
      RegenerateAuxText();
    }

    private void RegenerateAuxText()
    {
      if (mAuxText != null)
      {
        mAuxTextUI = new FormattedText[mOptions.Length];
        for (int i = 0; i < mOptions.Length; i++)
        {
          // mAuxText is indexed per option, so it needs at least as many entries as there are
          // options. mMaxAuxWidth only ever grows.
          mAuxTextUI[i] = UI.MakeText(mAuxText[i], AuxTextSize, AuxTypeFace, null);
          if (mMaxAuxWidth < mAuxTextUI[i].Width)
            mMaxAuxWidth = mAuxTextUI[i].Width;
        }
      }
    }
    public void PWatch(RAPropChangedHandler handler, [CallerFilePath] string file = default!, [CallerLineNumber] int line = default!)
    {
      RA.PWatch(ref mPropChangedHandler, handler, file, line);
    }
    public void PUnwatch(RAPropChangedHandler handler)
    {
      RA.PUnwatch(ref mPropChangedHandler, handler);
    }
    private void PFire(ERAProp prop) => mPropChangedHandler.Fire(this, prop);

    private Typeface AuxTypeFace => mAuxTypeFace ??= UILib.SmallFont.GetNormalTypeface();
  }
}
