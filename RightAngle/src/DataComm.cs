using System.Threading;
using System;

namespace RightAngle;

/// <summary>
/// Source of Communication for RightAngle software.
/// </summary>
public abstract class DataComm
{
    /// <summary>
    /// Guards creation of the single shared communicator.
    /// </summary>
    private static readonly object sLock = new();

    /// <summary>
    /// The current communication instance
    /// </summary>
    private static DataComm? mCommunicator;

    /// <summary>
    /// Error message raised by the communication.
    /// </summary>
    public static event EventHandler<DataCommEventArgs>? ErrorRaised;

    /// <summary>
    /// Status type message. eg Backgauge moving...
    /// </summary>
    public event EventHandler<DataCommHintArgs>? HintsChanged;

    /// <summary>
    /// PLC send Load Program request action
    /// </summary>
    protected Action? mLoadProgram;

    /// <summary>
    /// PLC Message recieved action
    /// </summary>
    protected Action<EPLCMsg>? mPLCMessageReceived;

    /// <summary>
    /// Gets RightAngle Datacomm instance
    /// </summary>
    public static DataComm It
    {
        // Creates the communicator on first use: demo or real link, then the matching safety link.
        // If anything throws, the instance is cleared so the next access tries again.
        get
        {
            lock (sLock)
            {
                if (mCommunicator == null)
                {
                    try
                    {
                        mCommunicator = MUtil.DemoMode ? new DemoComm() : new NCRXComm();

                        int initialReturn = mCommunicator.Init();
                        // A non-zero return only counts as failure when it has a non-blank
                        // message; a code with a blank message is accepted.
                        if (initialReturn != 0 && !mCommunicator.GetErrorMessage(initialReturn).IsBlank())
                        {
                            mCommunicator.Stop();
                            throw new MiddlewareCommException(mCommunicator.GetErrorMessage(initialReturn));
                        }

                        // The laser-safe demo flag forces the demo safety link even when real
                        // safety hardware is configured.
                        mCommunicator.SafetyComm = MLib.General.Safety.SafetyType switch
                        {
                            ESafetyType.PGS1 or ESafetyType.PCSSA0 or ESafetyType.PCSSA1 or ESafetyType.PCSSA0Plus when !MUtil.LaserSafeDemoMode => new PCCSComm(),
                            ESafetyType.DSPAPMCS or ESafetyType.MCSEX when !MUtil.LaserSafeDemoMode => new DSPAPMCSComm(),
                            _ => new DemoSafetyComm()
                        };

                        mCommunicator.IsSafetyCommActive = mCommunicator.SafetyComm.Init(mCommunicator) == ECommResult.Success;
                        // Safety errors are forwarded only when the safety link initialised
                        // successfully.
                        if (mCommunicator.IsSafetyCommActive)
                        {
                            mCommunicator.SafetyComm.Error += mCommunicator.OnSafetyCommError;
                        }
                    }
                    catch (Exception e)
                    {
                        PLog.OutL(ELog.Error, e.Message);
                        mCommunicator = null;
                        throw;
                    }
                }

                return mCommunicator;
            }
        }
    }

    /// <summary>
    /// Safety Communication is active or not
    /// </summary>
    public bool IsSafetyCommActive { get; private set; }

    /// <summary>
    /// Safety communication isnstance
    /// </summary>
    public ISafetyComm SafetyComm { get; private set; }

    #region Avstract methods
    /// <summary>
    /// Initializes the communicator with the PLCRX. Must be Overriden by derived classes.
    /// </summary>
    /// <returns>0 for successful initialization else an error return.</returns>
    public abstract int Init();

    /// <summary>
    /// Stops the communicator. Must be Overriden by derived classes.
    /// </summary>
    public abstract void Stop();

    /// <summary>
    /// Gets Communication  error string for the given code
    /// </summary>
    /// <param name="errorcode"></param>
    /// <returns></returns>
    public abstract string GetErrorMessage(int errorcode);

    /// <summary>
    /// True if the communicator is alive.
    /// </summary>
    public abstract bool IsAlive { get; protected set; }

    /// <summary>
    /// True if the communicator is started.
    /// </summary>
    public abstract bool IsStarted { get; protected set; }

