/*
 * Edits one tool mount of a bend operation: mount length, mount position and part position, each
 * expressed from the left, centre or right according to the shared alignment picked on the icon
 * strip. Apply writes the edits back. The other buttons swap the tool, cycle the punch ears or
 * flip the mount. Each change sets mDirty, and closing then marks the BendTech code dirty, while a
 * tool change marks it at once. ToolDetail under the buttons lists the tool's info rows beside an
 * RToolImage of its shape.
 */
using System.Windows;
using System.Windows.Media;
using Flux.API;

namespace RightAngle;

[PStatic]
class MountInspector: RDialog {
   public MountInspector(BendTech tech, BendOp op, BendMount mount):
   base(null, false, true, true, false, true, double.NaN, Petrel.EAppState.None) {
      WindowStartupLocation = WindowStartupLocation.Manual;
      Background = RBrushes.DlgBgrd;
      BorderThickness = RBorderThickness;
      Width = 310;
      Height = 620;
      Left = 610;
      Top = 60;
      mMount = mount;
      mOp = op;
      mTech = tech;
      Caption = StringExtensions.X(556);
      AddUI();
   }
   protected override void OnClosed(EventArgs e) {
      base.OnClosed(e);
      // These unwatch every button that AddUI watched; mHornType exists only for punch tools,
      // hence the null checks.
      mApply.PUnwatch(Action);
      mChangeTool.PUnwatch(Action);
      mHornType?.PUnwatch(Action);
      mFlip?.PUnwatch(Action);
      if (mDirty) mTech.CodeDirty = true;
   }
   protected override void OnMouseDown(System.Windows.Input.MouseButtonEventArgs e) {
      var pt = e.GetPosition(this);
      if (mAlignRect.Contains(e.GetPosition(this))) {
         // The 120-wide strip holds three 40-wide cells; X 245 gives (245-150)/40 = 2.375, so cell
         // 2 (right). The clamp keeps the right edge at 2.
         int a = (int)((pt.X-mAlignRect.Left)/40.0).Clamp(0, 2);
         if(sAlign != a) {
            sAlign = a;
            mAlignment.Source = AlignSrc[sAlign];
            // Only the shown values change with the alignment; the stored XPositions stay the
            // same.
            mPartPos.Value = PartPos;
            mMountPos.Value = MountPos;
         }
      }
   }
   void Action(ERTag action) {
      switch (action) {
      case ERTag.Apply:
         // Length is written before MountPos because the MountPos setter uses mMount.Length for
         // its alignment offset.
         PartPos = mPartPos.Value;
         if (!mMount.Length.EQ(mMountLength.Value))
            mMount.Length = mMountLength.Value;
         MountPos = mMountPos.Value;
         mDirty = true;
         break;
      case ERTag.ChangeTool:
         ChangeBendTool();
         break;
      case ERTag.HornType:
         // The ears form two bits, left = 1 and right = 2, and adding 1 mod 4 cycles none, left,
         // right, both; left only (1) becomes right only (2).
         int a = 0;
         if (mMount.HasLeftEar) a++;
         if (mMount.HasRightEar) a += 2;
         a = (a + 1) % 4;
         mMount.SetEars((a & 1)>0, (a & 2)>0);
         mDirty = true;
         break;
      case ERTag.Flip:
         mMount.DoFlip();
         mDirty = true;
         break;
      }
   }
   /// <summary>
   /// Adapter for PWatch that sends the watched button's RTag to the action switch.
   /// </summary>
   void Action(object o, ERAProp prop) => Action((o as RButton).RTag);
   #region UI
   void AddUI() {
      int y = 50;
      var m = RUtils.Brake;
      mMountLength = MakeEdit(mMount.Length, y, StringExtensions.X(107), 5, m.TableWidth);
      Children.Add(UI.MakeUnitLabel(EMeasure.Length, mMountLength, null));
      y += 40;
      // Positions may span the table width centred on NCXCenter; a 3000 table centred at 0 allows
      // -1500 to 1500.
      var min = -m.TableWidth/2+m.NCXCenter;
      var max = m.TableWidth/2+m.NCXCenter;
      mMountPos = MakeEdit(MountPos, y, StringExtensions.X(338), min, max);
      Children.Add(UI.MakeUnitLabel(EMeasure.Length, mMountPos, null));
      y += 40;
      mPartPos = MakeEdit(PartPos, y, StringExtensions.X(113), min, max);
      Children.Add(UI.MakeUnitLabel(EMeasure.Length, mPartPos, null));
      mAlignment = new() {
         Source = AlignSrc[sAlign],
         Left = mAlignRect.Left,
         Top = mAlignRect.Top,
      };
      Children.Add(mAlignment);
      mApply = MakeButton(ERTag.Apply, 150, 210, 120);
      mApply.PWatch(Action);
      Children.Add(new RLine(8, 256, Width - 8, 256, RPens.ThickVeryDarkDot, true));
      y = 270;
      mChangeTool = MakeButton(ERTag.ChangeTool, 20, y, 270);
      mChangeTool.PWatch(Action);
      y += 40;
      // Only punches get the ears button, and y grows only then, so the later controls move up for
      // other tools.
      if (mMount.Tool.Kind == BTool.EKind.Punch) {
         mHornType = MakeButton(ERTag.HornType, 20, y, 270);
         mHornType.PWatch(Action);
         y += 40;
      }
      mFlip = MakeButton(ERTag.Flip, 20, y, 270);
      mFlip.PWatch(Action);
      y += 40;
      Children.Add(new RLine(8, y+4, Width - 8, y+4, RPens.ThickVeryDarkDot, true));
      var detail = new ToolDetail() { Tool = mMount.Tool, Top=y };
      Children.Add(detail);
      // 170 leaves room for the ToolDetail rows below the last separator.
      Height = y+170;
      UILib.DoAfter(0, () => mMountLength.Focus());
   }
   void ChangeBendTool() {
      var tool = mMount.Tool;
      switch (tool.Kind) {
      case BTool.EKind.Punch:
         // The mount changes only when Run returns true; the choice is then read from
         // ToolInventoryPanel.Tool.
         if (ToolInventoryPanel.Run(ToolInventoryPanel.EMode.PickPunch, tool as BPunch, null))
            ChangeMount(mOp, mMount, ToolInventoryPanel.Tool);
         break;
      case BTool.EKind.Die:
         if (ToolInventoryPanel.Run(ToolInventoryPanel.EMode.PickDie, tool as BDie, null))
            ChangeMount(mOp, mMount, ToolInventoryPanel.Tool);
         break;
      case BTool.EKind.PunchHolder:
         if (ToolInventoryPanel.Run(ToolInventoryPanel.EMode.PickPunchHolder, tool as BAdapter, null))
            ChangeMount(mOp, mMount, ToolInventoryPanel.Tool);
         break;
      case BTool.EKind.DieHolder:
         if (ToolInventoryPanel.Run(ToolInventoryPanel.EMode.PickDieHolder, tool as BAdapter, null))
            ChangeMount(mOp, mMount, ToolInventoryPanel.Tool);
         break;
      }
   }
   void ChangeMount(BendOp op, BendMount mount, BTool tool) {
      RA.ChangeMount(op, mount, tool);
      op.Setup.DeSelectAll();
      mTech.CodeDirty = true;
   }
   RButton MakeButton(ERTag tag, int left, int top, int width) {
      var b = new RButton(tag, width, 32, null, 19, true) { Left = left, Top = top };
      Children.Add(b);
      return b;
   }
   RNumericEdit MakeEdit(double value, int y, string label, double min, double max) {
      var ne = new RNumericEdit(value, 120, EMeasure.Length, null, 20, -1) {
         Margin = Geo.Thk(2, 2, 0, 0),
         Left = 150, Top = y, Min=min, Max=max,
         Owner = this
      };
      Children.Add(ne);
      Children.Add(new RLabel(label, 140, double.NaN, null, double.NaN, TextAlignment.Right) {
         Left = 0, Top=y,
      });
      return ne;
   }
   #endregion
   #region Data
   RImage mAlignment;
   RNumericEdit mMountLength;
   RNumericEdit mMountPos;
   RNumericEdit mPartPos;
   RButton mApply;
   RButton mChangeTool;
   RButton mHornType;
   RButton mFlip;
   /// <summary>
   /// Holds the alignment image's place; its 120 width gives the three 40-wide cells read in
   /// OnMouseDown.
   /// </summary>
   Rect mAlignRect = new(150, 165, 120, 32);
   bool mDirty;

