/*
 * Runs one serial port in two ways that share a single background receive loop. Write sends a raw
 * byte message ending in a one's-complement checksum, then waits for the reader to store a decoded
 * binary frame of the matching type in mBag. ForceCoil, WriteRegister and the two Read methods go
 * through Request, which sends a hex text line and waits for the reader to finish a ':'-led line
 * into mAsciiReply. Senders and reader share these fields without locks and poll every 5 ms for up
 * to 4 seconds, while the static sCommObj lets only one request run at a time across all
 * instances. Make builds an instance; Dispose stops the reader and closes the port.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RightAngle;

public sealed class Modbus : IDisposable
{
    /// <summary>
    /// True while a binary frame is being collected: its type byte has been read and its data bytes
    /// are still arriving.
    /// </summary>
    private bool mStarted;
    /// <summary>
    /// Set after a zero byte in a null-terminated frame type; the frame is then stored after
    /// exactly one more byte.
    /// </summary>
    private bool mTakeOne;
    private byte mCurrType;
    private DateTime mLastError = DateTime.Now;
    private readonly byte[] mReceived = new byte[16];
    private CancellationTokenSource mTokenSrc;

    /// <summary>
    /// Data bytes of the binary frame being collected, not counting its type byte.
    /// </summary>
    private List<byte> mCurrData = new (33);
    /// <summary>
    /// Modbus ASCII reply being read (from ':' up to the line feed) and the last complete one.
    /// </summary>
    private StringBuilder mAsciiFrame;
    private string mAsciiReply;
    /// <summary>
    /// Latest decoded binary frame per type byte. Write sets its slot to null before sending, so
    /// only a frame that arrives after the send ends the wait.
    /// </summary>
    private ConcurrentDictionary<byte, PCCSData> mBag = new ();
    /// <summary>
    /// Number of data bytes that follow each known type byte; a frame of that type is stored once
    /// this many have arrived. A type byte not listed here puts the reader out of sync.
    /// </summary>
    private static Dictionary<byte, int> sData = new()
                                                 {
                                                     { 3, 10 },
                                                     { 5, 16 },
                                                     { 7, 16 },
                                                     { 9, 3 },
                                                     { 10, 6 },
                                                     { 17, 33 },
                                                     { 19, 33 },
                                                     { 21, 5 },
                                                     { 23, 5 },
                                                     { 25, 5 },
                                                     { 27, 5 },
                                                     { 33, 9 },
                                                     { 35, 9 },
                                                     { 37, 9 },
                                                     { 39, 9 },
                                                     { 41, 9 },
                                                     { 43, 0 },
                                                     { 45, 9 },
                                                     { 47, 9 },
                                                     { 49, 9 },
                                                     { 51, 9 },
                                                     { 53, 9 },
                                                     { 55, 9 },
                                                     { 57, 9 },
                                                     { 59, 0 },
                                                     { 61, 9 },
                                                     { 63, 9 }
                                                 };

    private readonly SerialPort mPort;
    /// <summary>
    /// Static, so one lock serializes requests and IsActive across all instances; IsActive can
    /// block while another thread waits up to 4 seconds for a reply.
    /// </summary>
    private static readonly object sCommObj = new object();

    public static Modbus Make(string port,
                              int baudRate = 19200,
                              Parity parity = Parity.Even,
                              int dataBits = 7,
                              StopBits stopBits = StopBits.Two)
    {
        // Returns null instead of throwing when the port is not among those the system reports, so
        // callers must check the result.
        if (!SerialPort.GetPortNames().Contains(port))
            return null;

        return new Modbus(port, baudRate, parity, dataBits, stopBits);
    }


    public bool IsActive
    {
        get
        {
            lock (sCommObj)
            {
                return mPort?.IsOpen == true;
            }
        }
    }

    public void Dispose()
    {
        // Cancelling ends the background read loop, which checks the token before each read and
        // also passes it to ReadAsync.
        mTokenSrc?.Cancel();
        if (mPort == null)
            return;
        mPort.ErrorReceived -= OnErrorReceived;

        if (IsActive)
            mPort.Close();
    }

    public (ECommResult result, PCCSData data) Write(List<byte> bytes, int responseCode)
    {
        lock (sCommObj)
        {
            try
            {
                mBag[(byte)responseCode] = null;
                // The GetLRC checksum is appended as one more raw byte; nothing else frames the
                // message.
                var message = bytes.ConcatSingle(GetLRC(bytes)).ToArray();
                mPort.Write(message, 0, message.Length);

                var start = DateTime.Now;

                while (true)
                {
                    // Polls every 5 ms until the reader stores a frame for responseCode or more
                    // than 4 seconds have passed.
                    var diff = DateTime.Now - start;
                    if (diff.TotalSeconds > 4)
                    {
                        PLog.OutL(ELog.Error, "Time out during PCCS request");
                        return (ECommResult.TimeOut, null);
                    }

                    // An arrived frame counts as Success only if PCCSData reports it valid;
                    // otherwise it comes back as InCorrect, with the data still returned.
                    if (mBag.TryGetValue((byte)responseCode, out var data) && data != null)
                        return (data.IsValid ? ECommResult.Success : ECommResult.InCorrect, data);

                    Thread.Sleep(5);
                }
            }
            catch (TimeoutException e)
            {
                PLog.OutL(ELog.Info, e.Message);
                return (ECommResult.TimeOut, null);
            }
            catch (Exception e)
            {
                PLog.OutL(ELog.Info, e.Message);
                return (ECommResult.NotSent, null);
            }
        }
    }

    private Modbus(string port, int baudRate = 19200,
                   Parity parity = Parity.Even, int dataBits = 7, StopBits stopBits = StopBits.Two)
    {
        mPort = new SerialPort(port, baudRate, parity, dataBits, stopBits);
        // Open throws if the port cannot be opened, and Make does not catch that, so the exception
        // reaches its caller.
        mPort.Open();
        mPort.NewLine = Environment.NewLine;
        mPort.Encoding = Encoding.ASCII;
        // Discards whatever is already buffered so the reader does not start in the middle of a
        // frame.
        mPort.ReadExisting();
        mPort.ReadTimeout = MLib.Default.Timing.CommTimeOut;
        mPort.ErrorReceived += OnErrorReceived;
        mTokenSrc = new CancellationTokenSource();
        // The reader runs for the life of the object and is the only code here that reads from the
        // port.
        Task.Run(OnDataReceived, mTokenSrc.Token);
    }

    private void OnErrorReceived(object sender, SerialErrorReceivedEventArgs e)
    {
        // Logs at most one error every 2 seconds; events within 2 seconds of the last logged one
        // are dropped, not queued.
        if ((DateTime.Now - mLastError).TotalSeconds < 2)
            return;
        var type = e.EventType;
        PLog.OutL(ELog.Error, "PCCS serial communication: {0}", type);
        mLastError = DateTime.Now;
    }

    private async void OnDataReceived()
    {
        while (true)
        {
            try
            {
                if (mTokenSrc == null)
                    break;

                var token = mTokenSrc.Token;

                if (token.IsCancellationRequested)
                    break;

                // Cancellation makes ReadAsync throw OperationCanceledException, which is caught
                // below; the loop then sees the cancelled token and exits.
                var length = await mPort.BaseStream.ReadAsync(mReceived.AsMemory(0, 16), token);

                if (length == 0)
                    continue;

                for (var p = 0; p < length; p++)
                {
                    // A Modbus ASCII reply starts with ':' and ends with CR LF; its hex text is kept
                    // apart from the binary frames below.
                    if (mAsciiFrame != null || (!mStarted && mReceived[p] == ':'))
                    {
                        // Each ':' starts a fresh text frame and drops any partial one. CR is
                        // appended and then removed by Trim when LF ends the frame; the finished
                        // text goes to mAsciiReply for Request.
                        if (mReceived[p] == ':')
                            mAsciiFrame = new StringBuilder();
                        else if (mReceived[p] == '\n')
                        {
                            mAsciiReply = mAsciiFrame.ToString().Trim();
                            mAsciiFrame = null;
                        }
                        else
                            mAsciiFrame.Append((char)mReceived[p]);
                        continue;
                    }

                    // Outside a text frame, the first byte is taken as the binary frame's type. A
                    // ':' inside an open binary frame is treated as data, because text frames only
                    // start while no binary frame is open.
                    if (!mStarted)
                    {
                        mCurrType = mReceived[p];
                        mCurrData.Clear();
                        mStarted = true;
                    }
                    else
                    {
                        // With an unknown type, the byte is still added, but the frame is
                        // abandoned and the next byte is read as a new type.
                        if (!sData.TryGetValue(mCurrType, out var count))
                        {
                            PLog.OutL(ELog.Info, "Safety serial data not in sync");
                            mStarted = mTakeOne = false;
                        }

                        mCurrData.Add(mReceived[p]);

                        // Example: type 9 expects 3 data bytes, so the third byte after the type
                        // stores the frame in mBag[9] and resets for the next type byte.
                        if (mTakeOne || mCurrData.Count == count)
                        {
                            mBag[mCurrType] = new PCCSData(mCurrType, mCurrData.ToArray());
                            mStarted = mTakeOne = false;
                        }

                        // For types 17 and 19, a zero byte ends the frame one byte later, before
                        // the count is reached: data A, B, 0, X is stored as those four bytes.
                        mTakeOne = mStarted && mReceived[p] == 0 && IsNullTerminated(mCurrType);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                PLog.OutL(ELog.Error, e.Message);
                break;
            }
        }
    }

    /// <summary>
    /// On sends FF 00 after the address and off sends 00 00.
    /// </summary>
    public ECommResult ForceCoil(int address, bool on, CancellationToken ct) =>
        Request(5, [.. Word(address), (byte)(on ? 0xFF : 0), 0], ct, out _);

    /// <summary>
    /// The byte count is count * 2, and each value is sent as its low 16 bits, high byte first.
    /// </summary>
    public ECommResult WriteRegister(int address, int count, int[] values, CancellationToken ct) =>
        Request(16, [.. Word(address), .. Word(count), (byte)(count * 2), .. values.Take(count).SelectMany(Word)], ct, out _);

    /// <summary>
    /// bits is null when the read fails.
    /// </summary>
    public ECommResult ReadCoilStatus(int address, int count, CancellationToken ct, out BitArray bits)
    {
        var result = Request(1, [.. Word(address), .. Word(count)], ct, out var reply);
        // reply[0] is the byte count and the coil bits follow, lowest coil in the lowest bit of
        // the first byte; the BitArray holds whole bytes, so it can be longer than count.
        bits = result == ECommResult.Success ? new BitArray(reply[1..]) : null;
        return result;
    }

    /// <summary>
    /// registers is null when the read fails; each register is an unsigned 16-bit value.
    /// </summary>
    public ECommResult ReadRegister(int address, int count, CancellationToken ct, out int[] registers)
    {
        var result = Request(3, [.. Word(address), .. Word(count)], ct, out var reply);
        // Example: reply 04 01 02 00 0A gives two registers, 0x0102 = 258 and 10.
        registers = result == ECommResult.Success
            ? Enumerable.Range(0, reply[0] / 2).Select(i => reply[1 + 2 * i] << 8 | reply[2 + 2 * i]).ToArray()
            : null;
        return result;
    }

    /// <summary>
    /// High byte first: 300 gives 01 2C; bits above 16 are dropped.
    /// </summary>
    private static byte[] Word(int value) => [(byte)(value >> 8), (byte)value];

    /// <summary>
    /// One Modbus ASCII request to unit 1: ':' and the hex of unit, function, data and LRC (the
    /// two's complement of the byte sum), then CR LF. The reply's data follows its function byte;
    /// a reply with another function (an exception) or a bad LRC is InCorrect. Like Write, it waits
    /// up to 4 seconds.
    /// </summary>
    private ECommResult Request(byte function, byte[] data, CancellationToken ct, out byte[] reply)
    {
        reply = null;
        lock (sCommObj)
        {
            try
            {
                mAsciiReply = null;
                byte[] frame = [1, function, .. data];
                // Example: ForceCoil(10, true) builds 01 05 00 0A FF 00, whose byte sum is 271;
                // its negation as a byte is 241, so the line sent is :0105000AFF00F1.
                var lrc = (byte)-frame.Aggregate(0, (sum, b) => sum + b);
                mPort.Write(":" + Convert.ToHexString([.. frame, lrc]) + "\r\n");

                var start = DateTime.Now;
                while (mAsciiReply == null)
                {
                    if (ct.IsCancellationRequested)
                        return ECommResult.Cancelled;
                    if ((DateTime.Now - start).TotalSeconds > 4)
                    {
                        PLog.OutL(ELog.Error, "Time out during Modbus request");
                        return ECommResult.TimeOut;
                    }
                    Thread.Sleep(5);
                }

                var bytes = Convert.FromHexString(mAsciiReply);
                // With the LRC included, all reply bytes sum to 0 modulo 256 when the checksum
                // holds. A reply that is not valid hex throws and is reported as NotSent.
                if (bytes.Length < 3 || (byte)bytes.Aggregate(0, (sum, b) => sum + b) != 0 || bytes[1] != function)
                    return ECommResult.InCorrect;
                // Drops the unit, function and LRC bytes.
                reply = bytes[2..^1];
                return ECommResult.Success;
            }
            catch (Exception e)
            {
                PLog.OutL(ELog.Info, e.Message);
                return ECommResult.NotSent;
            }
        }
    }

    /// <summary>
    /// Frame types whose data ends one byte after a zero byte, rather than at the length given in
    /// sData.
    /// </summary>
    private static bool IsNullTerminated(byte type)
    {
        return type == 17 || type == 19;
    }

    /// <summary>
    /// Sums the bytes modulo 256 and XORs with 255, which gives the one's complement; for example,
    /// bytes 1 and 2 give 252.
    /// </summary>
    internal static byte GetLRC(IEnumerable<byte> data) => (byte)((data.Aggregate<byte, byte>(0, (current, item) => (byte)((current + item) & 0xff)) ^ 255) / 1);
}
