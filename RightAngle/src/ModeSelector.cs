/*
 * Shows a vertical column of mode names beside a rounded panel, with a round knob marking the
 * selected mode. Setting Modes sizes the control, rebuilds the texts and connection points, and
 * resets the selection to the first mode. A mouse click picks a row by its y position. A real mode
 * moves the knob, animated when allowed, and fires ERAProp.ModeChanged, while an _unused_ row
 * makes the knob wiggle and changes nothing. An animation clock is used only by the next OnRender,
 * which draws with it and then drops it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Flux.API;

namespace RightAngle;

internal class ModeSelector : RControl, INotifyRAPropChanged
{
    //Editor Modes and their libs
    private EMasterMode[] mModes;

    /// <summary>
    /// The knob centre sits KnobMargin + KnobRadius = 20 pixels from the panel's left edge and from
    /// its row's top.
    /// </summary>
    private static double KnobRadius => 17;

    //Animation
    private AnimationClock mAnimationClock;
    private PointAnimation mAnimateKnobMove;
    private PointAnimationUsingKeyFrames mWiggle;

    /// <summary>
    /// Connection points, one per mode, in the parent's coordinates because Left and Top are added.
    /// </summary>
    private readonly List<Point> mPos = new();
    private FormattedText[] mTransText = Array.Empty<FormattedText>();

    //state
    private RAPropChangedHandler mPropChangedHandler;
    private const int Gap = 12;
    private const int KnobMargin = 3;
    private const double PnlWidth = 40;
    private const double TextSize = 32;
    private const int YPitch = 50;
    private int mSelection;

    public ModeSelector()
    {
        if (CanAnimate)
        {
            InitAnimation();
        }
    }

    /// <summary>
    /// Valid only after Modes has been set to a non-empty array.
    /// </summary>
    public Point ConnectionPt => mPos[mSelection];

    public EMasterMode SelectedMode
    {
        get => mModes[mSelection];
        // Goes through the private Selection setter, which clamps the index into range.
        set => Selection = mModes.IndexOf(value);
    }

    [SuppressMessage("ReSharper", "ParameterHidesMember")]
    public EMasterMode[] Modes
    {
        set
        {
            mModes = value;
            if (mModes.Length > 0)
            {
                // Three modes give (3-1)*50 + 2*(3+17) = 140 pixels; an empty array leaves Height
                // unchanged.
                Height = (mModes.Length - 1) * YPitch + (2 * (KnobMargin + KnobRadius));
            }
            
            Regenerate();
            mSelection = 0;
        }
    }

    public void Regenerate()
    {
        // Nothing can be built until Modes is set.
        if (mModes == null) return;
        
        mPos.Clear();
        Name = ERNames.ModeSelector.ToString();
        mTransText = new FormattedText[mModes.Length];
        Width = PnlWidth + Gap;
        for (var i = 0; i < mModes.Length; ++i)
        {
            // _unused_ rows keep their slot but show no text.
            var str = mModes[i] == EMasterMode._unused_ ? "" : mModes[i].X();
            mTransText[i] = UI.MakeText(str, TextSize);
            // The connection point sits at the right end of the mode's text, level with its
            // middle; Width grows to fit the widest text.
            var x = PnlWidth + Gap + mTransText[i].Width;
            var y = (YPitch * i) +  (mTransText[i].Height/2);
            mPos.Add(new Point(x + Left, y + Top + KnobMargin));
            if (Width < x)
            {
                Width = x;
            }
        }
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRoundedRectangle(RBrushes.ModeSelector, null, new Rect(0, 0, PnlWidth, Height), 20, 20);
        var r = KnobRadius;
        var left = KnobMargin + r;

        // The base centre follows mSelection; when a clock is present it drives the centre
        // instead, or adds to it in the case of the additive wiggle.
        dc.DrawEllipse(RBrushes.CtrlBgrd, null, new Point(left, left + (mSelection * YPitch)), mAnimationClock, r, null, r, null);

        for (var i = 0; i < mTransText.Length; ++i)
        {
            dc.DrawText(mTransText[i], new Point(PnlWidth + Gap, YPitch * i));
        }
        mAnimationClock = null; //always need to recreate it
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        // Each 50-pixel band is one row, so y = 120 selects row 2.
        var selection = (int)(e.GetPosition(this).Y / YPitch);
        if (!selection.Between(0, mModes.Length - 1))
        {
            return;
        }

        if (selection == mSelection) //get out fast
        {
            return;
        }                

        // Clicking a placeholder row keeps the current selection and fires nothing.
        if (mModes[selection] == EMasterMode._unused_)
        {
            Wiggle();
        }
        else
        {
            // Built from the old index before mSelection changes, so the knob slides from the old
            // row to the new one.
            AnimateSelectionDot(mSelection, selection);
            mSelection = selection;
            PFire(ERAProp.ModeChanged);
        }
        InvalidateVisual();
    }
    
    protected override void UILibPropertyChanged(object sender, ERAProp prop)
    {
        // Texts are pre-formatted, so a change of font size or language requires them to be
        // rebuilt.
        if (prop is ERAProp.BigFont or ERAProp.Language)
        {
            Regenerate();
        }
    }

    private int Selection
    {
        set
        {
            if (mSelection == value)
            {
                return;
            }
            // Out-of-range indexes snap to the first or last mode.
            mSelection = value.Clamp(0, mModes.Length - 1);
        }
    }

    private void AnimateSelectionDot(int from, int to)
    {
        if (!CanAnimate) return;

        // 3 is KnobMargin, so these From and To points match the static centre drawn in OnRender.
        var r = 3 + KnobRadius;
        mAnimateKnobMove.To = new Point(r, (to * YPitch) + r);
        mAnimateKnobMove.From = new Point(r, (from * YPitch) + r);
        mAnimationClock = mAnimateKnobMove.CreateClock();
    }
    
    private void InitAnimation()
    {
        //wiggle
        mWiggle = new PointAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromSeconds(0.1),
            RepeatBehavior = new RepeatBehavior(3),
        };
        // Additive x offsets of -2, 2 and 0 pixels shake the knob around its current centre and
        // end where it began; the shake runs three times at 0.1 seconds each.
        mWiggle.KeyFrames.Add(new LinearPointKeyFrame(new Point(-2, 0)));
        mWiggle.KeyFrames.Add(new LinearPointKeyFrame(new Point(2, 0)));
        mWiggle.KeyFrames.Add(new LinearPointKeyFrame(new Point(0, 0)));
        mWiggle.IsAdditive = true;

        // The move takes 0.15 seconds; its From and To are set for each move in
        // AnimateSelectionDot.
        mAnimateKnobMove = new PointAnimation { Duration = TimeSpan.FromSeconds(0.15) };
    }

    private void Wiggle()
    {
        // Without animation, a placeholder click only repaints.
        if (!CanAnimate) return;

        mAnimationClock = mWiggle.CreateClock();
    }

    public void PWatch(RAPropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) => RA.PWatch(ref mPropChangedHandler, handler, file, line);
    public void PUnwatch(RAPropChangedHandler handler) => RA.PUnwatch(ref mPropChangedHandler, handler);
    public void PFire(ERAProp prop) => mPropChangedHandler.Fire(this, prop);
}
