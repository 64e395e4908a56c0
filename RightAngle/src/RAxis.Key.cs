/*
 * Polls the PLC every 250 ms for two bit fields, a 128-bit machine state block and a per-axis
 * status block, and exposes them as boolean lookups. Start enables the timer. Each tick reads
 * 8-byte values through DataComm, unpacks their bits least significant first into BitArrays, and
 * raises Updated on the timer's thread. Input and output status enums are translated to
 * state-block bit numbers through fixed maps, while axis queries index the axis block directly.
 * Stop clears the active flag so that a tick already running does not re-enable the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RightAngle;

internal static class IOStatus
{
    #region private constants

    // StateInfo register[bit] type
    // Reference
    // 1. EIO Status Register Bits_From SPS V-04.34 23.05.25
    // 2. RAIO_SPS_VM_3.CMP_Unity
    private const int StateInfoCnt = 16;
    /// <summary>
    /// Addresses advance by 8 for each read, one double per 64 state bits.
    /// </summary>
    private const int StateInfoStart = 3312;
    private const int AxisStart = 3344;

    #endregion

    #region Private fields

    private static System.Timers.Timer? sTimer;
    /// <summary>
    /// Set to null by Start, so the next access re-sizes it from the currently active axes.
    /// </summary>
    private static System.Collections.BitArray? sAxisData;
    /// <summary>
    /// Set as a side effect of creating AxisData.
    /// </summary>
    private static int sAxisCount;
    private static bool sActive;

    #endregion

    // The reason of below mapping
    // Key Input States - Label_RAIO_SPS_VM_3.CMP_Unity_.twincat_3.3.1.4022.30_AX5206-0001-0200_Ethernet_
    private static readonly Dictionary<EIPStatus, EPLCStateInfo> sInputMap = new()
    {
        [EIPStatus.EmergencyStop] = EPLCStateInfo.EmergencyStopIP,
        [EIPStatus.FPClose] = EPLCStateInfo.FootPedalClose,
        [EIPStatus.FPOpen] = EPLCStateInfo.FootPedalOpen,
        [EIPStatus.BatteryMode] = EPLCStateInfo.BatteryMode,
        [EIPStatus.BatteryAlarm] = EPLCStateInfo.BatteryAlarm,
        [EIPStatus.PumpON] = EPLCStateInfo.PumpONFB,
        [EIPStatus.PunchClamp] = EPLCStateInfo.PunchClampFB,
        [EIPStatus.Start] = EPLCStateInfo.StartInput,
        [EIPStatus.Light] = EPLCStateInfo.MachineLightON,
        [EIPStatus.Robot] = EPLCStateInfo.RobotMode,
        [EIPStatus.EPB] = EPLCStateInfo.ElectronicPressBalance,
        [EIPStatus.DieClamp] = EPLCStateInfo.DieClampFB,
        [EIPStatus.Stop] = EPLCStateInfo.StopPBFB,
        [EIPStatus.Cold] = EPLCStateInfo.ColdConditionActive,
        [EIPStatus.ControllerLock] = EPLCStateInfo.ControllerLock,
    };

    // The reason of below mapping
    // Key Output States - Label_RAIO_SPS_VM_3.CMP_Unity_.twincat_3.3.1.4022.30_AX5206-0001-0200_Ethernet_
    private static readonly Dictionary<EOPStatus, EPLCStateInfo> sOutputMap = new()
    {
        [EOPStatus.AllAxisHomed] = EPLCStateInfo.AllAxisHomed,
        [EOPStatus.FastSolenoid] = EPLCStateInfo.FastSolOp,
        [EOPStatus.InActive] = EPLCStateInfo.MS_InActive,
        [EOPStatus.FastClosing] = EPLCStateInfo.MS_FastClosing,
        [EOPStatus.Mute] = EPLCStateInfo.MS_Mute,
        [EOPStatus.Mute2] = EPLCStateInfo.MS_Mute2,
        [EOPStatus.SlowClosing] = EPLCStateInfo.MS_SlowClosing,
        [EOPStatus.Pinch] = EPLCStateInfo.MS_Pinch,
        [EOPStatus.RetractWait] = EPLCStateInfo.MS_RetractWait,
        [EOPStatus.RetractNoWait] = EPLCStateInfo.MS_RetractNoWait,
        [EOPStatus.Pressing] = EPLCStateInfo.MS_Pressing,
        [EOPStatus.LDP] = EPLCStateInfo.MS_LDP,
        [EOPStatus.Decompression] = EPLCStateInfo.MS_Decompression,
        [EOPStatus.StartDecompression] = EPLCStateInfo.MS_StartDecompression,
        [EOPStatus.EndDecompression] = EPLCStateInfo.MS_EndDecompression,
        [EOPStatus.Opening] = EPLCStateInfo.MS_Opening,
        [EOPStatus.UDP] = EPLCStateInfo.MS_UDP,
        [EOPStatus.TDC] = EPLCStateInfo.MS_TDC,
        [EOPStatus.PunchClamp] = EPLCStateInfo.PunchClampKeyActive,
        [EOPStatus.DieClamp] = EPLCStateInfo.DieClampKeyActive,
        [EOPStatus.ForceDecompression] = EPLCStateInfo.ForceDecompCond
    };

    /// <summary>
    /// Indexed by the numeric value of EPLCStateInfo, so mapped values must stay below 128.
    /// </summary>
    private static readonly System.Collections.BitArray sStateInfo = new(128);

    public static event Action? Updated;

    #region Public function

    public static void Start()
    {
        // The handler is added on every Start and removed on every Stop, so calls must be paired
        // to avoid stacking handlers.
        Timer.Start();
        Timer.Elapsed += OnTimerElapsed;
        sAxisData = null;
        sActive = true;
    }

    public static void Stop()
    {
        sActive = false;
        Timer.Elapsed -= OnTimerElapsed;
        Timer.Stop();
    }


    /// <summary>
    /// Inputs with no map entry read as false.
    /// </summary>
    public static bool Get(EIPStatus bit)
    {
        // Get state by converting to EPLC which represents the register bit state directly
        return sInputMap.TryGetValue(bit, out var s) && sStateInfo[(int)s];
    }

    public static bool Get(EOPStatus bit)
    {
        // Get state by converting to EPLC which represents the register bit state directly
        return sOutputMap.TryGetValue(bit, out var s) && sStateInfo[(int)s];
    }

    public static bool Get(int id, EAxisStatus status)
    {
        // Each axis owns 16 bits starting at id times 16, so id 2 with a status value of 5 reads
        // bit 37. An id above the largest active axis ID falls outside the array.
        return AxisData[(StateInfoCnt * id) + (int)status];
    }

    #endregion

    #region Private function

    private static System.Timers.Timer Timer => sTimer ??= new(250);

    /// <summary>
    ///  each Axis has 16 consecutive registers
    /// </summary>
    private static System.Collections.BitArray AxisData => sAxisData ??= new(
        ((sAxisCount = RUtils.Brake.ActiveAxes.Max(a => a.ID) + 1) * StateInfoCnt));

    private static void OnTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        static void PopulateBits(System.Collections.BitArray array, int startAddr, int bytecnt)
        {
            var comm = DataComm.It;
            // Each iteration reads one double and treats its 8 bytes as 64 bits. The loop count is
            // bytecnt divided by 8 and rounded up, and the early return stops at the end of the
            // array. Example: 16 for the state block gives 2 reads, filling bits 0 to 127.
            for (int i = 0; i < Math.Ceiling(bytecnt / 8.0); i++)
            {
                // Byte order within the double follows BitConverter, which uses the machine's byte
                // order.
                var data = BitConverter.GetBytes(comm.ReadDouble(startAddr + i * 8));
                for (int j = 0; j < 8; j++)
                {
                    for (int k = 0; k < 8; k++)
                    {
                        int bitindex = i * 64 + j * 8 + k;
                        if (bitindex >= array.Length) return;
                        array[bitindex] = (data[j] & (1 << k)) > 0;
                    }
                }
            }
        }

        // Disabling the timer prevents overlapping ticks while the PLC reads run.
        Timer.Enabled = false;
        try
        {
            PopulateBits(sStateInfo, StateInfoStart, StateInfoCnt);
            // AxisData is evaluated before sAxisCount * 2, so the count is already set from the
            // active axes. With axis IDs up to 4 the array has 80 bits and 10 is passed, so two
            // reads cover it.
            PopulateBits(AxisData, AxisStart, sAxisCount * 2);
            Updated?.Invoke();
        }
        finally
        {
            // Restarts only if Stop has not been called in the meantime.
            Timer.Enabled = sActive;
        }
    }

    #endregion
}
