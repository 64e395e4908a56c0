using EnterpriseRA;
using Flux;
using Flux.API;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Controls = System.Windows.Controls;
using Environment = System.Environment;
using Point = System.Windows.Point;
using WinPath = System.Windows.Shapes.Path;

namespace RightAngle
{
	public static class RA
	{
		private const string KERNEL32 = "kernel32.dll";
		/// <summary>
		/// Degrees per radian.
		/// </summary>
		public const double Rad2Deg = 180.0 / Math.PI;


		[DllImport(KERNEL32)]
		internal static extern bool AllocConsole();

		[DllImport(KERNEL32)]
		internal static extern nint GetConsoleWindow();

		private static string mNetVersion;
		/// <summary> Returns the .Net Framework Version </summary>
		public static string NetVersion
		{
			get
			{
				if (mNetVersion == null)
				{
					// This default stands when the registry key or the Release value is missing,
					// or when reading throws.
					mNetVersion = "4.0";
					try
					{
						using (RegistryKey x = RegistryKey.OpenRemoteBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, ""))
						{
							using (RegistryKey ndpKey = x.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
							{
								string releaseKey = ndpKey?.GetValue("Release")?.ToString();
								if (releaseKey != null)
								{
									int iVer = releaseKey.ToInt(0);
									// The thresholds ascend, so every matching test overrides the
									// previous one and the highest match wins.
									if (iVer >= 378389)
										mNetVersion = "4.5";
									if (iVer >= 378675)
										mNetVersion = "4.5.1";
									if (iVer >= 379893)
										mNetVersion = "4.5.2";
									if (iVer >= 393295)
										mNetVersion = "4.6";
									if (iVer >= 394254)
										mNetVersion = "4.6.1";
									if (iVer >= 394802)
										mNetVersion = "4.6.2";
									if (iVer >= 460798)
										mNetVersion = "4.7";
									if (iVer >= 461308)
										mNetVersion = "4.7.1";
									if (iVer >= 461808)
										mNetVersion = "4.7.2";
									if (iVer >= 528040)
										mNetVersion = "4.8";
								}
							}
						}
					} catch (Exception ex)
					{
						OutL(ex.Message);
					}
				}

				return mNetVersion;
			}
		}


		private static bool? sDeveloperMC;
		public static bool DeveloperMC
		{
			get => sDeveloperMC ??= false;
		}

		public static bool GetEnvSwitch(string name)
		{
			string s = (Environment.GetEnvironmentVariable(name) ?? "").ToUpperInvariant();
			return s == "1" || s == "TRUE";
		}

		public static double DPIScale { get=> Sys.DPIScale; }

		private static int sBuildNo = -1;
		private static string sPLCVersion = "";
		private static string sOEMVersion = "";
		private static string sSmartCoreVersion = "";
		private static string sVDriveVersion = "";
		private static string sVersion;
		/// <summary> Returns the RightAngle version </summary>
		public static string Version
		{
			get
			{
				if (sVersion == null)
				{
					Version ver = typeof(RA).Assembly.GetName().Version;
					// Only the build and revision parts are shown. For example, build 123 with
					// revision 0 gives "123", and revision 4 gives "123.4".
					sVersion = string.Format(ver.Revision == 0 ? "{0}" : "{0}.{1}", ver.Build, ver.Revision);
				}

				return sVersion;
			}
		}

		public static int BuildNo
		{
			get
			{
				if (sBuildNo == -1)
				{
					Version ver = typeof(RA).Assembly.GetName().Version;
					sBuildNo = ver.Build;
				}

				return sBuildNo;
			}
		}

		/// <summary> Returns the PLC and OEM Versions </summary>
		public static string PLCAndOEMVersion
		{
			get
			{
				string s = PLCVersion;
				if (!OEMVersion.IsBlank())
					s = PLCVersion + " • " + OEMVersion;
				return s;
			}
		}
		/// <summary>
		/// Each of these properties re-queries the controller only while its own value is blank. A
		/// single query fills all four.
		/// </summary>
		public static string PLCVersion { get { if (sPLCVersion.IsBlank()) GetVersion(); return sPLCVersion; } }
		public static string OEMVersion { get { if (sOEMVersion.IsBlank()) GetVersion(); return sOEMVersion; } }
		public static string SmartCoreVersion { get { if (sSmartCoreVersion.IsBlank()) GetVersion(); return sSmartCoreVersion; } }
		public static string VDriveVersion { get { if (sVDriveVersion.IsBlank()) GetVersion(); return sVDriveVersion; } }

		private static void GetVersion()
		{
			if (MUtil.DemoMode)
			{
				sPLCVersion = "Demo v1.0";
				sOEMVersion = sSmartCoreVersion = "Demo";
				sVDriveVersion = "Demo";
				return;
			}

			DataComm.It.SendAndReceiveMessage(EMsgID.Version, Array.Empty<byte>(), out byte[] rply, CancellationToken.None);
			// On a missing or wrongly sized reply the cached strings stay blank, so every later
			// property access queries the controller again.
			if (rply == null || rply.Length != 512)
				return;

			List<byte> payload = rply.ToList();
			// The version reply is 512 bytes of zero-terminated ASCII fields starting at offsets
			// 0, 100, 200 and 300. The last field may span 212 bytes. A field with no terminator
			// inside its range leaves the cached value unchanged.
			int nullIndex = payload.IndexOf(0, 0, 100);
			if (nullIndex != -1)
				sSmartCoreVersion = Encoding.ASCII.GetString(rply, 0, nullIndex);
			nullIndex = payload.IndexOf(0, 100, 100);
			if (nullIndex != -1)
				sPLCVersion = Encoding.ASCII.GetString(rply, 100, nullIndex-100);
			nullIndex = payload.IndexOf(0, 200, 100);
			if (nullIndex != -1)
				sVDriveVersion = Encoding.ASCII.GetString(rply, 200, nullIndex-200);
			nullIndex = payload.IndexOf(0, 300, 212);
			if (nullIndex != -1)
				sOEMVersion = Encoding.ASCII.GetString(rply, 300, nullIndex-300);
		}

		public const double CompatiblePLCVersion = 2.27;
		/// <summary> Inveriiant culture </summary>
		public static CultureInfo InvariantCulture => sInvariantCulture ??= CultureInfo.InvariantCulture;
		private static CultureInfo sInvariantCulture;

		/// <summary> Inveriiant number format </summary>
		public static NumberFormatInfo InvariantFormat => sInvariantFormat ??= new NumberFormatInfo();
		private static NumberFormatInfo sInvariantFormat;

		/// <summary> Synchronization context, set onthe UI thread </summary>
		public static SynchronizationContext SyncContext { get=>sSynchronizationContext; set{sSynchronizationContext=value;} } 
		private static SynchronizationContext sSynchronizationContext;

		/// <summary> Testing or UI mode </summary>
		public static bool Testing { get=>sTesting; set{sTesting=value;} }
		private static bool sTesting;

		private static int mUIThread;
		/// <summary> 
		/// Thread ID of the UI thread, set when MainWin is assigned.
		/// </summary>
		public static int UIThreadID { get=>mUIThread; } 

