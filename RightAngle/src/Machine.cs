/*
 * Keeps machine-level settings for the editor and runs commands that change access level, password
 * or machine, import a machine package, and load or save tool maps. Most properties only store a
 * value, but HandWheel and SheetSupport create, re-enable or disable virtual entries in
 * EditSettings.AxisSettings. RGStations and HemSupportTable switch each other off and both add or
 * remove the FL1 and FR1 axes. LoadMap and SaveMap move the Upper, Lower and Material sections
 * between a map file and the brake object from RUtils.Brake. Filter decides from other settings
 * whether a property is shown, and the static folder fields remember the last directory each
 * dialog used.
 */
using Flux.API;
using static RightAngle.RALib;
using static RightAngle.StringResources;
namespace RightAngle;

/// <summary>
/// Machine specific settings
/// </summary>
[PStatic]
public class Machine
{
  #region Members      ----------------------------------------------------------

  /// <summary>
  /// Bore and rod diameters start at 150 and 140 when an instance is created; their Range
  /// attributes accept 1 to 1000.
  /// </summary>
  private double mCylinderBoreDiameter = 150;
  private double mPistonRodDiameter = 140;
  private double mLinearScaleLength;
  private double mCylinderMachineLength;
  private double mSideFramesLength;
  private ESwitch mServiceRow;
  private string mMachineName;
  private double mInertiaUnderBeam;
  private double mInertiaUpperBeam;
  private double mRelaxationStiffness;
  private double mFrameStiffness;
  /// <summary>
  /// BeamHeight and BeamThickness start at 1050 and 52; their properties accept 0 to 99999.
  /// </summary>
  private double mBeamHeight = 1050;
  private double mBeamThickness = 52;
  private string mKeyLockMode;
  private ESwitch mHandWheel;
  private ESwitch mSheetSupport;
  private ESwitch mSeqUSBMemory;
  private ESwitch mSeqDebug;
  private EOutputs mOutputs;

  private ESwitch mRGStations;            // distance gauge
  private ESwitch mHemSupportTable;       // in/out filler table
  private ESwitch mTandemConfig;
  private ESwitch mAddtionalManualX;

  /// <summary>
  /// Section names in a map file: SaveMap writes these three sections and LoadMap reads the same
  /// three back, so both must use identical names.
  /// </summary>
  private const string Upper = "Upper";
  private const string Lower = "Lower";
  private const string Material = "Material";

  /// <summary>
  /// Captures the digits that follow "Id:" in machine.curl; ImportMachine uses group 1 of the first
  /// match as the machine id. It is compiled once and shared by every call.
  /// </summary>
  private static readonly System.Text.RegularExpressions.Regex sPattern = new("Id:(\\d+)", System.Text.RegularExpressions.RegexOptions.Compiled);

  /// <summary>
  /// Last folders used by the import, load-map and save-map dialogs. Each starts at DataFolder and
  /// is updated after a successful selection, so the next dialog of that kind opens there.
  /// </summary>
  [PStatic] private static string sLoadCustomDir = DataFolder;
  [PStatic] private static string sLoadMapDir = DataFolder;
  [PStatic] private static string sSaveMapDir = DataFolder;
  private int mRAVersion;

  #endregion


  #region Properties   ----------------------------------------------------------

  [GroupSettings(1000), Level(MLev.Expert)]
  public ESwitch ServiceRow
  {
    get => mServiceRow;
    set { mServiceRow = value; }
  }
  //-----------------------------------------------------------------------------
  [Level(MLev.Expert)]
  public string MachineName
  {
    // Reads BMC.Name on first access and caches it in the field, so later changes to BMC.Name are
    // not seen once a value is stored; assigning null makes the next read fetch it again.
    get => mMachineName ??= BMC.Name;
    set { mMachineName = value; }
  }
  //-----------------------------------------------------------------------------
  [Skip]
  public string KeyLockMode
  {
    get => mKeyLockMode;
    set { mKeyLockMode = value; }
  }
  //-----------------------------------------------------------------------------
  [Skip]
  [GroupSettings(1001)]
  public ESwitch SeqUSBMemory
  {
    get => mSeqUSBMemory;
    set { mSeqUSBMemory = value; }
  }
  //-----------------------------------------------------------------------------
  [Skip]
  public ESwitch SeqDebug
  {
    get => mSeqDebug;
    set { mSeqDebug = value; }
  }
  //-----------------------------------------------------------------------------
  [GroupSettings(1002)]
  [Length]
  [Range(0, 99999)]
  public double MachineLength => BMC.TableLength;

