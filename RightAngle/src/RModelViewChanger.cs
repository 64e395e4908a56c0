/*
 * Maps the pan-and-zoom buttons onto a Scene: zoom steps of 10% about the screen centre, an
 * animated zoom to extents, and pan steps of 0.1 added to the scene's PanVector. With no Scene
 * set, clicks do nothing.
 */
using Flux.API;

namespace RightAngle;

internal class RModelViewChanger : RPanAndZoom
{
    private Scene mScene;
    private const double ZoomFactor = 0.1;
    private const double PanFactor = 0.1;
    private const double ZoomExtentsAnimationTime = 0.5;

    public RModelViewChanger(Scene scene, bool iVertical) : base(iVertical) { mScene = scene; }
    public Scene Scene { get => mScene; set => mScene = value; }

    protected override void DoPanAndZoom(EOption option)
    {
        if (mScene is null)
        {
            return;
        }

        switch (option)
        {
            case EOption.ZoomIn:
                // A factor of 1.1 zooms in and 0.9 zooms out, both about the centre of the screen.
                mScene.Zoom(new Point2(UILib.ScreenSize.Item1 / 2, UILib.ScreenSize.Item2 / 2), 1 + ZoomFactor);
                break;

            case EOption.ZoomOut:
                mScene.Zoom(new Point2(UILib.ScreenSize.Item1 / 2, UILib.ScreenSize.Item2 / 2), 1 - ZoomFactor);
                break;

            case EOption.ZoomExtents:
                mScene.ZoomExtents(ZoomExtentsAnimationTime);
                break;

            case EOption.MoveUp:
                mScene.PanVector += new Vector2(0, -PanFactor);
                break;

            case EOption.MoveDown:
                mScene.PanVector += new Vector2(0, PanFactor);
                break;

            case EOption.MoveLeft:
                // MoveLeft adds a positive x and MoveRight a negative one, each 0.1.
                mScene.PanVector += new Vector2(PanFactor, 0);
                break;

            case EOption.MoveRight:
                mScene.PanVector += new Vector2(-PanFactor, 0);
                break;
        }
    }
}
