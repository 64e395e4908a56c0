/*
 * Formats Flux 2D and 3D sizes as "X x Y" text with the unit written only after the last value.
 * The 3D form takes absolute values of every component, while the 2D form prints signs as they
 * are.
 */
using flux = Flux.API;
using System;

namespace RightAngle
{
    static class FluxAPIExtensions
    {
        public static string ToSizeWithUnit(this flux.Size2 size)
        {
            return string.Format("{0} x {1}", size.X.ToSWithoutUnit(), size.Y.ToSWithUnit());
        }

        public static string ToSizeWithUnit(this flux.Size3 size)
        {
            return string.Format("{0} x {1} x {2}",
                Math.Abs(size.X).ToSWithoutUnit(), Math.Abs(size.Y).ToSWithoutUnit(), Math.Abs(size.Z).ToSWithUnit());
        }
    }
}
