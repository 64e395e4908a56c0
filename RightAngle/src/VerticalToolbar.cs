/*
 * Draws a vertical column of command buttons, each an icon with a caption, and tells watchers
 * which command was clicked through the Click property notification. Setting Cmds splits the list
 * into pages that fit AvailableHeight, adding page-navigation slots and blank spacer slots at
 * Splits. Regenerate then sizes the width from the current page's captions, and OnRender paints
 * that page. Mouse down and up map a Y position to a slot: with animation the press shrinks the
 * slot and the release restores it and publishes the command, otherwise the release publishes it
 * directly. The disabled, modal and highlighted sets change how a slot is drawn or whether its
 * click is refused.
 */
namespace RightAngle;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

using Flux.API;

public class VerticalToolbar : RControl, INotifyRAPropChanged
{
    /// <summary>
    /// Height budget used by Paginate and GetCmds; NaN means unlimited, giving a single page with
    /// no spacers. It is read only when Cmds is assigned, so it must be set before Cmds to take
    /// effect.
    /// </summary>
    public double AvailableHeight { get; set; } = double.NaN;

    private ECmd mClickedCmd;

    private ECmd[] mCmds = [];

    /// <summary>
    /// One list of slots per page, including inserted PrevPage/NextPage and ECmd.None spacers; null
    /// until Cmds is first assigned.
    /// </summary>
    private List<ECmd>[] mPageCmds;

    public bool IsSeparatorReq { get; set; } = true;

    private int mCurrentPage;
    private int mTotalPage;

    private bool mMouseDownPressed;

    private DoubleAnimation mAnimation;

    private readonly HashSet<ECmd> mDisabledCmds = new HashSet<ECmd>();
    private readonly Dictionary<ECmd, string> mDisabledReasons = new Dictionary<ECmd, string>();
    /// <summary>
    /// Commands drawn with a rounded selection background in OnRender; cleared whenever Cmds is
    /// replaced.
    /// </summary>
    private readonly HashSet<ECmd> mModalCmds = new HashSet<ECmd>();
    /// <summary>
    /// Commands drawn with the "high." image variant; unlike the disabled and modal sets, this is
    /// not cleared when Cmds changes.
    /// </summary>
    private readonly HashSet<ECmd> mHighlighted = new HashSet<ECmd>();

