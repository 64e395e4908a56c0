/*
 * Reads a trimmed text file of bend-program lines and builds a PgmDirect with material settings,
 * tools and one StepDirect per bend line. Load creates the importer, and Parse sends each line to
 * a handler by its first character: '%' title, ':' header, ';' add-on axis assignment, 'N' bend.
 * Reading stops at the first line starting with 'M'. Order matters because state is shared across
 * lines: axis codes from ';' lines only affect later bends, and each bend starts as a clone of the
 * previous one, so values it leaves out carry over. Any exception discards the program and leaves
 * only the collected errors.
 */
using System.Collections.Immutable;
using System.IO;
using System.Text;
using Flux.API;

namespace PelbeRex;

internal class DLCImporter
{
	private PgmDirect? mPgm;
	private readonly string[] mLines;
	private readonly string mSrcFileName;
	private readonly Dictionary<string, string> mPunchMap;
	private readonly Dictionary<string, string> mDieMap;
	private readonly Dictionary<string, string> mMatlMap;

	private int mProgNo;
	private string? mProgName;
	/// <summary>
	/// Default axis codes. ';' lines replace them, and ParseBend compares them with the code it
	/// derives from each add-on axis word.
	/// </summary>
	private int mZ1Code = 3;
	private int mZ2Code = 4;
	private int mR1Code = 6;
	private int mR2Code = 7;
	private int mX2Code = 1;
	private BPunch? mPunch;
	private BDie? mDie;
	private BAdapter? mPunchHolder;
	private BAdapter? mDieHolder;

	/// <summary>
	/// Becomes true after the first bend's tools are handled. From then on, a tool that differs
	/// from the earlier one is reported as an error.
	/// </summary>
	private bool mSetupLoaded;
	private List<string> mErrors = [];
	private List<string> mWarnings = [];
	/// <summary>
	/// Template for the next bend, so unspecified fields inherit the previous step's values.
	/// </summary>
	private StepDirect? mLastStepLoaded;

	private DLCImporter(string fileName)
	{
		// Lines are trimmed so the prefix checks in Parse see the first non-space character.
		mLines = File.ReadAllLines(fileName).Select(a => a.Trim()).ToArray();
		mSrcFileName = fileName;
		var brake = RUtils.Brake;
		mPunchMap = brake.PunchMap;
		mDieMap = brake.DieMap;
		mMatlMap = brake.MatlMap;
	}

	/// <summary>
	/// Returns a null program when parsing failed. The error and warning lists come back already
	/// de-duplicated.
	/// </summary>
	public static (PgmDirect? pgm, IImmutableList<string> errors, IImmutableList<string> warnings) Load(string fileName)
	{
		DLCImporter importer = new(fileName);
		importer.Parse();
		return (importer.mPgm, importer.mErrors.ToImmutableArray(), importer.mWarnings.ToImmutableArray());
	}

	private void Parse()
	{
		try
		{
			mPgm = new PgmDirect(new Part());
			List<(int, StepDirect)> steps = [];
			foreach (var line in mLines)
			{
				// Lines with any other first character are ignored.
				if (line.StartsWith("%"))
					ParseTitle(line);
				else if (line.StartsWith(":"))
					ParseHeader(line);
				else if (line.StartsWith(";"))
					ParseAddOnAxis(line[1..]);
				else if (line.StartsWith("N"))
					steps.Add(ParseBend(line));
				else if (line.StartsWith("M"))
					break;
			}
			// Steps are collected in file order and then sorted by their N sequence number.
			// OrderBy is stable, so equal numbers keep file order.
			mPgm.Steps.AddRange(steps.OrderBy(a => a.Item1).Select(a => a.Item2));
			// Checked once after all bends, so these reflect the tools resolved for the last bend,
			// or their absence if no bend line was read.
			if (mPunch == null)
				mErrors.Add(StringExtensions.X(15));
			if (mDie == null)
				mErrors.Add(StringExtensions.X(16));

			mErrors = mErrors.Distinct().ToList();
			mWarnings = mWarnings.Distinct().ToList();
			mPgm.FileName = Path.Combine(Path.GetDirectoryName(mSrcFileName)!, $"{mProgName}.fx");
		}
		catch
		{
			mPgm = null;
			mErrors.Add(StringExtensions.X(590));
		}
	}