  //-----------------------------------------------------------------------------
  [Length("Length")]
  [Id(stepId: 11)]
  [Level(MLev.Expert)]
  [Range(1, 1000)]
  public double CylinderBoreDiameter
  {
    get => mCylinderBoreDiameter;
    set { mCylinderBoreDiameter = value; }
  }
  //-----------------------------------------------------------------------------
  [Length("Length")]
  [Id(stepId: 12)]
  [Level(MLev.Expert)]
  [Range(1, 1000)]
  public double PistonRodDiameter
  {
    get => mPistonRodDiameter;
    set { mPistonRodDiameter = value; }
  }
  //-----------------------------------------------------------------------------
  [Length]
  [Level(MLev.Expert)]
  [Range(0, 99999)]
  public double LinearScaleLength
  {
    get => mLinearScaleLength;
    set { mLinearScaleLength = value; }
  }
  //-----------------------------------------------------------------------------
  [Length]
  [Level(MLev.Expert)]
  [Range(0, 99999)]
  public double CylinderMachineLength
  {
    get => mCylinderMachineLength;
    set { mCylinderMachineLength = value; }
  }
  //-----------------------------------------------------------------------------
  [Length]
  [Level(MLev.Expert)]
  [Range(0, 99999)]
  public double SideFramesLength
  {
    get => mSideFramesLength;
    set { mSideFramesLength = value; }
  }
  //-----------------------------------------------------------------------------
  [Length("Length")]
  [Level(MLev.Expert)]

  [Range(0, 99999)]
  public double BeamHeight
  {
    get => mBeamHeight;
    set { mBeamHeight = value; }
  }
  //-----------------------------------------------------------------------------
  [Length("Length")]

  [Level(MLev.Expert)]
  [Range(0, 99999)]
  public double BeamThickness
  {
    get => mBeamThickness;
    set { mBeamThickness = value; }
  }
  //-----------------------------------------------------------------------------
  [Skip]

  [Level(MLev.Expert)]
  [Range(0, 99999)]
  public double InertiaUnderBeam
  {
    get => mInertiaUnderBeam;
    set { mInertiaUnderBeam = value; }
  }
  //-----------------------------------------------------------------------------
  [Skip]

