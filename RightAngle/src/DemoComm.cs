/*
 * Simulates the PLC link for demo mode. Writes store each value as a double in a concurrent
 * dictionary keyed by address, and reads cast it back to the requested type. An address never
 * written reads as 0. Init must run before any read or write, because it creates that store,
 * starts DemoPLC and launches a heartbeat thread. Every 200 ms that thread bumps a tick counter
 * and writes it to the heartbeat address. Stop cancels the thread's token and stops DemoPLC.
 */
using Flux.API;
using System;
using System.Collections.Concurrent;
using System.Threading;
namespace RightAngle;

/// <summary>
/// Demo Comm class
/// </summary>
public class DemoComm : DataComm
{
    /// <summary>
    /// Heartbeat counter; it is incremented once per heartbeat and written as a uint to the
    /// heartbeat address.
    /// </summary>
    private uint mTick;
    private readonly int mMiddleWriteTick = CommAdr.HeartBeatTick;
    private Thread? mHeartBeatThread;
    private CancellationTokenSource? mHeartBeatToken;
    /// <summary>
    /// Simulated memory; every write type is widened to double here, so ReadUInt after WriteUInt
    /// returns the same whole number.
    /// </summary>
    private ConcurrentDictionary<int, double>? mDemoDPR;
    /// <summary>
    /// Time of the previous heartbeat, compared with the current time to log gaps longer than one
    /// second.
    /// </summary>
    private DateTime mLastSignalTime = DateTime.Now;
    /// <summary>
    /// Static, so SendBufferData calls from every DemoComm instance take turns.
    /// </summary>
    private static readonly object sReEntryLock = new();
    /// <summary>
    /// Gets or sets a value indicating whether Instance is alive.
    /// </summary>
    public override bool IsAlive
    {
        // IsStarted is fixed at true, so the demo link always reports alive, and both setters
        // discard their value.
        get => IsStarted;
        protected set { }
    }

    /// <summary>
    /// Gets or sets a value indicating whether instance is started.
    /// </summary>
    public override bool IsStarted
    {
        get => true;
        protected set { }
    }

    public override int Init()
    {
        // A fresh store on each call means a second Init drops every value written before it.
        mDemoDPR = new();
        DemoPLC.It.Start();
        

        mHeartBeatToken = new();
        // AboveNormal priority helps the 200 ms tick keep pace while the UI thread is busy.
        mHeartBeatThread = new Thread(() => HeartBeatLoop(mHeartBeatToken.Token)) { Priority = ThreadPriority.AboveNormal };
        mHeartBeatThread.Start();

        // Always 0, so DataComm.It never treats demo initialisation as failed.
        return 0;
    }

    void HeartBeatLoop(CancellationToken token)
    {
        // Reset before the first tick so the first gap is not measured from object construction.
        mLastSignalTime = DateTime.Now;
        while (true)
        {
            if (mHeartBeatToken.Token.IsCancellationRequested) break;
            UpdateHeartBeat();
            Thread.Sleep(200);
        }
    }

    void UpdateHeartBeat()
    {
        try
        {
            var t = DateTime.Now;
            // For example, if the previous tick was 1.3 s ago, the log reports a trigger delay of
            // 1.3.
            if ((t - mLastSignalTime).TotalSeconds > 1)
            {
                PLog.OutL(ELog.Error, $"Trigger time delay is {((TimeSpan)(t - mLastSignalTime)).TotalSeconds}");
            }
            mLastSignalTime = t;
            mTick++;
            WriteUInt(mMiddleWriteTick, mTick);
            var lastWrite = DateTime.Now;
            if ((lastWrite - t).TotalSeconds > 1)
            {
                PLog.OutL(ELog.Error, $"Write time delay is {((TimeSpan)(lastWrite - t)).TotalSeconds}");
            }
        }
        catch (Exception e)
        {
            PLog.OutL(ELog.Error, e.Message);
        }
    }

    /// <summary>
    /// Returns 0 without calling Stop or Init, unlike the base implementation.
    /// </summary>
    public override int CommRestart() => 0;

    /// <summary>
    /// Every code maps to an empty string, which DataComm.It treats as no error.
    /// </summary>
    public override string GetErrorMessage(int errorcode) => "";