	private void ParseTitle(string title)
	{
		var word = title.Split(sSeparator).First();
		// For "%123 ..." the first word is "%123", and "123" goes to ToInt.
		mProgNo = word[1..].ToInt();
	}

	private void ParseHeader(string header)
	{
		// The first word without its ':' is the name. If it is blank, the name falls back to the
		// program number, so "%123" read earlier gives "X123".
		mProgName = header.Split(sSeparator).First()[1..];
		if (mProgName.IsBlank())
			mProgName = $"X{mProgNo}";

		double thickness = 0;
		int matlNo = 0;
		// The first word is also tokenised, under the key ":", which maps to Unknown and is
		// skipped.
		foreach (var token in GetValues(header))
		{
			switch (token.Kind)
			{
			case EToken.Thickness:
				thickness = token.Value.ToDouble();
				break;
			case EToken.MatlNo:
				matlNo = token.Value.ToInt();
				break;
			}
		}

		MatlSettings? ms = null;
		// The material number is looked up as a string. The material must equal the mapped name or
		// match one of its alternative names upper-cased. No map entry or no match falls back to
		// Steel.
		if (mMatlMap.TryGetValue(matlNo.ToString(), out var matlname))
		{
			var mtl = Material.All.FirstOrDefault(a => a.Name == matlname || a.AltNames.Select(b => b.ToUpper()).Contains(matlname.ToUpper())); //search for material name !
			if (mtl != null)
				ms = new MatlSettings(mtl.Name);
		}
		mPgm!.MtlSettings = ms ??
			new MatlSettings("Steel"); //default steel

		mPgm.MtlSettings.Thickness = thickness;
		mPgm.MtlSettings.ValidateAndChangeToolData(true);
	}

	private void ParseAddOnAxis(string input)
	{
		StringBuilder sb = new(input, input.Length * 2);
		// Spaces are inserted so packed pairs split into words. For example, "G12H1" becomes " G12
		// H1", giving code G12 with value "1", so mR1Code = 12 - 10 = 2.
		var line = sb.Replace("G", " G").Replace("H", " H").ToString();

		foreach (var token in GetValues(line))
		{
			var i = token.Value.ToInt();
			switch (i)
			{
			case 1:
			case 2:
				mR1Code = GetCode(token.Code);
				break;

			case 3:
				mR2Code = GetCode(token.Code);
				break;

			case 9:
				mZ1Code = GetCode(token.Code);
				break;

			case 10:
				mZ2Code = GetCode(token.Code);
				break;

			case 12:
				mX2Code = GetCode(token.Code);
				break;

			default:
				break;
			}
		}

		// Strips the 'G' and subtracts 10, so G15 gives 5.
		int GetCode(string code) => (code[1..].ToInt() - 10);
	}

