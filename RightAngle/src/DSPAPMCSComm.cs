/*
 * Talks over a serial port to a press brake safety controller. It sends a 13-byte command frame
 * every 50 ms and reads 20-byte status frames every 100 ms, using timers that Init starts. Loading
 * a job or bend step sets the foot station, the laser mode and any pending calculation request,
 * and MakePacket encodes these into each outgoing frame. Received frames update the door, laser
 * and error state that the query methods return and that is reported through the Error event and
 * the log. Dispose stops both timers and the read loop before it closes the port.
 */
using System.IO.Ports;
using System.Threading;
using System.Linq;
using System.Text;
using System.Timers;
using Parameters = RightAngle.Parameters;


namespace RightAngle
{
class DSPAPMCSComm : ISafetyComm, IDisposable
{
	/// <summary>
	/// Fields decoded from one received status frame. When reading stops, a default instance with
	/// all fields zero is returned instead.
	/// </summary>
	public record Packet
	{
		public byte Status { get; init; }
		public byte ErrorCode { get; init; }
		public byte INP1_8 { get; init; }
	}

	public record SendPacket
	{
		public byte StatusRequest { get; init; }
		public byte Counter { get; init; }
		public byte INS1_8 { get; init; }
		public byte INS9_16 { get; init; }
		public byte INS17_24 { get; init; }

		/// <summary>
		/// Builds the 13-byte frame: two header bytes, the status request, three input bytes, zeros
		/// up to the counter at index 10, the checksum at index 11 and the terminator at index 12.
		/// </summary>
		public byte[] ToData()
		{
			var data = new byte[13];
			data[0] = 0xBD;
			data[1] = 0xCB;
			data[2] = StatusRequest;
			data[3] = INS1_8;
			data[4] = INS9_16;
			data[5] = INS17_24;
			data[^3] = Counter;

			// The checksum is the low byte of the sum of indices 2 to 11. Index 11 is still zero
			// at this point, so request 0x4E, INS1_8 0x04 and counter 5 give 0x57.
			var checksum = 0;
			for(int i=2; i<=11; i++)
				checksum = (byte)((checksum + data[i]) & 0xFF);

			data[^2] = (byte)checksum;
			data[^1] = 0x0D;
			return data;
		}
	}

	public bool IsActive
	{
		get
		{
			lock(sCommObj)
				return mPort?.IsOpen ?? false;
		}
	}

	public string Version
	{
		get
		{
			if(!IsActive)
				return "Not active";

			return Parameters.IsDSPExInstalled ? "DSP + MCS EX AP" : "DSP + MCS AP";
		}
	}

	public event EventHandler<SafetyEventArgs> Error;

	public double LastLoadedMutePosition => mMutePosition;

	public void ClearBendCycleMessage()
	{
		RA.UIExec(() => {
			ClearMessagesImp(sBendCycleMsgs);
		});
	}

	public void ClearMessage(){}

	/// <summary>
	/// Only ids that have a known message text are cleared. If one of them is the main display's
	/// last error, that display is cleared as well.
	/// </summary>
	private static void ClearMessagesImp(int[] msgIds)
	{
		var emissions = msgIds.Where(a => ErrorMessages.ContainsKey(a));

		if(emissions.Any(a => ErrorMessages[a] == MsgDisplay.LastError))
			MsgDisplay.ClearMessage();

		MessageDisplay.ClearMessage(emissions.Select(a => ErrorMessages[a]));
	}

	private readonly object sReceiveLock = new();
	private readonly object sSendLock = new();

	/// <summary>
	/// Setting Stopped makes the read loop return an empty packet and makes the send handler skip,
	/// so neither of them uses the port after it is disposed.
	/// </summary>
	public void Dispose()
    {
		try
		{
			mSendTimer.Enabled = false;
			mReceiveTimer.Enabled = false;
			Stopped = true;

			if(IsActive)
				mPort?.Dispose();
		}
		catch(Exception e)
		{
			RA.OutL(e.Message);
		}
	}

