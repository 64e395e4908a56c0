/*
 * Builds controller configuration from the machine library's axis settings. It assembles an
 * ordered axis list from the configured axes, synthesized Y1/Y2 entries and, with a measuring
 * scale, M1/M2 entries. From that list it writes a key-per-line .mk file and pushes derived IDs
 * and speeds into the address and press-brake documents, an options.ini and the BMC settings. The
 * constructor fixes the axis order once, and every later call reads mSettings and mIds, so an
 * axis's position in that list is the index written into the .mk lines and the address/brake IDs.
 * Keys not computed here come from a reflected AxisSettings property or a bundled default .mk
 * resource.
 */
using Flux.API;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static RightAngle.Axis;

namespace PelbeRex
{
    /// <summary>
    /// Holds the axis snapshot taken at construction; mSettings and mIds are only assigned in the
    /// constructor, so a new instance is needed to pick up later changes to the library settings.
    /// </summary>
    class MKWriter
    {
        /// <summary>
        /// Axis list sorted by Id with unassigned Ids last; each per-axis .mk key writes one
        /// comma-separated value per entry in this order, so an entry's position is its axis index.
        /// </summary>
        private readonly List<AxisSettings> mSettings;
        private readonly YAxisSettings mYSettings;
        private readonly GenSettings mGSettings;
        private readonly DefaultSettings mDefault;
        /// <summary>
        /// Ids of mSettings in the same order; mIds.IndexOf(id) turns a configured Id into the axis
        /// index used in the .mk file, the address document and the brake axes. IndexOf returns the
        /// first match, so a repeated Id resolves to its earliest position.
        /// </summary>
        private readonly List<int> mIds;

        private AxisSettings mDefaultSettings;
        /// <summary>
        /// Caches for Y1Settings, Y2Settings, M1Settings and M2Settings; because each getter
        /// returns the cached instance, the objects concatenated into the axis list in the
        /// constructor are the same ones SetYSettings changes afterwards.
        /// </summary>
        private AxisSettings mY1Settings, mY2Settings, mM1Settings, mM2Settings;
        /// <summary>
        /// Filled on the first read of DefaultKeys from the bundled default .mk resource.
        /// </summary>
        private Dictionary<EMKKey, string> mDefaultKeys;
        /// <summary>
        /// Keys whose per-axis values Save reads by reflection: each maps to an AxisSettings
        /// property name, which must name a public property for GetProperty to find it.
        /// </summary>
        private readonly Dictionary<EMKKey, string> mFieldMap = new()
        {
            [EMKKey.MK_AXIS_RAMP_TIME] = nameof(AxisSettings.Jerk),
            [EMKKey.MK_AXIS_SOFTWARE_LIMIT_POSITIVE] = nameof(AxisSettings.PosLimit),
            [EMKKey.MK_AXIS_SOFTWARE_LIMIT_NEGATIVE] = nameof(AxisSettings.NegLimit),
            [EMKKey.MK_AXIS_HOMING_OFFSET] = nameof(AxisSettings.HomeOffset),
            [EMKKey.MK_AXIS_EXACT_STOP_LAG_WINDOW] = nameof(AxisSettings.PositionTolerance),
            [EMKKey.MK_AXIS_POSITION_CONTROLLER_KP] = nameof(AxisSettings.PGain),
            [EMKKey.MK_AXIS_POSITION_CONTROLLER_KF] = nameof(AxisSettings.FeedForwardSpeedGain),
            [EMKKey.MK_AXIS_BACKLASH_COMPENSATION] = nameof(AxisSettings.BacklashCompensation)
        };

        /// <summary>
        /// Reads the library settings once and fixes the axis order; the Y and M entries are
        /// synthesized rather than taken from the library list.
        /// </summary>
        public MKWriter()
        {
            mGSettings = MLib.General;
            mYSettings = MLib.YAxisSettings;
            mDefault = MLib.Default;
            // Only enabled, non-ram library axes are taken, and the synthesized Y1 and Y2 are
            // passed to ConcatSingle. The query stays deferred until ToList below, and because the
            // Y getters cache their objects, the SetYSettings calls still reach the entries in the
            // list.
            var axes = MLib.AxisSettings.Where(a => a.Enabled && !a.IsRam()).ConcatSingle(Y1Settings).ConcatSingle(Y2Settings);
            // M1 and M2 are included only when the Y settings report a measuring scale.
            if (mYSettings.General.MeasureScale == EModeVal.Yes)
                axes = axes.ConcatSingle(M1Settings).ConcatSingle(M2Settings);

            // Library entries named Y1 and Y2, if present, supply wiring and homing data that the
            // synthesized Y settings don't have.
            var y1Settings = MLib.AxisSettings.FirstOrDefault(a => a.Name == "Y1");
            var y2Settings = MLib.AxisSettings.FirstOrDefault(a => a.Name == "Y2");

            if (y1Settings != null)
                SetYSettings(y1Settings, Y1Settings);
            if (y2Settings != null)
                SetYSettings(y2Settings, Y2Settings);

            // Sorting by Id puts negative Ids last (treated as 127); OrderBy is stable, so those
            // axes keep their concatenation order. ToList gets 32 and DefaultSettings as
            // arguments; this list's length sets how many values each per-axis line gets.
            mSettings = axes.OrderBy(a => GetID(a)).ToList(32, DefaultSettings);
            // Ids in axis order, passed 40 and -1 to ToList; MK_TECH_CUSTOM_PARAMETERS1 and 2
            // write the first 16 of them.
            mIds = mSettings.Select(a => a.Id).ToList(40, -1);

            // Sort key where any negative Id counts as 127, e.g. Ids 3, -1, 1 sort as 1, 3, then
            // the -1 axis.
            int GetID(AxisSettings s)
            {
                if (s.Id >= 0)
                    return s.Id;
                return 127;
            }

            // Copies communication, node, home offset, hardware limit and homing data from the
            // library's Y entry onto the synthesized one. It then sets fixed motion values:
            // velocity, acceleration and emergency deceleration time 100, and deceleration from
            // BrakeTimeMax.
            void SetYSettings(AxisSettings srcSettings, AxisSettings destSettings)
            {
                destSettings.SetComm(srcSettings.Comm);
                destSettings.Node = srcSettings.Node;
                destSettings.HomeOffset = srcSettings.HomeOffset;
                destSettings.HardwareLimitEnabled = srcSettings.HardwareLimitEnabled;
                destSettings.ReferenceSwitch = srcSettings.ReferenceSwitch;
                destSettings.HomingSequence = srcSettings.HomingSequence;
                destSettings.HomingDirection = srcSettings.HomingDirection;
                destSettings.ReferenceSwitch = srcSettings.ReferenceSwitch;
                destSettings.Velocity = 100;
                destSettings.Acceleration = 100;
                destSettings.Deceleration = MLib.YAxisSettings.General.BrakeTimeMax;
                destSettings.EmergencyDecelerationTime = 100;
            }
        }

