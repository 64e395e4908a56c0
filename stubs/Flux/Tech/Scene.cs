// Stand-in for the Flux CAD/bend-technology kernel (outside library): the 3D view (scene, panel, view point). The renderer is not rebuilt.
using System.Windows.Controls;

namespace Flux.API;

/// <summary>The kernel's 3D view of a part: zoom, pan and view point. The stand-in keeps the values; nothing is drawn.</summary>
public class Scene
{
	public Scene(Part part) => Part = part;

	public Part Part { get; }
	public double ZoomFactor { get; private set; } = 1;
	public Vector2 PanVector { get; set; }
	public Viewpoint Viewpoint { get; set; } = new(-60, 45);

	/// <summary>Zooms by factor about a point of the view.</summary>
	public void Zoom(Point2 center, double factor) => ZoomFactor *= factor;

	/// <summary>Fits the part into the view (over the given animation time).</summary>
	public void ZoomExtents(double time)
	{
		ZoomFactor = 1;
		PanVector = default;
	}
}

/// <summary>Direction the scene is seen from: rotation about X and about Z, degrees.</summary>
public class Viewpoint
{
	public Viewpoint(double xRot, double zRot)
	{
		XRot = xRot;
		ZRot = zRot;
	}

	public double XRot { get; }
	public double ZRot { get; }
}

/// <summary>Puts a part into the 3D view, with the given look of its buttons.</summary>
public class PartEditor
{
	public enum ESkin { LaserOther, NoButtonPed, DragonFlyEmbossed }

	public PartEditor(Part part, ESkin skin)
	{
		Part = part;
		Skin = skin;
		Lux.UIScene = new Scene(part);
	}

	public Part Part { get; }
	public ESkin Skin { get; }
}

/// <summary>The kernel's 3D view panels.</summary>
public static class Lux
{
	/// <summary>The scene shown in the panel.</summary>
	public static Scene UIScene { get; set; }

	/// <summary>A panel showing the scene; the panel still loaded is handed back while it is.</summary>
	public static UserControl CreatePanel() => LuxPanel.sLoaded ?? new LuxPanel();
}

/// <summary>The panel the 3D view is drawn in; the kernel is ready while one is loaded.</summary>
public class LuxPanel : UserControl
{
	internal static LuxPanel sLoaded;

	public LuxPanel()
	{
		Loaded += (_, _) => { sLoaded = this; Flux.Lux.Ready = true; };
		Unloaded += (_, _) => { if (sLoaded == this) sLoaded = null; Flux.Lux.Ready = sLoaded != null; };
	}
}
