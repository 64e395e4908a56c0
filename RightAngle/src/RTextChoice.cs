/*
 * Makes a text drop-down. Regenerate turns each choice into FormattedText, grows the control to
 * fit the widest and tallest text, and centres the arrow 20 px from the right. DrawSelectedItem
 * draws the selected text vertically centred. A click on a focused control opens a TextChoices
 * popup at the control's position, kept within the screen height.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using static Flux.API.Global;

namespace RightAngle
{
  internal sealed class RTextChoice : RDropDownList
  {
    private bool _dontChangeWidth;
    private const int ArrowWidth = 20;
    private const int ArrowCenterXFromRight = 20;
    private FormattedText[] mSelTextUI;
    private readonly double mFontSize;
    private readonly FontFamily mFont = UILib.BigFont;

    public RTextChoice(double minWidth, double minHeight, Brush backBrush = null,
      double fontSize = 21, FontFamily font = null) : base(minWidth, minHeight, backBrush)
    {
      mFontSize = fontSize;
      if (font != null)
        mFont = font;
    }

    /// <summary>
    /// Hard check, not automatically adding margin so that annotation texts can be added.
    /// </summary>
    public bool DontChangeWidth
    {
      get => _dontChangeWidth;
      set {
        _dontChangeWidth = value;
        // Width is recomputed at once, but Regenerate returns early while no choices are set.
        Regenerate();
      }
    }

    protected override void DrawSelectedItem(DrawingContext dc)
    {
      if (mSelTextUI == null || mSelTextUI.Length == 0 ||
          !Selection.Between(0, mSelTextUI.Length - 1))
        return;

      var ft = mSelTextUI[Selection];
      // The brush is set on the shared FormattedText, which the popup also draws, so the popup
      // text shows the same colour.
      ft.SetForegroundBrush(IsEnabled ? RBrushes.Text : RBrushes.ReadOnlyText);
      dc.DrawText(ft, new(5, Height / 2 - ft.Height / 2));
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
      if (mSelTextUI == null || mSelTextUI.Length == 0)
        return;
      if (Focusable && !IsFocused)
      {
        Focus();
        return;
      }

      var max = e.GetPosition(RA.MainWin);
      var pt = e.GetPosition(this);
      // Starts from the control's top-left in the main window. y is raised so the full list of
      // choices times the row height fits ScreenSize.Item2, then kept at 0 or more. For example, a
      // 1080 screen with 20 rows of 40 px and a control at y 500 gives min(500, 280) = 280.
      var x = Math.Max(0, max.X - pt.X);
      var y = Math.Min(max.Y - pt.Y, UILib.ScreenSize.Item2 - mChoices.Count * Height);
      y = Math.Max(0, y);
      new TextChoices(this, x, y).Show();
    }

    protected override void Regenerate()
    {
      if (mChoices == null || mChoices.Count == 0)
        return;

      //Exceptionaly using normal property to make text with unified height display
      var typeface = UIExtensions.GetNormalTypeface(mFont);
      var w = MinWidth;
      var h = MinHeight;
      mSelTextUI = new FormattedText[mChoices.Count];
      for (var i = 0; i < mChoices.Count; i++)
      {
        mSelTextUI[i] = UI.MakeText(mChoices[i], mFontSize, typeface);
        if (!DontChangeWidth)
          w = Math.Max(w, mSelTextUI[i].Width + mLMargin + ArrowWidth + ArrowCenterXFromRight);
        h = Math.Max(h, mSelTextUI[i].Height + mTMargin);
      }
      Width = w;
      Height = h;
      // The arrow is placed only after the final size is known.
      mXfm = new TranslateTransform(Width - ArrowCenterXFromRight, Height / 2);
    }

    public class TextChoices : RDropDownChoice
    {
      private readonly RTextChoice mTextDropDwn;

      public TextChoices(RTextChoice choice, double x, double y) : base(choice, x, y)
      {
        mTextDropDwn = choice;
        Name = nameof(ERNames.ChoiceList);
      }

      protected override void RenderEachItem(DrawingContext dc, int id)
      {
        var index = mTop + id;
        var ft = mTextDropDwn.mSelTextUI[index];
        // Centres the text in row id; for example, row 1 of 40 px with 20 px text gives y = 60 -
        // 10 = 50.
        var y = (id + 0.5) * mTextDropDwn.Height - (ft.Height / 2);
        dc.DrawText(ft, new(5, y));
      }
    }
  }
}