  [Level(MLev.Expert)]
  [Range(0, 99999)]
  public double InertiaUpperBeam
  {
    get => mInertiaUpperBeam;
    set { mInertiaUpperBeam = value; }
  }
  //-----------------------------------------------------------------------------
  [StiffnessForce("AngleOverForceTons", "BDiTons")]
  [Id(stepId: 13)]
  [Level(MLev.Expert)]
  [Range(0, 100)]
  public double RelaxationStiffness
  {
    get => mRelaxationStiffness;
    set { mRelaxationStiffness = value; }
  }
  //-----------------------------------------------------------------------------
  [Percent]
  [Range(1, 100)]
  [Id(stepId: 181)]
  [Level(MLev.Expert)]
  public double FrameStiffness
  {
    get => mFrameStiffness;
    set { mFrameStiffness = value; }
  }
  //-----------------------------------------------------------------------------
  [Level(MLev.Expert)]
  public ESwitch HandWheel
  {
    get => mHandWheel;
    set
    {
      // Finds the axis entry whose Id equals the handwheel axis id; jogIdx is -1 when no such
      // entry exists yet.
      var jogs    = EditSettings.AxisSettings;
      int hwId    = Axis.GetID(AxisId.HW);
      int jogIdx  = jogs.IndexOf((j) => j.Id == hwId);

      // On creates a virtual axis when none exists, or re-enables the existing one. Off keeps the
      // entry and only disables it, so its settings are still there if the option is switched on
      // again. Off with no entry leaves the list untouched.
      if (value == ESwitch.On) {
        if (jogIdx == -1) {
          // First() throws when no virtual node is available. The exception is not caught here,
          // and because mHandWheel is assigned last, the stored switch keeps its old value in that
          // case.
          var nodeId = AxisSettings.GetAvailableNodeId(ECommType.Virtual).First();
          jogs.Add(new AxisSettings(ECommType.Virtual) {
            HandWheel = true, Id = hwId, Enabled = true, Name = "HandWheel", Increments = 100,
            HardwareLimitEnabled = true, Node = nodeId,
          });
        }
        else jogs[jogIdx].ReEnable();
      }
      else if (jogIdx != -1) {
        jogs[jogIdx].Enabled = false;
      }

      // Stored after the axis list has been updated, and stored even when Off found no entry to
      // disable.
      mHandWheel = value;
    }
  }
  //-----------------------------------------------------------------------------
  [Level(MLev.Expert)]
  public ESwitch SheetSupport
  {
    get => mSheetSupport;
    set
    {
      var jogs    = EditSettings.AxisSettings;
      int s1Id    = Axis.GetID(AxisId.S1);
      int s2Id    = Axis.GetID(AxisId.S2);
      // Uses the same scheme as HandWheel, but for the two linear axes S1 and S2, each handled on
      // its own. A missing one is created while an existing one is re-enabled.
      int s1Idx   = jogs.IndexOf((j) => j.Id == s1Id);
      int s2Idx   = jogs.IndexOf((j) => j.Id == s2Id);

      if (value == ESwitch.On) {
        if (s1Idx == -1) {
          // A node is requested from GetAvailableNodeId separately for S1 and for S2, each at the
          // moment its entry is added.
          jogs.Add(new AxisSettings(ECommType.Virtual) { HandWheel = false, Id = s1Id, Enabled = true, AxisType = EAxisType.Linear,
            Name = "S1", Increments = 100, HardwareLimitEnabled = true, Node = AxisSettings.GetAvailableNodeId(ECommType.Virtual).First() });
        }
        else jogs[s1Idx].ReEnable();
        if (s2Idx == -1) {
          jogs.Add(new AxisSettings(ECommType.Virtual) { HandWheel = false, Id = s2Id, Enabled = true, AxisType = EAxisType.Linear,
            Name = "S2", Increments = 100, HardwareLimitEnabled = true, Node = AxisSettings.GetAvailableNodeId(ECommType.Virtual).First() });
        }
        else jogs[s2Idx].ReEnable();
      }
      else {
        // Off disables whichever entries exist and removes neither of them.
        if (s1Idx != -1) jogs[s1Idx].Enabled = false;
        if (s2Idx != -1) jogs[s2Idx].Enabled = false;
      }
      mSheetSupport = value;
    }
  }
  //-----------------------------------------------------------------------------