        ///<summary>Save the .mk file</summary>
        public void Save(string fileName)
        {
            // One output line per EMKKey member, written in a single call at the end, so an
            // exception while computing any value leaves the target file untouched.
            List<string> lines = new();
            // Enum.GetNames lists members in order of their underlying values, which fixes the
            // line order of the file.
            var keys = Enum.GetNames(typeof(EMKKey)).Select(a => (EMKKey)Enum.Parse(typeof(EMKKey), a));
            // Each key is padded to the longest name plus two spaces so all values start in one
            // column, e.g. with a longest name of 40 characters every value follows the first 42
            // characters.
            var maxLength = Enum.GetNames(typeof(EMKKey)).Max(a => a.Length);
            foreach (var key in keys)
            {
                string value = "";
                int mode = 0;
                // Receives the property name from FieldMap.TryGetValue in the default branch.
                string fieldName = "";
                switch (key)
                {
                    case EMKKey.MK_CFG_CANOPEN_BITRATE:
                        // Drops the first character of each CAN port's enum name and parses the
                        // rest as an integer, so both member names must be one character followed
                        // by digits or int.Parse throws; the value is the two numbers joined by a
                        // comma.
                        value = $"{(int.Parse(mGSettings.CANPorts.Can1.ToString()[1..]))},{int.Parse(mGSettings.CANPorts.Can2.ToString()[1..])}"; break;
                    case EMKKey.MK_DRV_ANALOG_AXES:
                        // Analog drives are the Physical comm type; GetAxisIds gives one slot per
                        // node and is passed 32 as the count.
                        value = string.Join(",", GetAxisIds(ECommType.Physical, 32)); break;
                    case EMKKey.MK_DRV_CAN_AXES:
                        value = string.Join(",", GetAxisIds(ECommType.CAN, 32)); break;
                    case EMKKey.MK_DRV_ETHERCAT_AXES:
                        // EtherCAT is the only list given a count of 64.
                        value = string.Join(",", GetAxisIds(ECommType.EtherCAT, 64)); break;
                    case EMKKey.MK_DRV_VIRTUAL_AXES:
                        // Magellan axes (count 4) are listed before Virtual axes (count 28) in one
                        // value.
                        value = string.Join(",", GetAxisIds(ECommType.Magellan, 4).Concat(GetAxisIds(ECommType.Virtual, 28))); break;
                    case EMKKey.MK_AXIS_PROPERTIES:
                        // Bit flags per axis: 1 rotary, 2 hardware limits off, 8 hand wheel, 2048
                        // ram or sheet support. E.g. a rotary axis without hardware limits gives
                        // 3, and a ram with limits on gives 2048.
                        value = string.Join(",", mSettings.Select(a => {
                            int v = 0;
                            if (a.AxisType == EAxisType.Rotary)
                                v += 1;
                            if (!a.HardwareLimitEnabled)
                                v += 2;
                            var type = a.AxisType();
                            if (type == EAxis.Ram || type == EAxis.SheetSupport)
                                v += 2048;
                            if (type == EAxis.HandWheel)
                                v += 8;
                            // Assignment, not addition: a Measure axis writes 10 and any flags set
                            // above are discarded.
                            if (type == EAxis.Measure)
                                v = 10;
                            return v;
                        })); break;
                    case EMKKey.MK_AXIS_INCREMENTS_PER_DISTANCE:
                        value = string.Join(",", mSettings.Select(axisSettings =>
                        {
                            // A ram on a machine that is neither demo nor electric uses Distance
                            // divided by the linear scale resolution. A Measure axis on a non-demo
                            // machine uses Distance divided by the measure resolution, and
                            // anything else uses the configured Increments. E.g. Distance 1 over a
                            // resolution of 0.001 gives 1000.
                            var val =
                                axisSettings.AxisType() == EAxis.Ram && !DemoMachine && !ElectricMachine ?
                                    axisSettings.Distance / mYSettings.Feedback.LinearScaleResolution.ToVal() :
                                axisSettings.AxisType() == EAxis.Measure && !DemoMachine ?
                                    axisSettings.Distance / mYSettings.Feedback.MeasureResolution.ToVal() : axisSettings.Increments;
                            // A Down count direction negates the value, so the 1000 above becomes
                            // -1000.
                            return val * (axisSettings.AxisCountDirection == EDirection.Down ? -1 : 1);
                        })); break;
                    case EMKKey.MK_AXIS_DISTANCE:
                        // Hand wheels always write a distance of 1; other axes write their
                        // configured Distance.
                        value = string.Join(",", mSettings.Select(a => { return a.AxisType() == EAxis.HandWheel ? 1 : a.Distance; })); break;
                    case EMKKey.MK_AXIS_ENCODER_MONITORING_UA0:
                        // && binds tighter than ||, so this writes 1 only for Physical or Magellan
                        // axes that aren't hand wheels, and 0 for every other axis.
                        value = string.Join(",", mSettings.Select(a => { return a.Comm != ECommType.Physical && a.Comm != ECommType.Magellan || a.AxisType() == EAxis.HandWheel ? 0 : 1; })); break;
                    case EMKKey.MK_AXIS_ENCODER_MONITORING_UA1_UA2:
                        // Same comm test without the hand-wheel exception: a hand wheel on
                        // Physical or Magellan gets 1 here.
                        value = string.Join(",", mSettings.Select(a => { return a.Comm != ECommType.Physical && a.Comm != ECommType.Magellan ? 0 : 1; })); break;
                    case EMKKey.MK_AXIS_LAG_DISTANCE_ERROR_LIMIT:
                        // Ram and sheet-support axes get 32767, every other axis 10.
                        value = string.Join(",", mSettings.Select(a => { return a.AxisType() == EAxis.Ram || a.AxisType() == EAxis.SheetSupport ? 32767 : 10; })); break;
                    case EMKKey.MK_AXIS_LAG_COUNT_ERROR_LIMIT:
                        // Ram and sheet-support axes get 232, every other axis 50.
                        value = string.Join(",", mSettings.Select(a => { return a.AxisType() == EAxis.Ram || a.AxisType() == EAxis.SheetSupport ? 232 : 50; })); break;
                    case EMKKey.MK_AXIS_DIGITAL_INPUT_ASSIGNMENT:
                        value = string.Join(",", mSettings.Select(a =>
                        {
                            // Each result is a four-digit input order. The ram's third digit differs
                            // from the other axes'; a count direction of Down swaps the first two
                            // digits on every axis.
                            int result =
                                a.AxisType() == EAxis.Ram && a.AxisCountDirection == EDirection.Up ? 1244 :
                                a.AxisType() == EAxis.Ram && a.AxisCountDirection == EDirection.Down ? 2144 :
                                a.AxisCountDirection == EDirection.Down ? 2134 : 1234;
                            return result;
                        })); break;
                    case EMKKey.MK_AXIS_ANALOG_OFFSET_COMPENSATION:
                        // Written as stored; the synthesized Y and M axes carry the left or right
                        // valve offset and the filler axis 0.
                        value = string.Join(",", mSettings.Select(a => { return a._analogOffsetVoltage; })); break;
                    case EMKKey.MK_AXIS_ANALOG_QUICKSTOP_TIME:
                        // Deceleration divided by 1000, e.g. 250 gives 0.25.
                        value = string.Join(",", mSettings.Select(a => { return a.Deceleration / 1000d; })); break;
                    case EMKKey.MK_AXIS_POSITION_CONTROLLER_TN:
                        // Dummy axes write 0; others write IGain divided by 100, e.g. 150 gives
                        // 1.5.
                        value = string.Join(",", mSettings.Select(a => { return a.IsDummy() ? 0d : a.IGain / 100d; })); break;
                    case EMKKey.MK_AXIS_HOMING_DIRECTION_AND_SEQUENCE:
                        // These method groups refer to the local functions declared after the
                        // switch inside the loop body.
                        value = string.Join(",", mSettings.Select(HomingDirectionAndSequence)); break;
                    case EMKKey.MK_AXIS_HOMING_MODE:
                        value = string.Join(",", mSettings.Select(HomingMode)); break;
                    case EMKKey.MK_AXIS_HOMING_VELOCITY1:
                        value = string.Join(",", mSettings.Select(HomingVelocity1)); break;
                    case EMKKey.MK_AXIS_HOMING_ACCELERATION1:
                        value = string.Join(",", mSettings.Select(HomingAcceleration1)); break;
                    case EMKKey.MK_AXIS_HOMING_VELOCITY2:
                        value = string.Join(",", mSettings.Select(HomingVelocity2)); break;
                    case EMKKey.MK_AXIS_HOMING_ACCELERATION2:
                        value = string.Join(",", mSettings.Select(HomingAcceleration2)); break;
                    case EMKKey.MK_AXIS_VELOCITY:
                        // The ram is fixed at 100, a rotary axis writes Velocity × 60, and other
                        // axes write Velocity × 60 / 1000, e.g. 500 gives 30; each result goes
                        // through ToS(3).
                        value = string.Join(",", mSettings.Select(a => { return (a.AxisType() == EAxis.Ram ? 100 : a.AxisType() == EAxis.Rotary ? a.Velocity * 60 : a.Velocity * 60 / 1000).ToS(3); })); break;
                    case EMKKey.MK_AXIS_ACCELERATION:
                        // Velocity divided by Acceleration, multiplied by 1000 for rotary axes,
                        // with the ram fixed at 100; e.g. a linear axis with Velocity 500 and
                        // Acceleration 250 gives 2.
                        value = string.Join(",", mSettings.Select(a => { return (a.AxisType() == EAxis.Ram ? 100 : (a.AxisType() == EAxis.Rotary ? a.Velocity * 1000d / a.Acceleration : a.Velocity / a.Acceleration)).ToS(3); })); break;
                    case EMKKey.MK_AXIS_DECELERATION:
                        // Like acceleration, but the divisor is Deceleration scaled by
                        // EmergencyDecelerationTime as a percent: Velocity 500 and Deceleration
                        // 250 give 2 at a time of 100 and 4 at 50.
                        value = string.Join(",", mSettings.Select(a => { return (a.AxisType() == EAxis.Ram ? 100 : (a.AxisType() == EAxis.Rotary ? (a.Velocity * 1000d) / (a.Deceleration * (a.EmergencyDecelerationTime / 100d)) : a.Velocity / (a.Deceleration * (a.EmergencyDecelerationTime / 100d)))).ToS(3); })); break;
                    case EMKKey.MK_AXIS_POSITION_CONTROLLER_MODE:
                        // Only the ram switches to mode 7, and only when Pressing.IsPDTimeEnabled
                        // holds; every other axis keeps 5.
                        mode = Pressing.IsPDTimeEnabled(mYSettings) ? 7 : 5;
                        value = string.Join(",", mSettings.Select(a => { return a.AxisType() == EAxis.Ram ? mode : 5; }));
                        break;
                    case EMKKey.MK_TECH_CUSTOM_PARAMETERS1:
                        // First ten entries of mIds, the Ids of axis indices 0 to 9.
                        value = string.Join(",", mIds.Take(10)); break;
                    case EMKKey.MK_TECH_CUSTOM_PARAMETERS2:
                        // Range 10..16 takes the six Ids at indices 10 to 15, then a 1 or 0
                        // EtherCAT IO flag and three -1, ten values in all like the other
                        // custom-parameter lines.
                        value = string.Join(",", mIds.Take(new Range(10, 16))) + "," + (MLib.General.SequencerOptions.EtherCATIO == EModeVal.Yes ? 1 : 0) + ",-1,-1,-1"; break;
                    case EMKKey.MK_TECH_CUSTOM_PARAMETERS3:
                        value = "-1,-1,-1,-1,-1,-1,-1,-1,-1,-1"; break;
                    case EMKKey.MK_TECH_CUSTOM_PARAMETERS4:
                        value = "-1,-1,-1,-1,-1,-1,-1,-1,-1,-1"; break;
                    default:
                        // Any other key is read per axis from its mapped AxisSettings property by
                        // reflection or, if unmapped, copied from the default resource.
                        if (FieldMap.TryGetValue(key, out fieldName))
                        {
                            // GetValue returns the property value boxed, and string.Join formats
                            // each with ToString.
                            value = string.Join(",", mSettings.Select(a => { return typeof(AxisSettings).GetProperty(fieldName!).GetValue(a); }));
                        }
                        else
                        {
                            // Throws KeyNotFoundException if the default resource has no line for
                            // this key, so every EMKKey member not handled above needs one there.
                            var v = DefaultKeys[key];
                            // Drops the stored value's final character before this line's own ';'
                            // is appended.
                            value = v[..(v.Length - 1)];
                        }
                        break;
                }
                // E.g. MK_AXIS_DISTANCE, padding spaces, then 1,2000; for a hand wheel and an axis
                // with Distance 2000.
                lines.Add(key.ToString().PadRight(maxLength + 2, ' ') + value + ";");

                // Second homing acceleration, a tenth of HomingAcceleration1 for the same axis in
                // every branch, e.g. 1 becomes 0.1 for a non-electric ram.
                string HomingAcceleration2(AxisSettings a)
                {
                    return ((a.AxisType() == EAxis.Ram) ? (ElectricMachine ? mYSettings.Feedback.YRefSearch / (mYSettings.Feedback.YRefSearchAcceleration * 10d) : 0.1) : a.GetHomingAcceleration() / 10d).ToS(3);
                }

                // Second homing velocity, a tenth of HomingVelocity1 in every branch: the divisor
                // 1000 × 10 replaces 1000, and a non-electric ram gets 1 instead of 10.
                string HomingVelocity2(AxisSettings a)
                {
                    double v;
                    if (a.AxisType() == EAxis.Ram)
                    {
                        if (ElectricMachine)
                        {
                            v = mYSettings.Feedback.YRefSearch * 60d / (1000 * 10d);
                        }
                        else
                        {
                            v = 1;
                        }
                    }
                    else
                    {
                        v = a.GetRefSearchSpeed() * 60d / (1000 * 10d);
                    }
                    return v.ToS(3);
                }

                // An electric-machine ram uses YRefSearch divided by YRefSearchAcceleration, other
                // rams 1, and all other axes GetHomingAcceleration().
                string HomingAcceleration1(AxisSettings a)
                {
                    double v;
                    if (a.AxisType() == EAxis.Ram)
                    {
                        if (ElectricMachine)
                        {
                            v = mYSettings.Feedback.YRefSearch / mYSettings.Feedback.YRefSearchAcceleration;
                        }
                        else
                        {
                            v = 1;
                        }
                    }
                    else
                    {
                        v = a.GetHomingAcceleration();
                    }
                    return v.ToS(3);
                }

                // Reference search speed × 60 / 1000, e.g. 50 gives 3, and HomingVelocity2 then
                // gives 0.3; a ram on a non-electric machine uses a fixed 10.
                string HomingVelocity1(AxisSettings a)
                {
                    double v;
                    if (a.AxisType() == EAxis.Ram)
                    {
                        if (ElectricMachine)
                        {
                            v = mYSettings.Feedback.YRefSearch * 60d / 1000d;
                        }
                        else
                        {
                            v = 10;
                        }
                    }
                    else
                    {
                        v = a.GetRefSearchSpeed() * 60d / 1000d;
                    }
                    return v.ToS(3);
                }

                // A ram on a non-electric machine writes a flag, 1 unless its homing direction is
                // Up. Any other axis writes HomingSequence signed by direction, e.g. sequence 2
                // homing Down gives -2.
                int HomingDirectionAndSequence(AxisSettings a)
                {
                    int v = -1;
                    if (a.IsRam() && !ElectricMachine)
                    {
                        v = a.HomingDirection != EDirection.Up ? 1 : 0;
                    }
                    else
                    {
                        v = a.HomingSequence * (a.HomingDirection == EDirection.Up ? 1 : -1);
                    }
                    return v;
                }

                // 8 for a ram on a non-electric machine, 9 for an axis whose reference switch is
                // EOT, 0 for hand wheels and all others.
                int HomingMode(AxisSettings a)
                {
                    int v = 0;
                    var type = a.AxisType();
                    if (type == EAxis.Ram && !ElectricMachine)
                        v = 8;
                    else
                    {
                        if (type == EAxis.HandWheel)
                            v = 0;
                        else
                            v = a.ReferenceSwitch == EHomeSwitch.EOT ? 9 : 0;
                    }
                    return v;
                }
            }

            // Overwrites any existing file at fileName.
            File.WriteAllLines(fileName, lines);
        }

