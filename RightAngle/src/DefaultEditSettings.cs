/*
 * Groups machine configuration into property classes whose members carry numeric Id, Level and
 * GroupSettings attributes. Several classes add a Filter method that takes a member name and
 * returns a bool computed from other settings. DIInputConfig's Filter reads SequencerOptions and
 * the Y-axis machine type through EditSettings, so its answers change whenever those options
 * change. Maintenance exposes run counters read from shared static fields, plus backup and load
 * commands; the three load commands all finish in one Reload step. Log holds logging switches and
 * a command that packs the log folders into one archive.
 */
using System;
using System.Collections.Generic;
using Flux.API;
using System.IO;
using System.IO.Compression;
using System.Security.Policy;
using System.Windows.Controls;

namespace RightAngle
{
	using static StringExtensions;
	using static RightAngle.StringResources;

	/// <summary>
	/// Holds the contact type of each digital input, each property backed by its own field. Only
	/// EmergencyStop starts with a set value (NO); every other input starts at its enum's default.
	/// </summary>
	public class DIInputConfig
	{
		[GroupSettings(2022)]
		[Id(2020)]
		[Level(3)]
		public ESafetyContactType EmergencyStop
		{
			get { return mEmergencyStop; }
			set { mEmergencyStop = value; }
		} ESafetyContactType mEmergencyStop = ESafetyContactType.NO;

		[Id(2000)]
		[Level(3)]
		public ESafetyContactType FootPedalClose
		{
			get { return mFootPedalClose; }
			set { mFootPedalClose = value; }
		} ESafetyContactType mFootPedalClose;

		[Id(2001)]
		[Level(3)]
		public ESafetyContactType FootPedalOpen
		{
			get { return mFootPedalOpen; }
			set { mFootPedalOpen = value; }
		} ESafetyContactType mFootPedalOpen;

		[Id(2002)]
		[Level(3)]
		public EContactType PumpONInput
		{
			get { return mPumpONInput; }
			set { mPumpONInput = value; }
		} EContactType mPumpONInput;

		[Id(2003)]
		[Level(3)]
		public EContactType CrawlSpeedInput
		{
			get { return mCrawlSpeedInput; }
			set { mCrawlSpeedInput = value; }
		} EContactType mCrawlSpeedInput;

		[Id(2004)]
		[Level(3)]
		public EContactType PunchClampInput
		{
			get { return mPunchClampInput; }
			set { mPunchClampInput = value; }
		} EContactType mPunchClampInput;

		[Id(2005)]
		[Level(3)]
		public EContactType DieClampInput
		{
			get { return mDieClampInput; }
			set { mDieClampInput = value; }
		} EContactType mDieClampInput;

		[Id(2006)]
		[Level(3)]
		public EContactType SideEnableOff
		{
			get { return mSideEnableOff; }
			set { mSideEnableOff = value; }
		} EContactType mSideEnableOff;

		[Id(2007)]
		[Level(3)]
		public EContactType RobotMode
		{
			get { return mRobotMode; }
			set { mRobotMode = value; }
		} EContactType mRobotMode;

		[Id(2008)]
		[Level(3)]
		public EContactType LeftDoor
		{
			get { return mLeftDoor; }
			set { mLeftDoor = value; }
		} EContactType mLeftDoor;

		[Id(2009)]
		[Level(3)]
		public EContactType RightDoor
		{
			get { return mRightDoor; }
			set { mRightDoor = value; }
		} EContactType mRightDoor;

		[Id(2010)]
		[Level(3)]
		public EContactType SideDoors
		{
			get { return mSideDoors; }
			set { mSideDoors = value; }
		} EContactType mSideDoors;

		[Id(2011)]
		[Level(3)]
		public EContactType RearDoor
		{
			get { return mRearDoor; }
			set { mRearDoor = value; }
		} EContactType mRearDoor;

		[Id(2012)]
		[Level(3)]
		public EContactType OilLevel
		{
			get { return mOilLevel; }
			set { mOilLevel = value; }
		} EContactType mOilLevel;

		/// <summary>
		/// Ids here do not follow declaration order (2019 sits between 2012 and 2013, and
		/// PumpServoReadyFB uses 2101), so the next Id cannot be read off the property above it.
		/// </summary>
		[Id(2019)]
		[Level(3)]
		public EContactType OilHighLevel
		{
			get { return mOilHighLevel; }
			set { mOilHighLevel = value; }
		} EContactType mOilHighLevel;

