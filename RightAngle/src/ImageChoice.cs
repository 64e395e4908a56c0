/*
 * Implements a drop-down whose choices are shown as images. Regenerate loads one image per choice
 * string with ".png" appended. DrawSelectedItem paints the selected image. A click on an already
 * focused control opens a popup centred on the control, and the popup draws one image per row.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using static Flux.API.Global;

namespace RightAngle
{
  internal sealed class RImageChoice : RDropDownList
  {
    private ImageSource[] mImages;

    public RImageChoice(double minWidth, double minHeight) : base(minWidth, minHeight)
    {
      // The arrow position is fixed here from the construction size, and Regenerate does not move
      // it.
      mXfm = new TranslateTransform(Width - 20, Height / 2);
    }

    protected override void DrawSelectedItem(DrawingContext dc)
    {
      if (mImages.Length == 0)
        return;

      var im = mImages[Selection];
      dc.DrawImage(im, new(5, 0, im.Width, im.Height));
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
      if (mImages.Length == 0)
        return;
      if (Focusable && !IsFocused)
      {
        Focus();
        return;
      }

      // The click's main-window position minus its control position gives the control's top-left
      // in the main window; adding half the size gives its centre.
      var max = e.GetPosition(RA.MainWin);
      var pt = e.GetPosition(this);
      new ImageChoice(this, max.X - pt.X + Width / 2, max.Y - pt.Y + Height / 2).Show();
    }

    protected override void Regenerate()
    {
      mImages = new ImageSource[mChoices.Count];
      for (var i = 0; i < mChoices.Count; i++)
        mImages[i] = ResUtils.GetImage(mChoices[i] + ".png");
    }

    private class ImageChoice : RDropDownChoice
    {
      private readonly RImageChoice mImgChoice;

      public ImageChoice(RImageChoice imgChoice, double left, double top)
        : base(imgChoice, left, top)
      {
        mImgChoice = imgChoice;
        // The base places the popup's corner at the given point, and these lines shift it back by
        // half its size so it is centred there.
        Top = top - Height / 2;
        Left = left - Width / 2;
      }

      protected override void RenderEachItem(DrawingContext dc, int id)
      {
        // id is the visible row, and mTop adds the scroll offset to reach the choice index.
        var im = mImgChoice.mImages[id + mTop];
        dc.DrawImage(im, new(5, id * mImgChoice.Height, im.Width, im.Height));
      }
    }
  }
}