        /// <summary>
        /// Either document can be passed in to skip loading it; both are saved to their RALib paths
        /// and returned.
        /// </summary>
        public (Address Address, PressBrake PressBrake) UpdateAddressAndBrake(Address? inAddr = null, PressBrake? inBrake = null)
        {
            // Loaded from RALib.AddressPath only when no address is passed in.
            var address = inAddr ?? Sys.LoadCurl(RALib.AddressPath) as Address;

            // Names of address entries matched in this pass; every entry not in the set is removed
            // afterwards.
            var added = new HashSet<string>();

            // Dummy and disabled axes get no address entry.
            foreach (var axis in mSettings.Where(a => !a.IsDummy() && a.Enabled))
            {
                // Axis index: the position of the axis's Id in mIds, the same index the .mk file
                // uses.
                var ind = mIds.IndexOf(axis.Id);
                var addr = address[axis.Name];
                // Library axes named X and R fall back to address entries X1 and R1.
                if (addr == null)
                {
                    if (axis.Name == "X")
                        addr = address["X1"];
                    if (axis.Name == "R")
                        addr = address["R1"];
                }
                // With still no entry, a new one is added under the axis's own name.
                if (addr == null)
                {
                    addr = new AxisAdr { Name = axis.Name };
                    address.Axes.Add(addr);
                }
                SetID(addr, ind);
                added.Add(addr.Name);
            }
            // Removes every entry not matched above; X2 and R2 are re-added below if this drops
            // them, and Z1/Z2 only under ManualZ.
            address.Axes.RemoveIf(a => !added.Contains(a.Name));

            void SetID(AxisAdr addr, int id)
            {
                addr.ID = id;
            }

            // Loaded only when no brake is passed in; its XTogether, RTogether and ManualZ flags
            // decide how the paired address entries are set.
            var brake = inBrake ?? Sys.LoadCurl(RALib.BrakePath) as PressBrake;

            var x1 = address["X1"];
            var x2 = address["X2"];
            // X2 always exists after this; with XTogether it takes X1's index, otherwise its ID is
            // left as it is.
            if (x2 == null)
                address.Axes.Add(x2 = new AxisAdr { Name = "X2" });
            if (brake.XTogether)
            {
                SetID(x2, x1.ID);
            }

            var r1 = address["R1"];
            var r2 = address["R2"];
            // R2 always exists after this; with RTogether it takes R1's index.
            if (r2 == null)
                address.Axes.Add(r2 = new AxisAdr { Name = "R2" });
            if (brake.RTogether)
            {
                SetID(r2, r1.ID);
            }

            // With manual Z both Z entries exist and get 127, the same ID the brake loop gives
            // dummy axes.
            if (brake.ManualZ)
            {
                var z1 = address["Z1"];
                var z2 = address["Z2"];
                if (z1 == null)
                    address.Axes.Add(z1 = new AxisAdr { Name = "Z1" });
                if (z2 == null)
                    address.Axes.Add(z2 = new AxisAdr { Name = "Z2" });
                SetID(z1, 127);
                SetID(z2, 127);
            }

            // The address is saved before the brake is changed.
            Sys.SaveCurl(address, RALib.AddressPath);

            // Extra axes are added or removed first, so the loop below also assigns IDs and dummy
            // state to newly added ones.
            AddOrRemoveExtraAxes(brake);

            foreach (var axis in brake.Axes)
            {
                // Ram speeds come from the press cylinder settings, not from mSettings.
                if (axis.Type == EType.Ram)
                {
                    var pressCyl = mYSettings.Pressing;
                    axis.ForwardSpeed = pressCyl.PMaxOperatingSpeed;
                    axis.ReverseSpeed = pressCyl.PMaxOperatingSpeed;
                    axis.JogMaxSpeedPercent = pressCyl.JogBigVelocity;
                    axis.JogMinSpeedPercent = pressCyl.JogSmallVelocity;
                }
                else
                {
                    // Brake axes X1 and R1 fall back to library settings named X and R, like the
                    // address lookup above.
                    var setting = mSettings.FirstOrDefault(a => a.Name == axis.Name);
                    if (setting == null && axis.Name == "X1")
                        setting = mSettings.FirstOrDefault(a => a.Name == "X");
                    if (setting == null && axis.Name == "R1")
                        setting = mSettings.FirstOrDefault(a => a.Name == "R");
                    // No settings, no communication, or marked manual on the brake: the axis
                    // becomes a dummy with ID 127.
                    if (setting == null || setting.Comm == ECommType.None || brake.IsManual(axis.Name))
                    {
                        axis.Dummy = true;
                        axis.ID = 127;
                    }
                    else
                    {
                        // Same mIds index as in the address entry, cast to byte.
                        axis.ID = (byte)mIds.IndexOf(setting.Id);
                        axis.Dummy = false;
                        PopulateAxisSpeed(axis, setting);
                    }
                }
            }
            // Saved after every brake axis has been updated.
            Sys.SaveCurl(brake, RALib.BrakePath);

            return (address, brake);
        }