    /// <summary>
    /// Maps each command to its icon's base file name; several commands share one icon, and
    /// GetImageName adds ".png".
    /// </summary>
    private static readonly Dictionary<ECmd, string> sImageMap = new Dictionary<ECmd, string>()
    {
        #region Commands

        { ECmd.EditBend, @"edit" },
        { ECmd.Material, @"settings" },
        { ECmd.Preview, @"3dpreview" },
        { ECmd.Done, @"done" },
        { ECmd.Cancel, @"cancel" },
        { ECmd.Fold, @"fold" },
        { ECmd.UnFold, @"unfold" },

        { ECmd.Forward, @"seqforward" },
        { ECmd.Backward, @"seqbackward" },
        { ECmd.Viewpoint, @"Camera" },
        { ECmd.Status, @"statuscheck" },
        { ECmd.NextBend, @"next" },
        { ECmd.PrevBend, @"prev" },
        { ECmd.Position, @"positiongauge" },
        { ECmd.Clamps, @"configureclamps" },
        { ECmd.DeleteFolder, @"delete" },
        { ECmd.Display, @"Camera" },
        { ECmd.Cycle, @"cycle" },
        { ECmd.Sort, @"sort" },
        { ECmd.Delete, @"delete" },
        { ECmd.ScrollUp, @"uparrow" },
        { ECmd.ScrollDown, @"downarrow" },
        { ECmd.Edit, @"edit" },
        { ECmd.Run, @"run" },
        { ECmd.NextTool, @"next" },
        { ECmd.PrevTool, @"prev" },
        { ECmd.New, @"new" },
        { ECmd.Clone, @"Clone" },

        { ECmd.Undo, @"undo" },
        { ECmd.DoneSketch, @"done" },
        { ECmd.SetBaseline, @"setbaseline" },
        { ECmd.FlipThick, @"flipthick" },
        { ECmd.UseProfile, @"run" },
        { ECmd.Library, @"backtolib" },
        { ECmd.Next, @"next" },
        { ECmd.Jog, @"dojog" },
        { ECmd.NextSetup, @"next" },
        { ECmd.PrevSetup, @"prev" },
        { ECmd.Horn, @"shoulder" },
        { ECmd.FlipTool, @"fliptool" },

        { ECmd.Corrections, @"edit" },
        { ECmd.EditCycle, @"BendCycleCurve" },
        { ECmd.Adjust, @"edit" },
        { ECmd.Yes, @"done" },
        { ECmd.No, @"cancel" },
        { ECmd.AddSet, @"plus" },
        { ECmd.RemoveSet, @"minus" },
        { ECmd.Catalog, @"catalog" },
        { ECmd.Inventory, @"inventory" },
        { ECmd.PrevPage, @"prev" },
        { ECmd.SaveDirect, @"Clone" },
        { ECmd.DoTooling, @"run" },
        { ECmd.PickFile, @"new" },
        { ECmd.Settings, @"settings" },
        { ECmd.AddStep, @"plus" },
        { ECmd.RemoveStep, @"minus" },
        { ECmd.TestGauges, @"positiongauge" },
        { ECmd.MoveUp, @"uparrow" },
        { ECmd.MoveDown, @"downarrow" },
        { ECmd.PrevStep, @"uparrow" },
        { ECmd.NextStep, @"downarrow" },
        { ECmd.Copy, @"Clone" },
        { ECmd.Add, @"plus" },
        { ECmd.Remove, @"minus" },
        { ECmd.MoveGauges, @"positiongauge" },
        { ECmd.TestBend, @"run" },
        { ECmd.Record, @"edit" },
        { ECmd.AngleAdjust, @"edit" },
        { ECmd.GaugeAdjust, @"positiongauge" },
        { ECmd.SaveFlat, @"unfold" },
        { ECmd.AutoPlace, @"positiongauge" },
        { ECmd.Save, @"export" },
        { ECmd.Open, @"import" },
        { ECmd.FlipPart, @"undo" },
        { ECmd.Retraction, @"dojog" },
        { ECmd.NextMount, @"next" },
        { ECmd.Replace, @"done" },
        { ECmd.PrevMount, @"prev" },
        { ECmd.AddMount, @"plus" },
        { ECmd.DelMount, @"minus" },
        { ECmd.More, @"more" },
        { ECmd.Previous, @"prev" },
        { ECmd.Recompute, @"bulb" },
        { ECmd.DragStation, @"dragstation" },
        { ECmd.ChangeTool, @"catalog" },
        { ECmd.Metrics, @"Measure" },
        { ECmd.Extrude, @"extrude" },
        { ECmd.MakeBox, @"makebox" },
        { ECmd.AddLength, @"plus" },
        { ECmd.Stop, @"stop" },
        { ECmd.CycleAll, @"cycleall" },
        { ECmd.Rename, @"rename" },
        { ECmd.EditMount, @"edit" },
        { ECmd.TypeIn, @"edit" },
        { ECmd.SkipBend, @"skipbend" },
        { ECmd.OK, @"done" },

        { ECmd.Organize, @"folder" },
        { ECmd.Transfer, @"clone" },

        { ECmd.NewFolder, @"folder" },
        { ECmd.SaveCopy, @"clone" },
        { ECmd.Export, @"export" },
        { ECmd.Import, @"import" },

        { ECmd.FullCatalog, @"catalog" },
        { ECmd.StepCount, @"bumpbend" },
        { ECmd.Surface, @"gaugesurf" },
        { ECmd.Flipped, @"fliptool" },
        { ECmd.MountTools, @"measure" },
        { ECmd.Apply, @"apply" },
        { ECmd.Teach, @"edit" },
        { ECmd.Deductions, @"edit" },

        { ECmd.CopyAll, @"CloneAll" },

        { ECmd.Tonnage, @"apply" },
        { ECmd.Group, @"group" },
        { ECmd.UnGroup, @"ungroup" },
        { ECmd.NextStage, @"NextStage" },
        { ECmd.DirectBend, @"plus" },
        { ECmd.DeleteBend, @"minus" },
        { ECmd.AxisTargets, @"rename" },
        { ECmd.PreBend, "prebend" },
        { ECmd.Back, "prev" },

        { ECmd.AssignSetup, "assignsetup" },
        { ECmd.Interpolate, "tuning" },
        { ECmd.Initialize, "run" },
        { ECmd.Setup, "Clone" },
        { ECmd.Update, "edit" },
        { ECmd.Search, "search2" },
        { ECmd.StopSearch, "stop" },
        { ECmd.Numeric, "numeric" },
        { ECmd.ResetY, "minus" },
        { ECmd.AngleCorrection, "AngleCorrect" },
        { ECmd.GaugeCorrection, "GaugeAdjust" },
        { ECmd.Safety, "LaserSafe" },
        { ECmd.NewSetup, "addsetup" },
        { ECmd.Light, "bulb" },
        { ECmd.ClampPunch, "clamppunch" },
        { ECmd.Balance, "bendcyclecurve" },
        { ECmd.NextPage, "more" },

        { ECmd.SaveCSV, "export" },

        { ECmd.General, "edit" },
        { ECmd.ClampDie, "clampdie" },
        { ECmd.UnClampPunch, "unclamppunch" },
        { ECmd.UnClampDie, "unclampdie" },
        { ECmd.ParkBG, "parkbg" },
        { ECmd.ManualPosZ, "dojog" },
        { ECmd.Reset, "cancel" },
        { ECmd.Table, "numeric" },
        { ECmd.EditAll, "editall" },
        { ECmd.SheetSupport, "swinglift" },

        { ECmd.JogVelocity, "dojog" },
        { ECmd.OtherAxis, "auxfuncs" },

        { ECmd.Bend, "bend" },
        { ECmd.UnBend, "unbend" },
        { ECmd.Load, "import" },
        { ECmd.Optimize, "bulb" },
        { ECmd.CancelOptimize, "cancel" },
        { ECmd.ForceDecomp, "forcedecomp" },
        { ECmd.Cold, "cold" },
        { ECmd.MuteCalcReq, "brakerequest" },
        { ECmd.ThickCalcReq, "sheet" },
        { ECmd.OilLubrication, "oil" },
        { ECmd.DeflectionComp, "crowning" },

        { ECmd.SelectAll, "SelectAll" },
        { ECmd.Link, "link" },
        { ECmd.Lock, "lock" },
        { ECmd.Unlock, "unlock" },
        { ECmd.Trace, "trace" },
        { ECmd.Trigger, "tracetrigger" },
        { ECmd.Line1, "traceline1" },
        { ECmd.Line2, "traceline2" },
        { ECmd.Increment, "jogincrement" },
        { ECmd.AdditionalBG, "additionalBG" }

        #endregion
    };