	/// <summary>
	/// The port is opened only when the system lists its name. The timers are hooked and started
	/// only on success, while the PLC message handler is subscribed in either case.
	/// </summary>
	public ECommResult Init(DataComm comm)
	{
		lock(sCommObj)
		{
			var portName = Parameters.SafetyCommPort;
			if(SerialPort.GetPortNames().Contains(portName))
			{
				mPort = new SerialPort(portName, 19200, Parity.None, 8, StopBits.One);
				mPort.Open();

				mPort.NewLine = Environment.NewLine;
				mPort.Encoding = Encoding.ASCII;
				mPort.ReadTimeout = MLib.Default.Timing.CommTimeOut;
			}
			else
				mPort = null;

			var result = IsActive ? ECommResult.Success : ECommResult.ConnectionError;

			if(result == ECommResult.Success)
			{
				mSendTimer.Elapsed += OnTimerElapsed;
				mReceiveTimer.Elapsed += OnReceiveTimerElapsed;
				mSendTimer.Enabled = mReceiveTimer.Enabled = IsActive;
				result = ReInit();
			}

			comm.MessageRecieved += OnPLCMessageReceived;
			return result;
		}
	}

	public bool LaserBeamState(int beam, EBeam side)
	{
		return mLaserBlocked;
	}

	public bool LaserGatesState(EGate side)
	{
		return side switch
		{
			EGate.Left => mLeftDoorOpen,
			EGate.Right => mRightDoorOpen,
			EGate.Rear => mRearDoorOpen,
			_ => false,
		};
	}

	/// <summary>
	/// Stores the step's values for MakePacket to encode in the frames that follow. The second
	/// result is always NaN.
	/// </summary>
	public (ECommResult, double) LoadBendData(MBendStep step, bool isReferenced, CancellationToken token, out string message)
	{
		message = "";
		mMutePosition = step.SlowDownPosition;
		mFootSwitch = step.LSStation;
		mMode = step.LSMode;

		PressBrake.RTMachine.FootPedal = mFootSwitch;

		return (ECommResult.Success, double.NaN);
	}

	/// <summary>
	/// Only the first bend step is compared with the values last seen. Any change in a tool height
	/// or the thickness requests a thickness calculation. The stored values start at zero, so the
	/// first job with nonzero values triggers one.
	/// </summary>
	public ECommResult LoadJobData(MBendPgm pgm, CancellationToken token)
	{
		var step = pgm.GetBendStep(0, 0, 1);

		var thicknessChanged = false;
		var toolChanged = false;

		if(!step.UpperToolHeight.EQ(mLastUpperToolHeight))
		{
			toolChanged = true;
			mLastUpperToolHeight = step.UpperToolHeight;
		}

		if(!step.LowerToolHeight.EQ(mLastLowerToolHeight))
		{
			toolChanged = true;
			mLastLowerToolHeight = step.LowerToolHeight;
		}

		if(!step.Thickness.EQ(mLastThickness))
		{
			thicknessChanged = true;
			mLastThickness = step.Thickness;
		}

		if(toolChanged || thicknessChanged)
			RequestThicknessCalculation();

		return ECommResult.Success;
	}

	public ECommResult ReInit()
	{
		return ECommResult.Success;
	}

	public string ValidateBendData(MBendStep step)
	{
		if(RobotMode && step.LSMode != ELSMode.Normal)
			return "Cannot use non-Normal laser mode with robot";

  		return null;
	}

	public void OnBendCompleted()
	{
		mFootSwitch = ELSStation.Station1;
		mMode = ELSMode.Normal;
	}

	/// <summary>
	/// Resetting the count restarts MakePacket's ten-frame window. Each request clears the other,
	/// so only one is pending at a time.
	/// </summary>
	public void RequestMuteCalculation()
	{
		lock(sSendLock)
		{
			mStoppingCalcReq = true;
			mThicknessCalcReq = false;
			mSentStateRequest = 0;
		}
	}

	public void RequestThicknessCalculation()
	{
		lock(sSendLock)
		{
			mThicknessCalcReq = true;
			mStoppingCalcReq = false;
			mSentStateRequest = 0;
		}
	}