        /// <summary>
        /// Returns the same axis so callers can add it in one expression. When IsBGZ() holds and
        /// PressBrake.IsManualBGAdded is set, both speeds are the limited X speed; otherwise they
        /// come from the settings.
        /// </summary>
        Axis PopulateAxisSpeed(Axis axis, AxisSettings setting)
        {
            if (axis.IsBGZ() && PressBrake.IsManualBGAdded)
            {
                var lxs = mDefault.Misc.XLimitedSpeed;
                PopulateWithSpeed(axis, setting, lxs);
            }
            else
            {
                PopulateValues(axis, setting);
            }
            return axis;
        }

        /// <summary>
        /// Writes options.ini in the machine folder: a Data section and a MacDim section with the
        /// back-gauge strokes.
        /// </summary>
        public void UpdateMachineOptions()
        {
            var file = Path.Combine(RALib.MachineFolder, "options.ini");
            var ini = new IniFile(file, "");

            double center = RALib.BMC.NCXCenter;

            // Data
            ini.SetSection("Data").Set("Version", 1);
            // 1 when the normal bending speed exceeds 10, e.g. 12 gives 1 and exactly 10 gives 0.
            ini.Set("FastPressSpeed", Parameters.NormalBendingSpeed > 10 ? 1 : 0);
            // MacDim
            ini.Section = "MacDim";
            ini.Set("OpenHeight", mGSettings.Tools.ToolReference);

            // For back gauges 1 and 2, Z1/Z2 must exist in mSettings or First throws; X and R fall
            // back to the unnumbered X and R entries.
            for (int i = 1; i <= 2; i++)
            {
                var resvoir = mSettings.First(a => a.Name == $"Z{i}");
                var x = mSettings.FirstOrDefault(a => a.Name == $"X{i}");
                if (x == null)
                {
                    x = mSettings.First(a => a.Name == "X");
                }
                var r = mSettings.FirstOrDefault(a => a.Name == $"R{i}");
                if (r == null)
                {
                    r = mSettings.First(a => a.Name == "R");
                }
                // Z limits are shifted by center, e.g. NegLimit 100 with center 1500 gives -1400;
                // the X negative limit is raised to 0 when below it.
                ini.Set($"BG{i}Stroke", new Bound3(resvoir.NegLimit - center, Math.Max(x.NegLimit, 0), r.NegLimit, resvoir.PosLimit - center, x.PosLimit, r.PosLimit));
            }

            // MinZSpacing is taken from Z1's MinSpacing and written only if Z1 exists.
            var zAxis = mSettings.FirstOrDefault(a => a.Name == "Z1");
            if (zAxis != null)
                ini.Set("MinZSpacing", zAxis.MinSpacing);
        }