		[Id(2013)]
		[Level(3)]
		public EContactType OilTemperatureWorkingRange
		{
			get { return mOilTemperatureWorkingRange; }
			set { mOilTemperatureWorkingRange = value; }
		} EContactType mOilTemperatureWorkingRange;

		
		[Id(2014)]
		[Level(3)]
		public EContactType OilTemperatureFan
		{
			get { return mOilTemperatureFan; }
			set { mOilTemperatureFan = value; }
		} EContactType mOilTemperatureFan;


		[Id(2015)]
		[Level(3)]
		public EContactType OilFilter
		{
			get { return mOilFilter; }
			set { mOilFilter = value; }
		} EContactType mOilFilter;

		[Id(2016)]
		[Level(3)]
		public EContactType CrownUpLimit
		{
			get { return mCrownUpLimit; }
			set { mCrownUpLimit = value; }
		} EContactType mCrownUpLimit;

		[Id(2017)]
		[Level(3)]
		public EContactType CrownDownLimit
		{
			get { return mCrownDownLimit; }
			set { mCrownDownLimit = value; }
		} EContactType mCrownDownLimit;

		[Id(2018)]
		[Level(3)]
		public EContactType CrownLimit
		{
			get { return mCrownLimit; }
			set { mCrownLimit = value; }
		} EContactType mCrownLimit;

		[Id(2101)]
		[Level(3)]
		public EContactType PumpServoReadyFB
		{
			get { return mPumpServoReadyFB; }
			set { mPumpServoReadyFB = value; }
		} EContactType mPumpServoReadyFB;


		/// <summary>
		/// AutoMode through StepChange open a new group and form the block that Filter ties to the
		/// robot interface switch.
		/// </summary>
		[GroupSettings(1096)]
		[Id(2021)]
		[Level(3)]
		public EContactType AutoMode { get { return mAutoMode; } set { mAutoMode = value; } }
		EContactType mAutoMode;

		[Id(2022)]
		[Level(3)]
		public EContactType ProgramStart { get { return mProgramStart; } set { mProgramStart = value; } }
		EContactType mProgramStart;

		[Id(2023)]
		[Level(3)]
		public EContactType ProgramAbort { get { return mProgramAbort; } set { mProgramAbort = value; } }
		EContactType mProgramAbort;

		[Id(2024)]
		[Level(3)]
		public EContactType FastDownEnable { get { return mFastDownEnable; } set { mFastDownEnable = value; } }
		EContactType mFastDownEnable;

		[Id(2025)]
		[Level(3)]
		public EContactType ClampMoveEnable { get { return mClampMoveEnable; } set { mClampMoveEnable = value; } }
		EContactType mClampMoveEnable;

		[Id(2026)]
		[Level(3)]
		public EContactType LDPMoveEnable { get { return mLDPMoveEnable; } set { mLDPMoveEnable = value; } }
		EContactType mLDPMoveEnable;

		[Id(2027)]
		[Level(3)]
		public EContactType UDPMoveEnable { get { return mUDPMoveEnable; } set { mUDPMoveEnable = value; } }
		EContactType mUDPMoveEnable;

		[Id(2028)]
		[Level(3)]
		public EContactType StepChange { get { return mStepChange; } set { mStepChange = value; } }
		EContactType mStepChange;

		/// <summary>
		/// Builds a new two-item list on every call, so a caller can change the list it gets
		/// without affecting other callers.
		/// </summary>
		public static List<ESafetyContactType> GetEmergencyStopValues()
		{
			var values = new List<ESafetyContactType>() { ESafetyContactType.NO, ESafetyContactType.ControlBySafety };
			return values;
		}

