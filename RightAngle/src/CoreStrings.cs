namespace RightAngle;

/// <summary>
/// Keys of the trace and screen-size texts (TraceSettings, ScreenSizeEditor), written as
/// _(Key) with `using static RightAngle.CoreStrings`. Each key is its member name, and _ looks it
/// up in the language tables like every other text.
/// </summary>
public static class CoreStrings
{
  public const string Chart_Settings = nameof(Chart_Settings);
  public const string Name = nameof(Name);
  public const string Axis = nameof(Axis);
  public const string CL_Sampling_Time = nameof(CL_Sampling_Time);
  public const string CL_Total_Time = nameof(CL_Total_Time);
  public const string Trigger = nameof(Trigger);
  public const string CL_Trigger_None = nameof(CL_Trigger_None);
  public const string CL_Trigger_Force = nameof(CL_Trigger_Force);
  public const string CL_Trigger_Angle = nameof(CL_Trigger_Angle);
  public const string CL_Trigger_Displacement = nameof(CL_Trigger_Displacement);
  public const string CL_Trigger_Valve = nameof(CL_Trigger_Valve);
  public const string Attach_Trace_Data = nameof(Attach_Trace_Data);
  public const string View_Trace_Data = nameof(View_Trace_Data);
  public const string Auto_Save_trace_data = nameof(Auto_Save_trace_data);
  public const string Trace_Data_Filename = nameof(Trace_Data_Filename);
  public const string Select_store_location = nameof(Select_store_location);
  public const string FreeHand_store_location_title = nameof(FreeHand_store_location_title);
  public const string Screen_Width = nameof(Screen_Width);
  public const string Screen_Height = nameof(Screen_Height);

  /// <summary>
  /// The translation of a key; a key with no entry comes back as it is.
  /// </summary>
  public static string _(string key) => UILib.XLate(key);

  /// <summary>
  /// The text of an enum member, such as a command shown on a button.
  /// </summary>
  public static string _(Enum e) => e.X();
}