    /// <summary>
    /// To read a bool value from the PLCRX token. Must be Overriden by derived classes.
    /// </summary>
    /// <param name="addr">The PLCRX token</param>
    /// <returns>Returns true or false</returns>
    public abstract bool ReadBool(int addr);

    /// <summary>
    /// To read a byte value from the PLCRX token. Must be Overriden by derived classes.
    /// </summary>
    /// <param name="addr">The PLCRX token</param>
    /// <returns>Returns the read value</returns>
    public abstract byte ReadByte(int addr);

    /// <summary>
    /// To read a double value from the PLCRX token. Must be Overriden by derived classes.
    /// </summary>
    /// <param name="addr">The PLCRX token</param>
    /// <returns>Returns the read value</returns>
    public abstract double ReadDouble(int addr);

    /// <summary>
    /// To read a float value from the PLCRX token. Must be Overriden by derived classes.
    /// </summary>
    /// <param name="addr">The PLCRX token</param>
    /// <returns>Returns the read value</returns>
    public abstract float ReadFloat(int addr);

    /// <summary>
    /// To read a short value from the PLCRX token. Must be Overriden by derived classes.
    /// </summary>
    /// <param name="addr">The PLCRX token</param>
    /// <returns>Returns the read value</returns>
    public abstract short ReadShort(int addr);

    /// <summary>
    /// To read a uint value from the PLCRX token. Must be Overriden by derived classes.
    /// </summary>
    /// <param name="addr">The PLCRX token</param>
    /// <returns>Returns the read value</returns>
    public abstract uint ReadUInt(int addr);

    /// <summary>
    /// Method to send buffer data to the middleware.
    /// </summary>
    /// <param name="bufferId">ID of the memory allocated</param>
    /// <param name="data">data</param>
    /// <param name="token">Cancellation token to cancel a transfer</param>
    /// <returns>It returns int value which represents the success of the transaction.</returns>
    /// <remarks>Used to transfer a huge amount of data from source to destination. Meant to
    /// replace existing sendprogramdata function</remarks>
    public abstract ECommResult SendBufferData(EBufferID bufferId, byte[] data, CancellationToken token);

    /// <summary>
    /// To send and recieve message to and from PLCRX without updating data coherence.
    /// Must be Overriden by derived classes.
    /// </summary>
    /// <param name="msgId">Message enum value to identify custom messages</param>
    /// <param name="data">The message buffer</param>
    /// <param name="ret">Recieved return type</param>
    /// <param name="token">Cancellation Token</param>
    /// <returns>The result of the send and receive operation</returns>
    public abstract ECommResult SendAndReceiveMessage(EMsgID msgId, byte[] data, out byte[] ret, CancellationToken token);

    /// <summary>
    /// To write value to PLCRX ad given address. Must be Overriden by derived classes.
    /// </summary>
    /// <param name="addr">The PLCRX address</param>
    /// <param name="data">The value to be written</param>
    /// <returns>returns true on successful write.</returns>
    public abstract ECommResult WriteBool(int addr, bool data);

    /// <summary>
    /// To write value to PLCRX ad given address. Must be Overriden by derived classes.
    /// </summary>
    /// <param name="addr">The PLCRX address</param>
    /// <param name="data">The value to be written</param>
    /// <returns>returns true on successful write.</returns>
    public abstract ECommResult WriteByte(int addr, byte data);

    /// <summary>
    /// To write value to PLCRX ad given address. Must be Overriden by derived classes.
    /// </summary>
    /// <param name="addr">The PLCRX address</param>
    /// <param name="data">The value to be written</param>
    /// <returns>returns true on successful write.</returns>
    public abstract ECommResult WriteDouble(int addr, double data);

    /// <summary>
    /// To write value to PLCRX ad given address. Must be Overriden by derived classes.
    /// </summary>
    /// <param name="addr">The PLCRX address</param>
    /// <param name="data">The value to be written</param>
    /// <returns>returns true on successful write.</returns>
    public abstract ECommResult WriteShort(int addr, short data);

    /// <summary>
    /// To write value to PLCRX ad given address. Must be Overriden by derived classes.
    /// </summary>
    /// <param name="addr">The PLCRX address</param>
    /// <param name="data">The value to be written</param>
    /// <returns>returns true on successful write.</returns>
    public abstract ECommResult WriteUShort(int addr, ushort data);

