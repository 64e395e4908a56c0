// Stand-in for the Flux CAD kernel (outside library): 32-bit ARGB colour.
namespace Flux.API;

/// <summary>ARGB colour; the default value is Nil ("no colour"), unlike Transparent.</summary>
public readonly struct Color32
{
	readonly bool mSet;

	public Color32(byte r, byte g, byte b) : this(255, r, g, b) { }

	public Color32(byte a, byte r, byte g, byte b)
	{
		A = a; R = r; G = g; B = b; mSet = true;
	}

	public byte A { get; }
	public byte R { get; }
	public byte G { get; }
	public byte B { get; }

	public bool IsNil => !mSet;

	public static readonly Color32 Nil = default;
	public static readonly Color32 Transparent = new(0, 0, 0, 0);
}
