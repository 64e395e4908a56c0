/*
 * Shows a shared list of messages in a borderless, topmost window that is either a small pull tab
 * at the top of the screen or an expanded panel with an up-arrow at its foot. Static methods
 * change the list under sObj and set Dirty. A 200 ms DispatcherTimer hides the window while the
 * list is empty and shows it otherwise. The same timer polls the global mouse to drag the window
 * and, when expanded, rebuilds the labels after a change. A press and release less than 1 unit
 * apart counts as a click: on the tab it expands the window, and near the arrow it collapses it.
 * Each mode keeps its own remembered position.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RightAngle;

[PStatic]
class MessageDisplay:Window {
   public static MessageDisplay It;
   public static bool CanShowMessage { get => sCanShowMessage; set => sCanShowMessage = value; }
   static bool sCanShowMessage = true;
   public static void ClearHints() {
      lock (sObj) {
         Dirty = true;
         // Item2 is the hint flag, so only hint entries go and ordinary messages stay.
         sMessage.RemoveIf(a => a.Item2);
      }
   }
   public static void AddMessage(EMessage type, bool hint, string msg) {
      lock (sObj) {
         Dirty = true;
         sMessage.Add((type, hint, msg));
         // Distinct compares the whole tuple, so adding the same type, hint flag and text twice
         // leaves one entry; the list field is replaced by a new list.
         sMessage = sMessage.Distinct().ToList();
      }
   }
   public static void ClearMessage() {
      lock (sObj) {
         Dirty = true;
         sMessage.Clear();
      }
   }
   public static void ClearMessage(IEnumerable<string> messages) {
      lock (sObj) {
         // Matches on text (Item3) alone, so an entry with that text is removed whatever its type
         // or hint flag.
         Dirty = true; sMessage.RemoveIf(a => messages.Contains(a.Item3));
      }
   }
   static List<(EMessage, bool, string)> sMessage=[];
   public MessageDisplay():base() {
      mTimer = new System.Windows.Threading.DispatcherTimer();
      mPanel=new() { LastChildFill = true, Background = RBrushes.Level1Bgrd};
      mMsgPanel = new StackPanel() {
         Margin = Geo.Thk(0, MsgPanelTMargin, 0, MsgPanelBotMargin)
      };
      mPullBorder = new() {
         Width = 70, Height = 10,
         CornerRadius = new(4),
         Background = RBrushes.BendCycleDot
      };
      mCloseBorder = new() {
         Width = 53, Height = 14,
         Margin = Geo.Thk(0, 0, 0, BotMargin),
         Background = RBrushes.Level1Bgrd
      };
      Background = RBrushes.WinBgrd;
      WindowStyle = WindowStyle.None;
      ResizeMode = ResizeMode.NoResize;
      Topmost = true;
      ShowInTaskbar = false;
      // MinimizedMode and NoteWinPos reach the window through It, so they need a constructed
      // instance.
      It = this;

      mTimer.Tick += OnTimerTick;
      mTimer.Interval = TimeSpan.FromMilliseconds(200);
      mTimer.IsEnabled = true;
      mPullBorder.MouseUp += OnPullBorderClicked;

      mPanel.Children.Add(mCloseBorder);
      mCloseBorder.SetDock(Dock.Bottom);
      mPanel.Children.Add(mMsgPanel);
      mMsgPanel.SetDock(Dock.Top);

      // A stored -1, or a tab left past the right edge, re-centres the tab; on a 1920-wide screen
      // that gives 1920/2 - 70/2 = 925.
      if (sMinimizeLeft < 0 || sMinimizeLeft > MaxLeftPos)
         sMinimizeLeft = UILib.ScreenSize.Item1 / 2 - mPullBorder.Width/2; ;
      Left = sMinimizeLeft;
      Top =  5;
      mCloseBorder.Child = RA.GetArrow(EDir.Up, mCloseBorder.Width, mCloseBorder.Height);
      MinimizeWindow();
      Name = ERNames.MessageDisplay.ToString();
   }

   void OnCloseBorderClicked(object sender, System.Windows.Input.MouseButtonEventArgs e) {
      MinimizeWindow();
   }
   void MaximizeWindow() {
      lock (sObj) {
         // NoteWinPos runs while MinimizedMode still names the mode being left, so it saves that
         // mode's position; the MinimizedMode setter then moves the window to the other mode's
         // saved spot.
         NoteWinPos();
         Content = mPanel;
         // mPanel's size is set by OnTimerTick when it builds the labels.
         Width = mPanel.Width; Height = mPanel.Height;
         MinimizedMode = false;
      }
   }
   void MinimizeWindow() {
      lock (sObj) {
         NoteWinPos();
         Content = mPullBorder;
         // Move leaves Top alone in this mode, so the tab only slides sideways along the top.
         Top = 5;
         Width = mPullBorder.Width; Height = mPullBorder.Height;
         MinimizedMode = true;
      }
   }
   void OnPullBorderClicked(object sender, System.Windows.Input.MouseButtonEventArgs e) {
      MaximizeWindow();
   }
   public static bool MinimizedMode { get => sMinimizedMode; set {
         // Only a real change moves the window, so repeated calls in the same mode keep the
         // current Left.
         if (sMinimizedMode == value) return;
         sMinimizedMode = value;
         if (sMinimizedMode) It.Left = sMinimizeLeft;
         else {
            It.Left = sMaximizeLeft;
            It.Top = sMaximizeTop;
         }
      }  }
   static bool sMinimizedMode = true;
   static double MaxTopPos => UILib.ScreenSize.Item2 - 10;
   double MaxLeftPos => UILib.ScreenSize.Item1 - mPullBorder.Width;
   [PStatic]
   static double sMinimizeLeft = -1;
   [PStatic]
   static double sMaximizeLeft = 20, sMaximizeTop = 20;
   public void Position(System.Windows.Point pt, bool fromMouse) {
      // In minimized mode the hit area runs from screen top 0 to 10 below the tab; a tab at Top 5
      // with Height 10 accepts Y from 0 to 25. Points outside start no drag.
      double n = MinimizedMode ? 10 : 0 ;
      double top = MinimizedMode ? 0 : Top;
      if (pt.X < Left || pt.Y < top
          || pt.X > Left+Width || pt.Y > Top + Height+n) return;
      // mAnchor follows each move for incremental shifts, while mDownPt keeps the press point so
      // End can tell a click from a drag.
      mAnchor = pt;
      mDownPt = pt;
      Mouse.Capture(this);
      // The two flags keep drags from window mouse events apart from drags polled by the timer;
      // the mouse handlers return while a polled drag runs, so both sources never move the window
      // at once.
      if (fromMouse) mMouseDownDragging = true;
      else mIsDragging = true;
   }
   public void Pause() {
      lock (sHideObj) {
         // Visibility is remembered so Resume re-shows only a window that was shown, and the timer
         // is stopped so a tick cannot show it in between.
         mIsVisibleWhenHidden = IsVisible;
         if (mIsVisibleWhenHidden) Hide();
         mTimer.IsEnabled=false;
      }
   }
   public void Resume() {
      lock (sHideObj) {
         if (mIsVisibleWhenHidden) ShowWindow();
         mTimer.IsEnabled = true;
      }
   }
   protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
      base.OnClosing(e);
      // Closing is cancelled, so the window stays alive and It stays usable.
      e.Cancel = true;
   }
   protected override void OnClosed(EventArgs e) {
      base.OnClosed(e);
      NoteWinPos();
   }
   protected override void OnMouseDown(System.Windows.Input.MouseButtonEventArgs e) {
      if (mIsDragging) return;
      var pt = e.GetPosition(RA.MainWin);
      Position(pt, true);
      base.OnMouseDown(e);
   }
   protected override void OnMouseUp(System.Windows.Input.MouseButtonEventArgs e) {
      if (mIsDragging) return;
      base.OnMouseUp(e);
      var pt = e.GetPosition(RA.MainWin);
      End(pt, true);
   }
   protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e) {
      if (mIsDragging) return;
      var pt = e.GetPosition(RA.MainWin);
      Move(pt);
      base.OnMouseMove(e);
   }
   void End(System.Windows.Point pt, bool fromMouse) {
      mLastMoveMouse = false;
      if (mIsDragging || mMouseDownDragging) {
         Mouse.Capture(null);
         if (PointExtensions.DistToSq(mDownPt, pt) < 1) {
            if (MinimizedMode) 
               MaximizeWindow();
            else {
               // Turns the point into coordinates relative to the arrow box, which is centred
               // horizontally and sits BotMargin above the bottom. A click within 10 of that box
               // collapses the window; with Width 300 the X shift is 150 - 26.5 = 123.5.
               var cpt = new System.Windows.Point(pt.X - Left, pt.Y - Top);
               cpt.X -= Width / 2 - mCloseBorder.Width / 2;
               cpt.Y -= Height - BotMargin - mCloseBorder.Height;
               if (cpt.X > -10 && cpt.Y > -10 && cpt.X < mCloseBorder.Width+10 && cpt.Y < mCloseBorder.Height+10) 
                  MinimizeWindow();               
            }
         } else mLastMoveMouse = fromMouse;
         if (fromMouse) mMouseDownDragging = false;
         else mIsDragging = false;
      }
      mLastMouseUp = DateTime.Now;
   }
   void Move(System.Windows.Point pt) {
      if (!mMouseDownDragging && !mIsDragging) return;
      // Moves by the change since the last point, then resets the anchor, so the window follows
      // the pointer step by step.
      var v = pt - mAnchor;
      double left = Left + v.X;
      Left = left.Clamp(0, MaxLeftPos);
      if (!MinimizedMode) {
         double top = Top + v.Y;
         Top = top.Clamp(0, MaxTopPos);
      }
      mAnchor = pt;
   }
   static bool mIsVisibleWhenHidden = false;
   static readonly object sHideObj = new();
   static void NoteWinPos() {
      if (MinimizedMode) sMinimizeLeft = It.Left.Clamp(0, It.MaxLeftPos);
      else {
         sMaximizeLeft = It.Left.Clamp(0, It.MaxLeftPos);
         sMaximizeTop = It.Top.Clamp(0, MaxTopPos);
      }
   }
   void ShowWindow() {
      if (CanShowMessage) Show();
   }
   /// <summary>
   /// The timer is switched off while a tick runs and switched on again on every way out, including
   /// after an exception, so work from one tick never overlaps the next.
   /// </summary>
   void OnTimerTick(object sender, EventArgs e) {
      try {
         lock (sHideObj) {
            mTimer.IsEnabled = false;
            if (sMessage.Count == 0) {
               Hide();
               mTimer.IsEnabled=true;
               return;
            }
            ShowWindow();
            if (!mMouseDownDragging) {
               // Polling runs only when no drag from window mouse events is active, and not within
               // 500 ms after such a drag was released.
               if (!mLastMoveMouse || (DateTime.Now - mLastMouseUp).TotalMilliseconds > 500) {
                  if (!mIsDragging && MouseManager.IsMouseDown) Position(MouseManager.GetCursorPosition(), false);
                  else if (mIsDragging && MouseManager.IsMouseDown) Move(MouseManager.GetCursorPosition());
                  else if (mIsDragging && !MouseManager.IsMouseDown) End(MouseManager.GetCursorPosition(), false);
               }
            }
            lock (sObj) {
               // The labels are rebuilt only when the window is expanded; changes made while it is
               // minimized stay Dirty until it expands.
               if (Dirty && !MinimizedMode) {
                  var ms = sMessage.ToArray();
                  mMsgPanel.Children.Clear();
                  ms.ForEach(m => {
                     mMsgPanel.Children.Add(new RLabel(m.Item3, double.NaN, 30) {
                        Margin = Geo.Thk(0), LMargin = 0, TMargin = 0
                     });
                  });
                  // Width is the widest label plus 34 and height is the label heights plus the
                  // margins and arrow, each capped at the screen size minus 40.
                  double w = Math.Min(UILib.ScreenSize.Item1 - 40, mMsgPanel.Children.OfType<RLabel>().Max(a => a.Width) + 34);
                  double h = Math.Min(UILib.ScreenSize.Item2 - 40, mCloseBorder.Height + BotMargin + MsgPanelTMargin + MsgPanelBotMargin + mMsgPanel.Children.OfType<RLabel>().Sum(a => a.Height));
                  if (!w.EQ(Width)) Width = mPanel.Width = w;
                  if(!h.EQ(Height)) Height = mPanel.Height = h;
                  Dirty = false;
               }
            }
            mTimer.IsEnabled = true;
         }
      } catch (Exception ex) { PLog.OutL(ELog.Error, ex.Message); mTimer.IsEnabled = true; }
   }
   bool mMouseDownDragging, mIsDragging;
   System.Windows.Point mAnchor, mDownPt;
   DateTime mLastMouseUp;
   bool mLastMoveMouse;
   readonly System.Windows.Threading.DispatcherTimer mTimer;
   readonly DockPanel mPanel;
   readonly StackPanel mMsgPanel;
   readonly Border mPullBorder;
   readonly Border mCloseBorder;
   const int BotMargin = 18;
   const int MsgPanelTMargin = 13;
   const int MsgPanelBotMargin = 9;
   static readonly object sObj = new();
   /// <summary>
   /// Starts true so the first expansion builds the labels.
   /// </summary>
   static bool Dirty = true;
}
