/*
 * Draws a pseudo-3D sketch of the press brake's ram and two back gauges. The operator picks jog
 * axes by clicking direction arrows or a list of extra axes, and OnPosClick is raised when a
 * highlighted position readout is clicked. OnRender lays the figure out from fixed offsets and, on
 * the first render after mArrowBtn is emptied, records each arrow's centre. OnMouseDown hit-tests
 * against those centres and against the transformed text boxes kept in mClickInfo. Picks live in
 * mJogMain (arrows) and mJogAddtional (extra list), and each change passes through RestrictAxes,
 * which prunes both lists and, with HandWheel set, sends the result to the real-time brake.
 */
using Flux.API;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace RightAngle
{
   [PStatic]
   class AxisSelector : RControl
   {
      /// <summary>
      /// Axes picked with the arrows; outside teach mode RestrictAxes keeps only those sharing the
      /// first letter of the last entry.
      /// </summary>
      readonly List<Axis> mJogMain = new List<Axis>();
      /// <summary>
      /// Axes picked from the Extra list; RestrictAxes trims it to at most one entry and empties it
      /// when arrow picks exist outside teach mode.
      /// </summary>
      readonly List<Axis> mJogAddtional = new List<Axis>();
      /// <summary>
      /// Axes shown in the bottom-left list, filled by the caller and drawn one 36-pixel row per
      /// entry.
      /// </summary>
      readonly List<Axis> mExtra = new List<Axis>();
      readonly Brush mFront = RBrushes.Color160;
      readonly Brush mFront2 = Brushes.Gray;
      readonly Brush mTop = RBrushes.NearContrast;
      readonly Brush mSide = RBrushes.Color192;
      readonly Pen mStencil = RPens.JogRam;
      readonly Typeface mTypeface = UIExtensions.GetNormalTypeface(new FontFamily("Tahoma"));
      readonly PressBrake mBrake = RUtils.Brake;
      /// <summary>
      /// Centre of each arrow button, keyed by a name such as "FZ1": F marks the arrow drawn in the
      /// positive direction, R the negative one, and the rest is the axis name. Entries are written
      /// only on a render that starts with the dictionary empty.
      /// </summary>
      readonly Dictionary<string, Point> mArrowBtn = new Dictionary<string, Point>();
      /// <summary>
      /// One text hit region per back gauge index; Y1 registers in slot 0 before gauge 0 may
      /// overwrite it, and both slots are rebuilt on every render.
      /// </summary>
      readonly ClickInfo[] mClickInfo = new ClickInfo[2];

      bool mJogVelocityMode;
      bool mTeachMode;

      /// <summary>
      /// Row height of the Extra list, shared by drawing and hit-testing.
      /// </summary>
      const int CYJAxes = 36;
      /// <summary>
      /// Centre of the first back gauge; the second sits XPitch right and YPitch down, at (560,
      /// 465).
      /// </summary>
      const int XOne = 230;
      const int YOne = 300;
      const int XPitch = 330;
      const int YPitch = 165;
      const int XTwo = XOne + XPitch;
      const int YTwo = YOne + YPitch;
      const int BGCount = 2;

      /// <summary>
      /// Offsets of the arrows from the centre of the item they drive.
      /// </summary>
      const int ArrowLeft = 60;
      const int ArrowTop = 30;
      /// <summary>
      /// Hit radius around an arrow centre, compared squared (484) against the squared distance.
      /// </summary>
      const int ClickMinDist = 22;

      public bool TargetDisplay { get; set; }
      public bool HandWheel { get; set; }

      public bool JogVelocityMode
      {
         get { return mJogVelocityMode; }
         set
         {
            if (mJogVelocityMode == value) return;

            mJogVelocityMode = value;
            // The Y arrows move in velocity mode, so the stored centres are dropped and the next
            // render records them again.
            mArrowBtn.Clear();
         }
      }
      public bool TeachMode
      {
         get { return mTeachMode; }
         // Both lists are cleared even when the value is unchanged. Leaving teach mode stores the
         // current picks in sJogPrefer. Entering it selects every non-dummy BG axis, narrowed,
         // when preferences are stored, to those whose name is a prefix of some stored name.
         set
         {
            if (!value)
            {
               sJogPrefer.Clear();
               sJogPrefer.AddRange(mJogMain);
            }
            mJogMain.Clear();
            mJogAddtional.Clear();
            if (value)
            {
               var axes = mBrake.Axes.Where(a => !a.Dummy && a.Type == Axis.EType.BG);
               if (sJogPrefer.Count > 0)
                  axes = axes.Where(a => sJogPrefer.Any(b => b.Name.StartsWithIC(a.Name)));
               mJogMain.AddRange(axes);
            }
            mTeachMode = value;
         }
      }
      public List<Axis> JogMain => mJogMain;
      public List<Axis> JogAdditional => mJogAddtional;
      public List<Axis> Extra => mExtra;

      public event Action<ClickInfo> OnPosClick;

      /// <summary>
      /// Shared by all instances, so teach-mode picks carry over between activations.
      /// </summary>
      [PStatic] static List<Axis> sJogPrefer = new List<Axis>();

      /// <summary>
      /// Y1 and Y2 are returned as a pair unless allowsingleRam is set; any other axis is returned
      /// alone.
      /// </summary>
      public static Axis[] GetJogAxes(Axis axis, bool allowsingleRam = false)
      {
         if ((axis.Name == "Y1" || axis.Name == "Y2") && !allowsingleRam)
         {
            var brake = RUtils.Brake;
            return new[] { brake.Y1, brake.Y2 };
         }
         else
            return new[] { axis };
      }

      /// <summary>
      /// Returns a copy of the Extra pick if one exists, otherwise of the arrow picks. In position
      /// mode a lone Y1 or Y2 arrow pick also adds its partner to the copy, so [Y1] yields [Y1, Y2]
      /// while mJogMain stays [Y1]; velocity mode pairs the rams when they are clicked instead.
      /// </summary>
      public Axis[] GetSelectedJogAxes()
      {
         if (mJogMain.Count == 0 && mJogAddtional.Count == 0)
            return Array.Empty<Axis>();

         var jog = (mJogAddtional.Count > 0 ? mJogAddtional : mJogMain).ToList();

         if (!JogVelocityMode)
         {
            if (mJogMain.FirstOrDefault(a => a.Name == "Y1") != null)
            {
               if (mJogMain.FirstOrDefault(a => a.Name == "Y2") == null)
                  jog.Add(mBrake.Y2);
            }

            if (mJogMain.FirstOrDefault(a => a.Name == "Y2") != null)
            {
               if (mJogMain.FirstOrDefault(a => a.Name == "Y1") == null)
                  jog.Add(mBrake.Y1);
            }
         }

         return jog.ToArray();
      }
      public void ClearAxis()
      {
         mJogMain.Clear();
         mJogAddtional.Clear();
         RestrictAxes();
         InvalidateVisual();
      }
      /// <summary>
      /// Also true when the axis ganged to a is picked, so a ganged pair highlights together.
      /// </summary>
      public bool IsJogAxis(Axis a)
      {
         foreach (var axis in mJogMain)
         {
            if (a == axis || mBrake.GetGangedAxis(a) == axis)
               return true;
         }
         return false;
      }

      protected override void OnMouseDown(MouseButtonEventArgs e)
      {
         base.OnMouseDown(e);

         var m = e.GetPosition(this);

         const double dist = ClickMinDist * ClickMinDist;

         foreach (var ab in mArrowBtn)
         {
            if (m.DistToSq(ab.Value) > dist)
               continue;

            var name = ab.Key;

            // With ganged X or R, the second gauge's buttons act on axis 1: "FX2" becomes "FX1".
            if (mBrake.XTogether && name.EndsWith("X2"))
               name = name.Replace("2", "1");
            if (mBrake.RTogether && name.EndsWith("R2"))
               name = name.Replace("2", "1");

            // Strips the F/R prefix to look the axis up; an unknown name ends the whole handler.
            if (mBrake[name.Substring(1, name.Length - 1)] is not { } axis)
               return;

            // Both arrows of an axis toggle the same pick; the direction plays no part here.
            switch (name[0])
            {
            case 'F':
            case 'R':
               {
                  var is_jog = mJogMain.Contains(axis);
                  if (is_jog)
                  {
                     mJogMain.Remove(axis);
                  }
                  else
                  {
                     mJogMain.Add(axis);

                     // In velocity mode, picking one ram also picks the other.
                     if (JogVelocityMode)
                     {
                        if (axis.Name == "Y1")
                        {
                           if (mJogMain.FirstOrDefault(a => a.Name == "Y2") == null)
                              mJogMain.Add(mBrake.Y2);
                        }

                        if (axis.Name == "Y2")
                        {
                           if (mJogMain.FirstOrDefault(a => a.Name == "Y1") == null)
                              mJogMain.Add(mBrake.Y1);
                        }
                     }
                  }

                  RestrictAxes();
               }
               break;
            }
            // The loop stops after the first arrow within range.
            InvalidateVisual();
            break;
         }
         // A click in the left strip outside teach mode toggles an Extra entry, with rows counted
         // up from Height - 40. With Height 600 and three entries, a click at y 470 gives (560 -
         // 470) / 36 = 2, so index 3 - 1 - 2 = 0, which is where DrawAdditionalJog puts Extra[0]
         // (452 to 488).
         if (m.X < 130 && !mTeachMode)
         {
            var i = (int)(Height - 40 - m.Y) / CYJAxes;
            i = Extra.Count - 1 - i;
            if (i >= 0 && i < Extra.Count)
            {
               // An Extra pick replaces all arrow picks.
               mJogMain.Clear();
               if (mJogAddtional.Contains(Extra[i]))
                  mJogAddtional.Remove(Extra[i]);
               else
                  mJogAddtional.Add(Extra[i]);
               RestrictAxes();
            }
         }

         // Maps the mouse into each region's text space through the inverse of its draw transform,
         // inverting a separate matrix so the stored Xfm is unchanged. Adding the box's min corner
         // turns the local offset into box coordinates, so the test amounts to 0..width by
         // 0..height in text space.
         foreach (var ci in mClickInfo)
         {
            if (ci != null && ci.Xfm.HasInverse)
            {
               var x = ci.Xfm;
               var m2 = new Matrix(x.M11, x.M12, x.M21, x.M22, x.OffsetX, x.OffsetY);
               m2.Invert();
               var p = m * m2;
               if (ci.Bnd.Contains(new Point2(p.X + ci.Bnd.XMin, p.Y + ci.Bnd.YMin)))
                  OnPosClick(ci);
            }
         }
      }
      /// <summary>
      /// Paints guide lines, gauges, ram, arrows and readouts in this order so later shapes overlap
      /// earlier ones, and rebuilds the click regions on each pass.
      /// </summary>
      protected override void OnRender(DrawingContext dc)
      {
         void ResetClickInfo()
         {
            mClickInfo[0] = mClickInfo[1] = null;
         }

         // When both slots are filled, they are kept only for Y, for X with XTogether or for R
         // with RTogether, judged by slot 0's type. Two separately moving Z, X or R readouts offer
         // no click.
         void ValidateClickInfo()
         {
            if (mClickInfo[0] == null && mClickInfo[1] == null)
               return;

            if (mClickInfo[0] == null || mClickInfo[1] == null)
               return;

            var at = mClickInfo[0].AxisType;

            if (at == EAxis.Z
               || (!mBrake.XTogether && at == EAxis.X)
               || (!mBrake.RTogether && at == EAxis.R))
            {
               ResetClickInfo();
            }
         }

         ResetClickInfo();
         var axisTypes = new[] { EAxis.Z, EAxis.X, EAxis.R};
         foreach (var axisType in axisTypes)
         DrawGrid(dc, axisType, XOne, YOne);

         var points = new[]
         {
            new Point(XTwo, 136),
            new Point(XOne, YOne + 2 * YPitch),
         };
         foreach (var point in points)
            dc.DrawEllipse(RBrushes.DlgBgrd, null, point, 5, 5);

         foreach (var axisType in axisTypes)
            DrawGrid(dc, axisType, XTwo, YTwo);

         // Arrow centres are recorded only when none are stored, so they are captured once per
         // layout.
         var useAxisBtn = mArrowBtn.Count == 0;

         // ram Y1
         var x = XOne + XPitch / 2;
         // Integer division places the ram at (395, 202).
         var y = (YOne + YTwo) / 2 - 180;
         DrawRam(dc, x, y);

         {
            var xx = x - 72;
            var yy = y - ArrowLeft;
            var hi = IsJogAxis(mBrake.Y1);
            // Y1's readout is right-aligned to the left of the ram. When Y1 is picked, the readout
            // is registered in slot 0 two pixels higher.
            var fmt = DrawText(dc, GetPos(mBrake.Y1), EAxis.Y, xx, yy, TextAlignment.Right);
            if (hi)
               RegisterClickInfo(0, mBrake.Y1, EAxis.Y, xx, yy - 2, fmt.Width, fmt.Height, true);
         }
         {
            var xx = x + 82;
            var yy = y + 15;
            // Y2 shows its plain displayed position, never the jog target, and gets no click
            // region.
            DrawText(dc, AxisExtensions.GetDisPos(mBrake.Y2), EAxis.Y, xx, yy);
         }

         // Velocity mode adds separate Y2 arrows at (499, 245), then moves x and y back to (304,
         // 153) for the Y1 arrows. Otherwise only Y1 arrows are drawn, and GetSelectedJogAxes adds
         // Y2.
         if (JogVelocityMode)
         {
            var up_down_gap = 12;
            x += 82 + up_down_gap+10;
            y += 41 + up_down_gap-10;
            var hi = IsJogAxis(mBrake.Y2);
            DrawArrow(dc, hi, EAxis.Y, true, x, y - ArrowLeft, useAxisBtn ? "FY2" : null);
            DrawArrow(dc, hi, EAxis.Y, false, x, y + 50, useAxisBtn ? "RY2" : null);

            x -= 195;
            y -= 92;
         }
         {
            var hi = IsJogAxis(mBrake.Y1);
            DrawArrow(dc, hi, EAxis.Y, true, x, y - ArrowLeft, useAxisBtn ? "FY1" : null);
            DrawArrow(dc, hi, EAxis.Y, false, x, y + 50, useAxisBtn ? "RY1" : null);
         }

         // For each gauge i, slot i of mClickInfo ends up with the last picked of Z, X and R, in
         // that order.
         for (var i = 0; i < BGCount; i++)
         {
            Axis a;
            var n = "" + (i + 1);
            x = XOne + i * XPitch;
            y = YOne + i * YPitch;
            DrawGauge(dc, x, y);

            // Z
            a = i == 0 ? mBrake.Z1 : mBrake.Z2;
            var ia = IsJogAxis(a);

            DrawArrow(dc, ia, EAxis.Z, true, x - ArrowLeft, y - ArrowTop, useAxisBtn ? "FZ" + n : null);
            DrawArrow(dc, ia, EAxis.Z, false, x + ArrowLeft, y + ArrowTop, useAxisBtn ? "RZ" + n : null);

            var xx = x + 111;
            var yy = y + 41;
            var fmt = DrawText(dc, GetPos(a), EAxis.Z, xx, yy);
            if (ia)
               RegisterClickInfo(i, a, EAxis.Z, xx, yy,  fmt.Width, fmt.Height);

            // X
            a = i == 0 || mBrake.XTogether ? mBrake.X1 : mBrake.X2;
            ia = IsJogAxis(a);

            DrawArrow(dc, ia, EAxis.X, true, x - ArrowLeft, y + ArrowTop, useAxisBtn ? "FX" + n : null);
            DrawArrow(dc, ia, EAxis.X, false, x + ArrowLeft, y - ArrowTop, useAxisBtn ? "RX" + n : null);

            xx = x - 167;
            yy = y + 70;
            fmt = DrawText(dc, GetPos(a), EAxis.X, xx, yy);
            if (ia)
               RegisterClickInfo(i, a, EAxis.X, xx, yy, fmt.Width, fmt.Height);

            // R
            a = i == 0 || mBrake.RTogether ? mBrake.R1 : mBrake.R2;
            ia = IsJogAxis(a);
            DrawArrow(dc, ia, EAxis.R, true, x, y - ArrowLeft, useAxisBtn ? "FR" + n : null);
            DrawArrow(dc, ia, EAxis.R, false, x, y + ArrowLeft, useAxisBtn ? "RR" + n : null);

            xx = x - 28;
            yy = y + 75;
            fmt = DrawText(dc, GetPos(a), EAxis.R, xx, yy);
            if (ia)
               RegisterClickInfo(i, a, EAxis.R, xx, yy, fmt.Width, fmt.Height);
         }

         DrawAdditionalJog(dc);

         ValidateClickInfo();
      }
      /// <summary>
      /// TargetDisplay switches the readout to the jog-target text, whose parts are joined by
      /// separator.
      /// </summary>
      string GetPos(Axis a, string separator = "\r\n")
      {
         if (!TargetDisplay)
            return a.GetDisPos();

         return a.GetJogDisPos(separator);
      }

      /// <summary>
      /// One outline is flipped by sign-only scaling. Z uses the XY outline as is and X mirrors it
      /// vertically, while R and Y use the Z outline mirrored horizontally. The negative arrow
      /// negates both signs, turning the shape half way round. Picked axes use the highlight brush.
      /// </summary>
      private void DrawArrow(DrawingContext dc, bool highlight, EAxis axis, bool postiveAxis, int x, int y, string btnName)
      {
         var m_x = 1;
         var m_y = 1;

         var path = XYArrowPath;
         Brush b = mTop;
         if (axis == EAxis.X)
            m_y = -1;
         if (axis == EAxis.R || axis == EAxis.Y)
         {
            path = ZArrowPath;
            m_x = -1;
            m_y = 1;
            b = mFront;
         }
         if (!postiveAxis)
         {
            m_x = -m_x;
            m_y = -m_y;
         }

         dc.PushTransform(new MatrixTransform(new Matrix(m_x, 0, 0, m_y, x, y)));
         dc.DrawGeometry(highlight ? RBrushes.HighlightText : b, null, path.ToGeometry());
         dc.Pop();

         if (btnName != null)
            mArrowBtn[btnName] = new Point(x, y);
      }
      /// <summary>
      /// Fills the five gauge faces with side, front and top brushes for shading.
      /// </summary>
      void DrawGauge(DrawingContext dc, int x, int y)
      {
         dc.PushTransform(new TranslateTransform(x, y));

         var bg = BGPath;
         dc.DrawGeometry(mSide, mStencil, bg[0].ToGeometry());
         dc.DrawGeometry(mFront, mStencil, bg[1].ToGeometry());
         dc.DrawGeometry(mFront, mStencil, bg[2].ToGeometry());
         dc.DrawGeometry(mTop, mStencil, bg[3].ToGeometry());
         dc.DrawGeometry(mTop, mStencil, bg[4].ToGeometry());

         dc.Pop();
      }

      /// <summary>
      /// Draws a 2000-pixel guide line through (x, y): about -26.57° for Z, +26.57° for X and 90°
      /// for R. The sine is negated because screen y grows downward, so the Z line falls to the
      /// right with slope 1/2, the X line rises and the R line is vertical.
      /// </summary>
      static void DrawGrid(DrawingContext dc, EAxis axis, int x, int y)
      {
         var angle = Math.PI / 2; // 90
         if (axis == EAxis.Z)
            angle = Math.Atan(-1.0 / 2);
         if (axis == EAxis.X)
            angle = Math.Atan(+1.0 / 2);
         var sin = -Math.Sin(angle);
         var cos = Math.Cos(angle);
         dc.DrawLine(RPens.Line48, new Point(x - 1000 * cos, y - 1000 * sin), new Point(x + 1000 * cos, y + 1000 * sin));
      }

      /// <summary>
      /// Outlines are parsed on first use and cached in statics.
      /// </summary>
      static Pline[] sRamPath;
      static Pline[] RamPath=> sRamPath ??= new[]
      {
         new Pline("M-60,-50 L-60,-20 L60,40 L60,10 Z"),
         new Pline("M-60,-20 L-60,-10 L60,50 L60,40 Z"),
         new Pline("M60,10 L60,50 L70,45 L70,5 Z"),
         new Pline("M-60,-50 L60,10 L70,5 L-50,-55 Z"),
      };
      void DrawRam(DrawingContext dc, int x, int y)
      {
         dc.PushTransform(new TranslateTransform(x, y));

         var ram = RamPath;
         dc.DrawGeometry(mFront, mStencil, ram[0].ToGeometry());
         dc.DrawGeometry(mFront2, mStencil, ram[1].ToGeometry());
         dc.DrawGeometry(mSide, mStencil, ram[2].ToGeometry());
         dc.DrawGeometry(mTop, mStencil, ram[3].ToGeometry());

         dc.Pop();
      }

      void DrawAdditionalJog(DrawingContext dc)
      {
         // i counts down while j counts up, so Extra[0] gets the highest row and the last entry
         // sits just above Height - 40.
         for (int i = Extra.Count - 1, j = 0; i >= 0; i--, j++)
         {
            var yy = Height - 40.0 - (i + 1) * CYJAxes;
            dc.DrawText(Extra[j].DisplayName, mTypeface, 21, RBrushes.ToolbarText, 36, yy, TextAlignment.Right);
            var cb = mJogAddtional.Contains(Extra[j]) ? RBrushes.HighlightText : RBrushes.Text;
            dc.DrawRectangle(cb, RPens.JogRam, new Rect(40, yy, 24, 24));
            // A space as separator keeps the readout on one row.
            dc.DrawText(GetPos(Extra[j], " "), mTypeface, 21, RBrushes.ToolbarText, 68, yy, TextAlignment.Left);
         }
      }
      /// <summary>
      /// Draws txt at the origin of the axis transform and returns the formatted text, whose width
      /// and height callers use for click regions. X readouts use size 21, the others 19.
      /// </summary>
      FormattedText DrawText
      ( DrawingContext dc
      , string txt
      , EAxis axis
      , int x
      , int y
      , TextAlignment align = TextAlignment.Left
      )
      {
         double fontSize = axis == EAxis.X ? 21 : 19;
         dc.PushTransform(new MatrixTransform(GetTransform(axis, x, y)));
         var fmt = dc.DrawText(txt, mTypeface, fontSize, RBrushes.ToolbarText, 0, 0, align);
         dc.Pop();
         return fmt;
      }
      /// <summary>
      /// The transform is skew, then rotate, then translate: WPF multiplies row vectors, so m1 * m2
      /// applies the skew first. Z text is turned 26.5° clockwise (degrees) with skewX -0.75, X
      /// text negates both, and R and Y text is only sheared vertically by 0.5.
      /// </summary>
      static Matrix GetTransform(EAxis axis, double x, double y)
      {
         var angle = 53.0/2.0f;
         var skewX = -0.75;
         var skewY = 0.0;
         if (axis == EAxis.R || axis == EAxis.Y)
         {
            angle = 0;
            skewX = 0;
            skewY = 0.5;            
         }
         if (axis == EAxis.X)
         {
            angle = -angle;
            skewX = -skewX;
         }

         var m2 = new Matrix(1, 0, 0, 1, x, y);
         m2.RotatePrepend(angle);

         var m1 = new Matrix(1, skewY, skewX, 1, 0, 0);

         return m1 * m2;
      }

      static Pline[] sBGPath;
      static Pline[] BGPath => sBGPath ??= new[]
      {
         new Pline("M40,10 L0,30 L0,20 L20,10 L20,0 L40,-10 Z"),
         new Pline("M0,20 L0,30 L-40,10 L-40,0 Z"),
         new Pline("M20,10 L-20,-10 L-20,-20 L20,0 Z"),
         new Pline("M0,20 L-40,0 L-20,-10 L20,10 Z"),
         new Pline("M20,0 L-20,-20 L0,-30 L40,-10 Z"),
      };
      static Pline sXYArrowPath;
      static Pline XYArrowPath => sXYArrowPath ??= new Pline("M30,5 L10,-5 L20,-10 L -20,-10 L -20,10 L -10,5 L10,15 Z");
      static Pline sZArrowPath;
      static Pline ZArrowPath => sZArrowPath ??= new Pline("M-20,10 L0,-20 L20,-10 L10,-5 L10,15 L-10,25 L-10,5 Z");

      /// <summary>
      /// Walking back from the second-to-last entry, each entry is compared with the next survivor
      /// and dropped if its first letter differs. Only the letter of the last pick remains: [Z1,
      /// X1, Z2] becomes [Z1, Z2].
      /// </summary>
      void RestrictAxes()
      {
         if (!TeachMode && mJogMain.Count > 0)
         {
            for (var i = mJogMain.Count - 2; i >= 0; i--)
            {
               var a1 = mJogMain[i];
               var a2 = mJogMain[i + 1];
               if (a1.Name[0] != a2.Name[0])
                  mJogMain.RemoveAt(i);
            }

            mJogAddtional.Clear();
         }

         // Keeps only the newest Extra pick.
         while (mJogAddtional.Count > 1)
            mJogAddtional.RemoveAt(0);

         // With the hand wheel on, the real-time brake gets the current set, or is told to stop
         // when the set is empty.
         if (HandWheel)
         {
            var j = GetSelectedJogAxes();
            mBrake.RTBrake.Jog(j, j.Length == 0 ? EJogFunc.StopJogging : EJogFunc.RestrictJogging);
         }
      }
      /// <summary>
      /// Bnd spans width by height with Xfm anchored at its lower-left corner (xpos, ypos). Right
      /// alignment moves the box left by the width and up by one height, so it ends at ypos -
      /// height.
      /// </summary>
      void RegisterClickInfo(int number
             , Axis axis
             , EAxis axisType
             , int xpos
             , int ypos
             , double width
             , double height
             , bool rightAlign = false
             )
      {
         double x = xpos;
         var y = ypos - height;
         var x2 = xpos + width;
         double y2 = ypos;
         if (rightAlign)
         {
            x2 = x;
            x = xpos - width;

            y2 = y;
            y = y2 - height;
         }

         var xfm = GetTransform(axisType, x, y2);
         mClickInfo[number] = new ClickInfo { Axis = axis, Xfm = xfm, AxisType = axisType, Bnd = new Bound2(x, y, x2, y2) };
      }

      /// <summary>
      /// Directions in the drawing, each with its own arrow and text orientation.
      /// </summary>
      public enum EAxis { Y, Z, X, R }
      /// <summary>
      /// A clickable readout passed to OnPosClick: the axis, its direction, and the box and
      /// transform used for hit-testing.
      /// </summary>
      public class ClickInfo
      {
         internal Axis Axis;
         internal EAxis AxisType;
         internal Matrix Xfm;
         internal Bound2 Bnd;
      }
   }
}