        /// <summary>
        /// Static: copies bending parameters into the BMC operator defaults and settings; with save
        /// false, both sets of changes stay in memory for the caller to save.
        /// </summary>
        public static void UpdateMachineSettings(bool save = true)
        {
            var curl = RALib.BMC.Settings;
            var op = curl.OpDefault;
            // The back-gauge transition is set to Fixed with no delay, whatever the parameters
            // say.
            op.BGTransition = Flux.API.EBGTransition.Fixed;
            op.BGTransitionDelay = 0;

            op.RamAutoDecompress = true;
            // FieldMuted and Tray map to their own bend safety methods; every other safety mode
            // maps to Safe.
            op.BendSafetyMethod = Get();

            Flux.API.EBendSafety Get()
            {
                return MLib.Default.BendPgm.SafetyMode switch
                {
                    ELSMode.FieldMuted => Flux.API.EBendSafety.MutedField,
                    ELSMode.Tray => Flux.API.EBendSafety.Tray,
                    _ => Flux.API.EBendSafety.Safe
                };
            }

            var cycle = MLib.Default.BendCycle;

            op.RamZSafety = (float)Parameters.SlowDownFromPinchPoint;
            op.RamZOpen = (float)Parameters.TDCFromPinchPoint;
            // Dwell time divided by 1000, e.g. 500 gives 0.5.
            op.RamBendDelay = (float)(cycle.DwellTime / 1000d);
            // Each ram speed is the normal speed scaled by its percent, e.g. 10 at 50 gives 5.
            op.RamVClosing = SpeedFromPercent(Parameters.NormalSlowDownSpeed, Parameters.SlowDownSpeedPercent);
            op.RamVBend = SpeedFromPercent(Parameters.NormalBendingSpeed, Parameters.BDCSpeedPercent);
            op.RamVDecompress = SpeedFromPercent(Parameters.NormalReleaseSpeed, Parameters.ReleaseSpeedPercent);
            op.RamVOpen = (float)Parameters.NormalOpeningSpeed;
            op.RamPinchCorrect = (float)Parameters.PinchAdjust;

            // TBS selects Temp; every other method selects CAM.
            curl.BendCalc = MLib.Default.BendPgm.BendCalcMethod == EBendCalcMethod.TBS ? EBendCalc.Temp : EBendCalc.CAM;

            curl.HemPrebendAngle = (float)Parameters.HemPreBendAngle;
            if (save)
                RALib.BMC.SaveSettings();

            // The DXF interior angle lives in the global Flux settings, which are saved separately
            // from the BMC settings.
            Flux.API.Settings.IO.DXFInteriorAngle = Parameters.DXFInteriorAngle;
            if (save)
                Flux.API.Settings.Save();

            float SpeedFromPercent(double speed, double percent)
            {
                return (float)(speed * percent / 100d);
            }
        }