		/// <summary>
		/// Compares the name against fixed sets in order and returns on the first match; any name
		/// not listed returns true. Example: with Safety On, CrawlSpeedInput, RobotMode and
		/// SideEnableOff give true, while SideDoors, LeftDoor, RightDoor and RearDoor all give
		/// false. With Safety Off and SideDoors set to Two, LeftDoor, RightDoor and RearDoor give
		/// true and SideDoors gives false.
		/// </summary>
		public bool Filter(string name)
		{
			// The sequencer options are read once here and reused by every branch below.
			var sq = EditSettings.General.SequencerOptions;
			bool Safety = sq.Safety == ESwitch.On;
			if (name == nameof(CrawlSpeedInput) || name == nameof(RobotMode) || name == nameof(SideEnableOff))
				return Safety;

			if (name == nameof(SideDoors))
				return !Safety && sq.SideDoors == ESideDoor.One;

			if (name == nameof(LeftDoor) || name == nameof(RightDoor))
				return !Safety && sq.SideDoors == ESideDoor.Two;

			if (name == nameof(RearDoor))
				return !Safety;

			// This input depends on the Y-axis machine type rather than on a sequencer option, and
			// shows only for Hydraulic machines.
			if (name == nameof(PumpONInput))
				return EditSettings.YAxisSettings.General.MachineType == EMachineType.Hydraulic;

			// The two crown-limit layouts exclude each other: TwoSwitch gives true for
			// CrownUpLimit and CrownDownLimit but false for CrownLimit, OneSwitch gives the
			// reverse, and any other value gives false for all three.
			if (name == nameof(CrownUpLimit)  || name == nameof(CrownDownLimit))
				return sq.CrownLimitSwitch == ESwitchTag.TwoSwitch;

			if (name == nameof(CrownLimit))
				return sq.CrownLimitSwitch == ESwitchTag.OneSwitch;

			if (name == nameof(PunchClampInput))
				return sq.PunchClamp == ESwitch.On;
			if (name == nameof(DieClampInput))
				return sq.DieClamp == ESwitch.On;
			// RobotInterface reads Off whenever MLib.AllowRobotInterface is false, so this whole
			// block is also false in that case, whatever value was stored.
			if (name == nameof(AutoMode) || name == nameof(ProgramStart) || name == nameof(ProgramAbort) || name == nameof(FastDownEnable) || name == nameof(ClampMoveEnable) || name == nameof(LDPMoveEnable) || name == nameof(UDPMoveEnable) || name == nameof(StepChange))
				return sq.RobotInterface == ESwitch.On;
			return true;
		}
	}

	/// <summary>
	/// Sequencer switches; DIInputConfig.Filter reads Safety, SideDoors, PunchClamp, DieClamp,
	/// CrownLimitSwitch and RobotInterface from here.
	/// </summary>
	public class SequencerOptions
	{
		[GroupSettings(2021)]
		[Id(1500)]
		[Level(3)]
		[Regen]
		public ESwitch Safety { get { return mSafety; } set { mSafety = value; } } ESwitch mSafety;
		[Id(1501)]
		[Level(3)]
		public ESideDoor SideDoors { get { return mSideDoors; } set { mSideDoors = value; } } ESideDoor mSideDoors;
		[Id(1502)]
		[Level(3)]
		public ESwitch PunchClamp { get { return mPunchClamp; } set { mPunchClamp = value; } } ESwitch mPunchClamp;
		[Id(1503)]
		[Level(3)]
		public ESwitch DieClamp { get { return mDieClamp; } set { mDieClamp = value; } } ESwitch mDieClamp;

		[Id(1504)]
		[Level(3)]
		public ESwitch Light { get { return mLight; } set { mLight = value; } } ESwitch mLight;

		[Id(1505)]
		[Level(3)]
		public ESwitch Cold { get { return mCold; } set { mCold = value; } } ESwitch mCold;


		[Id(1506)]
		[Level(3)]
		public ESwitchTag CrownLimitSwitch { get { return mCrownLimitSwitch; } set { mCrownLimitSwitch = value; } } ESwitchTag mCrownLimitSwitch;

		/// <summary>
		/// The getter masks the stored value: it reads Off while MLib.AllowRobotInterface is false,
		/// but the setter still stores the value, so that value comes back once the allowance turns
		/// true.
		/// </summary>
		[Id(1507)]
		[Level(3)]
		public ESwitch RobotInterface { get { return MLib.AllowRobotInterface ? mRobotInterface : ESwitch.Off; } set { mRobotInterface = value; } } ESwitch mRobotInterface;


		[Level(3)]
		public EModeVal EtherCATIO { get { return mEtherCATIO; } set { mEtherCATIO = value; } } EModeVal mEtherCATIO;