		/// <summary> Separator placed between a file's base name and its numeric suffix </summary>
		public const string FileNameExtChar = "~";

		/// <summary> for compat -- in an ideal world, we would detect and fold 2d *then*</summary>
		/// <summary> compute the bend tooling, this is simply a convenience to do both </summary>
		public static (Pgm3D Pgm,string FileName) DoTooling(Part prt, MatlSettings settings, string fileName,
			bool usePartInfoName)
		{
			//	Note: settings are cloned in PartInfo.LoadFile, so no need to copy them (use directly)
			//	If we are yet to get a 3-D model go get it.
			if (prt.Model == null)
			{
				// This only runs when there is no model yet, so an existing 3-D model is reused as
				// it is.
				FoldTo3D(prt); //	Overwrite is false by default
			}

			prt.Flags |= Part.EFlags.NoRecord; //	Don't write to RABASE.XML
			prt.MakeBendTech(RALib.BMC, false);

			//	Initial Auto-Tool Selection, for us the bendTool does not depend on the punch and die heads,
			//	prepare the bend tool with the inventory (punches, dies and adapters) that would result from
			//	simply calling prt.BendSetTooling. Decorate the BendOp structs with suggestions on punch
			//	and die using the strings punch and die as offered by PartInfo.
			BendTech tech = prt.BendTech;
			// Resets the NC index both before and after tooling, so the selection starts and ends
			// from the same state.
			tech.SetNCIndex(-1);
			AutoTool(settings, tech, false);

			//	Now return the piece to a flat state, if that job is yet pending
			prt.UnfoldTo2D();

			//	Get the final program name in the program folder
			string fn = Path.ChangeExtension(Path.GetFileName(fileName),".fx");
			if(usePartInfoName && !prt.Info.Name.IsBlank())
				fn = prt.Info.Name + ".fx";
			// The output never overwrites an existing program. A taken name gets the next free
			// "~n" suffix.
			string fnOut = GenerateNextFilename(Path.Combine(RALib.ProgramFolder, fn)).fileName;

			//	Done to resolve ties between multiple “Bump”
			SetBumpCount(prt);

			//	Create xprg file and save to disk
			Pgm3D pgm = new(prt, fnOut, -1);
			pgm.MtlSettings = settings;
			pgm.Save(fnOut);

			return (pgm,fnOut);
		}

		/// <summary> Given a set of settings, auto-select punches, dies, adapters </summary>
		/// <param name="settings"> The material settings to use for auto-selection </param>
		/// <param name="tech"> The bend program to receive the tooling selection </param>
		/// <param name="keepSequence"> When true, request tech remains sequence locked </param>
		public static void AutoTool(MatlSettings settings, BendTech tech, bool keepSequence)
		{
            tech.NoGAPAdjust = true;
            const Flux.API.EDoFlags kFlags = Flux.API.EDoFlags.BendToolingEnsureStraightLegs;

            //	Maybe use the previously mounted setup, if any
            BendSetup[] setups = null;
            Flux.API.EDoFlags flags = kFlags;
            // The last run setup is reused only if one exists. Its Owner is re-pointed to this
            // program before the API sees it.
            if (settings.UseSetupMounted)
            {
                BendSetup prev = PgmSettings.LastRunSetup;
                if (prev != null)
                {
                    prev.Owner = tech;
                    setups = new BendSetup[] { prev };
                    flags |= Flux.API.EDoFlags.BendToolingUseSetups;
                }
            }

            //	For direct-program, inventory replaces the TLibrary.
            tech.Inventory = RA.GatherTools(settings, tech);
            tech.IsSequenceLocked = keepSequence;
            if (keepSequence)
                flags |= Flux.API.EDoFlags.BendToolingSequenceLocked;
            // Adding the extender and the final checks run afterward because they correct what the
            // API chose here.
            tech.DoBendTooling(flags, setups);
            tech.SetNCIndex(-1);

            //	Tray mode safty
            SetTrayMode(tech);

            //	Extender support (well, we should also require the selected punch to not fit the
            //	punch holder)
            AddExtender(settings, tech);

            //	Safty net is last to protect against tricks and turns of the RA-API
            CheckTools(settings, tech);
		}

        /// <summary>
        /// When adaptiers are requested as "force-use," the adapter holder is present and the op
        /// selected tooling actually requires the adapter, this actually adds the adapter.
        /// </summary>
        /// <param name="set"></param>
        /// <param name="tech"></param>
        private static void AddExtender(MatlSettings set, BendTech tech)
        {
            // Nothing to do unless at least one holder is forced.
            if (set.PunchHolderHint != EToolHint.ForceUse && set.DieHolderHint != EToolHint.ForceUse)
                return;

            foreach (BendSetup setup in tech.Setups)
            {
                //	There is always an op for the setup
                BendOp op = tech.Ops.Where(a => a.SetupNo == setup.Index).FirstOrDefault();
                if (op == null)
                    continue;

                //	Punch holder
                if (set.PunchHolderHint == EToolHint.ForceUse && set.PunchHolder != null &&
                    set.PunchHolder.IsExtender)
                {
                    // Only mounts at Z zero, the base of each head stack, are compared with the
                    // forced holder. Adapters stacked above are not.
                    var ds = setup.Mounts.Where(a => a.IsUpper).Where(a => a.MountPt.Z.IsZero());
                    // The holder is inserted under every base mount, but only when one of them
                    // differs from the forced holder. A stack that already uses it is left as it
                    // is.
                    if (ds.Any(a => !a.Tool.IsSame(set.PunchHolder)))
                        ds.ForEach(a => AddMount(op, set.PunchHolder, a));
                }

                //	Die holder
                if (set.DieHolderHint == EToolHint.ForceUse && set.DieHolder != null && set.DieHolder.IsExtender)
                {
                    var ds = setup.Mounts.Where(a => !a.IsUpper).Where(a => a.MountPt.Z.IsZero());
                    if (ds.Any(a => !a.Tool.IsSame(set.DieHolder)))
                        ds.ForEach(a => AddMount(op, set.DieHolder, a));
                }

                //	Restore lack-of selections
                op.Setup.DeSelectAll();
            }
        }

