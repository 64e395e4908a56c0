/*
 * Event data that carries a tick count and a string parameter.
 */
namespace RightAngle;

using System;

public class RTEventArgs : EventArgs {
	public RTEventArgs() {
	}
	public int Tick;
	public String Parameter;
}