		[Id(1508)]
		[Level(3)]
		public ESwitch OilLubrication { get { return mOilLubrication; } set { mOilLubrication = value; } } ESwitch mOilLubrication;

		/// <summary>
		/// SideDoors shows only with Safety Off, which matches DIInputConfig, where the door inputs
		/// also need Safety Off.
		/// </summary>
		public bool Filter(string name)
		{
			if (name == nameof(SideDoors))
				return Safety == ESwitch.Off;
			if (name == nameof(RobotInterface))
				return MLib.AllowRobotInterface;
			return true;
		}
	}


	/// <summary>
	/// Read-only counters, backup options and maintenance commands.
	/// </summary>
	[PStatic]
	public class Maintenance
	{
		/// <summary>
		/// UpdateTime runs before the stored value is read. That value is read as TimeSpan ticks
		/// and rounded to three decimals; for example, 36,000,000,000 ticks equal 1.0 hour.
		/// </summary>
		[GroupSettings(1007)]
		[RangeAttribute(0, 100000)]
		[TimeInHours]
		public double Hours { get { PressBrake.RTMachine.UpdateTime(); return Math.Round(new TimeSpan(PLCMachine.sMachineONTime).TotalHours, 3); } }

		[RangeAttribute(0, 999999)]
		public int Strokes { get { return PgmManager.sStrokeCount; } }

		/// <summary>
		/// Uses the same tick conversion as Hours, applied to the pump's on-time.
		/// </summary>
		[RangeAttribute(0, 100000)]
		[TimeInHours]
		public double PumpONTime { get { PressBrake.RTMachine.UpdateTime(); return Math.Round(new TimeSpan(PLCMachine.sPumpONTime).TotalHours, 3); } }


		[GroupSettings(1008)]
		[Skip]
		public ESwitch AllowSWUpdate { get { return mAllowSWUpdate; } set { mAllowSWUpdate = value; } } ESwitch mAllowSWUpdate;

		[GroupSettings(1043)]
		[Level(3)]
		[Id(14)]
		public ESwitch EnduranceMode { get { return mEnduranceMode; } set { mEnduranceMode = value; } } ESwitch mEnduranceMode;

		[GroupSettings(1064)]
		[Level(3)]
		[Regen]
		public bool AllowAutoShutdown { get { return mAllowAutoShutdown; } set { mAllowAutoShutdown = value; } } bool mAllowAutoShutdown;

		/// <summary>
		/// Defaults to 60 within a range of 1 to 600. Filter shows it only while AllowAutoShutdown
		/// is true.
		/// </summary>
		[Level(3)]
		[Range(1, 600)]
		[TimeInS]
		public int ShutdownTimeout { get { return mShutdownTimeout; } set { mShutdownTimeout = value; } } int mShutdownTimeout = 60;

		/// <summary>
		/// The checkboxes from here through Materials pick what a backup covers. MachineSettings
		/// and PLCProgram start as true; the others start as false.
		/// </summary>
		[GroupSettings(1042)]
		[Skip]
		public bool PLCProgram { get { return mPLCProgram; } set { mPLCProgram = value; } } bool mPLCProgram = true;
		public bool MachineSettings { get { return mMachineSettings; } set { mMachineSettings = value; } } bool mMachineSettings = true;
		public bool BendingProgram { get { return mBendingProgram; } set { mBendingProgram = value; } } bool mBendingProgram;
		public bool BendToolInventory { get { return mBendToolInventory; } set { mBendToolInventory = value; } } bool mBendToolInventory;
		public bool CustomBendTools { get { return mCustomBendTools; } set { mCustomBendTools = value; } } bool mCustomBendTools;
		public bool Materials { get { return mMaterials; } set { mMaterials = value; } } bool mMaterials;
		/// <summary>
		/// Hides ShutdownTimeout while auto shutdown is off; every other name gives true.
		/// </summary>
		public bool Filter(string name)
		{
			if (name == nameof(ShutdownTimeout))
				return AllowAutoShutdown;
			return true;
		}
		[RACmd]
		public static void LockScreen()
		{
			var l = new RightAngle.LockScreen();
			l.Lock();
		}