    private static readonly Typeface sTypeFace = new Typeface(UILib.BigFont, FontStyles.Normal, FontWeights.Thin, FontStretches.Normal);

    /// <summary>
    /// Slot index currently pressed and shrunk by the press animation, or -1 when nothing is
    /// pressed.
    /// </summary>
    private int mDownOption = -1;
    /// <summary>
    /// Slot index being scaled back up after release; OnRender applies the transform to it once and
    /// then resets it to -1.
    /// </summary>
    private int mAnimateUpOption = -1;

    public VerticalToolbar()
    {
        MinWidth = 85;

        if (CanAnimate)
            InitAnimation();
    }

    public ECmd ClickedCmd
    {
        get => mClickedCmd;
        set
        {
            // The notification fires on every assignment, even of the same value, so repeated
            // clicks on one command each notify watchers.
            mClickedCmd = value;
            PFire(ERAProp.Click);
        }
    }

    private int[] mSplits = [];
    public int[] Splits
    {
        get => mSplits;
        // Stored in descending order so GetCmds inserts spacers at higher indices first, leaving
        // the lower split positions unshifted.
        set => mSplits = value.OrderByDescending(a => a).ToArray();
    }

    public ECmd[] Cmds
    {
        get => mCmds;
        set
        {
            // Paginate must run before Regenerate, which reads CurrentCmds from the new pages; the
            // field is assigned rather than ClickedCmd so the reset does not fire a Click
            // notification.
            Paginate(mCmds = value);
            mDisabledCmds.Clear();
            mModalCmds.Clear();
            mClickedCmd = ECmd.None;
            Regenerate();
        }
    }