        /// <summary>
        /// This is the final protection against assorted problems that can arrise from adapter
        /// square pole spin angle options allowing middle slots, from the API closing gaps between
        /// upper and lower and adapters, et cetera
        /// </summary>
        /// <param name="set"></param>
        /// <param name="tech"></param>
        private static void CheckTools(MatlSettings set, BendTech tech)
        {
			//	Check that we used the chosen punch
			foreach (BendSetup setup in tech.Setups)
			{
                bool removeUp = false;
                bool removeDwn = false;
				foreach (BendMount mount in setup.Mounts)
				{
					// A forced punch or die that differs from the mounted one clears that whole
					// side of the setup rather than swapping the tool.
					if (mount.Tool is BPunch punch && set.PunchHint == EToolHint.ForceUse && !set.Punch.IsSame(punch))
						removeUp = true;
					if (mount.Tool is BDie die && set.DieHint == EToolHint.ForceUse && !set.Die.IsSame(die))
						removeDwn = true;
					if (mount.Tool is BAdapter holder)
					{
						// Only the base adapter is checked against the forced holder. Intermediate
						// adapters higher in the stack are allowed.
						if (mount.MountPt.Z.EQ(0))
						{
							if(holder.IsUpper)
							{
                                removeUp |= set.PunchHolderHint == EToolHint.ForceUse && !set.PunchHolder.IsSame(holder);
                                removeUp |= set.PunchHolderHint == EToolHint.ForceNone;
                            }
                            else
                            {
                                removeDwn |= set.DieHolderHint == EToolHint.ForceUse && !set.DieHolder.IsSame(holder);
                                removeDwn |= set.DieHolderHint == EToolHint.ForceNone;
                            }
                        }
					}
				}
				// A forced holder also requires at least one adapter on that side. Otherwise that
				// side is emptied.
				removeUp |= set.PunchHolderHint == EToolHint.ForceUse && setup.Mounts.None(a => a.Tool is BAdapter ax && ax.IsUpper);
                removeDwn |= set.DieHolderHint == EToolHint.ForceUse && setup.Mounts.None(a => a.Tool is BAdapter ax && !ax.IsUpper);
                if (removeUp)
                    setup.Mounts.Where(a => a.IsUpper).ForEach(a => a.Remove());
                if (removeDwn)
                    setup.Mounts.Where(a => !a.IsUpper).ForEach(a => a.Remove());
            }
		}


		internal static BToolList GatherTools(MatlSettings set, BendTech tech)
		{
			BToolList tl = new();
			MatlSettings settings = set;
			TLibrary library = TLibrary.It;
			switch (settings.PunchHint)
			{
				// Auto clears suggestions and Use keeps any existing suggestion. Both offer the
				// whole punch inventory. ForceUse overwrites every suggestion and offers only the
				// chosen punch.
				case EToolHint.Auto:
                    tech.Ops.ForEach(a=>a.SuggestedPunch=null);
					library.InventoryTools.Where(a => a.Kind == BTool.EKind.Punch).ForEach(a => tl.Add(a));
					break;
                case EToolHint.Use:
                    tech.Ops.ForEach(a => a.SuggestedPunch ??= settings.Punch?.Name);
                    library.InventoryTools.Where(a => a.Kind == BTool.EKind.Punch).ForEach(a => tl.Add(a));
                    break;
                case EToolHint.ForceUse:
					tech.Ops.ForEach(a => a.SuggestedPunch = settings.Punch?.Name);
					tl.Add(settings.Punch);
					break;
			}

            switch (settings.DieHint)
            {
                case EToolHint.Auto:
                    tech.Ops.ForEach(a => a.SuggestedDie = null);
                    library.InventoryTools.Where(a => a.Kind == BTool.EKind.Die).ForEach(a => tl.Add(a));
                    break;
                case EToolHint.Use:
                    tech.Ops.ForEach(a => a.SuggestedDie ??= settings.Die?.Name);
                    library.InventoryTools.Where(a => a.Kind == BTool.EKind.Die).ForEach(a => tl.Add(a));
                    break;
				case EToolHint.ForceUse:
					tech.Ops.ForEach(a => a.SuggestedDie = settings.Die?.Name);
                    tl.Add(settings.Die);
                    break;

            }

			switch (settings.PunchHolderHint)
			{
				// For holders, None, Auto and Use behave alike. They clear the hint and offer
				// every inventory holder of that kind.
				case EToolHint.None:
				case EToolHint.Auto:
				case EToolHint.Use:
                    tech.Ops.ForEach(a => a.PunchHolderHint = null);
                    library.InventoryTools.Where(a => a.Kind == BTool.EKind.PunchHolder).ForEach(a => tl.Add(a));
					break;

                case EToolHint.ForceUse:
					if (settings.PunchHolder != null)
					{
						tl.Add(settings.PunchHolder);		//	Should occur anyway, just....
						// If a forced extender cannot hold the forced punch directly, intermediate
						// holders that fit between the two are offered. The op hint is then left
						// unset so the API can choose among them.
						if(settings.PunchHolder.IsExtender && 
							settings.PunchHint==EToolHint.ForceUse && 
							settings.Punch!=null &&!settings.PunchHolder.CanHold(settings.Punch))
						{
							library.InventoryPunchHolders.Where(
								a=>settings.PunchHolder.CanHold(a)&&a.CanHold(settings.Punch)).ForEach(a=>tl.Add(a));
						}
						else
						{
							tech.Ops.ForEach(a => a.PunchHolderHint = settings.PunchHolder.Name);
						}
					}
                    break;
                // ForceNone clears the hint and adds no holders at all. CheckTools later strips
                // any base adapter on that side.
                case EToolHint.ForceNone:
                    tech.Ops.ForEach(a => a.PunchHolderHint = null);
                    break;
            }

            switch (settings.DieHolderHint)
            {
                case EToolHint.None:
                case EToolHint.Auto:
                case EToolHint.Use:
                    tech.Ops.ForEach(a => a.DieHolderHint = null);
                    library.InventoryTools.Where(a => a.Kind == BTool.EKind.DieHolder).ForEach(a => tl.Add(a));
                    break;
                case EToolHint.ForceUse:
                    if (settings.DieHolder != null)
                    {
                        tl.Add(settings.DieHolder);
                        if (settings.DieHolder.IsExtender &&
                            settings.DieHint == EToolHint.ForceUse &&
                            settings.Die != null && !settings.DieHolder.CanHold(settings.Die))
                        {
                            library.InventoryDieHolders.Where(
                                a => settings.DieHolder.CanHold(a) && a.CanHold(settings.Die)).ForEach(a => tl.Add(a));
                        }
                        else
                        {
                            tech.Ops.ForEach(a => a.DieHolderHint = settings.DieHolder.Name);
                        }
                    }
                    break;
                case EToolHint.ForceNone:
                    tech.Ops.ForEach(a => a.DieHolderHint = null);
                    break;
            }

            return tl;
		}

		/// <summary>
		/// Replaces the given mount with an adapter and the given tool and shortly thereafter calls the
		/// API AutoPlaceBg
		/// </summary>
		/// <param name="op"> The operation driving the head stack </param>
		/// <param name="tool"> The tool to add </param>
		/// <param name="oldMnt"> The previously selected tool (maybe none) </param>
		/// <returns> The 'tool' mount added to the package, or null if none could be added </returns>
		public static BendMount AddMount(BendOp op, BTool tool, BendMount oldMnt)
		{
			//	First remove the old thing [if any] and add an adapter to the head pool
			BTool.EKind kind = tool.Kind;
			BendMount mnt;
			// Punches and dies get a fresh mount. Any other tool is an adapter inserted at the old
			// mount, so oldMnt must not be null in that case.
			if (kind == BTool.EKind.Punch || kind == BTool.EKind.Die)
				mnt = op.Setup.AddMount(kind,op);
			else
				mnt = oldMnt.AddAdapter(null);
			if (mnt == null)
				return null;
			// Everything is deselected so the replacement acts only on the new mount.
			op.Setup.Mounts.ForEach(a=>a.IsSelected=false);
			mnt = ChangeMount(op, mnt, tool);

			//  Since the bending stack has changed or at least can change w.r.t. eg lengths
			//  & backgauge finger count & location it's really crucial that we automatically
			//  re-fit the backgauge whenever we insert something.
			op.Tech.Ops.Where(a => (a.State & (EBendOpState.FitStartedDropBgOut | EBendOpState.FitExiting)) != 0).ForEach(a => a.AutoPlaceBG());

			return mnt;
		}


