/*
 * Declares the user32 calls and structs for three jobs: enumerating raw input devices and reading
 * their names, registering for keyboard raw input and reading each packet, and turning keys into
 * text or reading the mouse. GetRawInputDeviceList and GetRawInputData follow the usual two-call
 * pattern: a call with a zero pointer reports the count or byte size, and a second call fills a
 * buffer of that size. The struct layouts must match the native ones field for field, since the
 * sizes passed as cbSize come from them.
 */
using System.Runtime.InteropServices;

namespace RightAngle;

/// <summary>
/// Win32 declarations (user32.dll) for raw keyboard input (KeyboardManager) and the global mouse
/// state (MouseManager).
/// </summary>
internal static class NativeMethods
{
  /// <summary>
  /// WmInput is the window message raw input arrives in; its lParam is the handle GetRawInputData
  /// reads.
  /// </summary>
  internal const int WmInput = 0x00FF;
  internal const int WM_KEYDOWN = 0x0100;

  /// <summary>
  /// Usage page 1 with usage 6 is the HID generic-desktop keyboard, the pair a RAWINPUTDEVICE names
  /// to register for keyboards.
  /// </summary>
  internal enum HIDUsagePage : ushort
  {
    Generic = 0x01,
  }

  internal enum HIDUsage : ushort
  {
    Keyboard = 0x06,
  }

  internal enum RawInputType : uint
  {
    Mouse = 0,
    Keyboard = 1,
    HID = 2,
  }

  internal enum RawInputCommand : uint
  {
    /// <summary>
    /// Header reads only the RAWINPUTHEADER, Input the whole packet.
    /// </summary>
    Input = 0x10000003,
    Header = 0x10000005,
  }

  /// <summary>RAWINPUTDEVICE</summary>
  [StructLayout(LayoutKind.Sequential)]
  internal struct RAWINPUTDEVICE
  {
    public HIDUsagePage UsagePage;
    public HIDUsage Usage;
    public uint Flags;
    /// <summary>
    /// Zero makes input follow the keyboard focus instead of going to one window.
    /// </summary>
    public nint WindowHandle;
  }

  /// <summary>RAWINPUTDEVICELIST</summary>
  [StructLayout(LayoutKind.Sequential)]
  internal struct RawInputDeviceList
  {
    public nint hDevice;
    public RawInputType Type;
  }

  /// <summary>RAWINPUTHEADER</summary>
  [StructLayout(LayoutKind.Sequential)]
  internal struct RawInputHeader
  {
    public RawInputType Type;
    /// <summary>
    /// Byte size of the whole RAWINPUT packet, not only of the header.
    /// </summary>
    public int Size;
    public nint Device;
    public nint wParam;
  }

  /// <summary>RAWKEYBOARD</summary>
  [StructLayout(LayoutKind.Sequential)]
  internal struct RawKeyboard
  {
    public ushort MakeCode;
    public ushort Flags;
    public ushort Reserved;
    public ushort VirtualKey;
    public uint Message;
    public uint ExtraInformation;
  }

  /// <summary>
  /// The data union of RAWINPUT; only its keyboard member is read, so only that member is
  /// declared and the struct is no larger than a keyboard message.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  internal struct RawData
  {
    [FieldOffset(0)]
    public RawKeyboard Keyboard;
  }

  /// <summary>RAWINPUT of a keyboard message.</summary>
  [StructLayout(LayoutKind.Sequential)]
  internal struct RawInput
  {
    public RawInputHeader Header;
    public RawData Data;
  }

  /// <summary>POINT</summary>
  [StructLayout(LayoutKind.Sequential)]
  internal struct POINT
  {
    public int X;
    public int Y;
  }

  internal const int VK_LBUTTON = 0x01;

  /// <summary>
  /// With a zero pointer only the device count is written to puiNumDevices; cbSize is the size of
  /// one RawInputDeviceList.
  /// </summary>
  [DllImport("user32.dll", SetLastError = true)]
  internal static extern uint GetRawInputDeviceList(nint pRawInputDeviceList, ref uint puiNumDevices, uint cbSize);

  [DllImport("user32.dll", SetLastError = true)]
  internal static extern uint GetRawInputDeviceList([Out] RawInputDeviceList[] pRawInputDeviceList, ref uint puiNumDevices, uint cbSize);

  /// <summary>
  /// The ANSI form, as callers read the device name with Marshal.PtrToStringAnsi.
  /// </summary>
  [DllImport("user32.dll", EntryPoint = "GetRawInputDeviceInfoA", SetLastError = true)]
  internal static extern uint GetRawInputDeviceInfo(nint hDevice, uint uiCommand, nint pData, ref uint pcbSize);

  [DllImport("user32.dll", SetLastError = true)]
  [return: MarshalAs(UnmanagedType.Bool)]
  internal static extern bool RegisterRawInputDevices([MarshalAs(UnmanagedType.LPArray)] RAWINPUTDEVICE[] pRawInputDevices, int uiNumDevices, int cbSize);

  /// <summary>
  /// Returns -1 on failure; cbSizeHeader must be the size of RawInputHeader.
  /// </summary>
  [DllImport("user32.dll", SetLastError = true)]
  internal static extern int GetRawInputData(nint hRawInput, RawInputCommand uiCommand, nint pData, ref int pcbSize, int cbSizeHeader);

  /// <summary>
  /// lpKeyState must hold 256 bytes, one per virtual key.
  /// </summary>
  [DllImport("user32.dll", SetLastError = true)]
  [return: MarshalAs(UnmanagedType.Bool)]
  internal static extern bool GetKeyboardState(byte[] lpKeyState);

  /// <summary>
  /// Returns the count of chars written, negative for a dead key and 0 when the key gives no text.
  /// </summary>
  [DllImport("user32.dll", CharSet = CharSet.Unicode)]
  internal static extern int ToUnicode(uint wVirtKey, uint wScanCode, byte[] lpKeyState,
    [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] char[] pwszBuff, int cchBuff, uint wFlags);

  [DllImport("user32.dll")]
  [return: MarshalAs(UnmanagedType.Bool)]
  internal static extern bool GetCursorPos(out POINT lpPoint);

  /// <summary>
  /// A negative result (high bit set) means the key, such as VK_LBUTTON, is down at the time of the
  /// call.
  /// </summary>
  [DllImport("user32.dll")]
  internal static extern short GetAsyncKeyState(int vKey);
}