		/// <summary>
		/// Zeroes the three static counters behind Hours, Strokes and PumpONTime, and only after
		/// the user answers yes.
		/// </summary>
		[RACmd]
		[Regen]
		[Level(2)]
		public static void Reset()
		{
			if (PromptBox.AskYesNo(EditSettings.It, X(538), false))
			{
				PLCMachine.sMachineONTime = 0;
				PgmManager.sStrokeCount = 0;
				PLCMachine.sPumpONTime = 0;
			}
		}

		/// <summary>
		/// Remembers the last folder chosen for saving, starting at DataMachineFolder. Each of the
		/// four backup and load commands keeps its own folder field like this one.
		/// </summary>
		[PStatic]
        static string sSaveBackUpFolder = RALib.DataMachineFolder;
		
        /// <summary>
        /// Passes the BackUpData flags to Backup.Save and shows the string it returns through
        /// Toast.Error.
        /// </summary>
        [RACmd]
		public void SaveBackUp()
		{
            var fileDlg = new FileOpenDlg(X(539), sSaveBackUpFolder, "", true, null);
			
			if(fileDlg.ShowDialog() == true)
			{
                sSaveBackUpFolder = fileDlg.SelectedFolder;
				Toast.Show(X(540));
                Toast.Error(RightAngle.Backup.Save(fileDlg.SelectedFolder, BackUpData));
			}
		}

        [PStatic]
        static string sLoadBackUpFolder = RALib.DataMachineFolder;
       
		/// <summary>
		/// Restores a .dat backup with the last argument of Load set to true, where LoadSettings
		/// passes false. The id returned by Load and any extra text s go to Reload.
		/// </summary>
		[RACmd]
        [Level(2)]
		public void LoadBackUp()
		{
			var fileDlg = new FileOpenDlg(X(541), sLoadBackUpFolder, "*.dat", false, null);
			if (fileDlg.ShowDialog() == true)
			{
                sLoadBackUpFolder = fileDlg.SelectedFolder;
				Toast.Show(X(542));
                var (msg, s) = RightAngle.Backup.Load(fileDlg.SelectedFile, BackUpData, out var id, true);
				Toast.Kill();
				// When s is not blank, it is added after a line break to the default success text.
				// reinitSettings is false here and true in LoadSettings.
				Reload(msg, false, id, string.IsNullOrWhiteSpace(s) ? X(553) : (X(678) + "\r\n" + s));
			}
		}

		[PStatic]
        static string sLoadBackUpSettingsFolder = RALib.DataMachineFolder;
        
        [RACmd]
        [Level(2)]
		public void LoadSettings()
		{
			var fileDlg = new FileOpenDlg(X(541), sLoadBackUpSettingsFolder, "*.dat", false, null);
			if (fileDlg.ShowDialog() == true)
			{
				sLoadBackUpSettingsFolder = fileDlg.SelectedFolder;
				Toast.Show(X(543));
				var (msg, s) = RightAngle.Backup.Load(fileDlg.SelectedFile, BackUpData, out var id, false);
				Toast.Kill();
				Reload(msg, true, id, string.IsNullOrWhiteSpace(s) ? X(554, id) : (X(679, id) + "\r\n" + s));
			}
		}

		/// <summary>
		/// Unlike the other folder fields, this one is internal, so code elsewhere in the assembly
		/// can read or set it.
		/// </summary>
		[PStatic]
        internal static string sLoadProgram = RALib.DataMachineFolder;

		/// <summary>
		/// Loads from a chosen folder rather than a file, and passes the current RALib.MachineID to
		/// Reload.
		/// </summary>
		[RACmd]
        [Level(2)]
        public static void LoadProgram()
		{
			var fileDlg = new FileOpenDlg(X(544), sLoadProgram, "", true, null);
			if (fileDlg.ShowDialog() == true)
			{
                sLoadProgram = fileDlg.SelectedFolder;
				Toast.Show(X(545));
				var msg = RightAngle.Backup.LoadPgm(fileDlg.SelectedFolder);
				Toast.Kill();
				Reload(msg, false, RALib.MachineID, X(555));
            }
        }

		[RACmd]
        [Level(2)]
		public static void License()
		{
			new License(EditSettings.It).ShowDialog();
		}