    public override void Stop()
    {
        DemoPLC.It.Stop();
        // The heartbeat loop sees the cancel at its next check, within about 200 ms.
        mHeartBeatToken?.Cancel();
    }

    public override ECommResult DownloadMachineConstant(string filename) => ECommResult.Success;

    #region Communication methods

    public override bool ReadBool(int addr)
    {
        double data = GetData(addr);
        // Any non-zero stored value, including a fraction such as 0.5, reads as true.
        return data != 0;
    }

    public override byte ReadByte(int addr)
    {
        double data = GetData(addr);
        // The cast drops any fraction, so a stored 3.7 reads as 3.
        return (byte)data;
    }

    public override double ReadDouble(int addr) => GetData(addr);

    public override float ReadFloat(int addr)
    {
        double data = GetData(addr);
        return (float)data;
    }

    public override short ReadShort(int addr)
    {
        double data = GetData(addr);
        return (short)data;
    }

    public override uint ReadUInt(int addr)
    {
        double data = GetData(addr);
        return (uint)data;
    }

    public override ECommResult SendBufferData(EBufferID bufferId, byte[] data, CancellationToken token)
    {
        lock (sReEntryLock)
        {
            return DemoPLC.It.GetBufferData(bufferId, data);
        }
    }

    public override ECommResult SendAndReceiveMessage(EMsgID msgId, byte[] data, out byte[] ret, CancellationToken token)
    {
        // Every message gets an empty reply and Success.
        ret = new byte[0];
        return ECommResult.Success;
    }

    public override ECommResult WriteBool(int addr, bool data)
    {
        // Address zero is rejected by every write method, so it can never hold a value.
        if (addr == 0)
        {
            throw new MiddlewareCommException("Address cannot be zero");
        }

        mDemoDPR[addr] = data ? 1 : 0;
        return ECommResult.Success;
    }

    public override ECommResult WriteByte(int addr, byte data)
    {
        if (addr == 0)
        {
            throw new MiddlewareCommException("Address cannot be zero");
        }

        mDemoDPR[addr] = data;
        return ECommResult.Success;
    }

    public override ECommResult WriteDouble(int addr, double data)
    {
        if (addr == 0)
        {
            throw new MiddlewareCommException("Address cannot be zero");
        }

        mDemoDPR[addr] = data;
        return ECommResult.Success;
    }

    public override ECommResult WriteFloat(int addr, float data)
    {
        if (addr == 0)
        {
            throw new MiddlewareCommException("Address cannot be zero");
        }

        mDemoDPR[addr] = data;
        return ECommResult.Success;
    }

    public override ECommResult WriteShort(int addr, short data)
    {
        if (addr == 0)
        {
            throw new MiddlewareCommException("Address cannot be zero");
        }

        mDemoDPR[addr] = data;
        return ECommResult.Success;
    }

    public override ECommResult WriteUShort(int addr, ushort data)
    {
        if (addr == 0)
        {
            throw new MiddlewareCommException("Address cannot be zero");
        }

        mDemoDPR[addr] = data;
        return ECommResult.Success;
    }

    public override ECommResult WriteUInt(int addr, uint data)
    {
        if (addr == 0)
        {
            throw new MiddlewareCommException("Address cannot be zero");
        }

        mDemoDPR[addr] = data;
        return ECommResult.Success;
    }

    /// <summary>
    /// Get shared memory location
    /// </summary>
    /// <param name="addr">offset</param>
    /// <returns></returns>
    private double GetData(int addr, double defval = 0.0)
    {
        double data;
        // Missing addresses fall back to defval, which is 0 unless a caller passes another value.
        if (!mDemoDPR.TryGetValue(addr, out data))
        {
            data = defval;
        }

        // Logs an error when a read happens on the UI thread outside testing and the brake is not
        // in Program mode.
        if (RA.Testing == false 
            && RUtils.Brake != null 
            && RUtils.Brake.RTBrake.Mode != EOpMode.Program 
            && Environment.CurrentManagedThreadId == RA.MainWin.Dispatcher.Thread.ManagedThreadId)
        {
            PLog.OutL(ELog.Error, "NCRXComm communication in managed thread");
        }
        return data;
    }
    #endregion
}