	private (int seqNo, StepDirect step) ParseBend(string bendInfo)
	{
		StepDirect step = mLastStepLoaded?.Clone() as StepDirect ?? new StepDirect(mPgm);
		EBendKind bendKind = EBendKind.BottomStroke;
		// Without a V word, the previous step's gap between top dead centre and mute is kept.
		double openHeightFromMute = mLastStepLoaded != null ? mLastStepLoaded.ZTDC - mLastStepLoaded.ZCommutation : 0;
		int seqNo = 0;
		int punchNo = 0;
		int dieNo = 0;
		double radius = 0;
		// NaN marks an R axis that the line did not set, so R1 and R2 keep their inherited values.
		double r1 = double.NaN;
		double r2 = double.NaN;

		foreach (var token in GetValues(bendInfo))
		{
			// Every value is parsed both ways, whatever its kind, and each case picks the one it
			// needs.
			var d = token.Value.ToDouble();
			var i = token.Value.ToInt();
			switch (token.Kind)
			{
			case EToken.SeqNo:
				seqNo = i;
				break;
			case EToken.BendLength:
				step.BendLength = d;
				break;

			case EToken.Angle:
				step.Angle = Math.Abs(d);
				break;

			case EToken.X1:
				step.X1 = d;
				break;

			case EToken.Radius:
				radius = d;
				break;

			case EToken.Retraction:
				// A single U value sets the Y component of both retraction vectors.
				step.Retraction1 = step.Retraction2 = new Vector3(0, d, 0);
				break;

			case EToken.Repeat:
				step.Repeat = i;
				break;

			case EToken.PunchNo:
				punchNo = i;
				break;

			case EToken.DieNo:
				dieNo = i;
				break;

			case EToken.BendMethod:
				switch (i)
				{
				case 1:
					bendKind = EBendKind.Controlled;
					break;
				case 10:
					bendKind = EBendKind.BottomBend;
					break;
				case 11:
					bendKind = EBendKind.OpenAngle;
					break;
				default:
					bendKind = EBendKind.BottomStroke;
					break;
				}
				break;

			case EToken.YTarget:
				step.Y1Target = step.Y2Target = d;
				break;

			case EToken.AddOnAxis1:
			case EToken.AddOnAxis2:
			case EToken.AddOnAxis3:
			case EToken.AddOnAxis4:
			case EToken.AddOnAxis5:
			case EToken.AddOnAxis6:
			case EToken.AddOnAxis7:
			case EToken.AddOnAxis8:
			case EToken.AddOnAxis9:
			case EToken.AddOnAxis10:
			case EToken.AddOnAxis11:
			case EToken.AddOnAxis12:
				int ii = token.Code[1..].ToInt();
				// G70..G77 give 0..7, and G91..G94 give 91 - 90 + 7 = 8 up to 11. The first
				// matching code wins, checked in the order Z1, Z2, R1, R2, X2. Z values are
				// shifted by NCXCenter.
				int code = ii < 78 ? ii - 70 : ii - 90 + 7;
				if (mZ1Code == code)
					step.Z1 = d - RALib.BMC.NCXCenter;
				else if (mZ2Code == code)
					step.Z2 = d - RALib.BMC.NCXCenter;
				else if (mR1Code == code)
					r1 = d;
				else if (mR2Code == code)
					r2 = d;
				else if (mX2Code == code)
					step.X2 = d;
				break;

			case EToken.Decompression:
				step.ZRelease = d;
				break;

			case EToken.DecompressionSpeed:
				// Absolute speed becomes a percentage of the parameter. For example, 5 against a
				// parameter of 10 gives 50.
				step.VReleasePercent = d / Parameters.DecompressionSpeed * 100;
				break;

			case EToken.OpenHeightFromMute:
				openHeightFromMute = d;
				break;

			case EToken.Dwell:
				step.DwellTime = d;
				break;

			case EToken.BendSpeed:
				step.VBendPercent = d / Parameters.BendingSpeed * 100;
				break;

			case EToken.Mute:
				step.ZCommutation = d;
				break;

			case EToken.Safety:
				// Values above 2 also set stop-at-mute and drop by 3. For example, 4 gives stop
				// plus Tray, 2 gives FieldMuted without stop, and 3 gives Normal with stop.
				step.LSStopAtMute = i > 2;
				int safety = i > 2 ? i - 3 : i;
				step.LSMode = safety switch
				{
					1 => ELSMode.Tray,
					2 => ELSMode.FieldMuted,
					_ => ELSMode.Normal,
				};
				break;

			case EToken.BoxHeight:
				step.LSTrayHeight = d;
				break;

			case EToken.FootSwitch:
				step.LSStation = i switch
				{
					1 => ELSStation.Station2,
					2 => ELSStation.Station1and2,
					_ => ELSStation.Station1,
				};
				break;

			case EToken.StepChange:
				// Unlisted values, including absent-but-inherited cases set by the clone, keep
				// Delayed only when this word is present.
				step.StepChange2 = i switch
				{
					10 => Flux.API.EBGTransition.Immediate,
					11 => Flux.API.EBGTransition.ForwardImmediate,
					15 => Flux.API.EBGTransition.Disable,
					13 => Flux.API.EBGTransition.Stop,
					_ => Flux.API.EBGTransition.Delayed,
				};
				break;

			case EToken.StepDelay:
				step.BGStartDelay = d;
				break;

			default: break;
			}
		}
		// Tools are resolved on every bend, which is what lets PopulatePunchAndDie detect a tool
		// change between bends.
		PopulatePunchAndDie(punchNo, dieNo);

		step.Mounts = null;
		// Radius is applied only to bottom bends with a positive radius. A controlled bend drops
		// the Y targets to NaN and uses DirectY instead.
		if (bendKind == EBendKind.BottomBend)
		{
			if (radius > 0)
				step.Radius = radius;
		}
		else if (bendKind == EBendKind.Controlled)
		{
			step.DirectY = true;
			step.Y1Target = step.Y2Target = double.NaN;
		}

		// For example, mute 50 with V 20 gives ZTDC 70.
		step.ZTDC = step.ZCommutation + openHeightFromMute;
		if (!double.IsNaN(r1))
			step.R1 = r1 + step.DieHeight;
		if (!double.IsNaN(r2))
			step.R2 = r2 + step.DieHeight;

		mLastStepLoaded = step;
		return (seqNo, step);
	}