		/// <summary>
		/// A blank msg counts as success: it alerts with defaultMsg plus a closing line,
		/// reinitializes settings, leaves the editor without saving and restarts the main window,
		/// in that order. Any non-blank msg is only shown as an error, and the application keeps
		/// running unchanged.
		/// </summary>
		private static void Reload(string msg, bool reinitSettings, int machineId, string defaultMsg)
		{
			if (string.IsNullOrWhiteSpace(msg))
			{
				msg = defaultMsg;
				msg += $".\r\n{X(552)}";
				PromptBox.Alert(EditSettings.It, msg, true);
				MLib.ReInitSettings(reinitSettings);
				EditSettings.It.ExitWithoutSaving();
				RA.MainWin.Restart(true);
			}
            else
            {
				Toast.Error(msg);
            }
		}

		/// <summary>
		/// Starts from Default and ORs in one flag for each checked option. Example: with
		/// MachineSettings at its default true and BendingProgram and Materials checked, the result
		/// is Default | Program | Materials | MachineSettings.
		/// </summary>
		private EBackUpData BackUpData
		{
			get
			{
				var backUpData = EBackUpData.Default;
				if (BendingProgram)
					backUpData |= EBackUpData.Program;
				if (CustomBendTools)
					backUpData |= EBackUpData.CustomTools;
				if (Materials)
					backUpData |= EBackUpData.Materials;
				if(MachineSettings)
					backUpData |= EBackUpData.MachineSettings;
				if(BendToolInventory)
					backUpData |= EBackUpData.BendToolInventory;
                return backUpData;
			}
		}
	}
	
	/// <summary>
	/// Logging switches, retention limits and commands for log export and log location.
	/// </summary>
	[PStatic]
	public class Log
	{
		[PStatic]
        static string sSaveLogFolder = RALib.DataFolder;

		[GroupSettings(2017)]
		[Regen]
		[Level(3)]
		public ESwitch LogEvents { get { return mLogEvents; } set { mLogEvents = value; } } ESwitch mLogEvents = ESwitch.On;

		/// <summary>
		/// Defaults to 10 within a range of 2 to 60.
		/// </summary>
		[Range(2, 60)]
		[Level(3)]
		public int MaximumDays { get { return mMaximumDays; } set { mMaximumDays = value; } } int mMaximumDays = 10;

		/// <summary>
		/// The default of 10000 sits at the top of the allowed range.
		/// </summary>
		[Range(1,10000)]
		[Level(3)]
		[TimeInS]
		public int LogInterval { get { return mLogInterval; } set { mLogInterval = value; } } int mLogInterval = 10000;

		[GroupSettings(2018)]
		[Level(3)]
		public ESwitch Information { get { return mInformation; } set { mInformation = value; } } ESwitch mInformation;
		[Level(3)]
		public ESwitch BendData { get { return mBendData; } set { mBendData = value; } } ESwitch mBendData;

		[Level(3)]
		public ESwitch WarningMessage { get { return mWarningMessage; } set { mWarningMessage = value; } } ESwitch mWarningMessage;

		[Level(3)]
		public ESwitch ErrorMessage { get { return mErrorMessage; } set { mErrorMessage = value; } } ESwitch mErrorMessage = ESwitch.On;

		[Level(3)]
		[Regen]
		public ESwitch LogTrace { get { return mLogTrace; } set { mLogTrace = value; } } ESwitch mLogTrace;

		[Level(3)]
		[Range(1, 50)]
		public int TraceNoOfBends { get { return mTraceNoOfBends; } set { mTraceNoOfBends = value; } } int mTraceNoOfBends = 10;

		/// <summary>
		/// Defaults to a RightAngle folder under the local application data folder. ChangeLocation
		/// writes it through EditSettings.General.Log rather than through this instance.
		/// </summary>
		[Skip]
		public string LogDirectory { get { return mLogDirectory; } set { mLogDirectory = value; } } string mLogDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RightAngle");
		