        /// <summary>
        /// Keeps the optional brake axes in line with the parameters: sheet supports S1/S2, and
        /// FL1/FR1, which share one flag.
        /// </summary>
        void AddOrRemoveExtraAxes(PressBrake pressBrake)
        {
            if (Parameters.SheetSupport)
            {
                var s1 = pressBrake.Axes.FirstOrDefault(a => a.Name == "S1");
                // Added only if missing, with speeds from the mSettings entry whose Id equals
                // GetID("S1"); an existing S1 is left to the caller's loop.
                if (s1 == null)
                    pressBrake.Axes.Add(PopulateAxisSpeed(new Axis("S1", Axis.EType.SheetSupport), mSettings.FirstOrDefault(a => a.Id == GetID("S1"))));
                var s2 = pressBrake.Axes.FirstOrDefault(a => a.Name == "S2");
                if (s2 == null)
                    pressBrake.Axes.Add(PopulateAxisSpeed(new Axis("S2", Axis.EType.SheetSupport), mSettings.FirstOrDefault(a => a.Id == GetID("S2"))));
            }
            else
            {
                // Without sheet support, both S axes are removed.
                pressBrake.Axes.RemoveIf(a => a.Name == "S1");
                pressBrake.Axes.RemoveIf(a => a.Name == "S2");
            }

            // FL1 and FR1 are present when RGStations or HemSupportTable is set.
            var fl = Parameters.RGStations || Parameters.HemSupportTable;
            AddOrRemoveExtraAxis(pressBrake, "FL1", fl, EType.Other);
            AddOrRemoveExtraAxis(pressBrake, "FR1", fl, EType.Other);
        }

        /// <summary>
        /// When add is true and no axis of that name exists, adds one with speeds from its
        /// mSettings entry; when add is false, removes every axis with that name.
        /// </summary>
        private void AddOrRemoveExtraAxis(PressBrake brake, string axisName, bool add, EType type)
        {
            if (add)
            {
                var axis = brake.Axes.FirstOrDefault(a => a.Name == axisName);
                if (axis == null)
                {
                    brake.Axes.Add(PopulateAxisSpeed(new Axis(axisName, type), mSettings.FirstOrDefault(a => a.Id == GetID(axisName))));
                }
            }
            else
            {
                brake.Axes.RemoveIf(a => a.Name == axisName);
            }
        }

