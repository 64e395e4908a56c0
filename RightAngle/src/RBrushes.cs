/*
 * Holds the program's shared brushes as static properties. Most are filled in by Init, which reads
 * the "Colors" section of an IniFile and uses reflection to match each key to a property of the
 * same name. It converts the value with ToBrush and assigns the result through the property's
 * private setter. The rest are get-only properties that build a fixed, frozen SolidColorBrush on
 * first read and cache it in a nullable static field. The settable brushes are reference-type
 * auto-properties with no initializer, so they read as null until Init assigns them or when the
 * ini file has no key for them.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Media;
namespace RightAngle;
internal static class RBrushes
{
    /// <summary>
    /// Like every property with a private setter here, this can only be set by Init, and only when
    /// a Colors key spells its name exactly, since the reflection lookup is case-sensitive.
    /// </summary>
    public static Brush Contrast { get; [Used] private set; }
    public static Brush Text { get; [Used] private set; }
    public static Brush ToolbarText { get; [Used] private set; }
    public static Brush BendCycleDot { get; [Used] private set; }
    /// <summary>
    /// Built on the first read, frozen, and cached in sBendlineMountain, so every later read
    /// returns the same unmodifiable instance. Init cannot override it because the property has no
    /// setter.
    /// </summary>
    public static Brush BendlineMountain
    {
        get
        {
            if (sBendlineMountain is null)
            {
                sBendlineMountain = new SolidColorBrush(Color.FromRgb(0xa0, 0xa0, 0xff));
                sBendlineMountain.Freeze();
            }
            return sBendlineMountain;
        }
    }
    /// <summary>
    /// Null until the first BendlineMountain read; after that it always holds the frozen brush.
    /// </summary>
    static Brush? sBendlineMountain;
    public static Brush BendlineValley
    {
        get
        {
            if (sBendlineValley is null)
            {
                sBendlineValley = new SolidColorBrush(Color.FromRgb(0xa0, 0xff, 0xa0));
                sBendlineValley.Freeze();
            }
            return sBendlineValley;
        }
    }
    static Brush? sBendlineValley;
    /// <summary>
    /// Follows the same create-freeze-cache pattern as BendlineMountain, with its own backing
    /// field.
    /// </summary>
    public static Brush BendlineEdited
    {
        get
        {
            if (sBendlineEdited is null)
            {
                sBendlineEdited = new SolidColorBrush(Color.FromRgb(0xff, 0xff, 0x80));
                sBendlineEdited.Freeze();
            }
            return sBendlineEdited;
        }
    }
    static Brush? sBendlineEdited;
    public static Brush ToastBgrd { get; [Used] private set; }
    public static Brush ToastText { get; [Used] private set; }
    public static Brush CtrlSelBgrd { get; [Used] private set; }
    public static Brush DlgTitleBgrd { get; [Used] private set; }
    public static Brush DlgTitleText { get; [Used] private set; }
    public static Brush MsgBgrd { get; [Used] private set; }
    public static Brush CtrlBgrd { get; [Used] private set; }
    public static Brush SettingsHeader { get; [Used] private set; }
    public static Brush DlgBgrd { get; [Used] private set; }
    public static Brush Level1Bgrd { get; [Used] private set; }
    public static Brush Level2Bgrd { get; [Used] private set; }
    public static Brush StatusSelectionBgrd { get; [Used] private set; }
    public static Brush StatusSelectionBorder { get; [Used] private set; }
    public static Brush FolderViewBgrd { get; [Used] private set; }
    public static Brush MaskFill { get; [Used] private set; }
    public static Brush ShapesBgrd { get; [Used] private set; }
    public static Brush DropDownListBgrd { get; [Used] private set; }
    public static Brush DropDownChoiceBgrd { get; [Used] private set; }
    public static Brush DropDownChoiceSelection { get; [Used] private set; }
    public static Brush ReadOnlyComboBox { get; [Used] private set; }
    public static Brush CheckboxBgrd { get; [Used] private set; }
    public static Brush CheckboxSelection { get; [Used] private set; }
    public static Brush TextBoxBgrd { get; [Used] private set; }
    public static Brush TextBoxBorder { get; [Used] private set; }
    public static Brush ReadOnlyRadioBtn { get; [Used] private set; }
    public static Brush RadioBtn { get; [Used] private set; }
    public static Brush RadioBtnBgrd { get; [Used] private set; }
    public static Brush LEDPanelPenBgrd { get; [Used] private set; }
    public static Brush LEDPanelBgrd { get; [Used] private set; }
    public static Brush LEDPanelSelection { get; [Used] private set; }
    public static Brush NumericBgrd { get; [Used] private set; }
    public static Brush NumericEditBgrd { get; [Used] private set; }
    public static Brush CellSelection { get; [Used] private set; }
    public static Brush ProfileBgrd { get; [Used] private set; }
    public static Brush NumericKeyboardBgrd { get; [Used] private set; }
    public static Brush TextKeyboardBgrd { get; [Used] private set; }
    public static Brush ArrowBgrd { get; [Used] private set; }
    public static Brush DotBrush { get; [Used] private set; }
    public static Brush DirTreebgrd { get; [Used] private set; }
    public static Brush DirTreeSelection { get; [Used] private set; }
    public static Brush DisplayCheckBox { get; [Used] private set; }
    public static Brush DisplayTick { get; [Used] private set; }
    public static Brush UnitLabel { get; [Used] private set; }
    public static Brush Separator { get; [Used] private set; }
    public static Brush WarningSelection { get; [Used] private set; }
    public static Brush ErrorSelection { get; [Used] private set; }
    public static Brush TileBgrd { get; [Used] private set; }
    public static Brush Level3Bgrd { get; [Used] private set; }
    public static Brush WinBgrd { get; [Used] private set; }
    /// <summary>
    /// This and the next three properties are lazily cached grey brushes whose red, green and blue
    /// components are all the number in the name, e.g. Color160 is FromRgb(160, 160, 160).
    /// </summary>
    public static Brush Color108
    {
        get
        {
            if (sColor108 is null)
            {
                sColor108 = new SolidColorBrush(Color.FromRgb(108, 108, 108));
                sColor108.Freeze();
            }
            return sColor108;
        }
    }
    static Brush? sColor108;
    public static Brush Color160
    {
        get
        {
            if (sColor160 is null)
            {
                sColor160 = new SolidColorBrush(Color.FromRgb(160, 160, 160));
                sColor160.Freeze();
            }
            return sColor160;
        }
    }
    static Brush? sColor160;
    public static Brush Color192
    {
        get
        {
            if (sColor192 is null)
            {
                sColor192 = new SolidColorBrush(Color.FromRgb(192, 192, 192));
                sColor192.Freeze();
            }
            return sColor192;
        }
    }
    static Brush? sColor192;
    public static Brush Color200
    {
        get
        {
            if (sColor200 is null)
            {
                sColor200 = new SolidColorBrush(Color.FromRgb(200, 200, 200));
                sColor200.Freeze();
            }
            return sColor200;
        }
    }
    static Brush? sColor200;
    /// <summary>
    /// The property name and its backing field sSeqGreen are spelled differently; the getter reads
    /// and writes sSeqGreen.
    /// </summary>
    public static Brush SeqGreeen
    {
        get
        {
            if (sSeqGreen is null)
            {
                sSeqGreen = new SolidColorBrush(Color.FromRgb(64, 216, 96));
                sSeqGreen.Freeze();
            }
            return sSeqGreen;
        }
    }
    static Brush? sSeqGreen;
    public static Brush NearContrast { get; [Used] private set; }
    public static Brush DimBrush { get; [Used] private set; }
    public static Brush FocusBgrd { get; [Used] private set; }
    public static Brush StatusWarning { get; [Used] private set; }
    public static Brush StatusError { get; [Used] private set; }
    public static Brush UIReadOnlyBgrd { get; [Used] private set; }
    public static Brush ReadOnlyText { get; [Used] private set; }
    public static Brush HighlightText { get; [Used] private set; }
    public static Brush HighlightValueText { get; [Used] private set; }
    public static Brush ModeSelector { get; [Used] private set; }
    /// <summary>
    /// Call this before reading any settable brush. Each key in the Colors section is handled on
    /// its own, so one bad entry does not stop the others. Keys that appear nowhere leave their
    /// brush null.
    /// </summary>
    public static void Init(IniFile ini)
    {
        var keyvals = ini.GetSection("Colors");
        Type brushX = typeof(RBrushes);
        foreach (var kvp in keyvals)
        {
            // Both sides are trimmed, so a key written as " Text " still matches the Text
            // property.
            string prop = kvp.Key.Trim();
            string col = kvp.Value.Trim();
            // Default GetProperty finds public properties only. An unknown key yields null and is
            // skipped without any message.
            PropertyInfo? pinfo = brushX.GetProperty(prop);
            try
            {
                // SetValue runs the property's setter even though it is private. For a get-only
                // property such as Color108 it throws, and the catch below handles that.
                if (pinfo is not null)
                    pinfo.SetValue(null, col.ToBrush());
            }
            catch (Exception ex)
            {
                // Failures from ToBrush or SetValue are logged by message only. The brush keeps
                // whatever value it had before, which is null on the first call.
                RA.OutL(ex.Message);
            }
        }
    }
}
