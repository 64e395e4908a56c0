/*
 * Draws a live read-out grid with one row per axis and per extra item and one column per ELiveInfo
 * value. Header labels sit above the grid, optional unit legends sit at the right, and a blinking
 * dot and a status message sit at the bottom. Values come from ILiveInfo on every render, while
 * the label, caption and unit texts are formatted once and reused. OnRender also records each
 * row's Correction cell in mClickTargets. OnMouseDown hit-tests those cells, stores the clicked
 * name and the cell's corner, and fires ERAProp.Click so watchers can read LastClicked and
 * LastClickedLocation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace RightAngle;

internal class LiveAxisPanel : RControl, INotifyRAPropChanged
{
    //View
    private readonly Tuple<string, Rect>[] mClickTargets;
    private string mLastClicked;
    private Point mLastClickedLocation;
    private RAPropChangedHandler mPropChangedHandler;
    /// <summary>
    /// Column and row pitch; boxes are one pixel smaller (149 by 29), which leaves a one-pixel seam
    /// between neighbours.
    /// </summary>
    private const int CX = 150;
    private const int CY = 30;

    internal const int BoxWidth = 149;
    internal const int BoxHeight = 29;
    /// <summary>
    /// Static, so the blinking dot's phase is shared by every panel instance.
    /// </summary>
    private static int sFrameNo;
    private readonly ILiveInfo mInfo;
    /// <summary>
    /// Shifts the whole grid right and down to make room for row captions and header labels;
    /// OnMouseDown applies the same offsets to map clicks.
    /// </summary>
    private readonly TranslateTransform mTranslateXfm = new(140, 35);
    private FormattedText[] mLabelsUI;
    private FormattedText[] mCaptionsUI;
    private FormattedText[] mExtrasUI;
    private readonly ELiveAxis[] mExtras;
    private readonly Axis[] mAxes;
    private readonly ELiveInfo[] mLabels;
    private readonly Typeface mNumberTF = UILib.MonospacedFont.GetNormalTypeface();
    private readonly Dictionary<EMeasure, FormattedText> mUnitLabels = new ();
   
    public LiveAxisPanel(ILiveInfo info, Axis[] axisNames, ELiveAxis[] extras, double width, double height)
    {
        Width = width;
        Height = height;
        mAxes = axisNames;
        // Every ELiveInfo value becomes a column, in declaration order; OnRender treats
        // (int)ELiveInfo.Correction as a column index, so the enum values must run 0, 1, 2 and so
        // on.
        mLabels = Enum.GetValues<ELiveInfo>().ToArray();
        mExtras = extras;
        mInfo = info;
        // A frozen transform cannot change and can be pushed on every render without change
        // tracking.
        mTranslateXfm.Freeze();
        Regenerate();
        // Axis slots come first, so extra i lives at index i plus mAxes.Length.
        mClickTargets = new Tuple<string, Rect>[mExtras.Length + mAxes.Length];
    }

    public string LastClicked => mLastClicked;

    public Point LastClickedLocation => mLastClickedLocation;

    public void PWatch(RAPropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) => RA.PWatch(ref mPropChangedHandler, handler, file, line);
    public void PUnwatch(RAPropChangedHandler handler) => RA.PUnwatch(ref mPropChangedHandler, handler);
    public void PFire(ERAProp prop) => mPropChangedHandler.Fire(this, prop);
   
    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        var pt = e.GetPosition(this);
        pt = new Point(pt.X - mTranslateXfm.X, pt.Y - mTranslateXfm.Y); //undo the shift done in OnRender
        // The first rectangle containing the point wins; null slots (rows not yet rendered, or
        // None extras) are skipped.
        var search = mClickTargets.FirstOrDefault(a => a != null && a.Item2.Contains(pt));
        if (search != null)
        {
            mLastClicked = search.Item1;
            pt = search.Item2.TopLeft;
            pt = new Point(pt.X + mTranslateXfm.X, pt.Y + mTranslateXfm.Y); //apply the shift done in OnRender
            // The reported location is the cell's top-left corner, not the click point, converted
            // from this control's coordinates into Owner's.
            pt = TransformToAncestor(Owner).Transform(pt);
            mLastClickedLocation = pt;
            PFire(ERAProp.Click);
        }
        
        base.OnMouseDown(e);
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.PushTransform(mTranslateXfm);

        for (var i = 0; i < mLabels.Length; ++i)
        {
            // Headers are right-aligned, so each ends at x = i*150 + 145, 5 pixels inside its
            // column's right edge and 25 pixels above the first row.
            dc.DrawText(mLabelsUI[i], new Point(i * CX + CX - 5, -25));
        }

        var y = 0;
        // X just past the last column, used for unit legends; with four columns this is 4*150 + 5
        // = 605.
        var section = mLabels.Length * CX + 5;
        for (var i = 0; i < mAxes.Length; ++i)
        {
            // Axes are expected grouped by Type, because each change of type adds a 16-pixel gap:
            // rows of types A, A, B land at y = 0, 30 and 76.
            if (i > 0 && mAxes[i].Type != mAxes[i - 1].Type)
            {
                y += 16; // a second panel for a different type of axis
            }
            
            dc.DrawText(mCaptionsUI[i], new Point(-5,y+2));
            if (UILib.DisplayAllUnits)
            {
                dc.DrawText(GetText(mInfo.GetMeasure(mAxes[i].Name)), new Point(section, y + 4));
            }
            for (var j = 0; j < mLabels.Length; ++j)
            {
                var rect = new Rect(j * CX, y, BoxWidth, BoxHeight);
                dc.DrawRectangle(RBrushes.NumericBgrd, RPens.Border, rect);
                // Only the Correction column gets the edit background and a click target; the
                // other columns are display only.
                if (j == (int)ELiveInfo.Correction)
                {
                    dc.DrawRectangle(RBrushes.NumericEditBgrd, RPens.Border, rect);
                    mClickTargets[i] = Tuple.Create(mAxes[i].Name, rect);
                }
                var strValue = mInfo.GetValue(mAxes[i].Name, mLabels[j]);
                // A blank value leaves the box empty.
                if (!strValue.IsBlank())
                {
                    var ft = UI.MakeText(strValue, 19, mNumberTF, RBrushes.HighlightText, TextAlignment.Right);
                    // Right-aligned text ending 3 pixels inside the box, centred vertically on it.
                    dc.DrawText(ft, new Point(rect.Right - 3, rect.Top + rect.Height / 2 - ft.Height / 2));
                }
            }
            y += CY;
        }
            
        // Separates the extras block from the axis rows by 16 pixels.
        y += 16;
        for (var i = 0; i < mExtras.Length; ++i)
        {
            // None entries act as spacers: they take 16 pixels, draw nothing and leave their click
            // slot null.
            if (mExtras[i] == ELiveAxis.None)
            {
                y += 16; // skip a line
            }
            else
            {
                dc.DrawText(mExtrasUI[i], new Point(-5,y+2));
                if (UILib.DisplayAllUnits)
                {
                    // Extras are looked up in ILiveInfo by their enum name, the same string that
                    // is stored as the click target name.
                    dc.DrawText(GetText(mInfo.GetMeasure(mExtras[i].ToString())), new Point(section, y + 4));
                }
                for (var j = 0; j < mLabels.Length; ++j)
                {
                    var rect = new Rect(j * CX, y, BoxWidth, BoxHeight);
                    dc.DrawRectangle(RBrushes.NumericBgrd, RPens.Border, rect);
                    if (j == (int)ELiveInfo.Correction)
                    {
                        // Only force and crown get the edit background, yet every extra
                        // still registers as a click target.
                        if (mExtras[i] == ELiveAxis.Force || mExtras[i] == ELiveAxis.Crown)
                        {
                            dc.DrawRectangle(RBrushes.NumericEditBgrd, RPens.Border, rect);
                        }
                        mClickTargets[i + mAxes.Length] = Tuple.Create(mExtras[i].ToString(), rect);
                    }
                    var strValue = mInfo.GetValue(mExtras[i].ToString(), mLabels[j]);
                    if (!strValue.IsBlank())
                    {
                        var ft = UI.MakeText(strValue, 19, mNumberTF, RBrushes.HighlightText, TextAlignment.Right);
                        dc.DrawText(ft, new Point(rect.Right - 3, rect.Top + rect.Height / 2 - ft.Height / 2));
                    }
                }
                y += CY;
            }
        }

        // Pops the translation, so the dot and the status message are placed relative to the
        // control's own bottom edge.
        dc.Pop();

        // A 2 by 2 dot whose x alternates between 20 and 22 on successive renders, so it visibly
        // moves while rendering continues; its colour comes from ILiveInfo.
        dc.DrawRectangle(mInfo.GetDotColor(), null, new Rect(20 + ((sFrameNo & 1) == 0 ? 0 : 2), Height - 30, 2,2));
        var msg = mInfo.GetStatusMsg();
        if (!msg.IsBlank())
        {
            dc.DrawText(msg, mNumberTF, 15, RBrushes.Text, 25, Height - 40);
        }

        sFrameNo++;
    }

    /// <summary>
    /// Builds the header, axis caption and extra caption texts at 17 points; it runs only from the
    /// constructor, so the captions reflect the display names at that time.
    /// </summary>
    private void Regenerate()
    {
        mLabelsUI = new FormattedText[mLabels.Length];
        const int ptSize = 17;
        for (var i = 0; i < mLabels.Length; i++)
        {
            mLabelsUI[i] = UI.MakeText(mLabels[i].X(), ptSize, null, null, TextAlignment.Right);
        }
        mCaptionsUI = new FormattedText[mAxes.Length];
        for (var i = 0; i < mAxes.Length; i++)
        {
            mCaptionsUI[i] = UI.MakeText(mAxes[i].DisplayName, ptSize, null, null, TextAlignment.Right);
        }
        mExtrasUI = new FormattedText[mExtras.Length];
        for (var i = 0; i < mExtras.Length; i++)
        {
            mExtrasUI[i] = UI.MakeText(mExtras[i].X(), ptSize, null, null, TextAlignment.Right);
        }
    }
    
    
    /// <summary>
    /// Each unit legend is formatted on first use for its measure and then served from mUnitLabels.
    /// </summary>
    private FormattedText GetText(EMeasure measure)
    {
        if (mUnitLabels.TryGetValue(measure, out var ft))
        {
            return ft;
        }
        var legend = UI.GetUnitLegend(measure);
        var ret = UI.MakeText(legend, 16, null, RBrushes.UnitLabel);
        return mUnitLabels[measure] = ret;
    }
}