  [Level(MLev.Expert)]
  [Id(stepId: 1509)]
  public EOutputs Outputs
  {
    get => mOutputs;
    set { mOutputs = value; }
  }
  //-----------------------------------------------------------------------------
  [Level(MLev.Expert)]
  [Regen]
  public ESwitch RGStations
  {
    // Reads as Off while MLib.AllowRobotInterface is false. The stored value is kept and shows
    // again once the robot interface is allowed.
    get => MLib.AllowRobotInterface ? mRGStations : ESwitch.Off;
    set
    {
      mRGStations = value;
      bool b = value == ESwitch.On;
      // Turning this on while HemSupportTable is On runs that setter with Off, which removes FL1
      // and FR1. The two calls below then add them back, so the axes end up present. The inner
      // call has b false, so the two setters cannot call each other in a loop.
      if (b && HemSupportTable == ESwitch.On) HemSupportTable = ESwitch.Off;
      // Switching this option off removes FL1 and FR1 whatever the state of HemSupportTable.
      EditSettings.AddOrRemoveAxis(AxisId.FL1, b);
      EditSettings.AddOrRemoveAxis(AxisId.FR1, b);
    }
  }
  //-----------------------------------------------------------------------------
  [Level(MLev.Expert)]
  [Regen]
  public ESwitch HemSupportTable
  {
    get => mHemSupportTable;
    set
    {
      mHemSupportTable = value;
      bool b = value == ESwitch.On;
      // Mirror of RGStations: this option and RGStations exclude each other, and the shared FL1
      // and FR1 axes follow whichever setter ran last.
      if (b && RGStations == ESwitch.On) RGStations = ESwitch.Off;
      EditSettings.AddOrRemoveAxis(AxisId.FL1, b);
      EditSettings.AddOrRemoveAxis(AxisId.FR1, b);
    }
  }
  //-----------------------------------------------------------------------------
  [Level(MLev.Expert)]
  public ESwitch TandemConfig
  {
    // Reads as Off unless MLib.AllowTandem is true, while the stored value is kept.
    get => MLib.AllowTandem ? mTandemConfig : ESwitch.Off;
    set { mTandemConfig = value; }
  }
  //-----------------------------------------------------------------------------
  [Level(MLev.Expert)]
  public ESwitch AddtionalManualX
  {
    get => mAddtionalManualX;
    set { mAddtionalManualX = value; }
  }
  //-----------------------------------------------------------------------------
  [Skip]
  public int RAVersion
  {
    get => mRAVersion;
    set { mRAVersion = value; }
  }
  #endregion

  #region Methods      ----------------------------------------------------------

  //-----------------------------------------------------------------------------
  [RACmd]
  [Regen]
  public static void ChangeAccess()
  {
    // The dialog starts at the current user level. The chosen level is written back only when the
    // dialog returns true.
    var us = new UserLevel(EditSettings.It, AllSettings.UserLevel);
    if (us.ShowDialog() == true) {
      AllSettings.UserLevel = us.Level;
    }
  }
  //-----------------------------------------------------------------------------
  [RACmd]
  public static void ChangePassword()
  {
    // Passing true as the third argument opens the same dialog for a password change. Its result
    // is ignored and the user level is not touched here.
    new UserLevel(EditSettings.It, AllSettings.UserLevel, true).ShowDialog();
  }
  //-----------------------------------------------------------------------------
  [RACmd]
  [Level(MLev.Expert)]
  public static void ChangeMachine()
  {
    // The id is saved before the dialog opens. A restart happens only when the dialog returns true
    // and MachineID actually changed; the edit session then closes without saving before the main
    // window restarts.
    int id = MachineID;
    if (new MachineChanger(EditSettings.It, MachineID).ShowDialog() == true && id != MachineID) {
      EditSettings.It.ExitWithoutSaving();
      RA.MainWin.Restart(true);
    }
  }
  //-----------------------------------------------------------------------------
  [RACmd]
  [Level(MLev.Expert)]
  public static void ImportMachine() {
    try {
      // The .bmc package is treated as a zip archive. It is first extracted to a temp folder only
      // to read machine.curl and find the id, then extracted again under Machine in Sys.DataDir.
      FileOpenDlg ofd = new(X(SC.ImportMachine), sLoadCustomDir, "*.bmc");
      if (ofd.ShowDialog() == true) {
        sLoadCustomDir = ofd.SelectedFolder;
        string temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RATempMC");
        // Overwrite is true, so files of the same name left in the temp folder by an earlier
        // import are replaced.
        System.IO.Compression.ZipFile.ExtractToDirectory(ofd.SelectedFile, temp, true);
        string machinesPath = System.IO.Path.Combine(Sys.DataDir, "Machine\\");
        string machCurl = System.IO.File.ReadAllText(System.IO.Path.Combine(temp, "machine.curl"));
        // If the pattern finds no id, int.Parse throws. That exception, like a missing
        // machine.curl or an unreadable archive, is handled by the catch below.
        string pid = sPattern.Match(machCurl).Groups[1].Value;
        int id = int.Parse(pid);
        // Accepted ids run from 12000000 to 12999999 inclusive; anything outside is rejected
        // without changing MachineID, before the package is unpacked into the machine folder.
        if (id < 12000000 || id > 12999999) {
          Toast.Error(X(698, 12000000, 12999999));
          return;
        }
        // Extracts into a folder named after the captured digit string, overwriting existing
        // files. MachineID is set only after this succeeds; the session then exits without saving
        // and the window restarts.
        System.IO.Compression.ZipFile.ExtractToDirectory(ofd.SelectedFile, System.IO.Path.Combine(machinesPath, pid), true);
        MachineID = id;
        EditSettings.It.ExitWithoutSaving();
        RA.MainWin.Restart(true);
      }
    }
    catch (Exception ex) {
      // Any failure in the dialog, extraction, reading or parsing ends here. It shows a toast and
      // writes the stack trace to the console, and MachineID is left unchanged if the failure came
      // before it was assigned.
      Toast.Error(X(699));
      Console.WriteLine($"Error while importing custom machine\r\n{ex.StackTrace}");
    }
  }