		/// <summary>
		/// Replaces the given mount with the new tool, using the usable inventory adapters
		/// </summary>
		/// <param name="op"> The operation driving the head stack </param>
		/// <param name="oldMount"> The mount to replace </param>
		/// <param name="newTool"> The tool to add </param>
		/// <returns> The first new mount added to the package, or null </returns>
		public static BendMount ChangeMount(BendOp op, BendMount oldMount, BTool newTool)
		{
			List<BendMount> newMnts = new();
			// The rest of the old mount's stack is handed over for removal, so the replacement
			// rebuilds the whole stack.
			BendMount[] trash = oldMount.ToolStack.Where(a => a != oldMount).ToArray();
			List<BAdapter> adapters = TLibrary.It.InventoryTools.OfType<BAdapter>()
				.Where(a => RALib.BMC.CanUse(a)).ToList();
			op.Setup.ReplaceTools(new BendMount[] { oldMount }, adapters, newMnts, trash,
				new Dictionary<BendMount, Point3>(), newTool);

			return newMnts.FirstOrDefault();
		}

		/// <summary> Fold a 2D model to 3D, optional 'overwrite'</summary>
		/// <returns> API.EResult.OK or the exception type </returns>
		public static EResult FoldTo3D(Part prt, bool overwrite=false)
		{
			try {
			prt.FoldTo3D(overwrite);
			} catch(APIException x) {return x.Code;}
			return EResult.OK;
		}

		/// <summary> Returns the first profile found among the polylines of a 2D geometry file </summary>
		public static Profile ImportProfile(string fileName)
		{
			Part prt = Part.Load(fileName);
			foreach (Pline pl in prt.Dwg.Entities.OfType<E2Pline>().Select(a => a.Pline))
			{
				Profile pr = pl.ToProfile();
				if (pr != null)
					return pr;
			}
			// Null when no polyline converts to a profile.
			return null;
		}

		/// <summary> Converts a 3-D model to a 2-D model and overwrite the existing on - disk </summary>
		public static EResult SheetMetalize(Part prt, bool overwrite = false)
		{
			try {
				prt.SheetMetalize(overwrite);
			} catch(APIException x) {return x.Code;}
			return EResult.OK;
		}


		/// <summary> Returns true if an unsupported feature of the license is returned </summary>
		public static bool Lite => !Permit.IsFeatureValid(EFeature.Press) || MUtil.RALite;
		public static string LicenseFile
		{
			get
			{
				string fn = DataFile("rightangle.db");
				// A license file in the data folder wins. Otherwise the per-user local application
				// data folder is created on demand and used.
				if (File.Exists(fn))
					return fn;
				string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
				path = Path.Combine(path, "RightAngle");
				if (!Directory.Exists(path))
					Directory.CreateDirectory(path);
				return Path.Combine(path, "rightangle.db");
			}
		}

        /// <summary>
        /// Bump programs use the en entity 2d data element for the count. We land here when creating
        /// a new bump by using ValueR1 InCons. Unfortunaely, this didn't include tie-break functionality. 
        /// </summary>
        /// <param name="prt"></param>
        private static void SetBumpCount(Part prt)
        {
            if (prt.Dwg != null)
            {
                IEnumerable<BendOp> ds = prt.BendTech.Ops.Where(a => a.IsBumping);
                foreach (BendOp bump in ds)
                {
                    // Each bump takes its count from the first bendline it references. Bumps
                    // without a matching bendline keep their current count.
                    E2Bendline bl = prt.Dwg.Entities.OfType<E2Bendline>().FirstOrDefault(a => bump.BendLineUIDs.Contains(a.UID));
                    if (bl != null)
                        bump.BumpStepCount = (int)bl.BumpCount;
                }
            }
        }

        public static void SetTrayMode(BendTech tech)
        {
            //	Tray mode safty
            bool ShouldStopAtMute(EBendSafety safety) => safety.ToString().EndsWithIC("Stop");

            foreach (BendOp op in tech.Ops)
            {
                // With safety off every op gets BoxFrontier. With safety on, ops without a box
                // height get Default.
                EBendSafety safety = Parameters.SafetyMode == ELSMode.FieldMuted ? EBendSafety.BoxFrontier : EBendSafety.Default;
                if (Parameters.SafetyMode != ELSMode.FieldMuted && !op.BoxHeight.IsZero())
                {
                    EBendSafety was = op.Settings.BendSafetyMethod;
                    // Only a box height switches to tray mode. The stop-versus-mute choice follows
                    // the name of the previous method, so a method ending in "Stop" stays a stop.
                    safety = ShouldStopAtMute(was) ? EBendSafety.TrayModeFrontierStop : EBendSafety.TrayModeFrontierMute;
                }

                op.Settings.BendSafetyMethod=safety;
            }
        }

		#region	Material Settings UI Operations

		internal static (bool clicked, bool locked, bool ltheight, bool bendDeduction) RunSettingsPage(
			RDialog parent, BendProgram pgm)
        {
			bool didRun = false;
			bool ltheight = false;
            bool fctooling = false;
            bool bendDeduction = false;
            // The old lower tool height and bend deductions are captured before the dialog, so
            // changes can be measured against them.
            double lth = pgm.MtlSettings.LowerToolHeight;
            double[] xd = pgm.Steps.Select(a => a.BendDeduction).ToArray();
            if (PgmSettings.Run(parent, pgm.MtlSettings, pgm.Thickness, 
							PgmSettings.EMode.DirectPgm, !pgm.IsLocked))
			{
				//	Apply machine setup changes noted on the Manage Tooling page
				didRun = true;
				pgm.MtlSettings=PgmSettings.MatlSettings;
				PressBrake bInfo = RUtils.Brake;
				if (!pgm.MtlSettings.LowerToolHeight.EQ(lth))
				{
					ltheight = true;

					//	LTH changed, so shift the R axes of all steps by the same amount
					pgm.Steps.ForEach(a => {
						// All R axes shift by the tool height change. For example, a height change
						// from 100 to 102 moves R1 from 50 to 52, clamped to axis limits. Linked
						// axes copy R1.
						double delta = pgm.MtlSettings.LowerToolHeight - lth;
						a.R1 = (a.R1 + delta).Clamp(bInfo.R1.MinPos, bInfo.R1.MaxPos);
						if (bInfo.RTogether)
						{
							a.R2 = a.R1;
						}
						else
						{
							a.R2 = (a.R2 + delta).Clamp(bInfo.R2.MinPos, bInfo.R2.MaxPos);
						}
					});
					MsgDisplay.ShowErrorBriefly(StringExtensions.X(104));
				}

				//	If keeping HT, adjust BD through LH (usually means reposition)
				if (Parameters.KeepFlangeHeight)
				{
					for (int i = 0; i < pgm.Count; i++)
					{
						BendStep st = pgm[i];
						double bd = st.BendDeduction;
						if (!bd.EQ(xd[i]))
						{
							bendDeduction = true;
							//	The backgauge shifts by half the change in bend deduction
							double delta = (bd - xd[i]) / 2;
							st.X1 = (st.X1 - delta).Clamp(bInfo.X1.MinPos, bInfo.X1.MaxPos);
							if (bInfo.XTogether)
							{
								st.X2 = st.X1;
							}
							else
							{
								st.X2 = (st.X2 - delta).Clamp(bInfo.X2.MinPos, bInfo.X2.MaxPos);
							}
						}
					}
					if(bendDeduction)
						MsgDisplay.ShowErrorBriefly(StringExtensions.X(3007, "X"));
				}
				else
				{
					double[] bds = pgm.Steps.Select(a => a.BendDeduction).ToArray();
					for (int i = 0; i < pgm.Count; i++)
					{
						BendStep st = pgm[i];
						if (!bds[i].EQ(xd[i]))
						{
							fctooling = true;
							// Without keeping flange height, the flange height absorbs the same
							// half change instead, and the X axes are left alone.
							st.FlangeHeight-=(bds[i] - xd[i]) / 2;
						}
					}
				}
			}
			return (didRun, ltheight, fctooling, bendDeduction);
        }