	/// <summary>
	/// Scans byte by byte for the two header bytes, and each read waits up to ReadTimeout. It
	/// repeats with a 10 ms pause until a whole frame arrives or Stopped is set.
	/// </summary>
	private Packet GetSinglePacket()
	{
		lock(sReceiveLock)
		{
			while(true)
			{
				if(Stopped)
					return new Packet();

				var c = mPort.ReadByte();

				if(c == 0xbd)
				{
					c = mPort.ReadByte();
					if(c == 0xcb)
					{
						// After the two header bytes, 18 more bytes are read, so a received frame
						// is 20 bytes long and must end in 0x0D. Reads repeat until all 18 bytes
						// arrive; a wrong terminator drops the bytes and keeps scanning.
						var noHeader = new byte[18];
						var numRead = 0;
						while(numRead < 18)
						{
							var n = mPort.Read(noHeader, numRead, 18 - numRead);
							if(n <= 0)
								break;
							numRead += n;
						}
						// Status, error code and inputs sit at offsets 15, 14 and 9 of the bytes
						// that follow the header.
						if(numRead == 18 && noHeader[^1] == 0x0d)
							return new Packet
							{
								Status = noHeader[^3],
								ErrorCode = noHeader[^4],
								INP1_8 = noHeader[9],
							};
					}
				}

				Thread.Sleep(10);
			}
		}
	}

	private void SendSinglePacket()
	{
		lock(sSendLock)
		{
			var data = MakePacket(LiveCounter).ToData();
			// The counter wraps at 255, so it runs from 0 to 254. It is static and shared by every
			// instance.
			LiveCounter = (LiveCounter + 1) % 255;

			mPort.Write(data, 0, data.Length);
		}
	}

	/// <summary>
	/// The default request differs in robot mode. A pending calculation request replaces it for the
	/// next ten frames, about 500 ms at the 50 ms send interval, and then both flags are cleared. A
	/// stopping request wins if both flags are set.
	/// </summary>
	private SendPacket MakePacket(int counter)
	{
		byte statusReq = 0x4E;
		if(RobotMode)
			statusReq = 0x52;

		if(mSentStateRequest < 10)
		{
			if(mThicknessCalcReq)
				statusReq = 0x4C;
			if(mStoppingCalcReq)
				statusReq = 0x54;

			mSentStateRequest++;
		}
		else
			mThicknessCalcReq = mStoppingCalcReq = false;
		
		byte ins1_8 = 0x00;
		byte ins9_16 = 0x00;
		byte ins17_24 = 0x00;

		// Station1 and Station2 set bits 0x04 and 0x08 of the first input byte, and both stations
		// together set 0x10 of the third. Tray and RearMuted set 0x01 and 0x02.
		switch(mFootSwitch)
		{
			case ELSStation.Station1:
				ins1_8 |= 0x04;
				break;
			case ELSStation.Station2:
				ins1_8 |= 0x08;
				break;
			case ELSStation.Station1and2:
				ins17_24 |= 0x10;
				break;
		}

		if(mMode == ELSMode.Tray)
			ins1_8 |= 0x01;
		else if (mMode == ELSMode.RearMuted)
			ins1_8 |= 0x02;

		return new SendPacket
        {
			StatusRequest = statusReq,
			Counter = (byte)counter,
			INS1_8 = ins1_8,
			INS9_16 = ins9_16,
			INS17_24 = ins17_24,
		};
	}

	/// <summary>
	/// The code lists override the level taken from the message type, and the info list is checked
	/// last. Code 160 is in both the bend-cycle and info lists, so it is logged as Info.
	/// </summary>
	private void RaiseMessage(int errorCode, EMessage msgType, string message)
	{
		Error?.Invoke(null, new SafetyEventArgs(msgType, message));

		var level = msgType switch {
			EMessage.Warning => ELog.Warning,
			EMessage.Error => ELog.Error,
			_ => ELog.Info,
		};

		if(sWarningMsgs.Concat(sBendCycleMsgs).Contains(errorCode))
			level = ELog.Warning;
		if(sInfoMsgs.Contains(errorCode))
			level = ELog.Info;

		PLog.OutL(level, message);
	}

	private void OnPLCMessageReceived(EPLCMsg obj)
	{
	}

	private double mLastUpperToolHeight = 0;
	private double mLastLowerToolHeight = 0;
	private double mLastThickness = 0;
	private int mSentStateRequest = 0;