	private void PopulatePunchAndDie(int punchNo, int dieNo)
	{
		// Maps are keyed by the absolute tool number, and a negative number flips the tool. A
		// number missing from the map leaves the current tools unchanged.
		if (mPunchMap.TryGetValue(Math.Abs(punchNo).ToString(), out var punchname))
		{
			bool flip = punchNo < 0;
			// A mapped name may join several tools with '+', such as a punch and its adapter.
			var bToolsNames = GetTool(punchname);
			List<BTool> bToolsP = bToolsNames.NonNull().ToList();

			BPunch? punch = bToolsP.FirstOrDefault(a => a.Kind == BTool.EKind.Punch) as BPunch;
			BAdapter? ad = bToolsP.FirstOrDefault(a => a.Kind == BTool.EKind.PunchAdapter) as BAdapter;

			if (punch == null)
				mErrors.Add(StringExtensions.X(599, punchname.Split('+').First())); // Punch not found

			// The errors here repeat on every later bend, and Parse removes the duplicates.
			if (mSetupLoaded)
			{
				if (!Eq(punch, mPunch))
					mErrors.Add(StringExtensions.X(579));// Multiple punches not allowed
				if (!Eq(ad, mPunchHolder))
					mErrors.Add(StringExtensions.X(581)); //Multiple punch holders not allowed
				if (punchname.Contains('+') && ad == null)
					mErrors.Add(StringExtensions.X(583));//Can't Make same setup
			}

			mPunch = punch;
			mPunchHolder = ad;
			mPgm!.MtlSettings.Punch = punch;
			mPgm.MtlSettings.PunchHolder = ad;
			mPgm.MtlSettings.FlipPunch = flip;
			// The hints and the holder flip are set only for tools that were found.
			if (punch != null)
				mPgm.MtlSettings.PunchHint = EToolHint.Use;
			if (ad != null)
			{
				mPgm.MtlSettings.FlipPunchHolder = flip;
				mPgm.MtlSettings.PunchHolderHint = EToolHint.Use;
			}
		}

		if (mDieMap.TryGetValue(Math.Abs(dieNo).ToString(), out var dieName))
		{
			bool flip = dieNo < 0;
			var bToolsNames = GetTool(dieName);
			List<BTool> bToolsD = bToolsNames.NonNull().ToList();

			BDie? die = bToolsD.FirstOrDefault(a => a.Kind == BTool.EKind.Die) as BDie;
			BAdapter? ad = bToolsD.FirstOrDefault(a => a.Kind == BTool.EKind.DieAdapter) as BAdapter;

			if (die == null)
				mErrors.Add(StringExtensions.X(600, dieName.Split('+').First())); // Die not found
			if (mSetupLoaded)
			{
				if (!Eq(die, mDie))
					mErrors.Add(StringExtensions.X(580));//Multiple dies not allowed
				if (!Eq(ad, mDieHolder))
					mErrors.Add(StringExtensions.X(582)); //Multiple die holders not allowed
				if (dieName.Contains('+') && ad == null)
					mErrors.Add(StringExtensions.X(584));//Can't Make same setup
			}

			mDie = die;
			mDieHolder = ad;
			mPgm!.MtlSettings.Die = die;
			mPgm.MtlSettings.DieHolder = ad;
			mPgm.MtlSettings.FlipDie = flip;
			if (ad != null)
			{
				mPgm.MtlSettings.FlipDieHolder = flip;
				mPgm.MtlSettings.DieHolderHint = EToolHint.Use;
			}
		}
		// Set even when neither map matched, so comparisons start after the first bend regardless.
		mSetupLoaded = true;

		BTool?[] GetTool(string names)
		{
			// Each '+' part is matched by ShortName. Only when no part matches at all are all
			// parts retried by Name, so a partial ShortName match is never retried.
			var r = names.Split('+').Select(
				t => TLibrary.It.Tools.FirstOrDefault(
						a => a.ShortName.EqualsIC(t))).ToArray();
			if (r.All(a => a == null))
				r = names.Split('+')
					.Select(t => TLibrary.It.Tools.FirstOrDefault(
						a => a.Name.EqualsIC(t))).ToArray();
			return r;
		};

		// Two nulls count as equal and one null as different. Otherwise the tools are compared by
		// Guid.
		bool Eq(BTool? tool1, BTool? tool2)
		{
			if (tool1 != null && tool2 == null)
				return false;
			if (tool1 == null && tool2 != null)
				return false;
			if (tool1 == null)
				return true;

			return tool1.Guid == tool2!.Guid;
		}
	}