        /// <summary>
        /// Forward and reverse speeds are percentages of Velocity, e.g. ForwardVelocity 80 with
        /// Velocity 500 gives 400.
        /// </summary>
        static Axis PopulateValues(Axis a, AxisSettings s)
        {
            a.ForwardSpeed = s.ForwardVelocity / 100d * s.Velocity;
            a.ReverseSpeed = s.ReverseVelocity / 100d * s.Velocity;
            a.JogMaxSpeedPercent = s.JogBigVelocity;
            a.JogMinSpeedPercent = s.JogSmallVelocity;
            return a;
        }

        /// <summary>
        /// One speed for both directions; the jog percentages still come from the settings.
        /// </summary>
        static Axis PopulateWithSpeed(Axis a, AxisSettings settings, double speed)
        {
            a.ForwardSpeed = a.ReverseSpeed = speed;
            a.JogMaxSpeedPercent = settings.JogBigVelocity;
            a.JogMinSpeedPercent = settings.JogSmallVelocity;
            return a;
        }

        #region Private Properties

        /// <summary>
        /// Machine type checks on the Y settings captured in the constructor.
        /// </summary>
        private bool DemoMachine { get { return mYSettings.General.MachineType == EMachineType.Demo; } }
        private bool ElectricMachine { get { return mYSettings.General.MachineType == EMachineType.Electric; } }
        /// <summary>
        /// Filler axis with Virtual comm and Id -1, built once on first read, so every use shares
        /// one instance.
        /// </summary>
        private AxisSettings DefaultSettings
        {
            get
            {
                if (mDefaultSettings == null)
                    mDefaultSettings = new AxisSettings(ECommType.Virtual)
                    {
                        Name = "Dummy",
                        AxisType = EAxisType.Linear,
                        HandWheel = false,
                        HomeOffset = 0,
                        Id = -1,
                        Acceleration = 10,
                        Deceleration = 10,
                        Jerk = 10,
                        Velocity = 10,
                        PosLimit = 10000,
                        NegLimit = 10000,
                        Node = ENodeId.MinusOne,
                        PositionTolerance = 0.05,
                        EmergencyDecelerationTime = 50,
                        PGain = 0,
                        FeedForwardSpeedGain = 0,
                        AxisCountDirection = EDirection.Up,
                        HomingAcceleration = 1,
                        Increments = 10,
                        HardwareLimitEnabled = true,
                        ReferenceSearchSpeed = 10,
                        _analogOffsetVoltage = 0
                    };
                return mDefaultSettings;
            }
        }
        /// <summary>
        /// Synthesized Y1 built on first read: comm is Y1DemoComm on a demo machine and Magellan
        /// otherwise. Limits, speeds and scale data come from the Y settings, with the left
        /// reference and left valve offset.
        /// </summary>
        private AxisSettings Y1Settings
        {
            get
            {
                if (mY1Settings == null)
                {
                    mY1Settings = new AxisSettings((ECommType)(MLib.YAxisSettings.General.IsDemoMachine ? MLib.YAxisSettings.General.Y1DemoComm : ECommType.Magellan))
                    {
                        Name = "Y1",
                        Id = 1,
                        AxisType = EAxisType.Linear,
                        HandWheel = false,
                        HomeOffset = mYSettings.Feedback.ReferenceLeft,
                        PosLimit = mYSettings.General.Maximum,
                        NegLimit = mYSettings.General.Minimum,
                        Acceleration = mYSettings.Opening.AccelerationMax,
                        Deceleration = mYSettings.General.BrakeTimeMax,
                        Jerk = 10,
                        Node = ENodeId.One,
                        Velocity = mYSettings.Opening.MaxOperatingSpeed,
                        Enabled = true,
                        PositionTolerance = 0.01,
                        EmergencyDecelerationTime = 100,
                        PGain = 10,
                        FeedForwardSpeedGain = 0,
                        HomingDirection = mYSettings.General.Direction,
                        ReferenceSearchSpeed = 10,
                        HomingAcceleration = 10,
                        AxisCountDirection = mYSettings.Feedback.Y1CountDirection,
                        Increments = mYSettings.Feedback.Increments,
                        Distance = mYSettings.Feedback.Distance,
                        HardwareLimitEnabled = mYSettings.Feedback.HardwareLimitEnabled,
                        _analogOffsetVoltage = mYSettings.General.LeftValveOffset
                    };
                }
                return mY1Settings;
            }
        }
        /// <summary>
        /// Counterpart of Y1Settings with Y2DemoComm, Id 2, node Two, the right reference, the Y2
        /// count direction and the right valve offset.
        /// </summary>
        private AxisSettings Y2Settings
        {
            get
            {
                if (mY2Settings == null)
                {
                    mY2Settings = new AxisSettings((ECommType)(MLib.YAxisSettings.General.IsDemoMachine ? MLib.YAxisSettings.General.Y2DemoComm : ECommType.Magellan))
                    {
                        Name = "Y2",
                        Id = 2,
                        AxisType = EAxisType.Linear,
                        HandWheel = false,
                        HomeOffset = mYSettings.Feedback.ReferenceRight,
                        PosLimit = mYSettings.General.Maximum,
                        NegLimit = mYSettings.General.Minimum,
                        Acceleration = mYSettings.Opening.AccelerationMax,
                        Deceleration = mYSettings.General.BrakeTimeMax,
                        Jerk = 10,
                        Node = ENodeId.Two,
                        Velocity = mYSettings.Opening.MaxOperatingSpeed,
                        Enabled = true,
                        PositionTolerance = 0.01,
                        EmergencyDecelerationTime = 100,
                        PGain = 10,
                        FeedForwardSpeedGain = 0,
                        HomingDirection = mYSettings.General.Direction,
                        ReferenceSearchSpeed = 10,
                        HomingAcceleration = 10,
                        AxisCountDirection = mYSettings.Feedback.Y2CountDirection,
                        Increments = mYSettings.Feedback.Increments,
                        Distance = mYSettings.Feedback.Distance,
                        HardwareLimitEnabled = mYSettings.Feedback.HardwareLimitEnabled,
                        _analogOffsetVoltage = mYSettings.General.RightValveOffset
                    };
                }
                return mY2Settings;
            }
        }
        /// <summary>
        /// Left measuring-scale axis: Physical comm, Id from GetID, the measure distance, the left
        /// reference and the left valve offset.
        /// </summary>
        private AxisSettings M1Settings
        {
            get
            {
                if (mM1Settings == null)
                {
                    mM1Settings = new AxisSettings(ECommType.Physical)
                    {
                        Name = "M1",
                        Id = GetID("M1"),
                        AxisType = EAxisType.Linear,
                        HandWheel = false,
                        HomeOffset = mYSettings.Feedback.ReferenceLeft,
                        PosLimit = mYSettings.General.Maximum,
                        NegLimit = mYSettings.General.Minimum,
                        Acceleration = mYSettings.Opening.AccelerationMax,
                        Deceleration = mYSettings.General.BrakeTimeMax,
                        Jerk = 10,
                        Node = ENodeId.Three,
                        Velocity = mYSettings.Opening.MaxOperatingSpeed,
                        Enabled = true,
                        PositionTolerance = 0.01,
                        EmergencyDecelerationTime = 100,
                        PGain = 10,
                        FeedForwardSpeedGain = 0,
                        HomingDirection = mYSettings.General.Direction,
                        ReferenceSearchSpeed = 10,
                        HomingAcceleration = 10,
                        AxisCountDirection = mYSettings.Feedback.M1CountDirection,
                        Increments = mYSettings.Feedback.Increments,
                        Distance = mYSettings.Feedback.MeasureDistance,
                        HardwareLimitEnabled = mYSettings.Feedback.HardwareLimitEnabled,
                        _analogOffsetVoltage = mYSettings.General.LeftValveOffset
                    };
                }
                return mM1Settings;
            }
        }