    /// <summary>
    /// To write value to PLCRX ad given address. Must be Overriden by derived classes.
    /// </summary>
    /// <param name="addr">The PLCRX address</param>
    /// <param name="data">The value to be written</param>
    /// <returns>returns true on successful write.</returns>
    public abstract ECommResult WriteFloat(int addr, float data);

    /// <summary>
    /// To write value to PLCRX ad given address. Must be Overriden by derived classes.
    /// </summary>
    /// <param name="addr">The PLCRX address</param>
    /// <param name="data">The value to be written</param>
    /// <returns>returns true on successful write.</returns>
    public abstract ECommResult WriteUInt(int addr, uint data);

    /// <summary>
    /// Gets the machine constants from the PLCRX and writes it into the file given. Must be Overriden by derived classes.
    /// </summary>
    /// <param name="filename">The filename to hold the data</param>
    public abstract ECommResult DownloadMachineConstant(string filename);
    #endregion

    #region Virtual methods
    protected virtual void OnErrorRaised(DataCommEventArgs e) => ErrorRaised?.Invoke(this, e);
    protected virtual void OnHintsChanged(DataCommHintArgs e) => HintsChanged?.Invoke(this, e);

    /// <summary>
    /// Safety errors are raised through the static ErrorRaised event with the safety link as the
    /// sender.
    /// </summary>
    private void OnSafetyCommError(object? sender, SafetyEventArgs e) => ErrorRaised?.Invoke(sender, new DataCommEventArgs(e.Type, e.ErrorMessage));
    /// <summary>
    /// Restarts comm
    /// </summary>
    /// <returns></returns>
    public virtual int CommRestart()
    {
        // Stop has to run before Init so the link is rebuilt from scratch. The result of Init is
        // returned to the caller.
        Stop();
        return Init();
    }

    public virtual void Reboot()
    {
        Stop();
        Init();
    }

    /// <summary>
    /// Kill it
    /// </summary>
    public virtual void Kill() { }

    /// <summary>
    /// To read status value from the PLC RX token.
    /// </summary>
    /// <param name="addr">DPR token</param>
    /// <param name="location">Bit number to read</param>
    /// <returns>Status of the bit</returns>
    public bool ReadStatus(int addr, int location)
    {
        // Bit test on the unsigned value. location must be between 0 and 31; 1 << 31 is negative
        // as an int, yet after the AND with the uint the result is still compared correctly.
        uint val = ReadUInt(addr);
        return (val & (1 << location)) > 0;
    }

    /// <summary>
    /// Method to send reference to ram Brake for slowdown
    /// </summary>
    /// <param name="slowDownPos">slowDown position</param>
    /// <returns>It returns int value which represents the success of the transaction.</returns>
    public virtual ECommResult SendRamSlowDownPosition(float slowDownPos) => ECommResult.Success;

    /// <summary>
    /// PLC send back hint to HMI and need to load the back program by HMI
    /// </summary>
    public event Action LoadProgram
    {
        add => mLoadProgram += value;
        remove => mLoadProgram -= value;
    }

    /// <summary>
    /// PLC Message recieved event
    /// </summary>
    public event Action<EPLCMsg> MessageRecieved
    {
        add => mPLCMessageReceived += value;
        remove => mPLCMessageReceived -= value;
    }
    #endregion
}

/// <summary>
/// Event argument class for data communication errors
/// </summary>
public class DataCommEventArgs : EventArgs
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DataCommEventArgs"/> class
    /// </summary>
    /// <param name="type">Message type</param>
    /// <param name="message">Message information</param>
    public DataCommEventArgs(EMessage type, string message, string id = "")
    {
        Message = message;
        Type = type;
        ID = id;
    }

    /// <summary>
    /// Gets status or error message
    /// </summary>
    public string Message { get; private set; }

    /// <summary>
    /// Gets hint Message type
    /// </summary>
    public EMessage Type { get; private set; }

    /// <summary>
    /// Gets the ID Number for the message
    /// </summary>
    public string ID { get; private set; }

}

public class DataCommHintArgs
{
    public DataCommHintArgs((EMessage type, string message)[] hints) => Hints = hints;

    /// <summary>
    /// Get Messages
    /// </summary>
    public (EMessage type, string message)[] Hints { get; init; }
}