	/// <summary>
	/// Token kinds that sMap assigns to word keys. Keys not in sMap become Unknown, and the
	/// switches skip them.
	/// </summary>
	internal enum EToken
	{
		Thickness,
		MatlNo,
		AddOnAxis1,
		AddOnAxis2,
		AddOnAxis3,
		AddOnAxis4,
		AddOnAxis5,
		AddOnAxis6,
		AddOnAxis7,
		AddOnAxis8,
		AddOnAxis9,
		AddOnAxis10,
		AddOnAxis11,
		AddOnAxis12,
		SeqNo,
		BendLength,
		Angle,
		Z1,
		Z2,
		R1,
		R2,
		X1,
		X2,
		Retraction,
		Force,
		PunchNo,
		DieNo,
		BendMethod,
		Decompression,
		OpenHeightFromMute,
		DecompressionSpeed,
		OpeningSpeed,
		Dwell,
		Radius,
		BendSpeed,
		Mute,
		FootSwitch,
		Safety,
		StepChange,
		StepDelay,
		Repeat,
		Y2Correction,
		BoxHeight,
		YTarget,
		Unknown,
	}

	/// <summary>
	/// Splits on spaces. A word starting with G is keyed by the whole word and takes its value from
	/// the next word after its 'H', so "G27 H10" gives BendMethod "10". Any other word is keyed by
	/// its first letter, so "A90" gives Angle "90".
	/// </summary>
	private IEnumerable<Token> GetValues(string line)
	{
		var words = line.Split(sSeparator, StringSplitOptions.RemoveEmptyEntries);
		for (int i = 0; i < words.Length; i++)
		{
			var w = words[i];
			var c = w[0];
			if (c == 'G')
			{
				if (i == words.Length - 1)
					throw new InvalidDataException("Expected Hxxx");
				if (words[i + 1][0] != 'H')
					throw new InvalidDataException("H missing after Gxxx");
				yield return MakeToken(w, words[++i][1..]);
			}
			else
				yield return MakeToken(c.ToString(), w[1..]);
		}
	}

