/*
 * Provides the base strip of seven image buttons, laid out vertically or horizontally, with
 * separator lines between them. A click is turned into an EOption by its position and passed to
 * the subclass's DoPanAndZoom, which performs the view change.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RightAngle;

internal abstract class RPanAndZoom : RControl
{
    /// <summary>
    /// Member order must match sCommands, since the drawn image and the click result use the same
    /// index.
    /// </summary>
    protected enum EOption {ZoomIn, ZoomExtents, ZoomOut, MoveLeft, MoveRight, MoveUp, MoveDown };        

    private static readonly string[] sCommands = new[] { "fplus", "fzoomextents", "fminus", "fleftarrow", "frightarrow", "fuparrow", "fdownarrow" };
    private static List<BitmapSource> sImg;
    private const int StartLocation = 10;
    private const int ImageSize = 30;
    private const int Gap = 15;
    private const int DefaultSize = 48;
    private readonly bool mVertical;
        
    public RPanAndZoom(bool iVertical)
    {
        mVertical = iVertical;
        Width = DefaultSize;
        // A vertical strip is 10 + 7*45 = 325 pixels long and 48 across; horizontal mode swaps the
        // two.
        Height = StartLocation + (sCommands.Length * (ImageSize + Gap));
        if (!iVertical)
        {
            Width = StartLocation + (sCommands.Length * (ImageSize + Gap));
            Height = DefaultSize;
        }
        Name = ERNames.PanAndZoom.ToString();
    }

    protected abstract void DoPanAndZoom(EOption option);
    
    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        var pos = e.GetPosition(this);
        // Each slot is 45 pixels, so vertical y = 100 gives slot 2, ZoomOut; positions past the
        // seventh slot give an EOption value with no named member.
        var option = (int)((mVertical ? pos.Y : pos.X) / (ImageSize + Gap));
        DoPanAndZoom((EOption)option);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var outer = new Rect(0, 0, Width, Height);
        dc.DrawRoundedRectangle(Brushes.Transparent, RPens.Border, outer, 2, 2);

        for (var i = 0; i < Images.Count; ++i)
        {
            // Despite its name, this is the position along the strip's axis, which is x in
            // horizontal mode.
            var y = (i * (ImageSize + Gap)) + StartLocation;
            var rect = mVertical ? new Rect(StartLocation, y, ImageSize, ImageSize) : new Rect(y, StartLocation, ImageSize, ImageSize);
            dc.DrawImage(Images[i], rect);

            // The separator lies midway through the gap before each image after the first; 15/2 is
            // 7 in integer division.
            var line = y - (Gap / 2);
            if (i > 0)
            {
                dc.DrawLine(RPens.Border, mVertical ? new Point(0, line) : new Point(line, 0), mVertical ? new Point(Width, line) : new Point(line, Height));
            }
        }
    }

    /// <summary>
    /// Loaded on first use from resource images named after sCommands plus .png, then shared by
    /// every instance.
    /// </summary>
    private static List<BitmapSource> Images => sImg ??= sCommands.Select(a => ResUtils.GetImage(a+".png")).ToList();
}
