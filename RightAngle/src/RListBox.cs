/*
 * Shows a scrolling list of text choices with a fixed number of visible lines and a 30-pixel
 * scroll strip on the right edge. Choices are pre-formatted into FormattedText whenever the list
 * is replaced. OnRender draws the window of lines starting at mTop, highlights the selected index,
 * and shows arrows when more lines exist above or below. Clicking a line sets Selection, which
 * fires ERAProp.Selection only when the value changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace RightAngle;

internal class RListBox : RControl, INotifyRAPropChanged
{
    //UI
    private List<string> mChoices;
    private int mSelection;
    private RAPropChangedHandler mPropChangedHandler;
    /// <summary>
    /// Index of the first visible choice.
    /// </summary>
    private int mTop;
    private readonly int mCYLine = 20;
    private readonly int mLines = 3;
    private FormattedText[] mFTText = [];
    private readonly Typeface mTF = UILib.MonospacedFont.GetNormalTypeface();

    public RListBox(int left, int top, int cx, int cy, IEnumerable<string>? choices = null)
    {
        Left = left;
        Top = top;
        Width = cx;
        mChoices = choices?.ToList() ?? [];
        // The line pitch is the font height at 22 points plus 6 pixels of padding; the field
        // defaults are replaced here.
        mCYLine = (int)UILib.MonospacedFont.GetHeight(22) + 6;
        // Only whole lines fit: cy 200 with a 32-pixel line gives 6 lines and a Height of 193.
        mLines = cy / mCYLine;
        Height = mLines * mCYLine + 1;
        Regenerate();
    }

    public List<string> Choices
    {
        // The list is returned as is; edits made through it show only after Choices is assigned
        // again, since only the setter rebuilds the texts.
        get => mChoices;
        set
        {
            mChoices = value;
            Refresh();
        }
    }

    public int Selection
    {
        get => mSelection;
        set
        {
            // There is no range check here; SelectedText guards against an index outside the list.
            if (mSelection != value)
            {
                mSelection = value;
                PFire(ERAProp.Selection);
            }
        }
    }

    public string SelectedText => mSelection.Between(0, mChoices.Count - 1) ? mChoices[mSelection] : "";

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        var pt = e.GetPosition(this);
        // The right 30 pixels form the scroll strip and never select a line.
        if (pt.X > Width - 30)
        {
            if (pt.Y < 30 && mTop > 0)
            {
                // Pages by one line less than the window so one line stays in view; with 6 lines,
                // mTop 7 goes to 2.
                mTop = Math.Max(0, mTop - (mLines - 1));
                InvalidateVisual();
            }

            if (pt.Y > Height - 30 && mTop + mLines < mChoices.Count)
            {
                // Pages downward the same way, capped so the window ends at the last choice: 10
                // choices, 6 lines and mTop 0 give min(4, 5) = 4.
                mTop = Math.Min(mChoices.Count - mLines, mTop + mLines - 1);
                InvalidateVisual();
            }

            return;
        }

        var index = (int)(pt.Y / mCYLine);
        // Clicks below the last choice are ignored.
        if (index >= 0 && index + mTop < mChoices.Count)
        {
            Selection = index + mTop;
            InvalidateVisual();
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(RBrushes.CtrlBgrd, null, new Rect(0, 0, Width, Height));

        for (var i = 0; i < mLines; i++)
        {
            var index = i + mTop;
            if (index >= 0 && index < mFTText.Length)
            {
                if (index == Selection)
                {
                    dc.DrawRectangle(RBrushes.CtrlSelBgrd, null, new Rect(1, i * mCYLine + 1, Width - 2,  mCYLine - 2));
                }

                dc.DrawText(mFTText[index], new Point(4, i * mCYLine + 2));
            }
        }

        if (mTop > 0)
        {
            dc.DrawArrow(Brushes.White, Width - 10, 5, false, 3);
        }

        if (mTop + mLines < mChoices.Count)
        {
            dc.DrawArrow(Brushes.White, Width - 10, Height - 5, true, 3);
        }
    }

    private void Refresh()
    {
        Regenerate();
        InvalidateVisual();
    }
    
    private void Regenerate()
    {
        mFTText = new FormattedText[mChoices.Count];
        for (int i = 0; i < mChoices.Count; i++)
        {
            mFTText[i] = UI.MakeText(mChoices[i], 22, mTF);
        }
    }

    public void PWatch(RAPropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) => RA.PWatch(ref mPropChangedHandler, handler, file, line);
    public void PUnwatch(RAPropChangedHandler handler) => RA.PUnwatch(ref mPropChangedHandler, handler);
    public void PFire(ERAProp prop) => mPropChangedHandler.Fire(this, prop);
}
