/*
 * Declares the calls into a native controller interface library and wraps a few of them. The calls
 * cover opening and connecting a control, loading firmware, sending and receiving files,
 * exchanging messages, reading and writing parameter arrays, evaluating expressions, reading
 * realtime data, CANopen object access, and a gateway service channel with connection management
 * and tracing. The managed wrappers supply array counts themselves and turn a failed native call
 * into null. The nested structs and enums set the byte layout and code values that go into and
 * come back from those calls. Control calls take an hControl handle and gateway calls an hGateway
 * handle, each with its own Close function.
 */
using System;
using System.Runtime.InteropServices;

namespace RightAngle
{
    /// <summary>
    /// This class contains the controller driver imports and methods.
    /// </summary>
	public static class ECKMAN
    {
        /// <summary>
        /// Every DllImport below binds to this one library by file name; it is loaded on the first
        /// call, so a missing file surfaces only then, as DllNotFoundException.
        /// </summary>
        private const string MMIDLL = "MMICTRL64.DLL";

        #region Unmanged functions

        /// <summary>
        /// The name is marshalled as an ANSI string. The callback delegate must stay referenced on
        /// the managed side for as long as native code may call it, or the garbage collector can
        /// reclaim it.
        /// </summary>
        [DllImport(MMIDLL, EntryPoint = "ncrOpenControl")]
        internal static extern IntPtr OpenControl([MarshalAs(UnmanagedType.LPStr)] string name, CallBack callback, IntPtr context);
        [DllImport(MMIDLL, EntryPoint = "ncrOpenDefaultControl")]
        internal static extern IntPtr OpenDefaultControl(CallBack callback, IntPtr context);
        [DllImport(MMIDLL, EntryPoint = "ncrGetDprAddress")]
        internal static extern IntPtr GetDPRAddress(IntPtr hControl, bool showErrors);
        [DllImport(MMIDLL, EntryPoint = "ncrGetInitState")]
        internal static extern int GetInitState(IntPtr hControl);
        /// <summary>
        /// The plain forms return an IntPtr transfer handle, which WaitTransfer, GetTransferState
        /// and CloseTransfer take; the Blocked forms return an int instead.
        /// </summary>
        [DllImport(MMIDLL, EntryPoint = "ncrLoadFirmware")]
        internal static extern IntPtr LoadFirmware(IntPtr hControl, [MarshalAs(UnmanagedType.LPStr)] string configFileName);
        [DllImport(MMIDLL, EntryPoint = "ncrLoadFirmwareBlocked")]
        internal static extern int LoadFirmwareBlocked(IntPtr hControl, [MarshalAs(UnmanagedType.LPStr)] string configFileName);
        [DllImport(MMIDLL, EntryPoint = "ncrConnect")]
        internal static extern bool Connect(IntPtr hControl);
        [DllImport(MMIDLL, EntryPoint = "ncrSendFile")]
        internal static extern IntPtr SendFile(IntPtr hControl, [MarshalAs(UnmanagedType.LPStr)] string filename, [MarshalAs(UnmanagedType.LPStr)] string header, int fileType);
        /// <summary>
        /// The 64-bit offset is split into 32-bit halves; for example, 5368709120 is passed as
        /// offsetHigh 1 and offsetLow 1073741824.
        /// </summary>
        [DllImport(MMIDLL, EntryPoint = "ncrSendFileEx")]
        internal static extern IntPtr SendFileEx(IntPtr hControl, [MarshalAs(UnmanagedType.LPStr)] string filename, uint offsetLow, uint offsetHigh, [MarshalAs(UnmanagedType.LPStr)] string header, int fileType);
        [DllImport(MMIDLL, EntryPoint = "ncrSendFileBlocked")]
        internal static extern int SendFileBlocked(IntPtr hControl, [MarshalAs(UnmanagedType.LPStr)] string filename, [MarshalAs(UnmanagedType.LPStr)] string header, int fileType);
        [DllImport(MMIDLL, EntryPoint = "ncrReceiveFile")]
        internal static extern IntPtr ReceiveFile(IntPtr hControl, [MarshalAs(UnmanagedType.LPStr)] string filename, int fileType);
        [DllImport(MMIDLL, EntryPoint = "ncrReceiveFileBlocked")]
        internal static extern int ReceiveFileBlocked(IntPtr hControl, [MarshalAs(UnmanagedType.LPStr)] string filename, int fileType);
        [DllImport(MMIDLL, EntryPoint = "ncrWaitTransfer")]
        internal static extern int WaitTransfer(IntPtr hTransfer);
        [DllImport(MMIDLL, EntryPoint = "ncrCloseTransfer")]
        internal static extern bool CloseTransfer(IntPtr hTransfer);
        [DllImport(MMIDLL, EntryPoint = "ncrGetTransferType")]
        internal static extern int GetTransferType(IntPtr hTransfer);
        [DllImport(MMIDLL, EntryPoint = "ncrGetTransferState")]
        internal static extern int GetTransferState(IntPtr hTransfer, out TrasferState ptr);
        /// <summary>
        /// The message struct goes in by reference only, so native changes to it are not copied
        /// back; PostMessage also takes a responseKey, which SendMessage does not.
        /// </summary>
        [DllImport(MMIDLL, EntryPoint = "ncrPostMessage")]
        internal static extern bool PostMessage(IntPtr hControl, [In] ref MSG_TR message, int responseKey);
        [DllImport(MMIDLL, EntryPoint = "ncrSendMessage")]
        internal static extern bool SendMessage(IntPtr hControl, [In] ref MSG_TR message);
        /// <summary>
        /// These four raw imports are private; the overloads further down call them and supply the
        /// count.
        /// </summary>
        [DllImport(MMIDLL, EntryPoint = "ncrReadParamArray")]
        static extern bool ReadParamArray(IntPtr hControl, ushort[] indices, [Out] double[] readValues, ushort count);
        [DllImport(MMIDLL, EntryPoint = "ncrWriteParamArray")]
        static extern bool WriteParamArray(IntPtr hControl, ushort[] indices, double[] values, ushort count);
        [DllImport(MMIDLL, EntryPoint = "ncrEvaluateExpression")]
        static extern bool EvaluateExpression(IntPtr hControl, ushort expCount, string[] expressions, [Out] double[] result, [Out] IntPtr pExpErrorInfo);
        [DllImport(MMIDLL, EntryPoint = "ncrDefineRealtimeExpression")]
        static extern bool DefineRealtimeExpression(IntPtr hControl, ushort expCount, string[] expressions, [Out] IntPtr pExpErrorInfo);
        [DllImport(MMIDLL, EntryPoint = "ncrGetNumberOfRealtimeData")]
        internal static extern int GetNumberOfRealtimeData(IntPtr hControl, int maxData);
        /// <summary>
        /// The result array is marshalled in both directions, so the caller sizes it and the native
        /// side fills it.
        /// </summary>
        [DllImport(MMIDLL, EntryPoint = "ncrGetRealtimeData")]
        internal static extern bool GetRealtimeData(IntPtr hControl, int count, [Out][In] double[] result);
        /// <summary>
        /// Data is a raw pointer, so the buffer it points at has to be valid unmanaged memory for
        /// the length of the call.
        /// </summary>
        [DllImport(MMIDLL, EntryPoint = "ncrCANopenReadSingleObjects")]
        internal static extern int CANOpenReadSingleObjects(IntPtr hControl, byte byCanUnit, ref CAN_OBJECT_DESC_TR sdo);
        [DllImport(MMIDLL, EntryPoint = "ncrCANopenWriteSingleObjects")]
        internal static extern int CANOpenWriteSingleObjects(IntPtr hControl, byte byCanUnit, ref CAN_OBJECT_DESC_TR sdo);
        [DllImport(MMIDLL, EntryPoint = "ncrSetDefaultApp")]
        internal static extern bool SetDefaultApp(IntPtr hControl, int lPrio);
        [DllImport(MMIDLL, EntryPoint = "ncrCloseControl")]
        internal static extern void CloseControl(IntPtr hControl);
        [DllImport(MMIDLL, EntryPoint = "ncrCloseAllControls")]
        internal static extern void CloseAllControls();
        [DllImport(MMIDLL, EntryPoint = "gtwOpenServiceChannel")]
        internal static extern IntPtr OpenServiceChannel([MarshalAs(UnmanagedType.LPStr)] string name);
        [DllImport(MMIDLL, EntryPoint = "gtwCloseServiceChannel")]
        internal static extern void CloseServiceChannel(IntPtr hGateway);
        [DllImport(MMIDLL, EntryPoint = "gtwGetNumOfConns")]
        internal static extern int GetNumOfConnections(IntPtr hGateway, out int numOfConns);
        [DllImport(MMIDLL, EntryPoint = "gtwGetConnInfo")]
        internal static extern int GetConnectionInfo(IntPtr hGateway, ref CONN_INFO_TR info);
        [DllImport(MMIDLL, EntryPoint = "gtwSetConnInfo")]
        internal static extern int SetConnectionInfo(IntPtr hGateway, [In] ref CONN_INFO_TR info);
        [DllImport(MMIDLL, EntryPoint = "gtwAddConn")]
        internal static extern int AddConnectionInfo(IntPtr hGateway, [In] ref CONN_INFO_TR info);
        [DllImport(MMIDLL, EntryPoint = "gtwDelConn")]
        internal static extern int DeleteConnectionInfo(IntPtr hGateway, [In] ref CONN_INFO_TR info);
        [DllImport(MMIDLL, EntryPoint = "gtwGetConnState")]
        internal static extern int GetConnectionState(IntPtr hGateway, [In] ref CONN_INFO_TR info, out int state);
        /// <summary>
        /// Private; the string-returning wrapper below handles the buffer.
        /// </summary>
        [DllImport(MMIDLL, EntryPoint = "gtwGetGtwVer")]
        private static extern int GetGatewayVersion(IntPtr hGateway, [MarshalAs(UnmanagedType.LPStr)] System.Text.StringBuilder buffer, int bufferLen);
        [DllImport(MMIDLL, EntryPoint = "gtwTraceState")]
        internal static extern int GetTraceState(IntPtr hGateway, int index, out int state);
        [DllImport(MMIDLL, EntryPoint = "gtwTraceEnable")]
        internal static extern int TraceEnable(IntPtr hGateway, int index);
        [DllImport(MMIDLL, EntryPoint = "gtwTraceDisable")]
        internal static extern int TraceDisable(IntPtr hGateway, int index);