	private static int LiveCounter = 0;
	private bool Stopped = false;

	private ELSMode mMode = ELSMode.Normal;
	/// <summary>
	/// These guard against overlapping handler runs, because System.Timers raises Elapsed on pool
	/// threads.
	/// </summary>
	private bool mInTimer = false;
	private bool mInReceiveTimer = false;
	private double mMutePosition = BendProgram.NoMutePosition;
	private readonly System.Timers.Timer mSendTimer = new () { Interval = 50 };
    private readonly System.Timers.Timer mReceiveTimer = new () { Interval = 100 };

	private SerialPort? mPort = null;

	private static readonly object sCommObj = new();
	private static readonly object sReceiveCommObj = new();

	private void OnTimerElapsed(object? sender, ElapsedEventArgs e)
	{
		if(mInTimer || Stopped)
			return;

		mInTimer = true;

		try
		{
			lock(sCommObj)
				SendSinglePacket();
		}
		finally
		{
			mInTimer = false;
		}
	}

	private void OnReceiveTimerElapsed(object? sender, ElapsedEventArgs e)
	{
		if(mInReceiveTimer)
			return;

		mInReceiveTimer = true;

		try
		{
			lock(sReceiveCommObj)
			{
				var p = GetSinglePacket();

				// Status is kept as a char and compared numerically with the received byte, so
				// each transition is logged once.
				if (Status != p.Status)
					PLog.OutL(ELog.Info, $"{Status} -> {(char)p.Status}");

				
				Status = (char)p.Status;

				// An error is raised only when a nonzero code differs from the previous one.
				// Unknown codes get a fallback text from 32592.X.
				if (LastErrorCode != p.ErrorCode && p.ErrorCode != 0)
				{
					if (!ErrorMessages.TryGetValue(p.ErrorCode, out var msg))
						msg = 32592.X(p.ErrorCode);

					RaiseMessage(p.ErrorCode, EMessage.Warning, msg);
				}
				
				LastErrorCode = p.ErrorCode;

				// A cleared input bit means the door is open, and the bit layout depends on
				// Parameters.IsDSPExInstalled. Without it, the rear door counts as open only when
				// both bits of 0xC0 are clear.
				if(Parameters.IsDSPExInstalled)
				{
					mRightDoorOpen = (p.INP1_8 & 0x8) == 0;
					mLeftDoorOpen = (p.INP1_8 & 0x10) == 0;
					mRearDoorOpen = (p.INP1_8 & 0x02) == 0;
				}
				else
				{
					mRightDoorOpen = (p.INP1_8 & 0x10) == 0;
					mLeftDoorOpen = (p.INP1_8 & 0x20) == 0;
					mRearDoorOpen = (p.INP1_8 & 0xC0) == 0;
				}
				
				PressBrake.RTMachine.SideDoorEnable = mRightDoorOpen || mLeftDoorOpen;
				// Only error code 70 marks the laser as blocked, and LaserBeamState returns this
				// value for every beam and side.
				mLaserBlocked = LastErrorCode == 70;
			}
		}
		finally
		{
			mInReceiveTimer = false;
		}
	}

	private char Status = 'N';
	private byte LastErrorCode = 0;
	private ELSStation mFootSwitch = ELSStation.Station1;

	private bool mLeftDoorOpen = false;
    private bool mRightDoorOpen = false;
    private bool mRearDoorOpen = false;
    private bool mLaserBlocked = false;

	private bool mStoppingCalcReq = false;
	private bool mThicknessCalcReq = false;

	private static Dictionary<int, string> ErrorMessages => UILib.SafetyDSPMCSMsg;
	private static readonly int[] sBendCycleMsgs = { 70, 105, 139, 140, 155, 160, 161, 162, 170 };
	private static readonly int[] sWarningMsgs = { 61, 70, 139, 140, 150, 151, 158 };
	private static readonly int[] sInfoMsgs = { 159, 160, 161, 162, 165, 170, 180 };

	/// <summary>
	/// The value is read from the PLC on each access, so it can change between frames.
	/// </summary>
	private static bool RobotMode => DataComm.It.ReadBoolFromByte(StatusAdr.RobotModeFeedback, StatusAdr.RobotModeFeedbackPos);
}
}
