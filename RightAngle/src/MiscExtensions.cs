/*
 * Holds small unrelated helpers. They classify axis settings, check a machine's brand, unwrap
 * secure strings, and convert matrices, surfaces and booleans. They also test for null or DBNull
 * and keep a tool library's inventory in step when a tool is deleted.
 */
using flux = Flux.API;
using System.Net;
using System.Security;
using System;
using System.Windows.Media;
using System.Collections.Generic;


namespace RightAngle
{
	public static class MiscExtensions
	{
        /// <summary>
        /// An Id of -1 marks a placeholder axis.
        /// </summary>
        public static bool IsDummy(this AxisSettings setting)
        {
            return setting.Id == -1;
        }

        public static bool IsJFY(this flux.BendMachine bmc)
        {
            return bmc.Brand.EqualsIC("JFY");
        }

        /// <summary>
        /// Decides by name prefix, unlike AxisType, which decides by an id range.
        /// </summary>
        public static bool IsRam(this AxisSettings setting)
        {
            return setting.Name.StartsWith("Y");
        }

        public static bool IsHandWheel(this AxisSettings setting)
        {
            return setting.Id == Axis.GetID("HW");
        }

        /// <summary>
        /// The checks run in order and the first match wins. For example, an axis whose id falls
        /// between Y and Y4 is reported as Ram even if its AxisType is Rotary. The ram test assumes
        /// the ids from Y to Y4 form a contiguous range.
        /// </summary>
        public static EAxis AxisType(this AxisSettings setting)
        {
            if (setting.Id == -1)
                return EAxis.Dummy;

            if (setting.Id == Axis.GetID("M1") || setting.Id == Axis.GetID("M2"))
                return EAxis.Measure;

            if (setting.Id >= Axis.GetID("Y") && setting.Id <= Axis.GetID("Y4"))
                return EAxis.Ram;

            if (setting.Id == Axis.GetID("HW"))
                return EAxis.HandWheel;

            if (setting.Id == Axis.GetID("S1") || setting.Id == Axis.GetID("S2"))
                return EAxis.SheetSupport;

            if (setting.AxisType == EAxisType.Rotary)
                return EAxis.Rotary;

            return EAxis.Other;
        }

        /// <summary>
        /// Uses NetworkCredential to turn the secure string back into an ordinary string.
        /// </summary>
        public static string ToStr(this SecureString str)
        {
            return new NetworkCredential(string.Empty, str).Password;
        }

        /// <summary>
        /// Sends ints and enums to the X overload for their own type. Any other value uses
        /// ToString, and null yields null.
        /// </summary>
        public static string X(this object obj)
        {
            return obj switch
            {
                int iv => iv.X(),
                Enum ev => ev.X(),
                _ => obj?.ToString(),
            };
        }

		/// <summary>
		/// Maps the components in WPF Matrix constructor order: M11, M12, M21, M22, then the
		/// offsets.
		/// </summary>
		public static Matrix ToMatrix(this flux.Matrix2 m)
		{
			return new Matrix(m.M11, m.M12, m.M21, m.M22, m.DX, m.DY);
		}

		public static flux.EBGSurface ToSurface(this flux.BGSurfDef def)
		{
            // Only finger definitions map to Finger; every other value, null included, maps to
            // Sheet.
            return def is flux.FingerBGSurfDef ? flux.EBGSurface.Finger : flux.EBGSurface.Sheet;
        }

		// Forces inventory to be populated
		public static flux.BToolList SaveInventory(this flux.BToolLibrary lib)
		{
			var list = lib.Inventory;
			return lib.Inventory = list;
        }

        /// <summary>
        /// True is 1 and false 0.
        /// </summary>
        public static int AsInt(this bool b) => b ? 1 : 0;

        /// <summary>
        /// Treats DBNull, as returned for empty database fields, the same as null.
        /// </summary>
        public static bool IsNull(this object obj)
        {
            return obj == null || obj.GetType() == typeof(DBNull);
        }

        /// <summary>
        /// If the library refuses the deletion, it returns false and leaves the inventory
        /// untouched. Otherwise the tool is removed from the inventory list, the list is assigned
        /// back, and TLibrary.It is reloaded.
        /// </summary>
        public static bool Delete(this flux.BToolLibrary tlib, flux.BTool tool)
        {
            if (!tlib.DeleteTool(tool))
                return false;
            var inven = tlib.Inventory;
            inven.Remove(tool);
            tlib.Inventory = inven;

            TLibrary.It.Reload(true);
            return true;
        }
    }
}