    public static string GetImageName(ECmd cmd)
    {
        var mapTo = sImageMap.TryGetValue(cmd, out var value);
        // An unmapped non-zero command falls back to "Empty.png"; a command whose numeric value is
        // zero yields an empty name.
        return mapTo ? value + ".png" : ((int)cmd != 0 ? "Empty.png" : "");
    }

    /// <summary>
    /// Returns the toolbar width needed for the captions plus one caption per command, in the same
    /// order, so OnRender can index them by slot.
    /// </summary>
    public static (double width, FormattedText[] transText) GetPossibleWidth(IEnumerable<ECmd> cmds)
    {
        var res = new List<FormattedText>();
        // Minimum width; each caption widens it to its text width plus 10, e.g. captions 62 and 38
        // wide give 72.
        var width = 50.0;

        foreach (var cmd in cmds)
        {
            var text = cmd.X();
            if (text.StartsWith("_"))
            {
                // A "_" prefix gives the slot no caption: a null entry that keeps the indices
                // aligned and adds no width.
                res.Add(null);
                continue;
            }

            if (text.StartsWith("#"))
                text = text[1..];

            var t = UI.MakeText(text, sTextSize, sTypeFace, RBrushes.ToolbarText, TextAlignment.Center);

            var w = t.Width + 10;
            if (w > width)
                width = w;

            res.Add(t);
        }

        return (width, res.ToArray());
    }

    public Point GetDlgLoc(ECmd cmd)
    {
        // Requires Cmds to be set; a command not on the current page gives index -1 and a point 35
        // above the toolbar.
        var which = CurrentCmds.IndexOf(cmd);
        // 35 is half of sButtonGap, so the point sits at the vertical middle of the command's
        // slot.
        var pt = new Point(0, 35 + which * sButtonGap);
        return TranslatePoint(pt, RA.MainWin);
    }

    public void Disable(params ECmd[] cmd)
    {
        cmd.ForEach(b => mDisabledCmds.Add(b));
        InvalidateVisual();
    }

    public void Enable(params ECmd[] cmd)
    {
        cmd.ForEach(b => mDisabledCmds.Remove(b));
        InvalidateVisual();
    }

    public void Highlight(ECmd cmd, bool enable)
    {
        // Repaints only when the set actually changes; && binds tighter than ||, so each side
        // pairs the flag with its own set operation.
        if (enable && mHighlighted.Add(cmd) || (!enable && mHighlighted.Remove(cmd)))
            InvalidateVisual();
    }

    public void AddDisabledReason(ECmd cmd, string message)
    {
        // Overwrites any earlier message; reasons survive a Cmds change and are shown by Click
        // only while the command is disabled.
        mDisabledReasons[cmd] = message;
    }

    public void Regenerate()
    {
        // Nothing to measure before Cmds has produced pages.
        if (mPageCmds == null)
            return;

        var (w, transText) = GetPossibleWidth(CurrentCmds);
        Width = w;
        mTransText = transText;

        // MinWidth keeps a floor (85 by default; Click raises it to the current width when paging
        // forward) so the toolbar does not narrow between pages.
        if (!MinWidth.IsNaN())
            Width = Math.Max(Width, MinWidth);

        InvalidateVisual();
    }

    public void SetModal(ECmd cmd)
    {
        if (mModalCmds.Add(cmd))
            InvalidateVisual();
    }

    public VerticalToolbar ClearModal(ECmd cmd)
    {
        if (mModalCmds.Remove(cmd))
            InvalidateVisual();

        return this;
    }