        #endregion

        /// <summary>
        /// Only -1, the Windows INVALID_HANDLE_VALUE, counts as invalid here. For example, new
        /// IntPtr(-1) gives true, while IntPtr.Zero gives false.
        /// </summary>
        internal static bool IsInvalid(IntPtr handle)
        {
            return handle.ToInt64() == -1;
        }

        /// <summary>
        /// The result array is sized to the index count, and the method returns null when the
        /// native call reports false. The count is cast to ushort, so 65536 indices would be passed
        /// as a count of 0.
        /// </summary>
        internal static double[] ReadParamArray(IntPtr hControl, ushort[] indices)
        {
            double[] result = new double[indices.Length];
            if (ReadParamArray(hControl, indices, result, (ushort)indices.Length))
            {
                return result;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The count comes from indices.Length, so values must hold at least that many entries.
        /// </summary>
        internal static bool WriteParamArray(IntPtr hControl, ushort[] indices, double[] values)
        {
            return WriteParamArray(hControl, indices, values, (ushort)indices.Length);
        }



        /// <summary>
        /// Returns one value per expression, or null on failure; no error detail is requested,
        /// because IntPtr.Zero is passed for it.
        /// </summary>
        internal static double[] EvaluateExpression(IntPtr hControl, string[] expressions)
        {
            double[] result = new double[expressions.Length];
            if (EvaluateExpression(hControl, (ushort)expressions.Length, expressions, result, IntPtr.Zero))
            {
                return result;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Like EvaluateExpression, this passes no error-detail pointer and reports only the native
        /// boolean.
        /// </summary>
        internal static bool DefineRealtimeExpression(IntPtr hControl, string[] expressions)
        {
            return DefineRealtimeExpression(hControl, (ushort)expressions.Length, expressions, IntPtr.Zero);
        }

        /// <summary>
        /// The native side writes into a 256-character buffer; a result of 0 yields the text, and
        /// any other value yields null.
        /// </summary>
        internal static string GetGatewayVersion(IntPtr hGateway)
        {
            System.Text.StringBuilder buffer = new System.Text.StringBuilder(256);
            int result = GetGatewayVersion(hGateway, buffer, 256);
            if (result == 0)
            {
                return buffer.ToString();
            }
            else
            {
                return null;
            }
        }

        #region Structures

        [StructLayout(LayoutKind.Sequential)]
        public struct MsgData
        {
            public Byte task_uc;
            public Byte klasse_uc;
            public UInt16 nummer_s;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Format;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string Data;

            /// <summary>
            /// Bytes 0 and 1 become the task and class, bytes 2–3 become the number, and everything
            /// from offset 4 up to length is decoded as ASCII into Format, while Data stays null.
            /// For example, length 20 gives 16 characters; a length below 4 makes GetString throw.
            /// </summary>
            public static MsgData FromBytes(byte[] data, int length)
            {
                return new MsgData()
                {
                    task_uc = data[0],
                    klasse_uc = data[1],
                    nummer_s = BitConverter.ToUInt16(data, 2),
                    Format = System.Text.Encoding.ASCII.GetString(data, 4, length - 4),
                };
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CAN_OBJECT_DESC_TR
        {
            public IntPtr Next;
            public ushort ObjIndex;
            public byte SubIndex;
            public byte NodeId;
            public int MaxSize;
            public IntPtr Data;
            public int Result;
            public uint AbortCode;
        }

        /// <summary>
        /// Fixed ANSI fields of 32 and 216 characters; when marshalled, longer strings are cut to
        /// fit.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct CONN_INFO_TR
        {
            public Int32 Index;
            public Int32 DriverType;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string NameOfController;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 216)]
            public string Parameter;
        }
        #endregion

        #region Constants

        /// <summary>
        /// The long parameter is 64 bits in C#, whatever size the native side uses for its own
        /// long.
        /// </summary>
        internal delegate void CallBack(UInt32 type, long param, IntPtr context);

        /// <summary>
        /// Numeric codes from 1200 to 1230, with gaps between 1213, 1220 and 1230.
        /// </summary>
        public enum ECodes
        {
            VK_MMI_DOWNLOAD_STATE = 1200,
            VK_MMI_DOWNLOAD_PART = 1201,
            VK_MMI_DOWNLOAD_COMPLETE = 1202,
            VK_MMI_DOWNLOAD_ERROR = 1203,
            VK_MMI_TRANSFER_STATE = 1204,
            VK_MMI_TRANSFER_OK = 1205,
            VK_MMI_TRANSFER_ERROR = 1206,
            VK_MMI_TRANSFER_BREAK = 1207,
            VK_MMI_NCMSG_SENT = 1208,
            VK_MMI_NCMSG_RECEIVED = 1209,
            VK_MMI_ERROR_MSG = 1210,
            VK_MMI_NCMSG_NOT_SENT = 1211,
            VK_MMI_CAN_TRANSFER_STATE = 1212,
            VK_MMI_CAN_TRANSFER_COMPLETE = 1213,
            VK_MMI_CYCLIC_CALL = 1220,
            VK_MMI_DEFAPP_STATE = 1230,
        }

        #region Task

        /// <summary>
        /// Two task numbers, one for each direction between PLC and MMI.
        /// </summary>
        public enum ETask
        {
            PLCToMMI = 14,
            MMIToPLC = 15,
        }

        #endregion

        #region SB0

        /// <summary>
        /// By name, the SB0, SB1 and SB2 groups line up with the sb0_uc, sb1_uc and sb2_uc bytes of
        /// MSG_TR.
        /// </summary>
        public enum ESB0
        {
            Init = 1,
            Display = 2,
            Assignment = 3,
            General = 4,
            DataTransferFirstBlock = 5,
            DataTransferNextBlock = 6,
            DataTransferLastBlock = 7,
            ReceiptOnFirstBlock = 8,
            ReceiptOnNextBlock = 9,
            ReceiptOnLastBlock = 10,
            PollMessage = 11,
            AbortBlockTransfer = 12,
            IOCmdToMMI = 13,
            RawDataTransfer = 14,
            Job = 15,
            Debug = 128,
            Exception = 255,
        }

        #endregion

        #region SB1

        public enum ESB1Assignment
        {
            PFieldPermDisp = 10,
        }

        public enum ESB1DataTransfer
        {
            /// <summary>
            /// These values are declared out of numeric order, and MK shares the value 7 with
            /// ESB1General.MKConstant.
            /// </summary>
            MK = 7,
            DIN = 1,
        }

        public enum ESB1General
        {
            MKConstant = 7,
        }

        /// <summary>
        /// Values count down from 255, with a gap between 255 and 239.
        /// </summary>
        public enum ESB1PLC
        {
            System = 255,
            FromRAPgm = 239,
            ToRAPgm = 238,
            ToRAEvent = 237,
            SlowDownPos = 236,

        }

        public enum ESB1Trace
        {
            Flags = 128,
            Selection = 130,
        }

        public enum ESB1Exception
        {
            AcknowledgeErrorToMMI = 1,
            AcknowledgeErrorFromHMI = 2,
            AcknowledgeAllErrors = 3,
        }

        #endregion

        #region SB2

        public enum ESB2PLC
        {
            PLCVersion = 0,
            SlowDownPos = 1,
            BootUp = 9,
            Ready = 10,
            RAVersion = 128,
        }

        public enum ESB2PLCEvent
        {
            Reset = 1,
            FSOpenReleased = 2,
            FSClosePressed = 3,
            FSCloseReleased = 4,
            BatteryModeActive = 5,
            AcknowledgeError = 6,
        }

        #endregion

        #endregion

        #region Public Structures

        /// <summary>
        /// With sequential layout, field order is the byte order: six single bytes, the length at
        /// offset 6, and the 512-byte payload at offset 8, 520 bytes in all. Note that sb2_uc comes
        /// before sb1_uc.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
		public struct MSG_TR
		{
			public byte sb0_uc;
			public byte sb2_uc;
			public byte sb1_uc;
			public byte index_uc;
			public byte modul_uc;
			public byte handle_uc;
			public ushort len_us;
			/// <summary>
			/// A ByValArray field must hold exactly SizeConst elements when marshalled; an array of
			/// a different length makes the marshaller throw.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
			public byte[] Message;
		}

		/// <summary>
		/// Four uints followed by ANSI strings of 260 and 256 characters, 532 bytes in total,
		/// filled through the out parameter of GetTransferState.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct TrasferState
		{
			public uint FilePosition;
			public uint FileSize;
			public uint FileSizeLow;
			public uint FileSizeHigh;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string Name;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
			public string StateInfo;
		}

        #endregion
    }
}
