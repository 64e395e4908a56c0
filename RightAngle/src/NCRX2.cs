/*
 * Wraps a native NC control through the ECKMAN interop API. It downloads firmware and files, reads
 * and writes the dual-ported memory (DPR), reads parameters, and sends messages. Calls have an
 * order: DownLoadFirmware opens the control and obtains both handles, and every other method
 * relies on those handles. Native notifications arrive at CallbackEx, which logs them and raises
 * the public events on thread-pool tasks.
 */
namespace RightAngle;

using System;
using System.Runtime.InteropServices;
using static ECKMAN;
using static ECKMAN.ECodes;

internal class NCRX2 {
	/// <summary>
	/// The delegate is held in a field so it stays reachable for as long as this object lives,
	/// which lets the native side keep calling it.
	/// </summary>
	private CallBack mCallBack;
	private nint mCtrlHnd, mDPrHnd;

	/// <summary>
	/// Writes download.cfg with one "tnc" line naming the firmware and one "ncr" line naming the
	/// program, then opens the control and loads the firmware blocking. The DPR address is fetched
	/// afterwards, and whatever the load returns is passed back to the caller.
	/// </summary>
	public int DownLoadFirmware(string cncName, string fwFileName, string pgmFileName) {
		var download = RA.DataFile("download.cfg");
		File.WriteAllLines(download, ["tnc; " + fwFileName + ";", "ncr; " + pgmFileName + ";"]);

		this.mCallBack = CallbackEx;
		this.mCtrlHnd = OpenControl(cncName, this.mCallBack, nint.Zero);
		var res = LoadFirmwareBlocked(this.mCtrlHnd, download);
		this.mDPrHnd = GetDPRAddress(this.mCtrlHnd, false);
		return res;
	}

	public int DownloadMK(string mkFileName) {
		// This uses the control handle set by DownLoadFirmware, so that method must run first.
		return SendFileBlocked(this.mCtrlHnd, mkFileName, "", 7);
	}

	public void DisConnect() => CloseControl(this.mCtrlHnd);

	public byte GetDprByte(short addr) => Marshal.ReadByte(this.mDPrHnd, addr);

	/// <summary>
	/// Reads eight bytes at byte offset addr in the DPR and reinterprets their bits as a double,
	/// without any numeric conversion.
	/// </summary>
	public double GetDprDouble(short addr) {
		var laddr = Marshal.ReadInt64(this.mDPrHnd, addr);
		return BitConverter.Int64BitsToDouble(laddr);
	}

	/// <summary>
	/// Reads one parameter by id and returns NaN when the native call gives no result.
	/// </summary>
	public double ReadPField(ushort id) {
		var result = ReadParamArray(this.mCtrlHnd, [id]);
		if (result == null) {
			return Double.NaN;
		}
			return result[0];
	}

	public short GetDprWord(short addr) => Marshal.ReadInt16(this.mDPrHnd, addr);
	public void SetDprByte(short addr, byte val) => Marshal.WriteByte(this.mDPrHnd, addr, val);

	public void SetDprDouble(short addr, double val) => Marshal.WriteInt64(this.mDPrHnd, addr, BitConverter.DoubleToInt64Bits(val));

	public void SetDprWord(short addr, short val) => Marshal.WriteInt16(this.mDPrHnd, addr, val);

	public int SendPLCMsg(byte sb1, byte sb2, byte index, byte[] val) => this.SendMsg(ESB0.RawDataTransfer, sb1, sb2, index, val);
	
	/// <summary>
	/// Messages carry at most 512 bytes. The buffer is zero-padded to 512 bytes, and len_us keeps
	/// the real length; for example, 3 bytes give len_us = 3 with 509 trailing zeros. The method
	/// returns 1 when SendMessage succeeds and 0 otherwise.
	/// </summary>
	public int SendMsg(ESB0 sb0, byte sb1, byte sb2, byte index, byte[] val) {
		if (val.Length > 512) {
            throw new NotSupportedException("Message cannot handle more than 512 bytes");
		}

		var lenUs = (ushort) val.Length;
		Array.Resize(ref val, 512);
		MSG_TR data = new() {
			sb0_uc = (byte) sb0,
			sb2_uc = sb2,
			modul_uc = 15,
			sb1_uc = sb1,
			index_uc = index,
			len_us = lenUs,
			Message = val
		};
		return SendMessage(this.mCtrlHnd, ref data) ? 1 : 0;
	}