        /// <summary>
        /// Right-side counterpart of M1Settings, with node Four, the right reference, the M2 count
        /// direction and the right valve offset.
        /// </summary>
        private AxisSettings M2Settings
        {
            get
            {
                if (mM2Settings == null)
                {
                    mM2Settings = new AxisSettings(ECommType.Physical)
                    {
                        Name = "M2",
                        Id = GetID("M2"),
                        AxisType = EAxisType.Linear,
                        HandWheel = false,
                        HomeOffset = mYSettings.Feedback.ReferenceRight,
                        PosLimit = mYSettings.General.Maximum,
                        NegLimit = mYSettings.General.Minimum,
                        Acceleration = mYSettings.Opening.AccelerationMax,
                        Deceleration = mYSettings.General.BrakeTimeMax,
                        Jerk = 10,
                        Node = ENodeId.Four,
                        Velocity = mYSettings.Opening.MaxOperatingSpeed,
                        Enabled = true,
                        PositionTolerance = 0.01,
                        EmergencyDecelerationTime = 100,
                        PGain = 10,
                        FeedForwardSpeedGain = 0,
                        HomingDirection = mYSettings.General.Direction,
                        ReferenceSearchSpeed = 10,
                        HomingAcceleration = 10,
                        AxisCountDirection = mYSettings.Feedback.M2CountDirection,
                        Increments = mYSettings.Feedback.Increments,
                        Distance = mYSettings.Feedback.MeasureDistance,
                        HardwareLimitEnabled = mYSettings.Feedback.HardwareLimitEnabled,
                        _analogOffsetVoltage = mYSettings.General.RightValveOffset
                    };
                }
                return mM2Settings;
            }
        }

        /// <summary>
        /// Parses the bundled default .mk once. Each line is split on spaces; the first token must
        /// parse as an EMKKey and the second is kept as the value. An unknown name makes Enum.Parse
        /// throw, a repeated key makes ToDictionary throw, and tokens after the second are ignored.
        /// </summary>
        private Dictionary<EMKKey, string> DefaultKeys
        {
            get
            {
                if (mDefaultKeys == null)
                {
                    var lines = ResUtils.OpenRead("Core/ncr.default.mk").ReadAllLines();
                    mDefaultKeys = lines.Select(a => a.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToDictionary(a => (EMKKey)Enum.Parse(typeof(EMKKey), a[0]), b => b[1]);
                }
                return mDefaultKeys;
            }
        }
        private Dictionary<EMKKey, string> FieldMap { get { return mFieldMap; } }
        #endregion Private Properties

        /// <summary>
        /// One slot per node for axes of the given comm type. A slot holds the axis index (the
        /// position in mIds) of the axis on that node, or -1 for an empty node or a disabled axis;
        /// the list is passed count and -1 to ToList.
        /// </summary>
        private List<int> GetAxisIds(ECommType type, int count)
        {
            var axes = mSettings.Where(a => !a.IsDummy() && a.Comm == type).OrderBy(a => a.Node).ToList();
            List<int> ids;
            if (axes.Count == 0)
            {
                // With no axes of this type, the result is count values of -1.
                ids = LinqExtensions.Generate(count).Select(a => -1).ToList();
            }
            else
            {
                // Slots go up to the highest node number; generated value a matches the axis whose
                // node number minus one equals a, e.g. nodes 1 and 3 fill values 0 and 2 and leave
                // 1 at -1.
                var idCollection = LinqExtensions.Generate(axes.Max(a => (int)a.Node) + 1).Select(a =>
                {
                    var setting = axes.FirstOrDefault(i => ((int)i.Node - 1) == a);
                    return setting == null || !setting.Enabled ? -1 : setting.Id;
                });
                // Each Id is turned into its axis index through mIds, while -1 stays -1.
                ids = idCollection.Select(a => a == -1 ? -1 : mIds.IndexOf(a)).ToList(count, -1);
            }
            return ids;
        }
    }
}