		/// <summary> A checkout with an attempt error.Show </summary>
		public static bool CanCheckOut(BendProgram pgm, ECheckoutReason reason, int errorStrId)
        {
			bool can = pgm.Checkout(reason);
			if (!can)
				Toast.Error(StringExtensions.X(errorStrId));
			return can;
		}

		#endregion

		#region Static Class Operations

		/// <summary> Refreshes all stat* values in the system </summary>
		public static void RefreshConfig()
        {
			Settings.RefreshConfig();
			TLibrary.It.Reload();
			BendMaterial.Reload();
        }

		/// <summary> Force value between min and max. NaN is always replaced with min </summary>
		public static void ClampMin<T>(ref T value, T min, T max)
			where T : IComparable
		{
            // Max is tested first and min last, so if min exceeds max the result is min.
            if (value.CompareTo(max) > 0)
                value = max;
            if (value.CompareTo(min) < 0)
                value = min;
        }

        /// <summary> Returns the path to the data folder plus "fileName"</summary>
        public static string DataFile(string fileName) => Path.Combine(RALib.DataFolder, fileName);

		/// <summary> Returns a white path arrow </summary>
		public static WinPath GetArrow(EDir dir, double width, double height)
		{
			Pline pl = new();
			// The chevron points up by default. The other directions rotate it about its own
			// center.
			pl.Add(new Point2(2, height - 2)).Add(new Point2(width / 2, 2));
			pl.Add(new Point2(width - 2, height - 2));

			Point2 mid = pl.Bound.MidPoint();
			switch (dir)
			{
				case EDir.Down:
					pl.Xform(Matrix2.Rotation(mid, Math.PI));
					break;
				case EDir.Left:
					pl.Xform(Matrix2.Rotation(mid, -Math.PI / 2));
					break;
				case EDir.Right:
					pl.Xform(Matrix2.Rotation(mid, Math.PI / 2));
					break;
			}
			// Shifted so its bounding box starts at the origin, whatever rotation was applied.
			pl.Xform(Matrix2.Translation(-pl.Bound.XMin, -pl.Bound.YMin));

			return new System.Windows.Shapes.Path() { StrokeThickness = 4, Stroke = RBrushes.ArrowBgrd, 
				StrokeDashCap = PenLineCap.Triangle, Data = pl.ToGeometry() };
		}


		/// <summary> When chosing a 2d drawing, determines the angle then K and R </summary>
		public static void UpdateBendRadiusAndKFactor(Part part, bool sourceFrom2D,MatlSettings settings)
		{
			if (sourceFrom2D)
			{
				if (part.Dwg == null)
					return;
				foreach (E2Bendline bl in part.Dwg.Entities.OfType<E2Bendline>())
				{
					(bl.Radius, bl.KFactor) = GetRadiusAndKFactor(settings, Math.Abs(bl.InteriorAngle));
				}
			}
			else
			{
				if (part.Model == null)
					return;
				// The 2-D drawing is dropped so that UnfoldTo2D below rebuilds it from the updated
				// model.
				part.Dwg = null;			//	Clear the 2D

                part.Model.KFactor = settings.GetKFactor(Math.PI / 2);
                foreach (E3Flex f in part.Model.Flexes)
                {
                    double fAngle = Math.Abs(f.Spine.Angle);
                    // Bends within a micro-radian of flat are skipped. A computed K outside zero
                    // to one keeps the flex unchanged.
                    if (f.Spine is AirBendSpine && fAngle <= Math.PI - .000001)
                    {
						(double R, double K) = GetRadiusAndKFactor(settings, fAngle);

                        if (K.Between(0, 1))
                            (f.Radius, f.KFactor) = (R, K);
                    }
                }

                part.UnfoldTo2D();
			}
		}

		/// <summary> Returns the bend radius and the K-factor for the given bend angle </summary>
		internal static (double Radius, double KFactor) GetRadiusAndKFactor(MatlSettings settings, double angle)
		{
			double radius = settings.GetBendRadius(angle);
			double deduction = settings.GetDeduction(angle);
			// The K-factor routine takes the complement of the bend angle. For example, a 60° bend
			// is passed as 120°.
			double kFactor = Geo.GetKFactor(radius, Math.PI - angle, settings.Thickness, deduction, false);
			return (radius, kFactor);
		}


		public static BendStaples GetAirBendStaples(MatlSettings settings, double bendAngle, double bendLength)
		{
			// Grab the material and tools from the material settings
			BendMaterial mat = settings.Material;
			BPunch punch = settings.Punch;
			BDie die = settings.Die;

            // Calculate the bend staples
            // This method call is based on the code from the SB6 GridDialog. E.g. our materials, punches, dies and bendcalc are used
            Workpiece wp = new(mat.FluxMaterial, mat.Name, Guid.Empty, settings.Thickness);
            ToolSet ts = new(bendLength, bendAngle, punch.Radius, punch.Angle, die.VWidthSharp, die.Radius, die.Angle);
			return RALib.BMC.BendCalc.GetBendStaples(wp, ts);
		}

