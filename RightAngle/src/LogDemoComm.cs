/*
 * Wraps each typed read and write of DemoComm so the base call runs first and its value or result
 * is returned unchanged, then logged to the Comm channel. Every overload funnels into one of two
 * helpers that take the value as a double. Two readonly flags gate logging: as set, reads are
 * never logged and writes are. Addresses in the skip arrays are left out of the log.
 */
using System;
using System.Linq;

namespace RightAngle {
	/// <summary>
	/// 演示通讯类<br></br>
	/// 此类用于测试通讯，记录每个读写动作。<br></br>
	/// </summary>
public class LogDemoComm : DemoComm {
	/// <summary>
	/// With mREcho false, LogRead returns at once, so the read skip list has no effect unless this
	/// flag changes.
	/// </summary>
	private readonly bool mREcho=false;
	private readonly bool mWEcho=true;

	#region 屏蔽不需要记录通信的地址

	/// <summary>
	/// 屏蔽不需要记录读取的地址
	/// </summary>
	private readonly int[] mSkipReadEcho=new[] {
		1616,
		1624,
		1632,
		1640,
		1648,
		1656,
		1664,
		1672,
		1680,
		1688,
		1696,
		1704,
	};

	/// <summary>
	/// 屏蔽不需要记录写入的地址
	/// </summary>
	private readonly int[] mSkipWriteEcho=new[] {
		1616,
		1624,
		1632,
		1640,
		1648,
		1656,
		1664,
		1672,
		1680,
		1688,
		1696,
		1704,

		1906,
		1907,
		1908,
		1909,
	};

	#endregion

	public override bool ReadBool(int addr) {
		bool res = base.ReadBool(addr);
		// LogRead takes a double, so a bool is logged as 1 or 0.
		LogRead(addr,res?1:0);
		return res;
	}
	public override byte ReadByte(int addr) {
		byte res = base.ReadByte(addr);
		LogRead(addr,res);
		return res;
	}
	public override double ReadDouble(int addr) {
		double res =base.ReadDouble(addr);
		LogRead(addr,res);
		return res;
	}
	public override float ReadFloat(int addr) {
		float res = base.ReadFloat(addr);
		LogRead(addr,res);
		return res;
	}
	public override short ReadShort(int addr) {
		short res = base.ReadShort(addr);
		LogRead(addr,res);
		return res;
	}
	public override uint ReadUInt(int addr) {
		uint res = base.ReadUInt(addr);
		LogRead(addr,res);
		return res;
	}

	public override ECommResult WriteBool(int addr, bool data) {
		ECommResult res= base.WriteBool(addr,data);
		// Bools are logged as 1 or 0, the same as on the read side.
		LogWrite(addr,data?1:0, res);
		return res;
	}
	public override ECommResult WriteByte(int addr, byte data) {
		ECommResult res= base.WriteByte(addr,data);
		LogWrite(addr,data, res);
		return res;
	}
	public override ECommResult WriteDouble(int addr, double data) {
		ECommResult res= base.WriteDouble(addr,data);
		LogWrite(addr,data, res);
		return res;
	}
	public override ECommResult WriteFloat(int addr, float data) {
		ECommResult res = base.WriteFloat(addr,data);
		LogWrite(addr,data, res);
		return res;
	}
	public override ECommResult WriteShort(int addr, short data) {
		ECommResult res = base.WriteShort(addr,data);
		LogWrite(addr,data, res);
		return res;
	}
	public override ECommResult WriteUInt(int addr, uint data) {
		ECommResult res = base.WriteUInt(addr,data);
		LogWrite(addr,data, res);
		return res;
	}

	private void LogRead(int addr, double data) {
		// Returns early when echo is off or the address is in the skip array; Contains is a linear
		// LINQ scan.
		if (!mREcho||mSkipReadEcho.Contains(addr)) return;
		PLog.Out(ELog.Comm,$"R{addr.ToString()}={data.ToS()} ");
	}
	private void LogWrite(int addr, double data,ECommResult res) {
		// The write skip array adds 1906 to 1909, so these addresses are still logged on reads if
		// read echo is turned on.
		if (!mWEcho||mSkipWriteEcho.Contains(addr)) return;
		ConsoleColor color = ConsoleColor.Yellow;
		// A non-Success result first logs the result in red, then the write line itself also
		// prints in red instead of yellow.
		if (res!=ECommResult.Success) {
			color = ConsoleColor.Red;
			PLog.Out(ELog.Comm,color,"{0} for ", res);
		}
		PLog.Out(ELog.Comm,color,$"W{addr.ToString()}={data.ToS()} ");
	}

}
}
