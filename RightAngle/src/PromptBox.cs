/*
 * Builds a modal message box sized to its text, with one label per message line, a "?" or "!"
 * symbol, and a shaded bottom band holding Cancel/Done images. AskYesNo and Alert both go through
 * Display, which returns true only when the dialog result is true. OnMouseUp resolves a click by
 * its position rather than by the images themselves.
 */
#pragma warning disable IDE1006  // Naming Styles

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace RightAngle {
   internal class PromptBox: RDialog {
      public enum EType { YesNo, Alert }

      private const double ImageSize = 32;
      private const double Gap = 15;
      private const double GapBetweenText = 5;

      private static readonly System.Windows.Media.FontFamily sFont = new System.Windows.Media.FontFamily("Arial");

      private readonly EType mType;
      private bool mCenterAlign;

      private PromptBox(RDialog parent, string message, EType type, bool overDialog) :
            base(parent, !overDialog, false, true, false, false, double.NaN, Petrel.EAppState.PromptBox) {
         mType = type;
         Name = ERNames.PromptBox.ToString();
         WindowStartupLocation = WindowStartupLocation.CenterOwner;

         Background = overDialog ? RBrushes.MsgBgrd : RBrushes.DlgBgrd;
         BorderThickness = RBorderThickness;

         // Add the caption
         double y = Gap;
         double maxWidth = 0;
         // Each line is placed 5 below the previous one. The widest label plus 50 sets the width
         // before the symbol is added.
         foreach (string line in message.Split('\n')) {
            var label = new RLabel(line, double.NaN, double.NaN, null, 20, TextAlignment.Right) {
               Left = Gap,
               Top = y
            };
            Children.Add(label);
            y += label.Height + GapBetweenText;
            maxWidth = Math.Max(maxWidth, label.Width);
         }

         // Add the image and border line
         double totalWidth = maxWidth + 50;
         var symbol = new RLabel(type == EType.YesNo ? "?" : "!", double.NaN, double.NaN, sFont, 59, TextAlignment.Right, null) {
            Left = totalWidth - Gap + 5,
            Top = 10
         };
         Children.Add(symbol);
         totalWidth += symbol.Width + Gap;
         y += 20;

         // Centred buttons only in the LORMETOR theme and only for Yes/No.
         mCenterAlign = UILib.IsLORMETORTheme && mType == EType.YesNo;

         // Add buttons for Yes / No / Done
         double bottomHeight = 72;
         Children.Add(new Rectangle {
            Fill = RBrushes.FolderViewBgrd,
            Height = bottomHeight - RPadding,
            Width = totalWidth - RPadding,
            Margin = new Thickness(0, y, 0, 0)
         });
         Children.Add(new RLine(new Point(0, y), new Point(totalWidth - RPadding, y), RPens.ThickVeryDarkDot, false));

         Width = totalWidth;
         // The height covers the text lines, a gap of 20 and the 72-tall bottom band.
         Height = y + bottomHeight;

         double bottomY = Height - bottomHeight + Gap + 5;
         // In the centred layout the left image sits at a quarter of the width less the image
         // size. The Done image mirrors it from the right edge.
         double leftX = mCenterAlign ? Width / 4 - ImageSize : Gap;
         Children.Add(new RImage() {
            Source = ResUtils.GetImage(type == EType.YesNo ? "cancel.png" : "done.png"),
            Width = ImageSize,
            Height = ImageSize,
            Left = leftX,
            Top = bottomY,
            Name = type == EType.YesNo ? ERNames.Cancel.ToString() : ERNames.Done.ToString()
         });
         if (type == EType.YesNo) {
            Children.Add(new RImage() {
               Source = ResUtils.GetImage("done.png"),
               Width = ImageSize,
               Height = ImageSize,
               Right = leftX,
               Top = bottomY,
               Name = ERNames.Done.ToString()
            });
            // A dotted separator divides the band into its Cancel and Done halves.
            Children.Add(new RLine(new Point(totalWidth / 2, y), new Point(totalWidth / 2, Height - RPadding), RPens.SeparatorDot, false));
         }
      }


      private static bool Display(RDialog parent, string message, bool overDialog = false, EType type = EType.YesNo) {
         return new PromptBox(parent, message, type, overDialog).ShowDialog() == true;
      }


      public static bool AskYesNo(RDialog parent, string message, bool overDialog = false) {
         return Display(parent, message, overDialog);
      }


      public static void Alert(RDialog parent, string message, bool overDialog = false) {
         Display(parent, message, overDialog, EType.Alert);
      }


      /// <summary>
      /// Only clicks in the bottom 67 units count; for example, with Height 200 the click must be
      /// below y 133. A click left of x closes with false, which is also how an alert's Done
      /// closes. For Yes/No, a click right of Width − x closes with true. The centred layout sets x
      /// to half the width, so the band splits into two halves.
      /// </summary>
      protected override void OnMouseUp(System.Windows.Input.MouseButtonEventArgs e) {
         base.OnMouseUp(e);
         Point p = e.GetPosition(this);
         double normalX = 67;
         double x = mCenterAlign ? Width / 2 : normalX;
         if (p.Y > Height - normalX) {
            if (p.X < x) {
               DialogResult = false;
               Close();
            }
            if (mType == EType.YesNo && p.X > Width - x) {
               DialogResult = true;
               Close();
            }
         }
      }
   }
}