		public static double GetFormDepth(double fVWidth, double fBendRadius, double fDieAngle, double fBendAngle, double fDieShoulderRadius, double fSheetThick)
		{
			double vWidth = fVWidth;
			double dieAngleR = fDieAngle.D2R();
			double bendAngleR = fBendAngle.D2R();
			double dieShoulderRadius = fDieShoulderRadius;
			double bendRadius = fBendRadius;
			double sheetThick = fSheetThick;

			// Original point of the center of the die so (0,0)
			double XDieCenterStart = -vWidth / 2;
			double YDieCenterStart = 0;

			// Determination of the center of the die radius
			// First find the mid angle of the die, this would be the outer angle divided by two (pi - R) / 2, second find angle between the die line and the y-axis (pi/2 - R), third divide that two (pi/2-R)/2,
			// fourth take all of these steps together (pi - R) / 4
			double DieAngleMargin = (Math.PI / 2 - dieAngleR / 2) / 2;
			// Next determine the offset of the die curve
			double dieShoulderCenterX = XDieCenterStart - dieShoulderRadius * Math.Tan(DieAngleMargin);
			double dieShoulderCenterY = YDieCenterStart - dieShoulderRadius;

			//Determination of the coordinates of the bent part of the punch
			double halfBendAngle = (bendAngleR / 2);

			//	Final coordinates have been discovered. We no longer need a return array because all these points are to be used in calculating
			//	the final depth.
			double DieRadiusMoveX = dieShoulderCenterX + dieShoulderRadius * Math.Cos(halfBendAngle);
			double DieRadiusMoveY = dieShoulderCenterY + dieShoulderRadius * Math.Sin(halfBendAngle);
			double DieRadiusMove = DieRadiusMoveY + DieRadiusMoveX / Math.Tan(halfBendAngle);

			double halfBendComplement = Math.PI / 2 - bendAngleR / 2;
			double outerOffset = (bendRadius + sheetThick) / Math.Cos(halfBendComplement) - (bendRadius + sheetThick);

			double DepthOfForm1 = DieRadiusMove + outerOffset + sheetThick;
			return -DepthOfForm1;
		}

		public static double GetAngleFromFromDepth(double formDetph, double radius, double dieRadius, double vWidth, double dieAngle)
		{
			double vWidth2 = vWidth;
			double dieAngleR = dieAngle.D2R();
			double dieShoulderRadius = dieRadius;

			// Original point of the center of the die so (0,0)
			double originalXDieCenter = -vWidth2 / 2;
			double originalYDieCenter = 0;

			// Determination of the center of the die radius
			// First find the mid angle of the die, this would be the outer angle divided by two (pi - R) / 2, second find angle between the die line and the y-axis (pi/2 - R), third divide that two (pi/2-R)/2,
			// fourth take all of these steps together (pi - R) / 4
			double DieAngleMargin = (Math.PI / 2 - dieAngleR / 2) / 2;
			// Next determine the offset of the die curve
			double dieShoulderCenterX = originalXDieCenter - dieShoulderRadius * Math.Tan(DieAngleMargin);
			double dieShoulderCenterY = originalYDieCenter - dieShoulderRadius;

			double ra = dieShoulderRadius;
			double rb = radius;

			// The center of the die shoulder radius
            Point2 dieShoulderCenter = new(dieShoulderCenterX, dieShoulderCenterY);

			// The center of the punch radius
            Point2 punchCenter = new(0, radius - formDetph);
			// Find the distance between the two centers of the circles
			double Hypotenuse = ra + rb;
			/* According to geometry the noted area is a 90 degree triangle,
			 * therefore find the hypotenuse of this traingle. Then using this
			 * we can use the angle cosine which is (Adjacent / Hypotenuse)
			 * to find the angle of the value in question.
			 */
			double DistanceBetweenCenters = dieShoulderCenter.DistTo(punchCenter);

			// Determine the angle created by the triangle between the centers [noted above]
			double dcosTheta = Hypotenuse / DistanceBetweenCenters;
			// The acos yields NaN when the centers are closer than the sum of the two radii, so
			// the return is then NaN too.
			double FirstAngleDetermined = Math.Acos(dcosTheta);

			// Direction from the punch center towards the die shoulder center
			double Theta = punchCenter.AngleTo(dieShoulderCenter);
			double T2 = Theta + FirstAngleDetermined;
			double S2 = -(Math.PI - Theta) + FirstAngleDetermined;

            // The points where the material touches the punch and the die shoulder
			Point2 punchTouch = punchCenter.RadialMove(rb, T2);
			Point2 dieTouch = dieShoulderCenter.RadialMove(ra, S2);

			// The contact line's angle minus 90°, doubled, gives the bend angle in degrees.
			return ((punchTouch.AngleTo(dieTouch) - Math.PI / 2) * 2.0).R2D();
		}

		/// <summary>http://www.metal-tech.net/forum/viewtopic.php?f=28to34t=3911</summary>
		public static double GetFormDepth2(double fVWidth, double fPunchRadius, double fDieAngle, double fBendAngle, double fDieShoulderRadius, double fSheetThick, double springBackAngle)
		{
			double AlphaToBeta(double angle)
			{
				// Half the supplement, in radians. For example, a 90° bend gives π/4.
				return ((180.0 - angle) * Math.PI) / 360.0;
			}

			double V1ToVEff(double betaAngle, double v1Width, double dieRadius, double dieAngleR)
			{
				var v2 = v1Width + (2 * (dieRadius * Math.Tan((Math.PI - dieAngleR) / 4.0)));
				return v2 - (2 * dieRadius * Math.Sin(betaAngle));
			}

			double RIBDCtoRiRP(double punchRadius, double sbCof)
			{
				return punchRadius / sbCof;
			}

			double PenetrationDetphRiRO(double phi, double v2, double bdRiRshTh)
			{
				return (bdRiRshTh * ((1 / Math.Cos(phi)) - 1)) - (0.5 * v2 * Math.Tan(phi));
			}

			double DeltayPPtoBDC(double betaAngle, double v2, double punchRadius, double th, double dieR, double sbCof)
			{
				return PenetrationDetphRiRO(betaAngle / sbCof, v2, RIBDCtoRiRP(punchRadius, sbCof) + th + dieR);
			}

			//	Dies Def
			var dieAngleR = fDieAngle.D2R();

			//	Material Def
			var beta = AlphaToBeta(fBendAngle);

			// A springback coefficient is formed as the ratio of beta without and with springback.
			var sbCOF = beta / AlphaToBeta(fBendAngle + springBackAngle);

			var k = 0.16181229773462785;

			var veff = V1ToVEff(beta, fVWidth, fDieShoulderRadius, dieAngleR);

			// The effective punch radius is never smaller than the fixed fraction of the effective
			// V width.
			double bRp = Math.Max(veff * k, RIBDCtoRiRP(fPunchRadius, sbCOF));
			var v2 = fVWidth + (2 * (fDieShoulderRadius * Math.Tan((Math.PI - dieAngleR) / 4.0)));

			return DeltayPPtoBDC(beta, v2, bRp, fSheetThick, fDieShoulderRadius, sbCOF);
		}

		/// <summary> Returns a full path that is found "next to" the main executable </summary>
		public static string GetLocalFile(string file)
		{
			Assembly assembly = Assembly.GetEntryAssembly();
			string dir = Path.GetDirectoryName(assembly.Location);
			return Path.GetFullPath(Path.Combine(dir, file));
		}

