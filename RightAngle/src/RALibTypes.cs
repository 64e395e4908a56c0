/*
 * Gathers shared helpers. PStaticAttribute saves and loads marked static fields by reflection.
 * Decryptor is a string cipher that works on 8-character blocks. The rest are exception types,
 * extension methods over axes, data communication, tools, mounts, setups, dictionaries and
 * numbers, and a parser for tool search text. Save and Load only walk assemblies registered
 * through AddAssembly, so registration must come first. The numeric helpers share a 1e-6
 * tolerance, and the display helpers scale values through UI.GetScale before formatting them with
 * the invariant culture. BToolSearchFilter turns search text into numeric conditions and name
 * fragments that Matches checks against one tool.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using JetBrains.Annotations;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Xaml;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Serialization;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Linq.Expressions;
using System.Windows.Forms;
using System.Windows.Media.Media3D;
using System.Windows.Media.TextFormatting;

using Flux;
using Flux.API;

using System.Security.Cryptography.X509Certificates;
using System.Collections.Immutable;
using System.Reflection.Metadata;
using System.ComponentModel.Design;
using System.Security.Cryptography;





namespace RightAngle
{
#region Pstatic

/// <summary>
/// This enables you to mark static fields for save and load. Both the class and each static field
/// (private or public) that should be saved must be marked with this attribute.
/// </summary>
[System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Field)]
public sealed class PStaticAttribute : System.Attribute
{
  /// <summary>
  /// Registry of assemblies scanned by Save and resolved by Load; being a set, adding the same
  /// assembly twice has no further effect.
  /// </summary>
  readonly static HashSet<Assembly> sAssemblies = new HashSet<Assembly>();

  /// <summary>
  /// Attach to a specific assembly.
  /// Only types from attached assemblies are saved and loaded.
  /// </summary>
  public static void AddAssembly(Assembly assy) =>
    sAssemblies.Add(assy);

  /// <summary>
  /// Covers public and non-public static fields only, so the attribute on an instance field is
  /// never saved.
  /// </summary>
  const BindingFlags sBindFlags =
    BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | BindingFlags.Static;

  /// <summary>
  /// Builds one entry per marked static field, keyed by the type's FullName, a dot and the field
  /// name, e.g. type RightAngle.Cfg with field mCount gives "RightAngle.Cfg.mCount". A field is
  /// only included when both its declaring type and the field itself carry the attribute.
  /// </summary>
  public static void Save(string fileName)
  {
    var keys = new Dictionary<string, object>();
    foreach (var assy in sAssemblies) {
      foreach (var type in assy.GetTypes()) {
        // Check attribute from this type
        var attrib = type.GetCustomAttribute<PStaticAttribute>();
        if (attrib==null) continue;
        // Get all fields that are static
        foreach (var field in type.GetFields(sBindFlags)) {
          // Check attribute from this field
          attrib = field.GetCustomAttribute<PStaticAttribute>();
          if (attrib==null) continue;
          string key = type.FullName + "." + field.Name;
          var val = field.GetValue(null);
          keys[key] = val;
        }
      }
    }
    Data data = new Data() {
      Version = 1,
      Keys = keys,
    };
    // The whole dictionary, with the field values as they are, is handed to Sys.SaveCurl together
    // with version 1.
    Sys.SaveCurl(data, fileName);
  }

  /// <summary>
  /// Returns the type from the first registered assembly that defines the name, or null when none
  /// does.
  /// </summary>
  static Type GetType(string typename) {
    foreach (var assy in sAssemblies) {
      var type = assy.GetType(typename);
      if (type!=null) return type;
    }
    return null;
  }

  /// <summary>
  /// Walks the loaded keys and assigns each value back to its static field. Unknown types, missing
  /// fields and values that cannot be assigned are skipped. Any other failure, such as a missing
  /// file or data that is not a Data object, ends Load quietly, leaving fields already set as they
  /// are.
  /// </summary>
  public static void Load(string fileName)
  {
    // Consecutive keys with the same type name reuse the type resolved for the previous key, so
    // the lookup only runs when the type part changes.
    var lastName = "";
    Type lastType = null;
    try {
      Data data = (Sys.LoadCurl(fileName)) as Data;
      if (data==null) return;
      foreach (var kvPair in data.Keys) {
        string key = kvPair.Key;
        int i = key.LastIndexOf('.');
        // Keys with no dot are ignored.
        if (i != -1) {
          string typename = key.Substring(0, i);
          // The split is at the last dot, so "A.B.C" gives type "A.B" and field "C", which lets
          // namespaces keep their dots.
          string fieldname = key.Substring(i + 1, key.Length - (i + 1));
          if (typename != lastName)
            lastType = GetType(lastName=typename);
          // The field is found with the same binding flags as Save, but its attribute is not
          // checked again here.
          var fInfo = lastType?.GetField(fieldname, sBindFlags);
          // A per-field try lets one value of the wrong type fail without stopping the remaining
          // keys.
          try { fInfo?.SetValue(null, kvPair.Value); } 
          catch(Exception) { }
        }
      }
    }
    catch (Exception) { }
  }

  /// <summary>
  /// Persisted shape; Save writes Version as 1 and Load does not read it.
  /// </summary>
  class Data {
    public int Version;
    public Dictionary<string, object> Keys;
  }
}

#endregion

#region Attributes
[System.AttributeUsage(System.AttributeTargets.Property)]
public sealed class CopyToDirectAttribute : System.Attribute
{
}

/// <summary>
/// MeansImplicitUse from JetBrains.Annotations makes code analysis treat symbols marked with this
/// attribute as used.
/// </summary>
[MeansImplicitUse]
public sealed class UsedAttribute : System.Attribute
{
}
#endregion

#region Decryption
/// <summary>
/// Encrypted text is a string whose characters each carry one byte value, 0 to 255, four per 32-bit
/// word.
/// </summary>
public class Decryptor
{
  /// <summary>
  /// Added to the running sum before each encryption round and subtracted after each decryption
  /// round.
  /// </summary>
  private const uint Delta = 0x9E3779B9;

  /// <summary>
  /// Reads one length-prefixed string, the format BinaryReader.ReadString expects, and decrypts it
  /// with the given key.
  /// </summary>
  public static string Decrypt(string filePath, string key)
  {
    using var reader = new BinaryReader(new FileStream(filePath, FileMode.Open, FileAccess.Read));
    string result = reader.ReadString();
    return DecryptString(result, key);
  }

  /// <summary>
  /// The input length must be a multiple of 8, or Substring throws on the last block. Each 8
  /// characters become two words and then 8 output bytes at the same offset, and an empty input
  /// gives an empty string.
  /// </summary>
  public static string DecryptString(string input, string key)
  {
    uint[] k = FormatKey(key);
    uint[] v = new uint[2];
    byte[] inbuf;

    inbuf = new byte[input.Length];
    for (var i = 0; i < input.Length; i += 8) {
      v[0] = ConvertStringToUInt(input.Substring(i, 4));
      v[1] = ConvertStringToUInt(input.Substring(i + 4, 4));
      Decrypt(v, k);
      BitConverter.GetBytes(v[0]).CopyTo(inbuf, i);
      BitConverter.GetBytes(v[1]).CopyTo(inbuf, i + 4);
    }

    // Dropping trailing NULs undoes EncryptString's padding; plaintext that itself ended in NUL
    // characters loses them too.
    return Encoding.ASCII.GetString(inbuf, 0, inbuf.Length).TrimEnd('\0');
  }

  /// <summary>
  /// Empty input returns "" before the key is checked. Otherwise the input is NUL-padded,
  /// ASCII-encoded, with any non-ASCII character becoming '?', and enciphered 8 bytes at a time
  /// into 8 output characters.
  /// </summary>
  public static string EncryptString(string input, string key)
  {
    if (input.Length == 0)
      return "";
    // Rounds the length up to a multiple of 8: 10 characters give ceiling(1.25) × 8 = 16, so six
    // NULs are appended.
    input = input.PadRight((int)Math.Ceiling(input.Length / 8.0) * 8, (Char)0);
    byte[] inbuf = Encoding.ASCII.GetBytes(input);
    uint[] k = FormatKey(key);
    uint[] v = new uint[2];
    string result = "";
    for (var i = 0; i < inbuf.Length; i += 8) {
      v[0] = BitConverter.ToUInt32(inbuf, i);
      v[1] = BitConverter.ToUInt32(inbuf, i + 4);
      Encrypt(v, k);
      result += ConvertUIntToString(v[0]) + ConvertUIntToString(v[1]);
    }

    return result;
  }

  /// <summary>
  /// Accepts 1 to 16 characters and pads with spaces to 16, e.g. "abc" plus 13 spaces. It then
  /// packs each group of four characters into one of the four key words.
  /// </summary>
  private static uint[] FormatKey(string key)
  {
    if (key.Length < 1 || key.Length > 16)
      throw new ArgumentException("Key must be between 1 and 16 characters in length");

    key = key.PadRight(16, ' ');
    var result = new uint[4];
    for (int i = 0; i < 4; i++)
      result[i] = ConvertStringToUInt(key.Substring(i * 4, 4));

    return result;
  }

  /// <summary>
  /// Packs four characters low byte first, so "ABCD" gives 0x44434241; each character is expected
  /// to be below 256.
  /// </summary>
  private static uint ConvertStringToUInt(string input)
  {
    uint result = input[0];
    result += ((uint)input[1] << 8);
    result += ((uint)input[2] << 16);
    result += ((uint)input[3] << 24);

    return result;
  }

  /// <summary>
  /// Inverse of ConvertStringToUInt: 0x44434241 gives "ABCD", one character per byte, low byte
  /// first.
  /// </summary>
  private static string ConvertUIntToString(uint input)
  {
    StringBuilder result = new StringBuilder();

    result.Append((char)(input & 0xFF));
    result.Append((char)((input >> 8) & 0xFF));
    result.Append((char)((input >> 16) & 0xFF));
    result.Append((char)((input >> 24) & 0xFF));

    return result.ToString();
  }
  /// <summary>
  /// Runs 32 rounds on the two words; v0 is mixed from v1, then v1 from the updated v0, with all
  /// uint arithmetic wrapping.
  /// </summary>
  private static void Encrypt(uint[] v, uint[] k)
  {
    uint v0 = v[0], v1 = v[1], sum = 0;
    for (uint i = 0; i < 32; i++) {
      sum += Delta;
      v0 += ((v1 << 4) + k[0]) ^ (v1 + sum) ^ ((v1 >> 5) + k[1]);
      v1 += ((v0 << 4) + k[2]) ^ (v0 + sum) ^ ((v0 >> 5) + k[3]);
    }
    v[0] = v0; v[1] = v1;
  }

  private static void Decrypt(uint[] v, uint[] k)
  {
    // 0xC6EF3720 equals 32 × Delta truncated to 32 bits, the sum Encrypt ends with. Each round is
    // undone in reverse order: v1 first, then v0, then the sum steps back.
    uint v0 = v[0], v1 = v[1], sum = 0xC6EF3720;
    for (uint i = 0; i < 32; i++) {
      v1 -= ((v0 << 4) + k[2]) ^ (v0 + sum) ^ ((v0 >> 5) + k[3]);
      v0 -= ((v1 << 4) + k[0]) ^ (v1 + sum) ^ ((v1 >> 5) + k[1]);
      sum -= Delta;
    }
    v[0] = v0; v[1] = v1;
  }
}

#endregion

#region Exceptions
[Serializable]
class RAException : Exception {
  public RAException(string message) : base(message) { }
  /// <summary>
  /// The message is built with string.Format, so braces in fmt must be valid placeholders.
  /// </summary>
  public RAException(string fmt, params object[] args): base(string.Format(fmt, args)) { }
}

[Serializable]
sealed class ResourceNotFoundException : RAException {
  /// <summary>
  /// E.g. ("logo", "res") gives the message "Resource logo is not found in res".
  /// </summary>
  public ResourceNotFoundException(string resName, string location) : 
    base("Resource {0} is not found in {1}", resName, location) { }
}

[Serializable]
sealed class MiddlewareCommException : RAException {
  public MiddlewareCommException(string message) : base(message) { }
}

[Serializable]
sealed class ModbusCommException : RAException {
  public ModbusCommException(string message) : base(message) { }
}
#endregion

#region ComponentModel Extensions
public static class ComponentModelExtensions
{
  /// <summary>
  /// The null-conditional invoke lets callers fire without checking for subscribers.
  /// </summary>
  public static void Fire(this RAPropChangedHandler handler, object sender, ERAProp eprop) =>
    handler?.Invoke(sender, eprop);
}
#endregion

#region Axis Extensions
public static class AxisExtensions
{
  /// <summary>
  /// Returns "" when the position lies within MinPos and MaxPos widened by the tolerance on both
  /// sides. Otherwise it returns the formatted message for the side that was exceeded, with the
  /// axis display name filled in.
  /// </summary>
  public static string IsInLimit(this Axis axis, double position)
  {
    string reason = "";
    double tolerance = MLib.Default.Misc.DistanceEpsilonFactor;
    if (position < axis.MinPos - tolerance)
      reason = string.Format(StringExtensions.X(470), axis.DisplayName);
    if (position > axis.MaxPos + tolerance)
      reason = string.Format(StringExtensions.X(471), axis.DisplayName);

    return reason;
  }
  /// <summary>
  /// Same pattern as IsInLimit, but the lower bound is HardMinPos while the upper bound stays
  /// MaxPos.
  /// </summary>
  public static string IsInHardLimit(this Axis axis, double position)
  {
    string reason = "";
    double tolerance = MLib.Default.Misc.DistanceEpsilonFactor;
    if (position < axis.HardMinPos - tolerance)
      reason = string.Format(StringExtensions.X(470), axis.DisplayName);
    if (position > axis.MaxPos + tolerance)
      reason = string.Format(StringExtensions.X(471), axis.DisplayName);

    return reason;
  }
  /// <summary>
  /// ReverseSpeed is picked only when the current position is more than 1e-6 past the target; equal
  /// or lower positions use ForwardSpeed.
  /// </summary>
  public static double GetSpeed(this Axis axis, double target, double currentPos) =>
    currentPos > target + 1e-6 ? axis.ReverseSpeed : axis.ForwardSpeed;

  /// <summary>
  /// Clears TargetPosition to NaN once the cached position is within 0.045 of it, so after arrival
  /// only the position is shown. Before that it shows the position, the separator and "—&gt;" with
  /// the target.
  /// </summary>
  public static string GetJogDisPos(this Axis axis, string seperator = "\r\n")
  { 
    if (axis.TargetPosition.EQ(axis.RTAxis.CachedPosition, 0.045))
      axis.TargetPosition = double.NaN;

    if (!axis.TargetPosition.IsNaN())
      return
        GetDisPos(axis) + seperator + 
        "—>" + axis.TargetPosition.ToDisplayWithoutUnit();
    return GetDisPos(axis);
  }

  public static string GetDisPos(this Axis axis)
  {
    // A leading "*" marks an axis whose cached state says it is not homed.
    string notHomed = axis.RTAxis.IsHomedCached ? "" : "*";
    return notHomed + axis.RTAxis.CachedPosition.ToDisplayWithoutUnit();
  }

  public static bool IsBGX(this Axis axis) => axis.Name.StartsWithIC("X");
  public static bool IsBGZ(this Axis axis) => axis.Name.StartsWithIC("Z");
  public static bool IsBGR(this Axis axis) => axis.Name.StartsWith("R");
}
#endregion

#region DataComm Extensions
static class DataCommExtensions
{
  /// <summary>
  /// Bit 0 is the least significant, e.g. byte 0x05 with bitPos 2 gives true.
  /// </summary>
  public static bool ReadBoolFromByte(this DataComm comm, int address, int bitPos)
  {
    var result = comm.ReadByte(address);
    return (result & (1 << bitPos)) > 0;
  }
  /// <summary>
  /// Reads the byte, changes one bit and writes it back, so the other bits are written back as they
  /// were read.
  /// </summary>
  public static void WriteBoolToByte(this DataComm comm, int address, int bitPos, bool data)
  {
    var d = comm.ReadByte(address);
    if (data == true)
      d |= (byte)(1 << bitPos);
    else
      d = (byte)(d & ~(1 << bitPos));
    comm.WriteByte(address, d);
  }
}
#endregion

#region BTool Extensions
static class BToolExtensions
{
  /// <summary>
  /// Rows are appended in a fixed order: height, angle and radius for a punch or die, tonnage, V
  /// width and valency for a die, valency for a punch, top and bottom valency for an adapter, then
  /// the owner's name. A tool of none of these kinds gets only height, tonnage and name.
  /// </summary>
  public static List<Tuple<EInfo, string, string>> GetToolInfo(this BTool tool)
  {
    var list = new List<Tuple<EInfo, string, string>> {
      Tuple.Create(EInfo.ToolHeight, StringExtensions.X(334), tool.Height.ToSWithUnit())};
    BPunch punch = tool as BPunch;
    BDie die = tool as BDie;
    if (punch != null) {
      list.Add(Tuple.Create(EInfo.ToolAngle, StringExtensions.X(44), punch.Angle.ToSWithUnit(-1, EMeasure.Angle)));
      list.Add(Tuple.Create(EInfo.ToolRadius, StringExtensions.X(87), punch.Radius.ToSWithUnit()));
    }
    if (die != null) {
      list.Add(Tuple.Create(EInfo.ToolAngle, StringExtensions.X(44), die.Angle.ToSWithUnit(-1, EMeasure.Angle)));
      list.Add(Tuple.Create(EInfo.ToolRadius, StringExtensions.X(87), die.Radius.ToSWithUnit()));
    }

    // Tonnage is rounded to two decimals before unit formatting.
    var load = Math.Round(tool.GetTonnage(), 2).ToSWithUnit(-1, EMeasure.ToolTonnage) ;
    list.Add(Tuple.Create(EInfo.ToolTonnage, StringExtensions.X(411), load));
    if (die != null) {
      list.Add(Tuple.Create(EInfo.DieVWidth, StringExtensions.X(337), die.VWidth.ToSWithUnit()));
      list.Add(Tuple.Create(EInfo.ToolValency, StringExtensions.X(336), die.BottomValency.ToString()));
    }
    if (punch != null)
      list.Add(Tuple.Create(EInfo.ToolValency, StringExtensions.X(336), punch.TopValency.ToString()));

    var adapter = tool as BAdapter;
    if (adapter != null) {
      list.Add(Tuple.Create(EInfo.ToolTopValency, StringExtensions.X(491), adapter.TopValency.ToString()));
      list.Add(Tuple.Create(EInfo.ToolBottomValency, StringExtensions.X(492), adapter.BottomValency.ToString()));
    }

    list.Add(Tuple.Create(EInfo.ToolName, StringExtensions.X(493), tool.Owner.Name));

    return list;
  }

  public static bool IsIOHem(this BDie die) => die.SplFlavor == BTool.ESplFlavor.IOHem;
  public static bool IsIOPunch(this BPunch punch) => punch.SplFlavor == BTool.ESplFlavor.IOPunch;
  public static bool IsSpringHemDie(this BTool die) => die.SplFlavor == BTool.ESplFlavor.SpringHem;

  /// <summary>
  /// Kinds without a case get no prefix letter; the length is formatted through ToSWithoutUnit in
  /// the LengthMM measure.
  /// </summary>
  public static string GetS(this BMPiece piece)
  {
    string result = "";
    switch (piece.Kind) {
      case BTool.EPiece.LSegment: result = "L"; break;
      case BTool.EPiece.RSegment: result = "R"; break;
      case BTool.EPiece.Radius: result = "G"; break;
      case BTool.EPiece.VDeepHem: result = "V"; break;
    }
    result += piece.Length.ToSWithoutUnit(-1, EMeasure.LengthMM);
    return result;
  }

  /// <summary>
  /// A null mount gives null. Mirroring with Matrix2.HMirror applies to unflipped mounts. The
  /// translation by the mount point's Y and Z is skipped whenever Z is zero, even if Y is not.
  /// </summary>
  public static Pline[] GetShapes(this BendMount mount)
  {
    if (mount == null)
      return null;
    var shapes = mount.Tool.Shape.Select(a => a.Clone());
    if (!mount.IsFlipped)
      shapes = shapes.Select(a => a.Xform(Matrix2.HMirror));

    if (mount.MountPt.Z.IsZero())
      return shapes.ToArray();

    var xfm = Matrix2.Translation(mount.MountPt.Y, mount.MountPt.Z);
    return shapes.Select(a => a.Xform(xfm)).ToArray();
  }

  /// <summary>
  /// NaN marks a tool kind with no angle; BToolSearchFilter.Matches rejects a tool on NaN.
  /// </summary>
  public static double GetAngle(this BTool tool)
  {
    BPunch punch = tool as BPunch;
    if (punch != null)
      return punch.Angle;
    BDie die = tool as BDie;
    if (die != null)
      return die.Angle;
    return double.NaN;
  }

  public static double GetRadius(this BTool tool)
  {
    BPunch punch = tool as BPunch;
    if (punch != null)
      return punch.Radius;
    BDie die = tool as BDie;
    if (die != null)
      return die.Radius;
    return double.NaN;
  }

  /// <summary>
  /// Uses VWidthSharp, while GetToolInfo displays VWidth.
  /// </summary>
  public static double GetVWidth(this BTool tool)
  {
    BDie die = tool as BDie;
    if (die != null)
      return die.VWidthSharp;
    return double.NaN;
  }

  /// <summary>
  /// A blank search matches every tool; otherwise a match in either Name or ShortName is enough.
  /// </summary>
  public static bool PartialNameMatch(this BTool tool, string search)
  {
    if (search.IsBlank())
      return true;
    if (tool.Name.ContainsIC(search))
      return true;
    if (tool.ShortName.ContainsIC(search))
      return true;

    return false;
  }

  public static bool ExactNameMatch(this BTool tool, string search)
  {
    if (tool.Name.EqualsIC(search))
      return true;
    if (tool.ShortName.EqualsIC(search))
      return true;

    return false;
  }

  /// <summary>
  /// E.g. MaxLoad 980 gives 100, or 33.33 when RALib.Unit is Inch.
  /// </summary>
  public static double GetTonnage(this BTool tool)
  {
    var load = tool.MaxLoad / 9.8;
    if (RALib.Unit == EUnit.Inch)
      load /=3;
    return load;
  }

  /// <summary>
  /// Adapters on different sides never fit. For upper adapters this tool's bottom valency must
  /// equal the other's top; for lower ones, top against bottom.
  /// </summary>
  public static bool CanHold(this BAdapter tool, BAdapter adapter)
  {
    if (tool.IsUpperAdapter != adapter.IsUpperAdapter)
      return false;
    if (tool.IsUpperAdapter)
      return tool.BottomValency == adapter.TopValency;
    return tool.TopValency == adapter.BottomValency;
  }

  /// <summary>
  /// Two nulls count as the same, one null does not; otherwise only the Guids are compared.
  /// </summary>
  public static bool IsSame(this BTool tool, BTool otherTool)
  {
    if (tool == null) {
      if (otherTool == null)
        return true;
      return false;
    }
    else {
      if (otherTool == null)
        return false;
    }
    return tool.Guid == otherTool.Guid;
  }
}
#endregion

#region BendTech Extensions
static class BendTechExtensions
{
  public static void GoToBending(this BendTech tech, int bendNo, double lie=0.0)
  {
    // A lie within 1e-6 of zero selects Pressing, anything else MovingPart.
    var phase = lie.IsZero() ? EBPhase.Pressing : EBPhase.MovingPart;
    tech.SimFrame = System.Tuple.Create(bendNo, (int)phase, lie);
  }
  public static void GoToPartInsert(this BendTech tech, int bendNo, double lie=0.0)
  {
    tech.SimFrame = System.Tuple.Create(bendNo, 0, lie);
  }
}
#endregion

#region BendMount Extensions
public static class BendMountExtensions
{
  /// <summary>
  /// Tool names are compared after ToUpper. Pieces are compared pairwise in order by kind and by
  /// length within 1e-6, so equal pieces in a different order are not similar. Flip state and,
  /// unless excluded, mount point must match too.
  /// </summary>
  public static bool IsSimilar(this BendMount mount, BendMount other, bool dontCompareMountPt)
  {
    if (mount.Tool.Name.ToUpper() != other.Tool.Name.ToUpper())
      return false;

    if (mount.Pieces.Count != other.Pieces.Count)
      return false;
    for (int i = 0; i < mount.Pieces.Count; i++) {
      var p1 = mount.Pieces[i];
      var p2 = other.Pieces[i];
      if (!p1.Length.EQ(p2.Length))
        return false;
      if (p1.Kind != p2.Kind)
        return false;
    }
    if (mount.IsFlipped != other.IsFlipped)
      return false;

    if (!dontCompareMountPt) {
      if (!mount.MountPt.EQ(other.MountPt))
        return false;
    }

    return true;
  }
}
#endregion

#region BendSetup Extensions
public static class BendSetupExtensions
{
  public static void DeSelectAll(this BendSetup setup) => 
    setup.Mounts.ForEach(a=>a.IsSelected = false);
}
#endregion

#region Dict Extensions
public static class DictionaryExtensions
{
  public static T Get<T>(this Dictionary<string, object> dict, string key, T defVal)
  {
    // A direct cast: a boxed int read as Get<double> throws InvalidCastException rather than
    // converting.
    if (dict.TryGetValue(key, out object val)) return (T)val;
    return defVal;
  }

  public static T Get<T>(this Dictionary<string, object> dict, string key)
  {
    if (dict.TryGetValue(key, out object val)) return (T)val;
    return default;
  }

  public static T Get<T, U>(this Dictionary<string, U> dict, string key, Func<U,T> func, T defVal)
  {
    // The converter runs only when the key exists; otherwise defVal is returned unconverted.
    if (dict.TryGetValue(key, out U val)) return func(val);
    return defVal;
  }

  public static void Set<T>(this Dictionary<string, object> dict, string key, T value)
  {
    dict[key] = value;
  }

  /// <summary>
  /// A null dictionary yields default instead of throwing; a null key still throws from
  /// TryGetValue.
  /// </summary>
  public static U SafeGet<T, U>(this Dictionary<T, U> dict, T key) =>
    (dict?.TryGetValue(key, out U val) ?? false) ? val : default;

  public static U SafeGet<T, U>(this Dictionary<T, U> dict, T key, U fallback) =>
    (dict?.TryGetValue(key, out U val) ?? false) ? val : fallback;

}
#endregion

#region IntExtensions

public static class IntExtensions
{
  public static bool Between(this int n, int min, int max) => n >= min && n <= max;
  public static int Clamp(this int n, int min, int max)
  {
    if (n < min) return min;
    if (n > max) return max;
    return n;
  }
  public static string XLTranslate(this int n) => StringExtensions.X(n)??n.ToString();
}

#endregion

#region DoubleExtensions
public static class DoubleExtensions
{
  public const double Nan = double.NaN;
  /// <summary>
  /// Linear interpolation: 0.25 between 10 and 20 gives 12.5.
  /// </summary>
  public static double Along(this double fLie, double a, double b) => a * (1 - fLie) + b * fLie;
  public static bool Between(this double f, double a, double b) => f >= a && f <= b;
  public static double Clamp(this double f, double min, double max)
  {
    if (f > max) return max;
    if (f < min) return min;
    return f;
  }
  public static double D2R(this double degrees) => degrees / RA.Rad2Deg;
  public static bool EQ(this float a, float b) => Math.Abs(a - b) < 1e-6;
  public static bool EQ(this double a, double b) => Math.Abs(a - b) < 1e-6;
  public static bool EQ(this double a, double b, double fThreshold) => Math.Abs(a - b) < fThreshold;
  public static bool IsNaN(this double fValue) => double.IsNaN(fValue);
  /// <summary>
  /// False for NaN and for values within 1e-6 of zero, e.g. 1e-7.
  /// </summary>
  public static bool IsValidNumber(this double fValue) => !double.IsNaN(fValue) && !fValue.IsZero();
  public static double ToValidNumber(this double value) => IsNaN(value) ? 0.0 : value;

  public static bool IsWithinRange(this double fValue, double min, double max)
  {
    const double epsilon = 1e-6;
    // A NaN bound leaves that side open, e.g. 5.0000005 is within 0 to 5 and anything is within
    // NaN to NaN.
    return (fValue >= min - epsilon || min.IsNaN()) && (fValue <= max + epsilon || max.IsNaN());
  }
  public static bool IsZero(this double a) => (a > -1e-6) && (a < 1e-6);
  /// <summary>
  /// Inverse of Along: 12.5 on 10 to 20 gives 0.25; equal a and b divide by zero.
  /// </summary>
  public static double LieOn(this double f, double a, double b) => (f - a) / (b - a);
  public static double NormalizeAngle(this double fAng)
  {
    // Brings the angle into (-π + 1e-6, π]; -π itself becomes π.
    for (; fAng > Math.PI; fAng -= Geo.TwoPI) ;
    for (; fAng < -Math.PI + 1e-6; fAng += Geo.TwoPI) ;
    return fAng;
  }

  public static double R2D(this double radians) => radians * RA.Rad2Deg;

  /// <summary>
  /// Snaps to a multiple of leastcount: 7.3 with 0.5 gives 7.5, while 7.25 gives 7.0 because
  /// Math.Round rounds 14.5 to even.
  /// </summary>
  public static double Round(this double a, double leastcount) => leastcount * Math.Round(a / leastcount);

  public static double Round(this double a, int decimals)
  {
    a = Math.Round(a, decimals);
    // Returning the literal 0.0 turns a rounded negative zero into positive zero.
    if (a != 0.0)
      return a;
    return 0.0;
  }

  public static string ToS(this double a) => a.ToS(6);
  /// <summary>
  /// Rounds with Math.Round, so trailing zeros are dropped, e.g. 2.5 stays "2.5".
  /// </summary>
  public static string ToS(this double a, int cDecimals) =>
    Math.Round(a, cDecimals).ToString(RA.InvariantCulture).Unminus();

  public static string ToSWithUnit(this double a, int decimals = -1, EMeasure measure = EMeasure.Length)
  {
    // Values are scaled by UI.GetScale before rounding; -1 means RALib.DecimalPlace decimals.
    a *= UI.GetScale(measure);
    if (decimals == -1) decimals = RALib.DecimalPlace;
    return a.ToS(decimals) + UI.GetUnitLengentAfterNum(measure);
  }
  public static string ToSWithoutUnit(this double a, int decimals = -1, EMeasure measure = EMeasure.Length)
  {
    a *= UI.GetScale(measure);
    if (decimals == -1) decimals = RALib.DecimalPlace;
    return a.ToS(decimals);
  }

  public static string ToDisplay(this double a, string defForNaN = "", int decimals = -1,
      EMeasure measure = EMeasure. Length) =>
    a.IsNaN() ? defForNaN : a.ToDisplayWithoutUnit(defForNaN, decimals, measure) + UI.GetUnitLengentAfterNum(measure);

  public static string ToDisplayWithoutUnit(this double a, string defForNaN = "", int decimals = -1,
      EMeasure measure = EMeasure.Length)
  {
    if (a.IsNaN()) return defForNaN;
    a *= UI.GetScale(measure);
    if (decimals == -1) decimals = RALib.DecimalPlace;
    // The fixed "F" format keeps trailing zeros, so 2.5 with two decimals gives "2.50", unlike
    // ToS.
    return $"{a.ToString($"F{decimals}", RA.InvariantCulture).Unminus()}";
  }
}
#endregion

class BToolSearchFilter
{
  readonly bool mNull;
  readonly List<String> mNames = new List<string>();
  readonly List<string> mConds = new List<string>();
  readonly List<double> mCondValues = new List<double>();

  /// <summary>
  /// E.g. "a&lt;90, r=1, abc" parses to conditions "A&lt;" 90 and "R=" 1 and name "ABC"; parts are
  /// split on commas and semicolons.
  /// </summary>
  public BToolSearchFilter(string filter)
  {
    //If the string starts with A< or A> or A= or similar with R (radius) or V (valency) or H (height), then compare
    //Use comma to seperate the different searches
    //Ignore spaces when in a condition. I essentially disregard all spaces, since tool names cant have spaces for search purposes maybe.
    filter = filter.ToUpper().Trim();
    var subStrs = filter.Split(',', ';');
    foreach (var substr in subStrs) {
      string s = substr.Replace(" ", "");

      // Single-character parts are dropped, neither condition nor name.
      if (s.Length != 1) {
        if (s.Length >= 2 && "RAHV".Contains(s[0])) {
          // condition
          if (double.TryParse(s.Substring("<=>".Contains(s[1]) ? 2 : 1, s.Length - ("<=>".Contains(s[1]) ? 2 : 1)), out double val)) {
            mConds.Add(s.Substring(0, 2));
            mCondValues.Add(val);
            continue;
          }
        }
        // Names come from the part before spaces were removed, so inner spaces stay.
        if (!substr.IsBlank())
          mNames.Add(substr.TrimStart()); //Trimstart so that ' R' with space will be 'R'
      }
    }

    // Nothing parsed, e.g. "" or ", ,", makes Matches accept every tool.
    mNull = mNames.Count == 0 && mConds.Count == 0;
  }
  /// <summary>
  /// Lists are compared in order, so the same terms in a different order are not equal.
  /// </summary>
  public bool EQ(BToolSearchFilter filter) =>
    mNames.SequenceEqual(filter.mNames) &&
    mConds.SequenceEqual(filter.mConds) && 
    mCondValues.SequenceEqual(filter.mCondValues);

  /// <summary>
  /// Every condition must hold, and then any one name fragment is enough. Values are compared raw,
  /// without UI.GetScale, within 0.001.
  /// </summary>
  public bool Matches(Flux.API.BTool tool)
  {
    if (mNull)
      return true;

    for (int i = 0; i < mConds.Count; i++) {
      var cond = mConds[i];
      var condValue = mCondValues[i];
      double toolValue = 0;
      switch(cond[0]) {
        case 'R': toolValue = tool.GetRadius(); break;
        case 'A': toolValue = tool.GetAngle(); break;
        case 'V': toolValue = tool.GetVWidth(); break;
        case 'H': toolValue = tool.Height; break;
      }
      if (toolValue.IsNaN())
        return false;
      switch(cond[1]) { //compare
        case '<': if (toolValue > (condValue + 0.001)) return false; break;
        case '>': if (toolValue < (condValue - 0.001)) return false; break;
        default: if (!toolValue.EQ(condValue,0.001)) return false; break;
      }
    }

    if (mNames.Count == 0)
      return true;
    return mNames.Any(a => tool.PartialNameMatch(a));
  }
}
}