	private static readonly char[] sSeparator = [' '];

	/// <summary>
	/// Both G10..G21 and G70..G77 with G91..G94 map to the add-on axis kinds. ParseBend derives the
	/// axis code from the code text itself, not from the kind.
	/// </summary>
	private static readonly Dictionary<string, EToken> sMap = new()
	{
		["I"] = EToken.Thickness,
		["J"] = EToken.MatlNo,
		["G10"] = EToken.AddOnAxis1,
		["G11"] = EToken.AddOnAxis2,
		["G12"] = EToken.AddOnAxis3,
		["G13"] = EToken.AddOnAxis4,
		["G14"] = EToken.AddOnAxis5,
		["G15"] = EToken.AddOnAxis6,
		["G16"] = EToken.AddOnAxis7,
		["G17"] = EToken.AddOnAxis8,
		["G18"] = EToken.AddOnAxis9,
		["G19"] = EToken.AddOnAxis10,
		["G20"] = EToken.AddOnAxis11,
		["G21"] = EToken.AddOnAxis12,
		["N"] = EToken.SeqNo,
		["K"] = EToken.BendLength,
		["A"] = EToken.Angle,
		["X"] = EToken.X1,
		["U"] = EToken.Retraction,
		["D"] = EToken.Repeat,
		["B"] = EToken.Y2Correction,
		["P"] = EToken.Force,
		["W"] = EToken.DieNo,
		["T"] = EToken.PunchNo,
		["G27"] = EToken.BendMethod,
		["Q"] = EToken.Decompression,
		["G70"] = EToken.AddOnAxis1,
		["G71"] = EToken.AddOnAxis2,
		["G72"] = EToken.AddOnAxis3,
		["G73"] = EToken.AddOnAxis4,
		["G74"] = EToken.AddOnAxis5,
		["G75"] = EToken.AddOnAxis6,
		["G76"] = EToken.AddOnAxis7,
		["G77"] = EToken.AddOnAxis8,
		["G91"] = EToken.AddOnAxis9,
		["G92"] = EToken.AddOnAxis10,
		["G93"] = EToken.AddOnAxis11,
		["G94"] = EToken.AddOnAxis12,
		["G52"] = EToken.DecompressionSpeed,
		["V"] = EToken.OpenHeightFromMute,
		["G22"] = EToken.OpeningSpeed,
		["G4"] = EToken.Dwell,
		["G57"] = EToken.Radius,
		["G23"] = EToken.BendSpeed,
		["G234"] = EToken.Mute,
		["G250"] = EToken.Safety,
		["G275"] = EToken.BoxHeight,
		["G294"] = EToken.FootSwitch,
		["G31"] = EToken.StepChange,
		["G24"] = EToken.StepDelay,
		["Y"] = EToken.YTarget
	};

	/// <summary>
	/// EToken.Unknown is passed to SafeGet as the fallback kind.
	/// </summary>
	private static DLCImporter.Token MakeToken(string key, string value) => new(sMap.SafeGet(key, EToken.Unknown), key, value);

	/// <summary>
	/// Immutable kind, code and value triple. ToString gives a readable form such as "Angle:A=90".
	/// </summary>
	private class Token(EToken kind, string code, string value)
	{
		public readonly EToken Kind = kind;
		public readonly string Code = code;
		public readonly string Value = value;

		public override string ToString() => $"{Kind}:{Code}={Value}";
	}
}