		/// <summary>
		/// Builds a new file name that avoids overwriting any file that already exists in the same
		/// folder as the provided fileName.
		/// </summary>
		/// <param name="fileName"> File Name including the path </param>
		/// <param name="format"> Name format, defaults to integer </param>
		public static (string fileName, bool advanceDigit) GenerateNextFilename(string fileName, string format = "")
		{
			// If the name is free it is returned unchanged. Suffixes are only generated when the
			// name is taken.
			if (!File.Exists(fileName))
				return (fileName, false);

			string dir = Path.GetDirectoryName(fileName);
			string ext = Path.GetExtension(fileName);
			string baseName = Path.GetFileNameWithoutExtension(fileName);
			bool advanceDigit = false;

			int tildeIndex = baseName.LastIndexOf(FileNameExtChar, StringComparison.InvariantCultureIgnoreCase);
			int n = 0;
			// A trailing "~" segment counts as a suffix only if it parses as an integer. "a~b"
			// gets a new "~" appended, while "a~7" keeps its base "a~" and starts trying at 8.
			if (tildeIndex != -1 && !int.TryParse(baseName.AsSpan()[(tildeIndex + 1)..], out n))
				tildeIndex = -1;

			//	Establish the basename for our filenames
			if (tildeIndex == -1)
			{
				baseName += FileNameExtChar;
			}
			else
			{
				baseName = baseName.Substring(0, tildeIndex + 1);
			}

			//	find the lowest suffix we haven't yet tried
			int i = n + 1;
			while (true)
			{
				if (i > 99)
				{
					// After suffix 99 the last parsed number and another separator are appended to
					// the base, and counting restarts. For example, "part~5.fx" tries "part~6"
					// through "part~99", then "part~5~1" onward. Here advanceDigit reports that
					// this happened.
					baseName += $"{n}{FileNameExtChar}";
					advanceDigit = true;
					i = 0;
				}
				else
				{
					// Each candidate is checked against the disk, so only names missing at that
					// moment are returned. Two callers racing can still get the same name.
					string nextName = Path.Combine(dir, baseName + i.ToString(format) + ext);
					if (!File.Exists(nextName))
						return (nextName, advanceDigit);
				}
				i++;
			}
		}


		/// <summary> Returns a color with similar gray components </summary>
		public static System.Windows.Media.Color GrayClr(byte gray) =>
			System.Windows.Media.Color.FromRgb(gray, gray, gray);

		/// <summary> Creates a frozen SolidColorBrush of the given gray value </summary>
		public static Brush GrayFrozenBrush(byte gray)
		{
			var br = new System.Windows.Media.SolidColorBrush(GrayClr(gray));
			br.Freeze();
			return br;
		}

		/// <summary> Value is NaN if no height is detected </summary>
		public static double GetVDepth(BDie die)
		{
			// Spring-bend-free dies store their depth directly as their first parameter.
			if (die.SplFlavor == BTool.ESplFlavor.SpringBendFree)
				return die.SplParams[0];

			double vDepth = double.NaN;
			Pline[] shps = die.Shape;

			// These flavors skip their leading shapes before measuring.
			if (die.SplFlavor == BTool.ESplFlavor.VariWidth)
				shps = die.Shape.Skip(2).ToArray();
			if (die.IsSpringHemDie())
				shps = die.Shape.Skip(1).ToArray();

			foreach (Pline shape in shps)
			{
				List<Tuple<Point2, int>> ixys = shape.GetIntersections(Geo.P2(0, 0), Geo.P2(0, die.Height));
				foreach (Tuple<Point2, int> ixy in ixys)
				{
					Point2 ixy0 = ixy.Item1;
					// Intersections at the die base are ignored. Among the others the smallest
					// depth above 0.01 wins, so the shallowest real V bottom is used.
					if (ixy0.Y < 1e-6)
						continue;
					if (vDepth.IsNaN() || (vDepth > die.Height - ixy0.Y && (die.Height - ixy0.Y) > 0.01))
					{
						vDepth = die.Height - ixy0.Y;
					}
				}
			}

			return vDepth;
		}

		private static readonly char[] sInvalidFileChars = new[] { ':', '/', '\\' };
		private static char[] sInvalidPathChars;

		/// <summary> Checks that the filename does not conatin invalid Windows file system characters </summary>
		public static bool IsFilenameValid(string filename, bool isFullPath=true)
		{
			if (string.IsNullOrWhiteSpace(filename))
				return false;

			//	Shape names and file names share a less restrictive set of exclusions
			sInvalidPathChars ??= Path.GetInvalidPathChars().ConcatSingle('/').ToArray();
			if (sInvalidPathChars.Any(filename.Contains))
				return false;
			if (!isFullPath && sInvalidFileChars.Any(filename.Contains))
				return false;
			return true;
		}

		private static readonly List<Action> sPosted = new();
		private static readonly System.Threading.Timer sPostTimer = new(Poster, null, -1, -1);

		#endregion

		#region Statics

		internal static HomePage MainWin {
			get=>mMainWin;
			set{
				mMainWin=value;
				// The setter must run on the UI thread, since it records the current thread and
				// synchronization context as the UI's.
				mUIThread=Environment.CurrentManagedThreadId;
				SyncContext=SynchronizationContext.Current;
			}
		}
		private static HomePage mMainWin;

		#endregion

		#region Rtrace API

		/// <summary> Standard console message generation if we are not a testing library </summary>
		public static void Out(string message)
		{
			if (!Testing)
				Console.Write(message);
		}


		/// <summary> Writes the message to the console in the given color </summary>
		public static void Out(ConsoleColor color, string message)
		{
			Console.ForegroundColor = color;
			Console.Write(message);
			Console.ResetColor();
		}


		/// <summary> Standard console message generation if we are not a testing library </summary>
		public static void OutL(string message)
		{
			if (!Testing)
				Console.WriteLine(message);
		}


		public static bool LogToConsole
		{
			get
			{
				string s = Environment.GetEnvironmentVariable("RALOG");
				return s == "1";
			}
		}

		private static bool siConsoleOpened;

		internal static void OpenConsole()
		{
			if (!LogToConsole)
				return;

			if (!siConsoleOpened)
			{
				// The flag is set before any work, so opening is attempted only once even if
				// allocation fails.
				siConsoleOpened = true;

				if (GetConsoleWindow() != IntPtr.Zero)
					return;
				AllocConsole();
				Type t = typeof(Console);
				var outF  = t.GetField("_out", BindingFlags.NonPublic | BindingFlags.Static);
				var errF  = t.GetField("_error", BindingFlags.NonPublic | BindingFlags.Static);
				var outfi = t.GetMethod("InitializeStdOutError", BindingFlags.NonPublic | BindingFlags.Static);
				// Clearing Console's cached writers makes it bind them again to the newly
				// allocated console.
				if(outF!=null)
					outF.SetValue(null, null);
				if(errF!=null)
					errF.SetValue(null, null);
				outfi?.Invoke(null,new object[]{true});
				Console.Title = "RightAngle";
			}
		}

		#endregion


		#region Operation Dispatching