    public bool IsModal(ECmd cmd)
    {
        return mModalCmds.Contains(cmd);
    }

    public List<ECmd>[] PageCmds => mPageCmds;
    public List<ECmd> CurrentCmds => mPageCmds[mCurrentPage];

    /// <summary>
    /// Pads a page with ECmd.None spacers at the Splits positions so it fills the spare height;
    /// with no height limit or no usable split, the input is returned unchanged.
    /// </summary>
    private ECmd[] GetCmds(ECmd[] cmds)
    {
        if (AvailableHeight.IsNaN() || Splits.Length == 0)
            return cmds;

        var cmdsHeight = cmds.Length * sButtonGap;

        var res = cmds.ToList();

        // Drop splits at the end of the toolbar...
        var splits = Splits.Where(a => a.Between(0, res.Count - 1)).ToArray();

        if (splits.Length == 0)
            return cmds;

        if (cmdsHeight < AvailableHeight)
        {
            // We have more room than the toolbar gets.
            var extraHeight = AvailableHeight - cmdsHeight;
            // Whole number of spare slots; the spacers are divided evenly and the last split takes
            // the remainder. E.g. 5 commands in 600: 350 used, 250 spare, 3 slots; splits [4,2]
            // get 1 at index 4, then 2 at index 2, giving 8 slots (560).
            var gaps = (int)(extraHeight / sButtonGap);

            var eachGap = gaps / splits.Length;

            for (var i = 0; i < splits.Length; i++)
            {
                var num = eachGap;

                if (i == splits.Length - 1)
                    num = gaps - num * (splits.Length - 1);

                for (var j = 0; j < num; j++)
                    res.Insert(splits[i], ECmd.None);
            }
        }

        return res.ToArray();
    }

    /// <summary>
    /// Resets to the first page and splits the commands into pages sized to AvailableHeight,
    /// reserving room for the navigation slots before applying spacers to each page.
    /// </summary>
    private void Paginate(ECmd[] cmds)
    {
        mCurrentPage = 0;
        mTotalPage = 1;
        var cmdsHeight = cmds.Length * sButtonGap;

        // Fraction of the commands that fit; with no commands and a positive height this is
        // infinite and takes the single-page branch.
        var uifrac = AvailableHeight / cmdsHeight;

        if (AvailableHeight.IsNaN() || uifrac >= 1)
        {
            mPageCmds = [GetCmds(cmds).ToList()];
            // A single page is sized to its slots, spacers included, rather than to
            // AvailableHeight.
            Height = mPageCmds[0].Count * sButtonGap;
            return;
        }
        
        // Need to spread commands over multiple pages.
        mTotalPage = (int)Math.Ceiling(1 / uifrac);

        var leftPerPage = (int)(AvailableHeight / sButtonGap);
        Height = AvailableHeight;

        // Navigation slots needed: one each on the first and last pages and two on every middle
        // page; if commands plus these overflow all pages, one more page is added. With the
        // example, 8 slots per page and 4 navigation slots give 24, which fits 3 pages.
        var toolbar2ndLastCount = 2 + (mTotalPage - 2) * 2;
        var totalCmdsToPaginate = cmds.Length + toolbar2ndLastCount;
        if (totalCmdsToPaginate > mTotalPage * leftPerPage)
            mTotalPage++;

        mPageCmds = new List<ECmd>[mTotalPage];
        var previousIdx = 0;
        for (var i = 0; i < mTotalPage; i++)
        {
            // Commands per page leave room for its navigation slots: 7, 6 and 7 in the example,
            // which covers all 20.
            var tt = leftPerPage;
            if (i != 0 && i != mTotalPage - 1)
                tt -= 2;
            else
                tt--;
           
            mPageCmds[i] = mCmds.Skip(previousIdx).Take(tt).ToList();
            previousIdx += tt;
        }

        for (var i = 0; i < mTotalPage; i++)
        {
            if (i != mTotalPage - 1)
                mPageCmds[i].Add(ECmd.NextPage);
            if (i != 0)
                mPageCmds[i].Insert(0, ECmd.PrevPage);
        }

        // Spacers go in after the navigation slots, so the split indices count positions within
        // each page.
        for (var i = 0; i < mTotalPage; i++)
            mPageCmds[i] = GetCmds(mPageCmds[i].ToArray()).ToList();
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        mMouseDownPressed = true;

        // With animation the press only shrinks the slot; the command is published on mouse up by
        // FinishAnimation.
        if (CanAnimate)
            Click(e.GetPosition(this), false);

        base.OnMouseDown(e);
    }

