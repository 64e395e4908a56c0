/*
 * Maps the pan-and-zoom buttons onto a ProfileEditor, with the same zoom factors and 50-unit pans
 * as the profile simulator's strip. Before each action it commits any pending small edit and
 * switches the editor into ZoomViewMode; zoom to extents switches that mode off again first.
 */
using System.Windows;

namespace RightAngle;

internal class RProfileViewChanger : RPanAndZoom
{
    private const double PanOffset = 50;
    private readonly ProfileEditor mProfileEdit;
    private Point mScreenCenter = new(UILib.ScreenSize.Item1 / 2, UILib.ScreenSize.Item2 / 2);

    public RProfileViewChanger(ProfileEditor profileEdit, bool iVertical) : base(iVertical) { mProfileEdit = profileEdit; }

    protected override void DoPanAndZoom(EOption option)
    {
        // Runs on every click, including positions that match no option.
        mProfileEdit.CommitAndKillTinyEdit();
        mProfileEdit.ZoomViewMode = true;
        switch (option)
        {
            case EOption.ZoomIn:
                mProfileEdit.Zoom(mScreenCenter, 1.1);
                break;
            
            case EOption.ZoomOut:
                mProfileEdit.Zoom(mScreenCenter, 0.9);
                break;
            
            case EOption.ZoomExtents:
                // Cleared before ZoomExtends, so zooming to extents always leaves the editor out
                // of zoom view mode.
                mProfileEdit.ZoomViewMode = false;
                mProfileEdit.ZoomExtends();
                break;

            case EOption.MoveUp:
                mProfileEdit.Pan(0, -PanOffset);
                break;
            
            case EOption.MoveDown:
                mProfileEdit.Pan(0, +PanOffset);
                break;
            
            case EOption.MoveLeft:
                mProfileEdit.Pan(-PanOffset, 0);
                break;
            
            case EOption.MoveRight:
                mProfileEdit.Pan(+PanOffset, 0);
                break;
        }
    }
}
