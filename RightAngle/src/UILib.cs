/*
 * UILib holds the application's UI-wide state: lazily built fonts, translation dictionaries,
 * screen size, theme queries and the hidden Lux render window. Each setter clears its cached value
 * and notifies watchers through PFire, so the next read rebuilds from the new setting.
 * CreateRenderWindow must run before the Lux panel methods, which all work on the window it
 * stores. A Lux panel lives either in that off-screen window or as the visible panel, and the code
 * pumps the dispatcher until Lux reports the matching ready state. Text lookups come from resource
 * files loaded per language.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Flux;
using Flux.API;
using static Flux.FX;
using static Flux.API.Lux;

namespace RightAngle;

[PStatic]
public static class UILib
{
    /// <summary>
    /// Each FontFamily field is a cache filled on first read from its name field; the name setters
    /// null it so a later read builds the new font.
    /// </summary>
    private static FontFamily sBigFont;
    [PStatic]
    private static string sBigFontName = "Century Gothic";
    private static Dictionary<string, string> sXlat;
    private static Dictionary<int, string> sSafetyXlat;
    private static Dictionary<int, string> sSafetyDSPMCSXlat;
    [PStatic]
    private static ELangCode sLangCode = ELangCode.EN;
    private static FontFamily sMonospacedFont;
    [PStatic]
    private static string sMonospacedFontName = "Consolas";
    /// <summary>
    /// Cache built from sScreenWidth and sScreenHeight; with the defaults the first read yields
    /// (1280, 1024).
    /// </summary>
    private static Tuple<int, int> sScreenSize;
    [PStatic]
    private static int sScreenWidth = 1280;
    [PStatic]
    private static int sScreenHeight = 1024;
    [PStatic]
    private static bool sShowAnimation = true;
    private static FontFamily sSmallFont;
    [PStatic]
    private static string sSmallFontName = "Segoe UI";
    private static FontFamily sToolbarFont;
    [PStatic]
    private static string sToolbarFontName = "Segoe UI";
    private static RAPropChangedHandler sPropChangedHandler;
    private static Window sWin;
    private static UserControl sLastLoadedLuxPanel;
    private static readonly Action sNothing = () => { };

    public static FontFamily BigFont => sBigFont ?? (sBigFont = new FontFamily(sBigFontName));

    public static string BigFontName
    {
        set
        {
            // The cache is cleared before the name changes and watchers fire last, so a handler
            // reading BigFont already gets the new family.
            sBigFont = null;
            sBigFontName = value;
            PFire(ERAProp.BigFont);
        }
    }

    public static ELangCode Language
    {
        get => sLangCode;

        set
        {
            // Assigning the current language does nothing: no reload and no events.
            if (sLangCode != value)
            {
                sLangCode = value;
                Settings.Language = value.ToFXLang();
                sXlat            = GetTranslationDict(sLangCode);
                sSafetyXlat      = GetLaserSafeTranslationDict(sLangCode);
                // The general and safety maps reload at once, but the DSP map is only dropped and
                // rebuilt on the next SafetyDSPMCSMsg read.
                sSafetyDSPMCSXlat = null;
                FireLanguageChanged();
                PFire(ERAProp.Language);
            }
        }
    }

    public static Dictionary<int, string> SafetyTranslationMsg => sSafetyXlat ?? (sSafetyXlat = GetLaserSafeTranslationDict(sLangCode));
    public static Dictionary<int, string> SafetyDSPMCSMsg     => sSafetyDSPMCSXlat ?? (sSafetyDSPMCSXlat = GetDSPMCSTranslationDict(sLangCode));

    public static FontFamily MonospacedFont => sMonospacedFont ?? (sMonospacedFont = new FontFamily(sMonospacedFontName));

    public static string MonospacedFontName
    {
        set
        {
            sMonospacedFont = null;
            sMonospacedFontName = value;
            PFire(ERAProp.MonospacedFont);
        }
    }

    public static Tuple<int, int> ScreenSize
    {
        get => sScreenSize ?? (sScreenSize = Tuple.Create(sScreenWidth, sScreenHeight));
        set
        {
            // A null value throws at value.Item1 before any state changes.
            sScreenSize = null;
            sScreenWidth = value.Item1;
            sScreenHeight = value.Item2;
            PFire(ERAProp.ScreenSize);
        }
    }

    public static bool ShowAnimation
    {
        get => sShowAnimation;
        set => sShowAnimation = value;
    }

    public static FontFamily SmallFont => sSmallFont ?? (sSmallFont = new FontFamily(sSmallFontName));

    public static string SmallFontName
    {
        set
        {
            sSmallFont = null;
            sSmallFontName = value;
            PFire(ERAProp.SmallFont);
        }
    }

    public static FontFamily ToolbarFont => sToolbarFont ?? (sToolbarFont = new FontFamily(sToolbarFontName));

    public static string ToolbarFontName
    {
        set
        {
            sToolbarFont = null;
            sToolbarFontName = value;
            PFire(ERAProp.ToolBarFont);
        }
    }

    /// <summary>
    /// CallerFilePath and CallerLineNumber are filled in at each call site and passed on with the
    /// handler.
    /// </summary>
    public static void PWatch(RAPropChangedHandler handler, [System.Runtime.CompilerServices.CallerFilePath] string file = "", [System.Runtime.CompilerServices.CallerLineNumber] int line = 0) => RA.PWatch(ref sPropChangedHandler, handler, file, line);
    public static void              PUnwatch(RAPropChangedHandler handler)                                                 => RA.PUnwatch(ref sPropChangedHandler, handler);
    /// <summary>
    /// Watchers receive a null sender, as the class is static.
    /// </summary>
    private static  void            PFire(ERAProp prop)                                                                    => sPropChangedHandler.Fire(null, prop);

    public static EColorTheme Theme   => Parameters.ColorTheme;
    public static bool        DisplayAllUnits => true;
    /// <summary>
    /// User counts as light here.
    /// </summary>
    public static bool        IsLightTheme => Theme is EColorTheme.Light or EColorTheme.User;
    public static bool        IsLORMETORTheme   => Theme is EColorTheme.LORMETOR;
    public static bool        IsJFYTheme   => Theme is EColorTheme.JFY;

    public static void CreateRenderWindow()
    {
        // The window sits at Left -5000, stays out of the taskbar and is never activated, so the
        // Lux panel it hosts renders out of sight.
        sWin = new Window
        {
            Title = "Snapshot",
            ShowInTaskbar = false,
            ShowActivated = false,
            WindowStyle = WindowStyle.ToolWindow,
            ResizeMode = ResizeMode.NoResize,
            Width = 500,
            Height = 500,
            Top = 0,
            Left = -5000
        };
        sWin.Show();
        sWin.Content = Flux.API.Lux.CreatePanel();

        // Blocks until Lux is ready, keeping the UI dispatcher running meanwhile.
        while (!Flux.Lux.Ready)
            PumpMessages();
    }

    public static void DisconnectInvisibleLuxPanel()
    {
        // Detaching the panel and waiting until Lux is no longer ready makes sure it is unloaded
        // before the scene is cleared.
        sWin.Content = null;

        while (Flux.Lux.Ready)
            PumpMessages();

        ResetScene();
    }

    public static void PumpMessages()
    {
        // A synchronous Invoke of an empty action at Background priority returns only after
        // higher-priority queued work has run. It does nothing when RA.MainWin is null.
        RA.MainWin?.Dispatcher.Invoke(DispatcherPriority.Background, sNothing);
    }

    public static bool IsLuxPanelActive { get; private set; }

    public static void CreateInvisibleLuxPanel()
    {
        // The flag is cleared even when no panel gets attached.
        IsLuxPanelActive = false;

        if (sWin != null && sWin.Content == null)
        {
            var panel = Flux.API.Lux.CreatePanel();
            // If CreatePanel returns the instance still held as the visible panel, the window is
            // left empty and only a warning is logged.
            if (ReferenceEquals(panel, sLastLoadedLuxPanel))
            {
                PLog.OutL(ELog.Warning, "Cannot create new LuxPanel as previous LuxPanel is still loaded");
                return;
            }
            sWin.Content = panel;
        }
    }

    public static UserControl CreateVisibleLuxPanel()
    {
        // The hidden panel is unloaded first. The new panel is kept in sLastLoadedLuxPanel so
        // CreateInvisibleLuxPanel can recognise it later; the as-cast yields null for any other
        // type.
        DisconnectInvisibleLuxPanel();
        IsLuxPanelActive = true;
        return sLastLoadedLuxPanel = Flux.API.Lux.CreatePanel() as UserControl;
    }

    public static Scene CurrentUIScene => UIScene;

    public static void ResetScene() => UIScene = null;

    public static void DoAfter(int ms, Action act)
    {
        // This is a one-shot timer: the handler unhooks and disables the timer before calling act,
        // so act runs once on the dispatcher of the creating thread.
        var dt = new DispatcherTimer {Interval = TimeSpan.FromMilliseconds(ms)};
        EventHandler onTick = null;
        onTick = (sender, e) =>
        {
            dt.Tick -= onTick;
            dt.IsEnabled = false;
            act();
        };
        dt.Tick += onTick;
        dt.IsEnabled = true;
    }

    public static void Init()
    {
        IniFile InitImp(EColorTheme theme)
        {
            // Any theme other than Light or LORMETOR, including User, loads the dark palette.
            string themeName = theme switch
            {
                EColorTheme.Light => "light",
                EColorTheme.LORMETOR   => "lormetor",
                _                 => "dark"
            };
            var resStream = ResUtils.OpenRead($"UI/{themeName}.ini");
            return new IniFile(resStream, "");
        }

        // One palette file feeds both RBrushes and RMisc.
        var iniFile = InitImp(Theme);
        RBrushes.Init(iniFile);
        RMisc.Init(iniFile);
    }

    public static void UIExec(Action act)
    {
        // On the UI thread act runs inline; otherwise the caller blocks until the main window's
        // dispatcher has run it.
        if (Environment.CurrentManagedThreadId == RA.UIThreadID)
            act();
        else
            RA.MainWin!.Dispatcher.Invoke(act);
    }


    public static string XLate(string input)
    {
        if (sXlat == null)
            sXlat = GetTranslationDict(Language);

        // A missing, "?" or blank entry falls back to input.EnglishName().
        if (sXlat != null && sXlat.TryGetValue(input, out string xlat) && xlat != "?" && !xlat.IsBlank())
            return xlat;
        return input.EnglishName();
    }

    private static Dictionary<int, string> GetLaserSafeTranslationDict(ELangCode code) => GetTranslationMessages(code, "LazerSafe.txt", ',', "#");

    private static Dictionary<int, string> GetDSPMCSTranslationDict(ELangCode code) => GetTranslationMessages(code, "DSP_MCS.txt", ',', "DSP.");

    private static Dictionary<int, string> GetTranslationMessages(ELangCode code, string resName, char sep = ',', string trimStart = "")
    {
        var msgs = new Dictionary<int, string>();
        // The first pass reads the base file, which must exist. The second pass reads the optional
        // language copy and overwrites matching ids: base "12,Hello" plus language "12,Hallo"
        // gives msgs[12] = "Hallo".
        for (int i = 0; i < 2; i++)
        {
            string res = i == 0 ? $"Lang/{resName}" : $"Lang/{code}/{resName}";
            if (i == 1 && !ResUtils.Exists(res)) continue;
            var lines = ResUtils.OpenRead(res).ReadAllLines();
            foreach (var line in lines)
            {
                var split = line.Split(sep, StringSplitOptions.RemoveEmptyEntries);
                if (split.Length == 0) continue;
                string key = split[0];
                // The prefix is stripped before parsing, so "#7" with "#" or "DSP.7" with "DSP."
                // both give key 7. Keys that still are not integers are skipped.
                if (!trimStart.IsBlank() && key.StartsWith(trimStart))
                    key = key[trimStart.Length..];
                if (int.TryParse(key, out int keyValue))
                    msgs[keyValue] = line[(split[0].Length + 1)..].Unquote().Trim();
            }
        }
        return msgs;
    }

    internal static Dictionary<string, string> GetTranslationDict(ELangCode code)
    {
        string[] resources = ["Home", "Create", "Edit", "Run", "General", "Settings"];
        // EN and UP both read the base Lang folder; every other code reads the subfolder named
        // after it.
        string subPath = code is ELangCode.EN or ELangCode.UP ? "" : "/" + code;
        var dict = new Dictionary<string, string>();
        char[] sep = [','];
        foreach (string res in resources)
        {
            var lines = ResUtils.OpenRead($"Lang{subPath}/{res}.txt").ReadAllLines();
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].TrimEnd();
                if (line.Length == 0 || line.StartsWith("//")) continue;
                // For example "Key,One+" followed by "Two" becomes "Key,One\nTwo"; the consumed
                // line is skipped by advancing i.
                while (line[^1] == '+')
                    // ++ appends the next line after a blank line, + appends it on a new line
                    line = line.Length > 1 && line[^2] == '+' ? line[..^2] + "\n\n" + lines[++i] : line[..^1] + "\n" + lines[++i];

                // Splitting into at most two parts keeps commas in the text, and lines without a
                // comma are ignored. Add throws if a key repeats across the six files.
                var split = line.Split(sep, 2);
                if (split.Length == 2)
                {
                    dict.Add(split[0], split[1].TrimStart());
                }
            }
        }

        if (code == ELangCode.UP)
        {
            // UP is English upper-cased. ToList copies the pairs so the dictionary can be written
            // while iterating.
            dict.ToList().ForEach(a => dict[a.Key] = a.Value.ToUpper());
        }
        return dict;
    }

    internal const char   LANGDELIMITER = ',';
    internal const string English       = nameof(ELangCode.EN);
    internal const string Upper         = nameof(ELangCode.UP);
}
