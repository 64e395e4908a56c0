namespace RightAngle;
// This record represents the response of the PCCS unit
public record PCCSData(byte Type, byte[] Data)
{
    /// <summary>
    /// The last byte is the LRC over the type byte plus all other data bytes; empty data is
    /// invalid.
    /// </summary>
    public bool IsValid => Data is { Length: > 0 } && Data[^1] == Modbus.GetLRC([.. new[] { Type }, .. Data[..^1]]);
}
