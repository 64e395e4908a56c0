/*
 * Collects text typed on chosen keyboards through Windows raw input, and numbers read from a
 * serial port, and hands each finished string to OnDataReceived on the main window's dispatcher.
 * HookRawHandle registers the window for keyboard raw input and hooks WndProc, which passes each
 * input message to ProcessRawInputMessage. That method turns key-down events from a device listed
 * by Watch, or from any device when ReceiveAll is set, into characters appended to the shared
 * buffer sSB. RaiseEvent sends and empties sSB when the end character arrives or when a timeout
 * started by the first character runs out. WatchSerialPort runs a separate read loop, and
 * CloseHandle removes the hook and ends that loop.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Interop;

namespace RightAngle
{
	internal class KeyboardManager
	{
		/// <summary>
		/// EndChar, TimeOut and IsNoFeedback replace a watched device's settings when ReceiveAll is
		/// set.
		/// </summary>
		internal static char EndChar = '\r';
		internal static int TimeOut = 200;
		internal static bool IsNoFeedback = false;

		/// <summary>
		/// True while key-downs from a watched device are building a string that has not yet been
		/// sent; RaiseEvent clears it.
		/// </summary>
		private static bool sCharFromOtherDevice;
		/// <summary>
		/// Set by RaiseEvent once a string is sent, and cleared again on the next key-down.
		/// </summary>
		private static bool sEndCharFromOtherDevice;
		internal static bool ReceiveAll;

		private static SerialPort sSerialPort;
		private static bool sStopWatchinSerialPort;
		private static readonly StringBuilder sSB = new();
		/// <summary>
		/// Each entry holds a device name, its end character and its timeout in milliseconds; a
		/// timeout of zero means the string ends at the end character. Watch adds duplicates, and
		/// lookups use the first match.
		/// </summary>
		private static readonly List<Tuple<string, char, int>> sDevices = [];

		private static HwndSource sHwndSrc;
		private static readonly byte[] sBuffer = new byte[256];
		private static readonly char[] sCharBuffer = new char[5];

		public static event Action<string, string> OnDataReceived;

		public static bool IsWatchingAnyDevice => sDevices.Any();

		public static bool NextIsCharFromOtherDevice { get => sCharFromOtherDevice; set => sCharFromOtherDevice = value; }
		public static bool NextIsEndCharFromOtherDevice => sEndCharFromOtherDevice;

		public static bool IsWatching(string deviceName) => sDevices.Any(a => a.Item1 == deviceName);

		public static void Watch(string deviceName, char endChar, int timeout)
		{
			if (deviceName.IsBlank())
				return;
			sDevices.Add(Tuple.Create(deviceName, endChar, timeout));
		}

		public static void UnWatch(string deviceName)
		{
			sDevices.RemoveIf(a => a.Item1 == deviceName);
		}

		#region Keyboard extraction raw code from Microsoft
		/// <summary>
		/// Uses the two-call form: the first call, with no buffer, only sets deviceCount, and the
		/// second fills the array. Names are collected only when that second call reports the same
		/// count; otherwise the list is empty.
		/// </summary>
		public static List<string> EnumerateAllDevices()
		{
			var devices = new List<string>();
			var deviceCount = 0u;
			var dwSize = (uint)Marshal.SizeOf(typeof(NativeMethods.RawInputDeviceList));

			if (NativeMethods.GetRawInputDeviceList(IntPtr.Zero, ref deviceCount, dwSize) == 0)
			{
				var rawInputDeviceList = new NativeMethods.RawInputDeviceList[deviceCount];

				var count = NativeMethods.GetRawInputDeviceList(rawInputDeviceList, ref deviceCount, dwSize);
				if (count == deviceCount)
				{
					foreach (var rid in rawInputDeviceList)
						devices.Add(GetDeviceName(rid.hDevice));
				}
			}

			return devices;
		}

		/// <summary>
		/// Hooks only once while sHwndSrc is set. Registering the generic keyboard usage makes
		/// Windows send input messages from all keyboards to this window, where WndProc receives
		/// them.
		/// </summary>
		public static void HookRawHandle(System.Windows.Window window)
		{
			if (sHwndSrc != null)
				return;

			PLog.OutL(ELog.Info, "Listening to global keyboard");
			var handle = new WindowInteropHelper(window).Handle;
			sHwndSrc = HwndSource.FromHwnd(handle);
			sHwndSrc.AddHook(WndProc);

			var rid = new NativeMethods.RAWINPUTDEVICE[1];
			rid[0].Usage = NativeMethods.HIDUsage.Keyboard;
			rid[0].UsagePage = NativeMethods.HIDUsagePage.Generic;
			rid[0].WindowHandle = handle;

			if (!NativeMethods.RegisterRawInputDevices(rid, rid.Length, Marshal.SizeOf(rid[0])))
				PLog.OutL(ELog.Warning, "Not able to connect to raw input");
		}

		public static void CloseHandle()
		{
			if (sHwndSrc != null)
			{
				sHwndSrc.RemoveHook(WndProc);
				sHwndSrc.Dispose();
			}
			sStopWatchinSerialPort = true;
		}

		public static void WatchSerialPort()
		{
			if (sSerialPort != null)
				return;
			try
			{
				// Port name, baud rate and the carriage-return line ending are fixed here;
				// ReadLine returns each text up to that character.
				sSerialPort = new SerialPort("COM3", 57600) { NewLine = "\r" };
				sSerialPort.Open();
				sStopWatchinSerialPort = false;
				Task.Run(CheckSerialCommunication);
			}
			catch (Exception ex)
			{
				PLog.OutL(ELog.Error, ex.Message);
				// Clearing the field on failure lets a later call try again.
				sSerialPort?.Close();
				sSerialPort = null;
			}
		}

		/// <summary>
		/// Ends when CloseHandle sets the stop flag, which is checked between lines, or on any read
		/// error, which also clears sSerialPort so WatchSerialPort can reopen the port.
		/// </summary>
		private static void CheckSerialCommunication()
		{
			while (!sStopWatchinSerialPort)
			{
				try
				{
					string line = sSerialPort.ReadLine();
					// Keeps the text from the first '-', or from the first '+' when there is no
					// '-', and passes it on only if it parses as a number. For example, "W +12.50"
					// gives "+12.50", while a line with neither sign is skipped.
					var i = line.IndexOf('-');
					if (i == -1)
						i = line.IndexOf('+');
					if (i == -1)
						continue;
					line = line[i..];
					if (double.TryParse(line, out double _))
					{
						RA.MainWin.Dispatcher.BeginInvoke(() => OnDataReceived?.Invoke(Parameters.OCBDeviceName, line));
					}
					Thread.Sleep(100);
				}
				catch
				{
					sSerialPort = null;
					break;
				}
			}
		}

		/// <summary>
		/// Returns an empty string when either query fails; the first call only reports the size
		/// that the second call needs.
		/// </summary>
		private static string GetDeviceName(nint device)
		{
			uint pcbSize = 0;
			var result = NativeMethods.GetRawInputDeviceInfo(device, 0x20000007, IntPtr.Zero, ref pcbSize);
			var deviceName = "";
			if (result == 0)
			{
				var pData = Marshal.AllocHGlobal(unchecked((int)pcbSize));
				try
				{
					result = NativeMethods.GetRawInputDeviceInfo(device, 0x20000007, pData, ref pcbSize);
					if (result > 0u)
						deviceName = Marshal.PtrToStringAnsi(pData);
				}
				finally
				{
					Marshal.FreeHGlobal(pData);
				}
			}

			return deviceName;
		}

		private static nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
		{
			if (msg == NativeMethods.WmInput)
			{
				ProcessRawInputMessage(lParam);
			}
			// The message is never marked handled, so the window still processes it normally.
			return IntPtr.Zero;
		}

		private static void ProcessRawInputMessage(nint rawInputHeader)
		{
			int dataSize = 0;

			// The first call, with no buffer, sets dataSize; the data is read only when the second
			// call copies exactly that many bytes.
			var result = NativeMethods.GetRawInputData(rawInputHeader, NativeMethods.RawInputCommand.Input, IntPtr.Zero, ref dataSize, Marshal.SizeOf(typeof(NativeMethods.RawInputHeader)));
			if (result == 0)
			{
				var pData = Marshal.AllocHGlobal(dataSize);
				try
				{
					result = NativeMethods.GetRawInputData(rawInputHeader, NativeMethods.RawInputCommand.Input, pData, ref dataSize, Marshal.SizeOf(typeof(NativeMethods.RawInputHeader)));
					if (result == dataSize)
					{
						var rawInput = Marshal.PtrToStructure<NativeMethods.RawInput>(pData);
						if (rawInput.Header.Type == NativeMethods.RawInputType.Keyboard && rawInput.Data.Keyboard.Message == NativeMethods.WM_KEYDOWN)
						{
							// Each key-down first resets both flags, so they describe only the
							// current key.
							sCharFromOtherDevice = false;
							sEndCharFromOtherDevice = false;
							var deviceName = GetDeviceName(rawInput.Header.Device);
							var device = sDevices.FirstOrDefault(a => a.Item1 == deviceName);
							if (ReceiveAll || device != null)
							{
								sCharFromOtherDevice = true;

								if (NativeMethods.GetKeyboardState(sBuffer))
								{
									// The current key state is used so Shift and similar keys give
									// the right character; a negative result, a dead key, appends
									// nothing.
									result = NativeMethods.ToUnicode(rawInput.Data.Keyboard.VirtualKey, rawInput.Data.Keyboard.MakeCode, sBuffer, sCharBuffer, 4, 0);
									sSB.Append(sCharBuffer, 0, Math.Max(result, 0));

									var c = new string(ReceiveAll ? EndChar : device.Item2, 1);
									bool isComplete = false;
									// Timeout mode applies with a nonzero device timeout, or with
									// IsNoFeedback under ReceiveAll. The delay starts on the key
									// that put the first characters into an empty buffer, and
									// everything typed by then is sent. With timeout 200, a
									// scanner typing "12345" starts the delay on "1", and the
									// later keys join the same string. Otherwise the string is
									// sent once the buffer ends with the end character, which
									// stays in the text.
									if (ReceiveAll ? IsNoFeedback : device.Item3 != 0)
									{
										if (sSB.Length == result && result > 0)
										{
											Task.Delay(ReceiveAll ? TimeOut : device.Item3).ContinueWith(_ =>
											{
												// The delayed send goes through the dispatcher, so
												// the buffer is read and cleared on the window's
												// thread, where WndProc also appends to it.
												RA.MainWin.Dispatcher.Invoke(() => RaiseEvent(deviceName));
											});
										}
									}
									else
									{
										isComplete = sSB.ToString().EndsWith(c);
									}
									if (isComplete)
									{
										RaiseEvent(deviceName);
									}
								}
							}
						}
					}
				}
				finally
				{
					Marshal.FreeHGlobal(pData);
				}
			}
		}

		private static void RaiseEvent(string deviceName)
		{
			// The buffer is copied and cleared before the event is queued, so keys arriving
			// meanwhile start a new string.
			var res = sSB.ToString();
			sSB.Clear();
			RA.MainWin.Dispatcher.BeginInvoke(() => OnDataReceived?.Invoke(deviceName, res));
			sCharFromOtherDevice = false;
			sEndCharFromOtherDevice = true;
		}
		#endregion
	}
}
