/*
 * Builds two 50-entry tables that tie ram travel (master) to the position of one sheet-support
 * axis (slave) for a bend step. Form depths run from 0 to the step's computed form depth. Each
 * depth is turned into a bend angle, and from that into a support position. Depths are then
 * rescaled onto the ram travel from the pinch to the Y target on the matching side. Support
 * positions are rescaled onto 0..S1 or 0..S2. A flat bend returns two all-zero tables.
 */
using RabBase.Models;


namespace RightAngle;

internal static class SheetSupportWPGenerator
{
    /// <summary>
    /// 50 points give 49 equal intervals, hence the factor of 1/49 below.
    /// </summary>
    const int NoOfPoints = 50;
    public static (double[] masterPosition, double[] slavePosition) GetWaypoints(IBendStepInfo step, string axisName)
    {
        var radius = step.Radius;
        var thickness = step.Thickness;
        var dieradius = step.DieRadius;
        var vwidth = step.DieVWidth;
        var dieangle = step.DieAngle;

        const double Md = 0.0;
        var Md_dash = RA.GetFormDepth(vwidth, radius, dieangle, step.Angle, dieradius, thickness).ToValidNumber();

        const double Sd = 0;
        // S1 follows Y1 and any other axis name follows Y2, measured from the pinch position.
        var Sd_dash =
            (axisName == Axes.S1.Name)
            ? (step.Y1 - step.PinchPosition)
            : (step.Y2 - step.PinchPosition);

        const double Sa = 0;
        var Sa_dash = axisName == Axes.S1.Name ? step.S1 : step.S2;

        var formDepth = new double[NoOfPoints];
        var servoPos = new double[NoOfPoints];

        if (step.IsFlatBend)
            return (formDepth, servoPos);

        var factor3 = 1.0 / (NoOfPoints - 1);
        var toll = factor3 * (Md_dash - Md);
        bool InRange = true;
        for (int i = 0; i < NoOfPoints; i++)
        {
            formDepth[i] = Md + i * toll;
            double angle = (float)RA.GetAngleFromFromDepth(formDepth[i], radius + thickness, dieradius, vwidth, dieangle).ToValidNumber();
            // Half the supplement of the bend angle; for example, a 90° bend gives 45.
            servoPos[i] = (float)((180 - angle) / 2f);
            InRange &= servoPos[i].IsWithinRange(Sa, Sa_dash);
        }

        var deltaMd = formDepth[NoOfPoints - 1] - formDepth[0];
        var deltaY = Sd_dash - Sd;
        var deltaSa = Sa_dash - Sa;
        var updatedFormDepth = new double[NoOfPoints];
        var updatedServoPosition = new double[NoOfPoints];
        // Form depths start at 0, so this scales them linearly; for example, a depth of 10 and ram
        // travel of 20 give a slope of 2.
        var Slope_Y = deltaY / deltaMd;
        for (int i = 0; i < NoOfPoints; i++)
            updatedFormDepth[i] = Sd + (formDepth[i] * Slope_Y);

        // The angle-based profile is kept only when every computed position lay between 0 and the
        // target. Otherwise a straight ramp is used: a target of 49 gives steps of exactly 1.
        if (step.IsAngleBend && dieangle.IsValidNumber() && InRange)
        {
            var Slope_Sa = deltaSa / (servoPos[NoOfPoints - 1] - servoPos[0]);
            for (int i = 0; i < NoOfPoints; i++)
                updatedServoPosition[i] = Sa + (servoPos[i] * Slope_Sa);
        }
        else
        {
            var deltaSa_ = factor3 * (Sa_dash - Sa);
            for (int i = 0; i < NoOfPoints; i++)
                updatedServoPosition[i] = Sa + i * deltaSa_;
        }

        return (updatedFormDepth, updatedServoPosition);
    }
}