		/// <summary>
		/// The whole save runs inside a try block, so any exception from the dialog, file creation
		/// or file reads ends in the catch and is shown as a toast.
		/// </summary>
		[RACmd]
        [Level(2)]
        public static void SaveLog()
		{
			try
			{
                var fileDlg = new FileOpenDlg(X(3004), sSaveLogFolder, "", true, null);
				
				if (fileDlg.ShowDialog() == true)
				{
					Toast.Show(X(690));
                    sSaveLogFolder = fileDlg.SelectedFolder;

					var zipDir = fileDlg.SelectedFolder;
					// The name combines machine name, BMC id and the current culture's short date,
					// passes the whole name through SanitizeFilename and adds ".log". Because
					// File.Create replaces an existing file, a second save on the same day
					// overwrites the first.
					var zipPath = Path.Combine(zipDir, RA.SanitizeFilename($"{MLib.General.Machine.MachineName}_{RALib.BMC.Id}_{DateTime.Now.ToShortDateString()}") + ".log");

					// PLog.SaveAll runs before any log file is read below.
					PLog.SaveAll();

					// leaveOpen is false, so disposing the archive also closes the file stream
					// that File.Create opened.
					using (var archive = new ZipArchive(File.Create(zipPath), ZipArchiveMode.Create, false))
					{
						// Walks only the immediate subfolders of Parameters.LogDirectory. Files
						// lying directly in that folder are not added, and each entry is prefixed
						// with its subfolder's name.
						var files = System.IO.Directory.GetDirectories(Parameters.LogDirectory);
						foreach (var file in files)
						{
							var f = System.IO.Directory.GetFiles(file);
							foreach(var v in f)
							{
								archive.AddEntry(Path.GetFileNameWithoutExtension(file) + "/" + Path.GetFileName(v), File.ReadAllBytes(v));
							}

							// A Trace subfolder is added one level deeper under its own prefix;
							// folders nested any further are not walked.
							var traceFile = Path.Combine(file, "Trace");
							if (Directory.Exists(traceFile))
							{
								var e = System.IO.Directory.GetFiles(traceFile);
								foreach (var v in e)
								{
									archive.AddEntry(Path.GetFileNameWithoutExtension(file) + "/Trace/" + Path.GetFileName(v), File.ReadAllBytes(v));
								}
							}
						}
					}

					// Success is reported through Toast.Error with fixed text and the archive
					// path.
					Toast.Error("Log file saved to " + zipPath);
				}
			}
			catch (Exception ex)
			{
				// If the exception occurs after File.Create, a partly written archive may remain
				// at zipPath.
				Toast.Error(X(648) + "\r\n" + ex.Message);
			}
		}
        /// <summary>
        /// Opens the folder dialog at the current LogDirectory and stores a new folder only when
        /// the dialog returns true.
        /// </summary>
        [RACmd]
        [Level(3)]
        public static void ChangeLocation()
		{
			var fileDlg = new FileOpenDlg(X(3005), EditSettings.General.Log.LogDirectory, "", true, null);
			
			if (fileDlg.ShowDialog() == true)
			{
				EditSettings.General.Log.LogDirectory = fileDlg.SelectedFolder;
			}
		}

		/// <summary>
		/// Entries that only matter when logging is on are hidden while LogEvents is off.
		/// TraceNoOfBends also needs LogTrace; for example, LogEvents On with LogTrace Off hides
		/// TraceNoOfBends but still shows LogTrace.
		/// </summary>
		public bool Filter(string name)
		{
			switch(name)
			{
				case nameof(SaveLog):
				case nameof(Information):
				case nameof(MaximumDays):
				case nameof(BendData):
				case nameof(LogTrace):
				case nameof(WarningMessage):
				case nameof(ErrorMessage):
					return LogEvents == ESwitch.On;
				case nameof(TraceNoOfBends):
					return (LogEvents == ESwitch.On && LogTrace == ESwitch.On);
				default: 
					return true;
			}
		}
	}

	/// <summary>
	/// Remote assistance switch and server details. All three carry Skip, and the two strings start
	/// as null.
	/// </summary>
	public class RemoteAssist
	{
		[GroupSettings(1009)]
		[Skip]
		public ESwitch AllowRemoteAssistant { get { return mAllowRemoteAssistant; } set { mAllowRemoteAssistant = value; } } ESwitch mAllowRemoteAssistant;

		[Skip]
		public string DefaultRemoteAssistantServer { get { return mDefaultRemoteAssistantServer; } set { mDefaultRemoteAssistantServer = value; } } string mDefaultRemoteAssistantServer;

		[Skip]
		public string DefaultRemoteAssistantPort { get { return mDefaultRemoteAssistantPort; } set { mDefaultRemoteAssistantPort = value; } } string mDefaultRemoteAssistantPort;

	}
}
