/*
 * Exposes process-wide settings as static properties, most read from middleware.ini on first
 * access and cached in a static field where -1 (or null for strings) means not yet read. Later
 * edits to the ini are not seen once a value is cached. Several flags combine the stored value
 * with runtime conditions such as a developer machine, testing, the simulation license or machine
 * parameters, so the ini alone does not decide them. XRetract and ReverseSafetyX read machine
 * parameters outside testing and a cached value set through internal setters under testing.
 */
using EnterpriseRA;

namespace RightAngle
{
	public class MUtil
	{
		static int sAlwaysTrigger = -1;
		public static bool AlwaysTrigger
		{
			get
			{
				// -1 marks the value as not yet read. The ini is read once and cached, and a
				// missing key ends up anything but 1, which reads as off.
				if (sAlwaysTrigger == -1)
					sAlwaysTrigger = MiddleWareIni.SetSection("Basic").GetN("AlwaysTrigger");

				// This takes effect only on a developer machine, whatever the ini says.
				return sAlwaysTrigger == 1 && RA.DeveloperMC;
			}
		}
		public static bool AlwaysDontTrigger
		{
			// Follows the endurance-mode parameter on every read, with nothing cached.
			get => Parameters.EnduranceMode;
		}
		public static bool BGDontTrigger
		{
			// Returns true on every read; no setting changes it.
			get => true;
		}
		static IniFile sDefaultIni;
		public static IniFile DefaultIni
		{
			// Both ini objects are created on first access and then reused by every property that
			// reads them.
			get
			{
				if (sDefaultIni == null)
					sDefaultIni = new IniFile(RA.DataFile("DefaultSettings.ini"));

				return sDefaultIni;
			}
		}
		static IniFile sMiddleWareIni;
		public static IniFile MiddleWareIni
		{
			get
			{
				if (sMiddleWareIni == null)
					sMiddleWareIni = new IniFile(RA.DataFile("middleware.ini"));

				return sMiddleWareIni;
			}
		}

		static int sDebugDeflection = -1;
		public static bool DebugDeflection
		{
			get
			{
				if(sDebugDeflection == -1)
					sDebugDeflection = MiddleWareIni.SetSection("Basic").GetN("DebugDeflection");

				return sDebugDeflection == 1;
			}
		}

		static int sDemoMode = -1;
		public static bool DemoMode
		{
			get
			{
				if (sDemoMode == -1)
					sDemoMode = MiddleWareIni.SetSection("Basic").GetN("DemoMode");
				// Demo mode is forced on under testing or without a simulation license, whatever
				// is stored; the setter only changes the ini-derived part.
				return RA.Testing || sDemoMode == 1 || !Permit.IsFeatureValid(EFeature.Simulation);
			}
			// Writing false clears only the stored flag; under testing or without a simulation
			// license the getter still returns true.
			set => sDemoMode = value ? 1 : 0;
		}
		static int sTimeOut = -1;
		public static bool IsMMFComm => false;

		public static int PLCTimeOut
		{
			get
			{
				// The configured timeout has a floor of 30000, so a stored 10000 gives 30000 and a
				// missing key gives the 60000 default.
				if(sTimeOut == -1)
					sTimeOut = System.Math.Max(30000,MiddleWareIni.SetSection("Comm").GetN("TimeOut",60000));
				return sTimeOut;
			}
		}

		public static int LogLevel
		{
			// Service level forces the log level to 4, whatever the ini holds.
			get => Parameters.ServiceLevel ? 4 : RawLogLevel;
		}

		static int sRawLogLevel = -1;
		/// <summary>
		/// Returns the stored value without the service-level override that LogLevel applies.
		/// </summary>
		public static int RawLogLevel
		{
			get
			{
				if (sRawLogLevel == -1)
					sRawLogLevel = MiddleWareIni.SetSection("Basic").GetN("LogLevel");
				return sRawLogLevel;
			}
		}

