using Flux.API;
using Petrel;
using static RightAngle.RALib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RightAngle
{
	/// <summary>
	/// Flux bend program created from RA GUI program. Abstracts 3D and Flat programs so that RA logic can work with both of them using this interface.
	/// </summary>
	public abstract class BendProgram : ITraceInfo, IJob
	{
		private readonly bool mDirectPgm;
		private bool _checkedOut;
		private string _fileName;
		private string _name;
		protected MatlSettings mMaterialSettings;
		protected Part mPart;
		protected List<BendStep> mSteps;
		private List<string> mLoadErrors;

		/// <summary>
		/// Name for dictionary with trace data.
		/// </summary>
		private const string sTraceKey = "RA:TraceData";
		internal const string NextPgmKey = "raNextPgm";
		internal const string PgmLockKey = "raLockPgm";
		protected const string RABuildNo = nameof(RABuildNo);
		public const double NoMutePosition = double.NaN;

		private bool mDirty;

		public abstract int BuildNo { get; protected set; }
		public abstract BendMount[] Mounts { get; }
		public abstract string NextProgram { get; set; }

		public abstract BGSurfDef[] GetBGSurfaces(int nBG);
		[CopyToDirect]
		public abstract double ForceAdjust { get; set; }
		[CopyToDirect]
		public abstract double CrownAdjust { get; set; }
		[CopyToDirect]
		public abstract double Y1AdjustAngle { get; set; }
		[CopyToDirect]
		public abstract double Y2AdjustAngle { get; set; }
		[CopyToDirect]
		public abstract double Z1Adjust { get; set; }
		[CopyToDirect]
		public abstract double Z2Adjust { get; set; }
		[CopyToDirect]
		public abstract double X1Adjust { get; set; }
		[CopyToDirect]
		public abstract double X2Adjust { get; set; }
		[CopyToDirect]
		public abstract double R1Adjust { get; set; }
		[CopyToDirect]
		public abstract double R2Adjust { get; set; }

		/// <summary>
		/// Current number of completed parts. It is a reflection of df ram d2420.
		/// </summary>
		public abstract int QtyDone { get; set; }
		/// <summary>
		/// Part Qty Required: d 2427.
		/// </summary>
		public abstract int QtyNeeded { get; set; }
		public abstract void SetCurrentBend(int bendNo);

		public abstract BendProgram Clone();
		public abstract void SaveFlat(string fileName);

		protected BendProgram(Part prt, bool directPgm)
		{
			mPart = prt;
			mDirectPgm = directPgm;
		}

		#region Load program

		/// <summary>
		/// Loads program from file.
		/// </summary>
		/// <returns>The loaded program and a message for the user.
		/// A null program indicates an error while loading the program.</returns>
		public static (BendProgram program, string error) GetFromFile(string fileName, int option, bool downgrade = false)
		{
			try
			{
				return (GetFromFileImp(fileName, option), null);
			}
			catch (APIException ex)
			{
				// Only a forward-compatibility failure can be handled. Every other APIException
				// ends at the final return with neither a program nor a message.
				if (ex.Code == EResult.eForwardCompatability)
				{
					if (!downgrade)
						return (null, StringExtensions.X(710));

					// Execute downgrade request from the user
					var tempName = RA.DataFile("tempver.fx");
					// Look for Stepper in the FLUXSTEPPER folder, else use the local one
					var fluxPath = Environment.GetEnvironmentVariable("FLUXSTEPPER");
					// The assignment inside the condition swaps fluxPath to the full exe path in
					// FLUXSTEPPER. If the variable is missing or the exe is not there, the local
					// copy is used.
					if (fluxPath == null || !File.Exists(fluxPath = Path.Combine(fluxPath, "Flux.Stepper.exe")))
						fluxPath = RA.GetLocalFile("Flux.Stepper.exe");
					if (!File.Exists(fluxPath))
						return (null, StringExtensions.X(707));

					int exitCode;
					// The stepper gets the source file, the temp output file and the downgrade
					// option. A non-zero exit code counts as failure.
					RA.RunHiddenCommandLineApp(fluxPath, $"\"{fileName}\" \"{tempName}\" {(int)EStepOption.Downgrade}", out exitCode, null, null);
					if (exitCode != 0)
						return (null, StringExtensions.X(709, (int)EStepOption.Downgrade));
					// Load the downgraded file
					File.Copy(tempName, fileName, true);
					return (GetFromFileImp(fileName, option), StringExtensions.X(708));
				}
			}
			// Reached only after a caught APIException that is not a forward-compatibility error.
			return (null, null);
		}

		private static BendProgram GetFromFileImp(string fileName, int option)
		{
			using (var st = PgmSrc.Open(fileName))
			{
				if (st == null)
					return null;

				// Call API Part.Load to get an instance
				var prt = Part.LoadFX(st);

				// Direct programs save their status in MiscData
				prt.MiscData.TryGetValue("RDirectPgm", out var misc);
				// A direct program keeps its own object in MiscData under "RDirectPgm". It is
				// reused and given the newly loaded Part. Anything else is wrapped as a Pgm3D.
				BendProgram program = misc as PgmDirect;
				if (program == null)
					program = new Pgm3D(prt, fileName, option);
				else
					program.mPart = prt;

				// Each step runs its post-load hook before the program-level upgrade, and that
				// upgrade reads the steps.
				program.Steps.ForEach(a => a.RAPostLoad());
				program.RAPostLoad();
				// Setting FileName also clears the cached Name, so Name is worked out again from
				// the new path.
				program.FileName = fileName;
				return program;
			}
		}

		public static bool IsDirectPgm(Part part)
		{
			part.MiscData.TryGetValue("RDirectPgm", out var misc);
			return misc is PgmDirect;
		}

		#endregion

		#region Public properties and methods

		/// <summary>
		/// Number of bend steps.
		/// </summary>
		public int Count => mSteps.Count;

		/// <summary>
		/// Total number of bends in this program. A value different from <see cref="Count"/> indicates that the program has more bend steps
		/// than the number of bends performed in a single cycle. When this is the case choose a number of repetitions that multiplied by <see cref="Count"/> equals this value.
		/// <para/>For example: The program repeats a bend 6 times, but it has an extra bend after each 3 operations to adjust for air compensation.
		/// Each external bend step is an airbend, and there is an ABG step before the extra airbend.
		/// The Program has 8 steps (6 bends + 2 extra AC bends) but it is actually 3 runs of 2 bend steps.
		/// Here <see cref="TotalBendCount"/> is 6 but <see cref="Count"/> is 2.
		/// </summary>
		public virtual int TotalBendCount => Count;

		public virtual int MachineID => RALib.MachineID;

		public bool DirectPgm => mDirectPgm;

		public bool Checkout(ECheckoutReason reason)
		{
			// Remembers whether checkout worked, so Checkin only releases a program that this
			// instance actually checked out.
			return _checkedOut = PgmSrc.Checkout(FileName, reason);
		}

		public void Checkin()
		{
			if (_checkedOut)
			{
				PgmSrc.Checkin(FileName);
			}
		}

		/// <summary>
		/// Full file name of the program.
		/// </summary>
		public string FileName
		{
			get => _fileName;
			set
			{
				_fileName = value;
				_name = null;
			}
		}

		/// <summary>
		/// File name without path.
		/// </summary>
		public string Name
		{
			get => _name ?? (_name = PgmSrc.GetPartName(FileName));
			set => _name = value;
		}

		public virtual string MatlName => MtlSettings.Material.Name;
		/// <summary>
		/// Returns the current MtlSettings or a generic 'Steel' material. Don't cache! Hemming algo requires this property to return values from MatlSettings.Material at run-time.
		/// </summary>
		public MatlSettings MtlSettings
		{
			get => mMaterialSettings ?? (mMaterialSettings = new MatlSettings("Steel"));
			set => mMaterialSettings = value;
		}
		public Part Part => mPart;

		public List<BendStep> Steps => mSteps;

		public virtual double Thickness => MtlSettings.Thickness;

		public BendStep this[int n] => mSteps[n];

		/// <summary>
		/// Whether the next program in the sequence (<see cref="NextProgram"/>) is an existing file.
		/// </summary>
		public virtual bool IsNextProgramAvailable => NextProgram.IsFile();
		/// <summary>
		/// Whether the next program is available and this is the last setup of the job.
		/// </summary>
		public bool IsLinkPgmAvailable => IsNextProgramAvailable && (SetupChangeCount == 1 || SetupNo == SetupChangeCount - 1);
		/// <summary>
		/// Override this if your application can return to the previous program.
		/// </summary>
		public virtual bool IsPrevProgramAvailable => false;
		/// <summary>
		/// Setup number of this program within job sequence (0 means 1st).
		/// </summary>
		public virtual int SetupNo => 1;
		/// <summary>
		/// Number of setup changes in the whole job.
		/// </summary>
		public virtual int SetupChangeCount => 1;

		public void LockPgm() => IsLocked = true;
		public void UnLockPgm() => IsLocked = false;
		public bool IsLocked
		{
			// A missing key reads as unlocked. Only the exact value "1" means locked.
			get => mPart.Info.Dict.SafeGet(PgmLockKey) == "1";
			private set => mPart.Info.Dict[PgmLockKey] = value ? "1" : "0";
		}

		/// <summary>
		/// List of errors encountered while loading the program.
		/// </summary>
		public IEnumerable<string> LoadErrors => mLoadErrors ?? Enumerable.Empty<string>();
		private void AddLoadError(string error) => (mLoadErrors ?? (mLoadErrors = new List<string>())).Add(error);

		#endregion

		#region Trace data

		/// <summary>
		/// Trace data (a .ras file with material centering information).
		/// </summary>
		public bool HasTraceData => mPart.MiscData.ContainsKey(sTraceKey);

		/// <summary>
		/// Attach trace data to program. If not using BMF use PgmDirect interface to save to external file.
		/// </summary>
		public void AttachTraceData(byte[] data)
		{
			mPart.MiscData[sTraceKey] = data;
			mDirty = true;
		}

		/// <summary>
		/// Get trace data. If not using BMF use PgmDirect interface to load from external file.
		/// </summary>
		public byte[] GetTraceData() =>
			(byte[])mPart.MiscData.SafeGet(sTraceKey);

		#endregion

		#region ITraceInfo members

		public virtual void Save(string fileName)
		{
			// Note: Don't use Program.Checkout/Checkin here
			Part.Info.Dict[NextPgmKey] = NextProgram;
		}

		#endregion

		public virtual bool SameAs(BendProgram pgm)
		{
			// Unsaved trace data makes the program differ, even if every other value matches.
			return this.SameAs<BendProgram>(pgm) && !mDirty;
		}

		internal static bool sFirstRun = true;
		/// <summary>
		/// If tools have changed the job will need to get new bend parameters and bend angles from the controller. 
		/// </summary>
		/// <param name="considerFirstRun">First run is considered a change.</param>
		/// <param name="relaxed">If only punch length is affected by a tool change, no need to recalculate.</param>
		/// <returns>True if job was never run before or setup has changed. Call Petrel.Run methods in this case.</returns>
		public bool SetupChangedSinceLastRun(bool considerFirstRun = true, bool relaxed = false)
		{
			// First run counts as changed unless you say different
			if (sFirstRun && considerFirstRun)
			{
				sFirstRun = false;
				return true;
			}
			var (lastSetup, lastRunTool) = PgmSettings.LastRun;
			var lastMounts = lastRunTool;
			// Without a recorded last run, the setup always counts as changed.
			if (lastMounts == null)
				return true;
			try
			{
				// Only check punch and die tool
				if (relaxed)
				{
					// Punch tip position
					if (!DoubleExtensions.EQ(lastMounts.Where(a => a.Tool is BPunch).Min(a => a.MountPt.Z - a.Tool.Height), Mounts.Where(a => a.Tool is BPunch).Min(a => a.MountPt.Z - a.Tool.Height)))
						return true;
					if (!DoubleExtensions.EQ(lastMounts.Where(a => a.Tool is BDie).Max(a => a.MountPt.Z + a.Tool.Height), Mounts.Where(a => a.Tool is BDie).Max(a => a.MountPt.Z + a.Tool.Height)))
						return true;
					return false;
				}

				// Require same number of mounts
				var tools = Mounts?.ToList();
				if (tools == null || tools.Count != lastMounts.Length)
					return true;

				// Match a mount and either map or overlay same
				foreach (var mount in tools)
				{
					// Each current mount must have a similar mount in the last run. When there is
					// no last setup, or for a direct program, the relaxed similarity mode is used.
					// Duplicates are not paired one-to-one.
					var q = lastMounts.FirstOrDefault(a => a.IsSimilar(mount, mDirectPgm || lastSetup == null));
					if (q == null)
						return true;
				}
			}
			catch
			{
				// In case of exception return true
				return true;
			}
			return false;
		}

		/// <summary>
		/// Whether correction variables (Z1, Z2, X1, X2, R1, R2 ) are not zero or NaN (notime).
		/// </summary>
		public bool HasGaugeCorrections => AnyNumbers(Z1Adjust, Z2Adjust, X1Adjust, X2Adjust, R1Adjust, R2Adjust);
		/// <summary>
		/// Whether correction variables (angles and press compensations) are not zero or NaN (notime).
		/// </summary>
		public bool HasAngleCorrections => AnyNumbers(Y1AdjustAngle, Y2AdjustAngle, ForceAdjust, CrownAdjust);
		/// <summary>
		/// Whether correction variables (angles, press compensations, Z, X, R) are not zero or NaN (notime).
		/// </summary>
		public bool HasCorrections => HasGaugeCorrections || HasAngleCorrections;

		/// <summary>
		/// True when any value is neither NaN nor zero. With no values it is false.
		/// </summary>
		internal static bool AnyNumbers(params double[] val) => val.Any(a => !(a.IsNaN() || a.IsZero()));

		/// <summary>
		/// Called after the program file is opened or updated during normal use (this is not called during Stepper).
		/// </summary>
		private void RAPostLoad()
		{
			// Each block upgrades data saved before that build number. The blocks are not
			// exclusive: a program older than 106 passes through all three, in ascending order.
			if (BuildNo < 106)
			{
				// Builds before 106 stored the Y angle corrections with the opposite sign, so both
				// are negated once on load.
				Y1AdjustAngle = -Y1AdjustAngle;
				Y2AdjustAngle = -Y2AdjustAngle;
			}
			if (BuildNo < 109)
			{
				// Convert bg transitions
				var v = mSteps.Select(a => (a.StepChange, a.BGStartDelay)).ToArray();
				for (var i = 0; i < mSteps.Count; i++)
				{
					var step = v[i].StepChange;
					// Treats the step list as circular: for step 0 the previous step is the last
					// one, e.g. with 4 steps i=0 gives (0-1+4)%4 = 3. This only holds when Count
					// is above zero.
					var prev = mSteps[(i - 1 + Count) % Count];

					// Any StepChange not listed below falls back to ElevateStop, the same as Auto
					// and Delayed.
					Flux.API.EBGTransition bgt = Flux.API.EBGTransition.ElevateStop;
					switch (step)
					{
						// Convert step change fore/aft to BG transitions
						case EStepChange.Auto:
						case EStepChange.Delayed: bgt = Flux.API.EBGTransition.ElevateStop; break;
						case EStepChange.DownButton: bgt = Flux.API.EBGTransition.WaitAfterBend; break;
						case EStepChange.TDCExternal: bgt = Flux.API.EBGTransition.AfterCycle; break;
					}

					// The transition and delay of step i are stored on the step before it. Step
					// i's own values are left unchanged here.
					prev.StepChange2 = bgt;
					prev.BGStartDelay = v[i].BGStartDelay;
				}
			}
			if (BuildNo < 146)
			{
				// Re-center segmented punch in V-dies with non-default 'center adjustment'
				var badSteps = Steps.Where(a => a.Die != null && (a.BendType == EBendKind.Up || a.BendType == EBendKind.Down)).Where(a => a.HemmingType == EHemType.PunchHemming)
					.Where(a => a.Die.SplFlavor == BTool.ESplFlavor.eCornerSplit && !a.Die.Height.EQ(a.Die.SplParams[1]));

				if (badSteps.Any())
					AddLoadError(StringExtensions.X(670, string.Join(", ", badSteps.Select(a => a.StepNo + 1))));

				// Clears the Y1, Y2 and crown corrections on each affected step, after the user
				// has been told which steps they are. The error message lists them 1-based, e.g.
				// StepNo 0 is shown as 1.
				badSteps.ForEach(a => a.Y1Adjust = a.Y2Adjust = a.CrownAdjust = 0);
			}
		}
	}
}