   readonly BendMount mMount;
   readonly BendOp mOp;
   readonly BendTech mTech;
   [PStatic]
   static int sAlign = 1;
   static ImageSource[] sAlignSrc;
   static ImageSource[] AlignSrc => sAlignSrc ??= [
      ResUtils.GetImage("alignleft.png"),
      ResUtils.GetImage("aligncenter.png"),
      ResUtils.GetImage("alignright.png"),
      ];
   double PartPos {
      // (sAlign - 1) is -1, 0 or +1 half lengths; with XPosition 500 and BendLength 200, left
      // shows 400 and right shows 600. The setter undoes the same offset.
      get => mOp.XPosition + (sAlign - 1)* mOp.BendLength / 2.0;
      set {
         mOp.XPosition = value - (sAlign - 1)* mOp.BendLength / 2.0;
         mDirty = true;
      }
   }
   double MountPos {
      get => mMount.XPosition + (sAlign - 1) * mMount.Length / 2.0;
      set {
         mMount.XPosition = value - (sAlign - 1) * mMount.Length / 2.0;
         mDirty = true;
      }
   }
   #endregion Data
}
/// <summary>
/// Draws the tool's info rows with keys right-aligned near x 200, values from x 209 and a dotted
/// divider at x 205, beside the tool image.
/// </summary>
class ToolDetail: RControl {
   public BTool Tool {
      set {
         mTool = value;
         // The image is given the tool before AddUI, which reads its StartPoint and EndPoint.
         mToolImage.Tool = value;
         AddUI(); InvalidateVisual();
      }
   }
   public ToolDetail() {
      Content = mCanvas;
      AddUI();
   }
   protected override void OnRender(DrawingContext dc) {
      if (mTool == null) return;
      int deltaY = 20;
      int y = 20;
      for (int ii = 0; ii < mKVPair.Count; ii++) {
         var key = mKVPair[ii].Item2;
         var keyText = UI.MakeText(key, NumberFont, mMainTF, Brushes.LightGray, TextAlignment.Left);
         dc.DrawText(keyText, Geo.Pt(200 - keyText.Width + 2, y));
         var brush = TLibrary.GetBrushForValency(mKVPair[ii].Item1, mTool);
         dc.DrawText(mKVPair[ii].Item3, mMonoTF, ValueTextFont, brush, 209, y+1);
         y += deltaY;
      }
   }
   void AddUI() {
      mCanvas.Children.Clear();
      if (mTool == null) return;
      mKVPair = mTool.GetToolInfo();
      // Any ToolName rows are dropped and one holding mTool.Name is put first, so the name appears
      // once, on top.
      mKVPair.RemoveIf(a => a.Item1 == EInfo.ToolName);
      mKVPair.Insert(0, Tuple.Create(EInfo.ToolName, StringExtensions.X(332), mTool.Name));
      // The divider is 20 per row long, matching the 20 row step in OnRender.
      mCanvas.Children.Add(new RLine(Geo.Pt(205, 20), Geo.Pt(205, 20+20*mKVPair.Count), RPens.GrayDot, true));
      mCanvas.Children.Add(new RLine(mToolImage.StartPoint, mToolImage.EndPoint, RPens.GrayDot, true));
      mCanvas.Children.Add(mToolImage);
   }
   #region Data
   BTool mTool;
   const int NumberFont = 15;
   const int ValueTextFont = 15;
   List<Tuple<EInfo, string, string>> mKVPair;
   readonly Typeface mMainTF = UILib.BigFont.GetNormalTypeface();
   readonly Typeface mMonoTF = UILib.MonospacedFont.GetNormalTypeface();
   readonly RCanvas mCanvas = new();
   readonly RToolImage mToolImage = new(65, 90, 90, 140);
   #endregion
}
/// <summary>
/// Draws a tool's shape scaled into a box of the given size centred at (xCen, yCen).
/// </summary>
class RToolImage: RControl {
   public RToolImage(double xCen, double yCen, double width, double height) {
      mXCen = xCen; mYCen = yCen;
      Width = width; Height = height;
   }
   public BTool Tool {
      set {
         mTool = value;
         PlineScaler sc = new(mTool.Shape, mXCen, mYCen, Width, Height, true, false);
         // The shape's origin is mapped by the same scale and shift as the geometry, which gives
         // the height of the line across the image width drawn by ToolDetail.
         Matrix2 m = Matrix2.Scaling(Point2.Zero, sc.Scale, sc.Scale) *
            Matrix2.Translation(sc.ShiftFromOrgin.X, sc.ShiftFromOrgin.Y);
         Point2 startPt = Point2.Zero*m;
         StartPoint = new(mXCen-Width/2, startPt.Y);
         EndPoint = new(mXCen+Width/2, startPt.Y);
         mGeometry = sc.Geometry;
      }
   }
   public System.Windows.Point StartPoint { get; set; }
   public System.Windows.Point EndPoint { get; set; }
   protected override void OnRender(DrawingContext dc) {
      if (mTool == null) return;
      dc.DrawGeometry(RBrushes.Color192, RPens.ThickBlack, mGeometry);
   }
   BTool mTool;
   readonly double mXCen;
   readonly double mYCen;
   Geometry mGeometry;
}