    public void Click(Point pt, bool setCmd)
    {
        // Slots are sButtonGap apart, so e.g. Y = 150 falls in slot 2; spacer slots, whose value
        // is zero, are ignored.
        var which = (int) (pt.Y / sButtonGap);

        if (which >= 0 && which < CurrentCmds.Count && (int)CurrentCmds[which] != 0)
        {
            var cmd = CurrentCmds[which];

            if (cmd == ECmd.NextPage)
            {
                mCurrentPage = (mCurrentPage + 1) % mTotalPage;
                // Holding the current width as the minimum keeps the toolbar from narrowing on
                // later pages.
                MinWidth = Width;
                Regenerate();
                InvalidateVisual();
                return;
            }

            if (cmd == ECmd.PrevPage)
            {
                // Adding mTotalPage before the modulo keeps the index non-negative while wrapping
                // from the first page to the last.
                mCurrentPage = (mCurrentPage - 1 + mTotalPage) % mTotalPage;
                Regenerate();
                InvalidateVisual();
                return;
            }

            // A disabled command is refused before any animation or notification and shows its
            // reason if one was added.
            if (mDisabledCmds.Contains(cmd))
            {
                if (mDisabledReasons.TryGetValue(cmd, out var message))
                    Toast.Error(message);
                return;
            }

            if (setCmd)
            {
                ClickedCmd = cmd;
            }
            else
                mDownOption = which;

            // Shrinks the pressed slot to sScaleFactor; when setCmd is true mDownOption is not set
            // here, and Animate does nothing without animation.
            Animate(mDownOption, 1, sScaleFactor);
            InvalidateVisual();
        }
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        // Ignores a release that did not follow a press on this control.
        if (!mMouseDownPressed)
            return;

        mMouseDownPressed = false;

        if (CanAnimate)
        {
            FinishAnimation(true);
        }
        else
        {
            Click(e.GetPosition(this), true);
        }

        base.OnMouseUp(e);
    }

