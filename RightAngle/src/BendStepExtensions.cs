/*
 * Reports whether a bend step aims the FL1 or FR1 axis anywhere other than its park position.
 */
namespace RightAngle
{
    public static class BendStepExtensions
    {
        public static bool IsHemTableMoving(this BendStep step)
        {
            return !step.GetAim("FL1").EQ(Parameters.GetParkPos("FL1")) || 
                   !step.GetAim("FR1").EQ(Parameters.GetParkPos("FR1"));
        }
    }
}
