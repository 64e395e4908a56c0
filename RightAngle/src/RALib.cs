/*
 * Holds process-wide settings and paths: data, machine, profile and program folders, the selected
 * machine ID and bend machine, display preferences and program sources, mostly cached in static
 * fields on first read. The program folders, sort order, thumbnail flag and unit skip unchanged
 * values and otherwise notify handlers registered through PWatch. Changing the machine ID or the
 * bend machine unloads the press brake so it is reloaded for the new selection. Ranges of machine
 * IDs classify machine series.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using Flux.API;
using static RightAngle.MUtil;

namespace RightAngle
{
  [PStatic]
  public static class RALib
  {


    public static string DataFolder
    {
      // The folder is built on the first read and cached, so every later read returns the same
      // string.
      get { return sDataFolder ?? (sDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Lanmetec\RA\RData\")); }
    }
    private static string sDataFolder;


    public static string SampleFolder
    {
      get { return Path.Combine(DataFolder, @"Samples"); }
    }


    public static int MachineID
    {
      get
      {
        // -1 marks the value as not yet read. In testing mode 90 is used; otherwise the
        // "MachineID" entry of the "Basic" section is read, with 120315 as the default.
        if (sMachineID == -1) { sMachineID = RA.Testing ? 90 : MiddleWareIni.SetSection("Basic").GetN("MachineID", 120315); }
        return sMachineID;
      }
      internal set
      {
        // The new ID is persisted before the cache is updated, and the press brake is unloaded
        // afterwards so its next use picks up this machine.
        MiddleWareIni.SetSection("Basic").Set("MachineID", value);
        sMachineID = value;
        PressBrake.Unload();
      }
    }
    private static int sMachineID = -1;  // control when it's already ran init
    [PStatic]
    private static bool sIsOEMExpiredDate;

    public static bool OEMExpiredDate
    {
      get { return sIsOEMExpiredDate; }
      set { sIsOEMExpiredDate = value; }
    }
    public static string MachineFolder
    {
      // Both machine folders embed MachineID, so they follow any change to it.
      get { return Path.Combine(Sys.DataDir, $@"Machine\{MachineID}\"); }
    }


    public static string DataMachineFolder
    {
      get { return Path.Combine(DataFolder, $@"{MachineID}\"); }
    }


    public static string BrakePath
    {
      get { return Path.Combine(DataMachineFolder, "brake.curl"); }
    }


    public static string AddressPath
    {
      get { return Path.Combine(DataMachineFolder, "address.curl"); }
    }


    public static BendMachine BMC {
      // Without an override, each read asks BendMachine.Get for the current machine ID, and the
      // result is not cached. Assigning null returns to that lookup.
      get { return sBMC ?? BendMachine.Get(MachineID.ToString()); }
      internal set
      {
        sBMC = value;
        PressBrake.Unload();
      }
    }
    private static BendMachine sBMC;


    public static string ProfileFolder
    {
      get { return sProfileFolder; }
    }
    private static string sProfileFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Lanmetec\RA\Profile\");


    [PStatic]
    private static string sProgramFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Lanmetec\RA\Programs\");
    public static string ProgramFolder
    {
      get { return sProgramFolder; }
      set
      {
        // The comparison ignores case, so changing only the letter case neither stores the value
        // nor notifies watchers.
        if (sProgramFolder.Equals(value, StringComparison.InvariantCultureIgnoreCase)) { return; }
        sProgramFolder = value;
        PFire(ERAProp.ProgramFolder);
      }
    }


    [PStatic]
    private static string sProgramRootFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Lanmetec\RA\Programs");
    public static string ProgramRootFolder
    {
      get { return sProgramRootFolder; }
      set
      {
        if (sProgramRootFolder.Equals(value, StringComparison.InvariantCultureIgnoreCase)) { return; }
        sProgramRootFolder = value;
        PFire(ERAProp.ProgramRootFolder);
      }
    }


    [PStatic]
    private static ESortBy sSortBy = ESortBy.Newest;
    public static ESortBy ProgramSortBy
    {
      get { return sSortBy; }
      set
      {
        if (sSortBy == value) { return; }
        sSortBy = value;
        PFire(ERAProp.ProgramSortBy);
      }
    }


    [PStatic]
    private static bool sShowThumbnails = true;
    public static bool ShowThumbnails
    {
      get { return sShowThumbnails; }
      set
      {
        if (sShowThumbnails == value) { return; }
        sShowThumbnails = value;
        PFire(ERAProp.ShowThumbnails);
      }
    }


    [PStatic]
    private static EUnit sUnit = EUnit.MM;
    public static EUnit Unit
    {
      get { return sUnit; }
      set
      {
        if (sUnit == value) { return; }
        sUnit = value;
        PFire(ERAProp.Unit);
      }
    }


    public const string FluxSearchExtn = "*.fx";
    public const string FluxExtn = ".fx";
    public const string EntrophyStr = "ENTROPY_PLACEHOLDER";
    public const int DegreeDecimal = 2;


    public static int DecimalPlace
    {
      // Falls back to DegreeDecimal, which is 2, when MLib.General is null.
      get { return MLib.General?.Display.DecimalPlaces ?? DegreeDecimal; }
    }

    public static bool Is1100Series(int machineID) { return machineID >= 120310 && machineID <= 120319; }
    public static bool Is1066Series(int machineID) { return machineID >= 120300 && machineID <= 120309; }
    public static bool Is1170Series(int machineID) { return machineID >= 120320 && machineID <= 120325; }
    /// <summary>
    /// The B40 range includes the whole 1170 range, so an ID from 120320 to 120325 counts as both
    /// series.
    /// </summary>
    public static bool IsB40Series(int machineID) { return machineID >= 120320 && machineID <= 120337; }
    public static bool IsB41Series(int machineID) { return machineID >= 120375 && machineID <= 120384 || machineID >= 120338 && machineID <= 120339; }
    public static bool IsB42Series(int machineID) { return machineID >= 120385 && machineID <= 120386; }
    /// <summary>
    /// Extension on int. For example, 120339 is in the B41 range and gives true, while 120386
    /// belongs only to B42 and gives false.
    /// </summary>
    public static bool HasBGFrontPosOption(this int machineID) { return Is1100Series(machineID) || Is1066Series(machineID) || Is1170Series(machineID) || IsB41Series(machineID) || IsB40Series(machineID); }


    public static IProgramSrc PgmSrc
    {
      // The source is chosen once, by whether PX.Repo is set at the first access. A later change
      // to the repo does not replace it.
      get { return sPgmSrc ?? (sPgmSrc = PX.Repo != null ? (IProgramSrc)new PraxisPrograms() : new FileSystemSrc(FileSystemSrc.EPgmType.Program)); }
    }
    private static IProgramSrc sPgmSrc;


    public static IProgramSrc ProfileSrc
    {
      get { return sProfileSrc ?? (sProfileSrc = new FileSystemSrc(FileSystemSrc.EPgmType.Profile)); }
    }
    private static IProgramSrc sProfileSrc;


    public static bool PraxisLink
    {
      get { return !Experimental.PraxisLink.IsBlank(); }
    }

    public static string LogDirectory
    {
      get { return sLogDirectory; }
      set { sLogDirectory = value; }
    }
    [PStatic]
    private static string sLogDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"RightAngle");

    private static RAPropChangedHandler sPropChangedHandler;
    /// <summary>
    /// The caller's file and line are filled in automatically and passed on with the handler.
    /// </summary>
    public static void PWatch(RAPropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) { RA.PWatch(ref sPropChangedHandler, handler, file, line); }
    public static void PUnwatch(RAPropChangedHandler handler) { RA.PUnwatch(ref sPropChangedHandler, handler); }
    /// <summary>
    /// Watchers receive a null sender together with the property that changed.
    /// </summary>
    private static void PFire(ERAProp prop) {  sPropChangedHandler.Fire(null, prop); }
  }
}
