/*
 * An Image placed on a canvas through Left, Top and Right. Each setter writes the Canvas attached
 * property only when the new value differs from the cached field by EQ. Releasing a mouse button
 * over the image fires a Click notification to handlers added with PWatch.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static RightAngle.DoubleExtensions;

namespace RightAngle
{
  internal sealed class RImage : Image, INotifyRAPropChanged
  {
    private double mLeft;
    private double mTop;
    private double mRight;
    private RAPropChangedHandler? mPropChangedHandler;

    public double Left { get => mLeft; set { if (!mLeft.EQ(value)) { mLeft = value; Canvas.SetLeft(this, value); } } }
    public double Top { get => mTop; set { if (!mTop.EQ(value)) { mTop = value; Canvas.SetTop(this, value); } } }
    public double Right { get => mRight; set { if (!mRight.EQ(value)) { mRight = value; Canvas.SetRight(this, value); } } }
    
    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
      // Base handling runs first, then watchers are told; which button was released is not
      // checked.
      base.OnMouseUp(e);
      PFire(ERAProp.Click);
    }
    public void PWatch(RAPropChangedHandler handler, [CallerFilePath] string file = default!, [CallerLineNumber] int line = default!)
    {
      RA.PWatch(ref mPropChangedHandler, handler, file, line);
    }
    public void PUnwatch(RAPropChangedHandler handler)
    {
      RA.PUnwatch(ref mPropChangedHandler, handler);
    }
    public void PFire(ERAProp prop) => mPropChangedHandler.Fire(this, prop);
  }
}
