/*
 * Maps the pan-and-zoom buttons onto a ProfileSim: zoom by 1.1 or 0.9 about the screen centre,
 * zoom to extents, or pan 50 units in the button's direction.
 */
using System.Windows;

namespace RightAngle;

internal class RProfileSimViewChanger : RPanAndZoom
{
    private const double PanOffset = 50;
    private readonly ProfileSim mProfileSim;
    /// <summary>
    /// Captured once per instance from the screen size at construction.
    /// </summary>
    private Point mScreenCenter = new(UILib.ScreenSize.Item1 / 2, UILib.ScreenSize.Item2 / 2);

    public RProfileSimViewChanger(ProfileSim profileEdit, bool iVertical) : base(iVertical) { mProfileSim = profileEdit; }

    protected override void DoPanAndZoom(EOption option)
    {
        switch (option)
        {
            case EOption.ZoomIn:
                mProfileSim.Zoom(mScreenCenter, 1.1);
                break;
            
            case EOption.ZoomOut:
                mProfileSim.Zoom(mScreenCenter, 0.9);
                break;
            
            case EOption.ZoomExtents:
                mProfileSim.ZoomExtends();
                break;

            case EOption.MoveUp:
                mProfileSim.Pan(0, -PanOffset);
                break;
            
            case EOption.MoveDown:
                mProfileSim.Pan(0, +PanOffset);
                break;
            
            case EOption.MoveLeft:
                // Left and right move by negative and positive x; up and down move by negative and
                // positive y.
                mProfileSim.Pan(-PanOffset, 0);
                break;
            
            case EOption.MoveRight:
                mProfileSim.Pan(+PanOffset, 0);
                break;
        }
    }
}
