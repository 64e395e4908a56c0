/*
 * Maps the program's enums to the values, strings and library enums that other code needs: unit
 * suffixes, step sizes, serial port names, translated messages, resolution values and library
 * language codes. Each method is a single switch or a single expression, so none of them keeps any
 * state.
 */
namespace RightAngle;

public static class EnumExtensions {
  /// <summary>
  /// 单位标识, 不带缩进行, 不带 '.'
  /// </summary>
  public static string ToS(this EUnit unit) => unit == EUnit.MM ? "mm" : "in";

  /// <summary>
  /// Unlisted values return -1, which no listed step size can equal, so a caller can tell them
  /// apart from a real step.
  /// </summary>
  public static double ToRes(this EHWDelta delta) => delta switch {
    EHWDelta.Zero => 0.0,
    EHWDelta.One => 0.001,
    EHWDelta.Ten => 0.01,
    EHWDelta.Fifty => 0.05,
    EHWDelta.Hundered => 0.1,
    EHWDelta.Thousand => 1.0,
    _ => -1
  };

  /// <summary>
  /// The port name is one-based: enum value 0 gives "COM1" and value 2 gives "COM3".
  /// </summary>
  public static string ToPortName(this ESerialPort port) => $"COM{((int)port)+1}";

  /// <summary>
  /// Each flip case is looked up by a numeric string id through StringExtensions.X(int); an
  /// unlisted case gives an empty message.
  /// </summary>
  public static string ToMsg(this Flux.API.EHandlingFlip handling)=> handling switch {
    Flux.API.EHandlingFlip.FrontAndBack => StringExtensions.X(350),
    Flux.API.EHandlingFlip.Both => StringExtensions.X(351),
    Flux.API.EHandlingFlip.Front => StringExtensions.X(352),
    Flux.API.EHandlingFlip.Back => StringExtensions.X(353),
    _ => ""
  };

  /// <summary>
  /// None and FutureTime produce an empty string, so callers can treat an empty result as nothing
  /// to report; every other error is translated from its own enum key.
  /// </summary>
  public static string ToMsg(this EnterpriseRA.EPermitError error) => error switch {
    EnterpriseRA.EPermitError.None or EnterpriseRA.EPermitError.FutureTime => "" ,
    _ => StringExtensions.X(error)
  };

  /// <summary>
  /// Values not listed here fall back to 1.
  /// </summary>
  public static double ToVal(this EResolution res) => res switch {
      EResolution.Micro1 => 0.001,
      EResolution.Micro5 => 0.005,
      EResolution.Micro4 => 0.004,
      EResolution.Nano50 => 0.00005,
      _ => 1,
  };

  /// <summary>
  /// EN and UP both map to British English; any code not listed returns the library enum's default
  /// value.
  /// </summary>
  public static Flux.API.ELanguage ToFXLang(this ELangCode lang) => lang switch {
    ELangCode.EN => Flux.API.ELanguage.ENGLISH_GB,
    ELangCode.UP => Flux.API.ELanguage.ENGLISH_GB,
    ELangCode.CN => Flux.API.ELanguage.CHINESE_S,
    ELangCode.DE => Flux.API.ELanguage.GERMAN,
    ELangCode.FR => Flux.API.ELanguage.FRENCH,
    ELangCode.IT => Flux.API.ELanguage.ITALIAN,
    ELangCode.ES => Flux.API.ELanguage.SPANISH, // ES	
    ELangCode.CZ => Flux.API.ELanguage.CZECH, // CZ	
    ELangCode.PL => Flux.API.ELanguage.POLISH, // PL	
    ELangCode.TR => Flux.API.ELanguage.TURKISH, // TR	
    ELangCode.BR => Flux.API.ELanguage.PORTUGUESE_BR, // BR 巴西？	
    ELangCode.RU => Flux.API.ELanguage.RUSSIAN, // RU	
    ELangCode.JP => Flux.API.ELanguage.JAPANESE,// JP	
    ELangCode.CHT => Flux.API.ELanguage.CHINESE_T,// CHT	
    ELangCode.KO => Flux.API.ELanguage.KOREAN, //KO	
    ELangCode.DK => Flux.API.ELanguage.DANISH, //DK
    ELangCode.ID => Flux.API.ELanguage.INDONESIAN, //ID
    ELangCode.GR => Flux.API.ELanguage.GREEK, //GR
    ELangCode.NL => Flux.API.ELanguage.DUTCH, //NL
    ELangCode.FI => Flux.API.ELanguage.FINNISH, //FI
    ELangCode.HU => Flux.API.ELanguage.HUNGARIAN, //HU
    ELangCode.SK => Flux.API.ELanguage.SLOVAK, //SK
    ELangCode.SV => Flux.API.ELanguage.SWEDISH, //SV
    ELangCode.TH => Flux.API.ELanguage.THAI, //TH
    _ => default,
  };
}