		/// <summary> Similar to CallDispatcherActionBlocking but non=blocking and does not wait till UI is idle </summary>
		public static void Post(Action action)
		{
			// In testing mode actions run synchronously on the caller, with no queueing or
			// de-duplication.
			if (Testing)
			{
				action();
				return;
			}
			lock (sPosted)
			{
				if (sPosted.Contains(action))
					return;
				// New actions go to the front and Poster takes from the end, so actions run in the
				// order they were posted. An identical delegate that is still queued is not queued
				// twice.
				sPosted.Insert(0, action);
			}
			// Without a UI synchronization context, the one-shot timer drains the queue instead.
			// It runs on a thread-pool thread.
			SyncContext?.Post(Poster, null);
			if(SyncContext == null)
				sPostTimer.Change(1, -1);
		}


		private static void Poster(object _)
		{
			Action act = null;
			lock (sPosted)
			{
				// Only one action runs per callback. The callback then reschedules itself, so
				// other posted work can interleave between queued actions.
				if (sPosted.Count > 0)
					act = sPosted.RemoveLast();
			}
			if(act==null)
			{
				// When the queue is empty the timer is stopped, so nothing polls while idle.
				sPostTimer.Change(-1, -1);
				return;
			}
			// The action runs outside the lock, so it may call Post itself without deadlocking.
			act();
			SynchronizationContext sc = SynchronizationContext.Current;
			if (sc != null)
				sc.Post(Poster, null);
			else
				sPostTimer.Change(1, -1);
        }

        #endregion Operation Dispatching

        #region Common Code Supporting
        public static string SanitizeFilename(this string filename)
        {
            if (IsFilenameValid(filename))
                return filename;

            StringBuilder newName = new();
            foreach (char ch in filename)
                newName.Append(sInvalidPathChars.Contains(ch) ? '_' : ch);
            return newName.ToString();
        }

		/// <summary>
		/// Inquire if 'obj' and 'other' share the same state if they've not been disposed and their metadata
		/// does not say otherwise. This is different than Object.Equals as it allows equality to test true 
		/// when subclasses are added
		/// </summary>
		/// <typeparam name="T"> type of the fields </typeparam>
		/// <param name="obj"> first instance </param>
		/// <param name="other"> second instance </param>
		/// <param name="type"> If type is known it can be provided to reduce time to find the type </param>
		public static bool SameAs<T>(this T obj, T other, Type type = null)
		{
			Type t = type ?? obj.GetType();
			AuType at = AuType.Get(t);
			// Scalar types use Equals. A type with no fields always compares equal.
			if (at.Kind == ETypeKind.Scaler)
				return obj.Equals(other);

			if (at.Fields == null || at.AllFields.Length==0)
				return true;
			return !at.AllFields.Any(a => !IsSame(a, obj, other));
		}
		
		/// <summary> Returns true if the fields are the same </summary>
		private static bool IsSame(AuField field, object obj, object other)
		{
            // Transient and non-equivalence fields are ignored.
            if (field.Tag == EFieldTag.Transient || field.Tag == EFieldTag.NotEquivalence)
                return true;
            if (field.FieldAuType.IsReferenceType)
			{
				switch(field.FieldAuType.Kind)
				{
					case ETypeKind.Reference: {
							object oRef = field.FI.GetValue(obj);
							object oRefOther = field.FI.GetValue(other);
							if (oRef == null || oRefOther == null)
								return oRef == null && oRefOther == null;
							return SameAs(oRef, oRefOther);
						}
					case ETypeKind.List: {
							IList oList = field.FI.GetValue(obj) as IList;
							IList oOther = field.FI.GetValue(other) as IList;
							if (oList == null && oOther == null)
								return true;
							if (oList == null || oOther == null)
								return false;
							// Lists must match element by element in order. Dictionaries must have
							// the same keys with matching values, in any order.
							if (oList.Count != oOther.Count)
								return false;
							for(int i=0; i<oList.Count;i++)
							{
								if (!SameAs(oList[i], oOther[i]))
									return false;
							}
							return true;
						}
					case ETypeKind.Dictionary:
						IDictionary oDic = field.FI.GetValue(obj) as IDictionary;
						IDictionary oDicO = field.FI.GetValue(other) as IDictionary;
						if (oDic == null && oDicO == null)
							return true;
						if (oDic == null || oDicO == null)
							return false;
						if (oDic.Keys.Count != oDicO.Keys.Count)
							return false;
						foreach(DictionaryEntry kvp in oDic)
						{
							if (!oDicO.Contains(kvp.Key))
								return false;
							if (!SameAs(kvp.Value, oDicO[kvp.Key]))
								return false;
						}
						return true;
				}
            }
			object oField = field.FI?.GetValue(obj);
			object oFieldOther = field.FI?.GetValue(other);
            if (oField == null && oFieldOther == null)
				return true;
			if (oField == null || oFieldOther == null)
				return false;


			// Other fields fall back to Equals on the stored values, with two nulls counting as
			// equal.
			return field.FI.GetValue(obj).Equals(field.FI.GetValue(other));
		}

		public static bool TryParse(string s,out double f)
		{
			// Parsing always uses the invariant format, so "1.5" parses the same in any UI
			// culture.
			return double.TryParse(s, NumberStyles.Float, InvariantFormat, out f);
		}

		/// <summary> Executes the action on the UI thread </summary>
		public static void UIExec(Action act)
		{
			// Calls from other threads block until the dispatcher has run the action.
			if (Environment.CurrentManagedThreadId == UIThreadID)
				act();
			else
				MainWin.Dispatcher.Invoke(act);
		}


		/// <summary>
		/// Runs an app without the user being aware and returns its standard output and error lines.
		/// </summary>
		public static string[] RunHiddenCommandLineApp(string exe, string args, out int nExit,
			Encoding encoding=null, string workingdir = null)
		{
			List<string> output = new();
			ProcessStartInfo i = new()
			{
				CreateNoWindow = true,
				UseShellExecute = false,
				Arguments = args,
				WorkingDirectory = workingdir ?? Directory.GetCurrentDirectory(),
				FileName = exe,
				RedirectStandardError = true,
				RedirectStandardOutput = true,
				StandardOutputEncoding=encoding
			};

			Process p = Process.Start(i) ?? throw new IOException($"Unable to execute '{exe}'");
			p.OutputDataReceived += (_, e) => output.AddNonNull(e.Data);
			p.ErrorDataReceived += (_, e) => output.AddNonNull(e.Data);
			// Both streams are read asynchronously, so a full pipe cannot stall the child.
			// Standard output and error lines interleave in arrival order.
			p.BeginOutputReadLine();
			p.BeginErrorReadLine();
			p.WaitForExit();		//	Returns upon termination
			nExit = p.ExitCode;
			p.Close();
			return output.ToArray();
		}
		#endregion

		#region PWatch
		/// <summary> Adds the given event target to the handler list </summary>
		public static void PWatch(ref RAPropChangedHandler handler, RAPropChangedHandler target, string a, int _1)
		{
			// The extra name and number arguments are ignored. Only the delegate is combined.
			handler = (RAPropChangedHandler)Delegate.Combine(handler, target);
		}

		/// <summary> Removes given event target from the handler list </summary>
		public static void PUnwatch(ref RAPropChangedHandler handler, RAPropChangedHandler target)
		{
			handler = (RAPropChangedHandler)Delegate.Remove(handler, target);
		}
		#endregion
	}
}
