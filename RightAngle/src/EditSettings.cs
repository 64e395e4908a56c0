/*
 * Full-screen settings editor that keeps the working copy of each settings group in the static
 * list sItems, ordered general, Y axis, axis list and defaults. The typed static properties and
 * other dialogs read that list by index. A bottom row holds one radio button per group plus a
 * close button, and choosing a group rebuilds the AllSettings view inside the bordered container.
 * On closing, the working copy is compared with MLib's loaded settings. If anything differs or a
 * generated file is missing, the user may choose to save and regenerate.
 */
using Petrel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace RightAngle;

internal sealed class EditSettings : RDialog
{
    #region Constructors
    public EditSettings(double width, double height)
    : base(null, false, false, true, true, false)
    {
        It = this;
        DontAskOnExit = false;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;

        Background = RBrushes.WinBgrd;

        FontFamily = UILib.BigFont;
        FontSize = 21;
        Foreground = Brushes.White;

        ShowInTaskbar = false;

        sItems = MLib.LoadSettings(MLib.SettingsFilePath);

        var panelAll = new DockPanel { Width = width, Height = height };

        var homePanel = new UniformGrid { Margin = Geo.Thk(4, -2, 4, 0) };
        panelAll.Children.Add(homePanel);
        DockPanel.SetDock(homePanel, Dock.Bottom);
        // One extra column holds the close button added after the loop.
        homePanel.Columns = sItems.Count + 1;

        mSettingsContainer = new Border()
        {
            BorderThickness = Geo.Thk(0, 0, 0, 2),
            BorderBrush = RBrushes.Level2Bgrd
        };
        panelAll.Children.Add(mSettingsContainer);
        DockPanel.SetDock(mSettingsContainer, Dock.Bottom);

        for (int i = 0; i < sItems.Count; i++)
        {
            var btn = UI.MakeHomeButton(sItems[i]);
            homePanel.Children.Add(btn);
            // The Tag holds the group's index in sItems, which OnHomeBtnClicked converts back.
            btn.Tag = i;
            btn.Checked += OnHomeBtnClicked;
            btn.IsChecked = i == 0;
        }

        var tuningBtn = UI.MakeButton("2020");
        tuningBtn.Width = double.NaN;
        homePanel.Children.Add(tuningBtn);
        // Closing still runs OnClosing and its save prompt.
        tuningBtn.Click += (object o, RoutedEventArgs e) =>
        {
            Close();
        };

        Edit(sItems[0]);

        Children.Add(panelAll);
        Closing += OnClosing;
    }
    #endregion Constructors

    #region Methods
    /// <summary>
    /// Saves the working copy without prompting before the base shutdown runs.
    /// </summary>
    protected override void OnEmergencyShutdown(object o, ERAProp prop)
    {
        Save();
        base.OnEmergencyShutdown(o, prop);
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        MouseManager.InvokeMouseDown(this, e);
        base.OnMouseDown(e);
    }
    /// <summary>
    /// Called when the app is exiting under pressure; Not to be called in normal operations
    /// </summary>
    public void ExitWithoutSaving()
    {
        // DontAskOnExit makes OnClosing return at once, so there is no prompt and no save.
        DontAskOnExit = true;
        Close();
    }

    /// <summary>
    /// rebase may have the same addresses for common addresses. need to reload it iff addresses are different
    /// </summary>
    public static void RegenerateAndSave(bool reboot)
    {
        // The log and the reload check compare against MLib's current settings, which Save and
        // ClearSettings replace, so both must run first.
        LogSettingsChanged();
        var reloadMK = ShouldReloadMKFile();

        Save();
        MLib.ClearSettings();
        MLib.GenerateMKandYParam(reloadMK, reboot);
    }
    public void Edit(object o, object? subObject = null)
    {
        mSettingsContainer.Child = new AllSettings(this, o, subObject);
    }

    /// <summary>
    /// Looks an axis up by ID. Adding either creates an enabled virtual axis on the first free node
    /// with distance 360, rotary for CROWN, or re-enables an existing one. Removing only disables
    /// the axis, which stays in the list, and removing an unknown axis does nothing.
    /// </summary>
    public static void AddOrRemoveAxis(string axis, bool add, string? displayName = null)
    {
        var axisSettings = AxisSettings;
        var id = Axis.GetID(axis);
        var index = axisSettings.IndexOf(a => a.Id == id);

        if (add)
        {
            if (index == -1)
            {
                // First() throws if no node ID is available.
                var nodeId = RightAngle.AxisSettings.GetAvailableNodeId(ECommType.Virtual, ENodeId.MinusOne).First();

                var axisSetting = new AxisSettings(ECommType.Virtual)
                {
                    Enabled = true,
                    Name = displayName ?? axis,
                    Id = id,
                    Node = nodeId,
                    HandWheel = false,
                    Distance = 360
                };

                if (axis == "CROWN")
                {
                    axisSetting.AxisType = EAxisType.Rotary;
                }

                axisSettings.Add(axisSetting);
            }
            else
            {
                axisSettings[index].ReEnable();

                if (axis == "CROWN")
                {
                    axisSettings[index].Distance = 360;
                }
            }
        }
        else
        {
            if (index != -1)
            {
                axisSettings[index].Enabled = false;
            }
        }
    }
    
