// AxisId.X names the axis names that Axis holds as constants (Axis.HW, Axis.S1, Axis.FL1, ...).
global using AxisId = RightAngle.Axis;