  //-----------------------------------------------------------------------------
  [RACmd]
  [Level(MLev.Expert)]
  public static void LoadMap()
  {
    // The three sections of the chosen file replace the brake's punch, die and material maps. The
    // brake is then saved to brake.curl in the machine folder before PressBrake is unloaded.
    FileOpenDlg ofd = new(X(586), sLoadMapDir, "*.map", false); // not multiselect
    if (ofd.ShowDialog() == true) {
      IniFile ini = new(ofd.SelectedFile, "");
      var pb    = RUtils.Brake;
      pb.PunchMap = ini.GetSection(Upper);
      pb.DieMap = ini.GetSection(Lower);
      pb.MatlMap = ini.GetSection(Material);
      // Remembers the folder of the loaded file for the next LoadMap.
      sLoadMapDir = System.IO.Path.GetDirectoryName(ofd.SelectedFile);
      Sys.SaveCurl(pb, System.IO.Path.Combine(DataMachineFolder, "brake.curl"));
      PressBrake.Unload();
      PromptBox.Alert(EditSettings.It, X(588));
    }
  }
  //-----------------------------------------------------------------------------
  [RACmd]
  [Level(MLev.Expert)]
  public static void SaveMap()
  {
    try {
      // Only the chosen folder is used. The file name comes from the brake's MachineID, so an id
      // of 12000001 writes 12000001.map in that folder.
      FileOpenDlg ofd = new(X(587), sSaveMapDir, "*.map", true);
      if (ofd.ShowDialog() == true) {
        var pb    = RUtils.Brake;
        string fileName = System.IO.Path.Combine(ofd.SelectedFolder, $"{pb.MachineID}.map");
        // The file starts in the Upper section. Switching Section before each loop writes the
        // punch, die and material maps into Upper, Lower and Material, the names LoadMap reads
        // back.
        using (IniFile ini = new(fileName, Upper)) {
          foreach (var pair in pb.PunchMap) {
            ini.Set(pair.Key, pair.Value);
          }
          ini.Section = Lower;
          foreach (var pair in pb.DieMap) {
            ini.Set(pair.Key, pair.Value);
          }
          ini.Section = Material;
          foreach (var pair in pb.MatlMap) {
            ini.Set(pair.Key, pair.Value);
          }
          // The folder is remembered only after all three maps were written without an exception.
          sSaveMapDir = ofd.SelectedFolder;
          PromptBox.Alert(EditSettings.It, X(589, fileName));
        }
      }
    }
    catch (Exception ex) {
      // Any error from the dialog or from writing shows a toast with the exception message
      // appended on a new line.
      Toast.Error(X(647) + "\r\n" + ex.Message);
    }
  }

  //-----------------------------------------------------------------------------

  public bool Filter(string name) => name switch {
    nameof(RelaxationStiffness) or nameof(FrameStiffness)
      => EditSettings.Default.BendPgm.DeflectionMethod == EDeflectionMethod.Linear || EditSettings.Default.BendPgm.DeflectionMethod == EDeflectionMethod.None,
    nameof(RGStations) => EditSettings.General.SequencerOptions.RobotInterface == ESwitch.On,
    _ => true
  };

  #endregion
}