		static int sLaserSafeDemoMode = -1;
		public static bool LaserSafeDemoMode
		{
			get
			{
				if (sLaserSafeDemoMode == -1)
					sLaserSafeDemoMode = MiddleWareIni.SetSection("Basic").GetN("LaserSafeDemoMode");
				// Because DemoMode is included, anything that forces demo mode also turns this on.
				return sLaserSafeDemoMode == 1 || Parameters.IsLaserSafeDemo || MUtil.DemoMode;
			}
		}

		static int sXRetract = -1;
		public static bool XRetract
		{
			get
			{
				// Outside testing this follows machine parameters each time, and the cached field
				// is used only by tests through the internal setter.
				if(!RA.Testing)
					return !Parameters.XPosForZPlacement.EQ(0);

				return sXRetract == 1;
			}
			internal set
			{
				sXRetract = value ? 1 : 0;
			}
		}

		static int sReverseSafetyX = -1;
		public static bool ReverseSafetyX
		{
			get
			{
				// Like XRetract, this reads machine parameters when not testing and uses the
				// setter's value only under testing.
				if(!RA.Testing)
					return Parameters.ConsiderReverseSafetyForX;

				return sReverseSafetyX == 1;
			}
			internal set
			{
				sReverseSafetyX = value ? 1 : 0;
			}
		}

		static int sFastExit = -1;
		public static bool FastExit
		{
			get
			{
				if (sFastExit == -1)
					sFastExit = MiddleWareIni.SetSection("Basic").GetN("FastExit");
				// Like AlwaysTrigger, this requires a developer machine.
				return sFastExit == 1 && RA.DeveloperMC;
			}
		}

		static string sControllerIP;
		public static string ControllerIP
		{
			get
			{
				// Strings use null as the unread marker, so a value is read once and a missing key
				// caches the default.
				if (sControllerIP == null)
					sControllerIP = MiddleWareIni.SetSection("Basic").GetS("ControllerIP", "192.168.100.100");
				return sControllerIP;
			}
		}

		private static string mCNCName;
		/// <summary>
		/// The ??= operator gives the same read-once caching as the null checks above, with CNC1 as
		/// the default.
		/// </summary>
		public static string CNCName => mCNCName ??= MiddleWareIni.SetSection("Basic").GetS("CNCName", "CNC1");

		static int sPLCCommCheckTime = -1;
		public static int PLCCommCheckTime
		{
			get
			{
				if (sPLCCommCheckTime == -1)
					sPLCCommCheckTime = MiddleWareIni.SetSection("Basic").GetN("PLCCommCheckTime", 2000);
				return sPLCCommCheckTime;
			}
		}

		private static string sLicenseServer;
		public static string LicenseServer
		{
			get
			{
				if (sLicenseServer == null)
					sLicenseServer = MiddleWareIni.SetSection("Basic").GetS("LicenseServer", "");
				return sLicenseServer;
			}
		}

		private static int sRALite = -1;
		public static bool RALite
		{
			get
			{
				// A stored value other than 1 reads as off, the same as a missing key.
				if (sRALite == -1)
					sRALite = MiddleWareIni.SetSection("Basic").GetN("RALite", 0);
				return sRALite == 1;
			}
		}

		private static int sBrickEnabled = -1;
		public static bool BrickEnabled
		{
			get
			{
				if (sBrickEnabled == -1)
					sBrickEnabled = MiddleWareIni.SetSection("Brick").GetN("Enabled");
				return sBrickEnabled == 1;
			}
		}
		private static int sRetryCount = -1;
		public static int RetryCount
		{
			get
			{
				if (sRetryCount == -1)
					sRetryCount = MiddleWareIni.SetSection("Comm").GetN("RetryCount", 15);
				return sRetryCount;
			}
		}

		private static int sDisableCorrInLock = -1;
		public static bool DisableCorrInLock
		{
			get
			{
				if (sDisableCorrInLock == -1)
					sDisableCorrInLock = MiddleWareIni.SetSection("Experimental").GetN("DisableCorrInLock", 0);
				return sDisableCorrInLock == 1;
			}
		}
	}
}