    public void FinishAnimation(bool setCmd)
    {
        if (mDownOption != -1)
        {
            if (setCmd)
            {
                // Publishes the command from the slot recorded at press time, not from the release
                // position.
                ClickedCmd = CurrentCmds[mDownOption];
            }

            Animate(mDownOption, sScaleFactor, 1);
            // Marks the slot so the next render applies the scale-up transform to it.
            mAnimateUpOption = mDownOption;
            mDownOption = -1;
            InvalidateVisual();
        }
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        // Leaving while pressed restores the slot without publishing any command.
        if (mDownOption != -1)
        {
            Animate(mDownOption, sScaleFactor, 1);
            mAnimateUpOption = mDownOption;
            mDownOption = -1;
            InvalidateVisual();
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (mPageCmds == null || mPageCmds.Length <= mCurrentPage)
            return;

        var cmds = mPageCmds[mCurrentPage];

        for (var i = 0; i < cmds.Count; i++)
        {
            var cmd = cmds[i];
            var top = i * sButtonGap;

            var extraSpace = 4.0;

            // Slot background extends 3 above the slot and 5 below it, 68 high, covering the
            // separator gap.
            var rect = new Rect(0, top - extraSpace + 1, Width, sButtonHeight + extraSpace + 2);
            if (mModalCmds.Contains(cmd))
            {
                dc.DrawRoundedRectangle(RBrushes.StatusSelectionBgrd, RPens.SelectionBorder, rect, RMisc.ModalCmdRectRadius, RMisc.ModalCmdRectRadius);
            }

            // Only the pressed or releasing slot is drawn through the shared animated transform,
            // which keeps animating within the retained drawing.
            if (CanAnimate)
                if (mDownOption == i || mAnimateUpOption == i)
                    dc.PushTransform(mXfm);

            // Captions are centered at Width / 2 and placed sImageSize below the slot top, under
            // the icon.
            dc.DrawText(mTransText[i], new Point(Width / 2, top + sImageSize));

            if (cmds[i] != ECmd.None)
            {
                // The disabled variant takes precedence over the highlighted one when a command is
                // in both sets.
                var addNonEn = "";
                if (mDisabledCmds.Contains(cmd))
                    addNonEn = "dim.";
                else if (mHighlighted.Contains(cmd))
                    addNonEn = "high.";

                var name = addNonEn + GetImageName(cmds[i]);
                var itmImage = ResUtils.GetImage(name);
                dc.DrawImage(itmImage,
                    new Rect((Width - itmImage.Width) / 2, top + sTopMargin, itmImage.Width,
                        itmImage.Height));
            }

            if (CanAnimate)
                if (mDownOption == i || mAnimateUpOption == i)
                    dc.Pop();

            // The separator is drawn at the top of every slot except the first, so it falls
            // between buttons.
            if (IsSeparatorReq && i > 0)
            {
                var topLoc = top - extraSpace;
                dc.DrawLine(RPens.Separator, new Point(0, topLoc), new Point(Width, topLoc));
            }
        }

        // The release transform applies only to the render that follows release; later repaints
        // draw the slot unscaled.
        mAnimateUpOption = -1;
    }

    #region Animation

    private ScaleTransform mXfm;

    protected override void UILibPropertyChanged(object sender, ERAProp prop)
    {
        // Language or toolbar font changes alter caption sizes, so the width and captions are
        // recomputed.
        if (prop == ERAProp.Language || 
            prop == ERAProp.ToolBarFont)
        {
            Regenerate();
        }
    }

    private void InitAnimation()
    {
        mXfm = new ScaleTransform();
        // One animation object serves both the press and the release and is reconfigured by each
        // Animate call.
        mAnimation = new DoubleAnimation { Duration = TimeSpan.FromSeconds(0.2) };
    }

    private void Animate(int location, double from, double to)
    {
        if (!CanAnimate)
            return;

        mAnimation.From = from;
        mAnimation.To = to;

        mXfm.CenterX = Width / 2;
        // Scales around the slot's horizontal center, Width / 2 below its top, e.g. with Width 85,
        // slot 2 scales about (42.5, 182.5).
        mXfm.CenterY = location * sButtonGap + Width / 2;

        // The same animation drives both axes so the slot shrinks and grows uniformly.
        mXfm.BeginAnimation(ScaleTransform.ScaleXProperty, mAnimation);
        mXfm.BeginAnimation(ScaleTransform.ScaleYProperty, mAnimation);
    }

    #endregion

    #region Property Changed

    /// <summary>
    /// The caller's file and line are captured and passed to RA.PWatch with the handler.
    /// </summary>
    public void PWatch(RAPropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
    {
        RA.PWatch(ref mPropChangedHandler, handler, file, line);
    }

    public void PUnwatch(RAPropChangedHandler handler)
    {
        RA.PUnwatch(ref mPropChangedHandler, handler);
    }

    public void PFire(ERAProp prop)
    {
        // Notifies every watcher registered through PWatch; ClickedCmd uses this with
        // ERAProp.Click.
        mPropChangedHandler.Fire(this, prop);
    }

    private RAPropChangedHandler mPropChangedHandler;

    #endregion

    #region Constants

    private const double sButtonHeight = 62;
    /// <summary>
    /// Vertical pitch of one slot; every slot index in the class converts to a Y position through
    /// this value.
    /// </summary>
    private const double sButtonGap = 70;
    private const double sTextSize = 14;
    private const double sTopMargin = 2;
    private const double sImageSize = 40;
    private const double sLRMargin = 5;
    private const double sScaleFactor = 0.9;

    #endregion

    private FormattedText[] mTransText = [];
}