	public event Action<int, string, string, string>? OnErrorMsg;
	public event Action<string, string, double>? OnTransferStateMsg;
	public event Action<byte, byte, byte, byte[]>? OnPLCMsg;
	public event Action<byte, byte, byte, byte, byte[]>? OnMsg;

	/// <summary>
	/// Runs on the native callback. Download and transfer outcomes are only logged, while progress,
	/// errors and NC messages are forwarded through the events.
	/// </summary>
	private void CallbackEx(uint type, long param, nint ctx) {
		var code = (ECodes) type;
		var ip = new IntPtr(param);
		switch (code) {
			case VK_MMI_DOWNLOAD_PART:
				PLog.OutL(ELog.Info, "Firmware already downloaded");
				return;
			case VK_MMI_DOWNLOAD_ERROR:
				PLog.OutL(ELog.Info, "Firmware download error");
				return;
			case VK_MMI_DOWNLOAD_COMPLETE:
				PLog.OutL(ELog.Info, "Firmware downloaded");
				return;
			case VK_MMI_TRANSFER_ERROR:
				PLog.OutL(ELog.Info, "Transfer error");
				return;
			case VK_MMI_TRANSFER_BREAK:
				PLog.OutL(ELog.Info, "Transfer not successfully completed");
				return;
			case VK_MMI_TRANSFER_OK:
				PLog.OutL(ELog.Info, "Transfer completed");
				return;
			case VK_MMI_DOWNLOAD_STATE:
			case VK_MMI_TRANSFER_STATE:
				var transType = GetTransferType(ip);
				GetTransferState(ip, out var data);
				// The size is assembled from its high and low 16-bit halves. It is clamped to at
				// least 1 so the percentage never divides by zero; for example, position 512 of
				// 2048 reports 25.
				var fileSize = Math.Max(1, (data.FileSizeHigh << 16) | data.FileSizeLow);
				OnTransferStateMsg?.Invoke(data.StateInfo, data.Name, Math.Round((double) data.FilePosition / fileSize * 100, 2));
				return;
			case VK_MMI_ERROR_MSG:
				var msg = Marshal.PtrToStructure<MSG_TR>(ip);
				var diag = MsgData.FromBytes(msg.Message, msg.len_us);
				// The error code is formatted as "client.task.number", where client is 1 when
				// modul_uc is 0 and 2 otherwise.
				var clientId = (msg.modul_uc == 0 ? 1 : 2);
				Task.Run(() => this.OnErrorMsg?.Invoke(diag.klasse_uc, "", $"{clientId}.{diag.task_uc}.{diag.nummer_s}", diag.Format));
				return;
			case VK_MMI_NCMSG_RECEIVED:
				try {
					var ncMsg = Marshal.PtrToStructure<MSG_TR>(ip);
					// Copies only len_us bytes into a fresh array, so each handler receives just
					// the payload and its own buffer.
					var response = new byte[ncMsg.len_us];
					Array.Copy(ncMsg.Message, 0, response, 0, ncMsg.len_us);
					// Raw data transfers go to OnPLCMsg without sb0; every other message goes to
					// OnMsg with sb0 included.
					if ((ESB0)ncMsg.sb0_uc == ESB0.RawDataTransfer) {
						Task.Run(() => this.OnPLCMsg?.Invoke(ncMsg.sb1_uc, ncMsg.sb2_uc, ncMsg.index_uc, response));
					} else {
						Task.Run(() => this.OnMsg?.Invoke(ncMsg.sb0_uc, ncMsg.sb1_uc, ncMsg.sb2_uc, ncMsg.index_uc, response));
					}
				} catch (Exception ex) {
					PLog.OutL(ELog.Error, "Error while reading NC message - {0}", ex.Message);
				}
				break;
			default:
				PLog.OutL(ELog.Info, ((ECodes) type).ToString());
				return;
		}
	}
}