    private void OnHomeBtnClicked(object sender, RoutedEventArgs e)
    {
        var tag = (sender as RadioButton).Tag.ToString();
        int id = Convert.ToInt32(tag);
        var sub = sItems[id];

        if (sub is List<AxisSettings> l)
        {
            // The sorted list holds the same objects, so edits to an axis reach sItems, but
            // sItems[2] keeps its own order.
            sub = l.OrderBy(a => a.Name, AxisNameComparer.It).ToList(); ;
        }

        Edit(sub);
    }

    /// <summary>
    /// Compares group by group and the axis list index by index, so a reordered axis list counts as
    /// changed even when no value differs.
    /// </summary>
    private static bool IsSettingsChanged()
    {
        //Check if anything is changed from what is on disk
        if (sItems.Count != MLib.Settings.Count) return true;

        if (!sItems[0].SameAs(MLib.General)) return true;
        if (!sItems[1].SameAs(MLib.YAxisSettings)) return true;

        var axes = sItems[2] as List<AxisSettings>;
        if (axes.Count != MLib.AxisSettings.Count) return true;

        for (int i = 0; i < axes.Count; i++)
        {
            if (!axes[i].SameAs(MLib.AxisSettings[i])) return true;
        }

        if (!sItems[3].SameAs(MLib.Default)) return true;

        return false;
    }

    private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (DontAskOnExit) return;

        var file = MLib.GetDataFile("ncr.mk");
        var file2 = MLib.GetDataFile("YParam.bin");

        // A missing generated file forces the save question even when the settings are unchanged.
        if (!IsSettingsChanged() && File.Exists(file) && File.Exists(file2))
        {
            return; //If nothing is changed, don't ask whether to save the file to exit. Just exit
        }

        var r = ExitDialog.Ask(this, S._("Would you like to save settings before exiting?"),
                                            S._("Save"), S._("Exit without saving"));
        // Any other answer saves without a reboot and then reinitialises the home page from the
        // new settings.
        if (r == 1) return; //Exit without saving

        //Save settings
        RegenerateAndSave(false);
        HomePage.InitSettings();
    }

    /// <summary>
    /// Logs, at error level, only a change of IsManualXMounted.
    /// </summary>
    private static void LogSettingsChanged()
    {
        var old = MLib.Default;
        var newD = Default;

        if (old.Misc.IsManualXMounted != newD.Misc.IsManualXMounted)
        {
            PLog.OutL(ELog.Error, "Manual Z axis " + (newD.Misc.IsManualXMounted ? "mounted" : "unmounted"));
        }
    }

    private static void Save()
    {
        MLib.SaveSettings(sItems);
    }

    /// <summary>
    /// True when any listed Y-axis field differs between the loaded and the edited settings;
    /// RegenerateAndSave passes this on as the reload flag.
    /// </summary>
    private static bool ShouldReloadMKFile()
    {
        var c = MLib.YAxisSettings;
        var n = YAxisSettings;

        if (c.General.KOTable != n.General.KOTable) return true;
        if (c.General.ValveControlAmplifier != n.General.ValveControlAmplifier) return true;
        if (c.PressureValve.PressureValveCurrent != n.PressureValve.PressureValveCurrent) return true;

        if (c.Crowning.ValveCurrent != n.Crowning.ValveCurrent) return true;
        if (c.Crowning.CrowningMode != n.Crowning.CrowningMode) return true;

        if (c.PressureValve.PressureCtrlType != n.PressureValve.PressureCtrlType) return true;
        if (c.PressureValve.PressureCtrlMethod != n.PressureValve.PressureCtrlMethod) return true;
        if (c.Crowning.PressureCtrlMethod != n.Crowning.PressureCtrlMethod) return true;

        return false;
    }
    #endregion Methods

    #region Fields

    internal static EditSettings It;

    /// <summary>
    /// Typed views of sItems by position; each returns null if its entry has another type.
    /// </summary>
    public static List<AxisSettings> AxisSettings => sItems[2] as List<AxisSettings>;
    public static GenSettings General => sItems[0] as GenSettings;
    public static YAxisSettings YAxisSettings => sItems[1] as YAxisSettings;

    public static DefaultSettings Default => sItems[3] as DefaultSettings;

    /// <summary>
    /// Static, so it is shared across instances; the constructor resets it to false.
    /// </summary>
    private static bool DontAskOnExit;
    internal static List<object> sItems;

    private readonly Border mSettingsContainer;   

    #endregion Fields
}

/// <summary>
/// Sorts axis names by the rank of their first letter, highest first: Y, X, R, Z, then other names
/// by the descending code of their first character, with ties broken by CompareTo. For example, Z1,
/// Y2, CROWN, Y1, X sorts to Y1, Y2, X, Z1, CROWN.
/// </summary>
class AxisNameComparer : IComparer<string>
{
    /// <summary>
    /// Returns a new comparer on each access.
    /// </summary>
    public static AxisNameComparer It => new();

    private AxisNameComparer()
    {
    }

    public int Compare(string s1, string s2)
    {
        // A first character whose code is above 100, such as lowercase 'e' to 'z', outranks Z. An
        // empty name throws on s[0].
        int GetVal(string s)
        {
            if (s.StartsWith("Y")) return 400;
            if (s.StartsWith("X")) return 300;
            if (s.StartsWith("R")) return 200;
            if (s.StartsWith("Z")) return 100;

            return s[0];
        }

        int i = GetVal(s2) - GetVal(s1);
        if (i != 0) return i;

        return s1.CompareTo(s2);
    }
}
