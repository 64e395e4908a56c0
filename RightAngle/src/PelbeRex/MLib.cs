/*
 * Loads, creates and saves the machine settings list, and rebuilds the controller parameter files
 * from it. InitSettings copies any missing settings, calibration and program files from bundled
 * resources into the data folders, picking a model-specific settings file; when that file had to
 * be recreated, InitAxisSettings then adapts the axis list to the machine's configuration. The
 * Settings property loads the list on first use under a lock and caches it until ClearSettings
 * drops it; indexes 0 to 3 hold the general, Y axis, axis list and default groups.
 * GenerateMKandYParam writes fresh machine-constant and parameter files and replaces the stored
 * copies only when their bytes differ. It then reboots the controller, downloads the constants or
 * triggers a parameter reload.
 */
using Flux;
using Flux.API;
using EnterpriseRA;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using RABase;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Net;
using System.Text;
using Machine = RightAngle.Machine;

namespace PelbeRex
{
    /// <summary>
    /// Static entry point for the settings files, the cached settings list and the controller
    /// restart helpers; every member is static, so the cache is shared by the whole process.
    /// </summary>
    public class MLib
    {
        /// <summary>
        /// Guards the lazy load in the Settings getter so that two threads reading it at the same
        /// time do not both call LoadSettings.
        /// </summary>
        private static readonly object sSettingsObj = new object();

        public const string YParamFile = "YParam.bin";
        public const string MKFile = "ncr.mk";

        /// <summary>
        /// Per-machine files kept in RALib.DataMachineFolder; SettingsOK requires all of them.
        /// InitSettings finds the settings entry with StartsWith and seeds it from a model-specific
        /// resource, while the other two come from Core.
        /// </summary>
        internal static string[] sSettingFiles = 
        {
            SettingsFileName,
            "brake.curl",
            "address.curl"
        };

        /// <summary>
        /// Stored through RA.DataFile rather than the machine folder; each missing file is seeded
        /// from the Core resource of the same name.
        /// </summary>
        internal static string[] sCalibFiles = 
        {
            "PresCalib.txt",
            "CrownCalib.txt"
        };

        /// <summary>
        /// Binary program files; any missing ones are restored byte for byte from the Comm
        /// resources.
        /// </summary>
        internal static string[] sPgmFiles =
        {
            "bending.app",
            "bending.crc"
        };

        /// <summary>
        /// Output names of GenerateMKandYParam, matching MKFile and YParamFile; IsGenFilesMissing
        /// reports true if either file is absent.
        /// </summary>
        internal static string[] sGenFiles =
        {
            "ncr.mk",
            "YParam.bin"
        };

        internal static string[] sInstallFiles =
        {
            "ValveParamID1.txt"
        };

        /// <summary>
        /// Builds a metadata list from AxisSettings plus the type of each of its non-public
        /// instance fields, and saves it to metadata-new.curl in the data folder. It then opens an
        /// external compare program with that file on one side and an existing metadata file on the
        /// other.
        /// </summary>
        internal static void Init()
        {
            Library.Init(ELib.HMI);
            var list = new List<AuType>();

            var types = new List<Type> 
            {
                typeof(AxisSettings)
            };

            foreach (var type in types)
            {
                list.Add(AuType.MakeForTest(type));

                // A field of type double, an enum or a string is skipped; a field holding a class
                // instance adds that class's metadata as its own entry.
                foreach (var field in type.GetFields(BindingFlags.Instance|BindingFlags.NonPublic))
                {
                    if (field.FieldType.IsPrimitive)
                        continue;
                    if (field.FieldType.IsEnum)
                        continue;
                    if (field.FieldType == typeof(string))
                        continue;

                    list.Add(AuType.MakeForTest(field.FieldType));
                }
            }

            var towrite = GetDataFile("metadata-new.curl");
            AuCurl.Save(list, towrite);
            Process.Start("winmergeu", $"{towrite} I:/Pelberex/Res/core/metadata.curl");
        }

        /// <summary>
        /// Run before the settings are used. Each resource is copied only when its target is
        /// missing, so settings the user has edited are never overwritten.
        /// </summary>
        public static void InitSettings()
        {
            var settingsReseted = false;
            Directory.CreateDirectory(RALib.DataMachineFolder);
            // A null result means the settings file failed to load. The warning is posted through
            // UILib.DoAfter, and the file is deleted so the loop below recreates it. Because the
            // cache stays null, the next read of Settings loads the new copy.
            if (Settings == null)
            {
                UILib.DoAfter(0, () => 
                {
                    HomePage.RaiseError(EMessage.Warning, "X_SettingsChangedReinformat"._(),"");
                });
                //Clear REG File That conflict
                File.Delete(Path.Combine(RALib.DataMachineFolder, SettingsFileName));
            }

            foreach (var name in sSettingFiles)
            {
                var path = Path.Combine(RALib.DataMachineFolder, name);
                if (!File.Exists(path))
                {
                    var res = Path.Combine("Core", name);

                    // The model checks below are separate ifs, not an else-if chain, so if more
                    // than one series test matched, the last matching one decides the resource
                    // folder.
                    if (name.StartsWith(SettingsFileName))
                    {
                        settingsReseted = true;

                        if (RALib.Is1100Series(RALib.MachineID))
                        {
                            res = Path.Combine("Core/1100", name);
                        }
                        if (RALib.Is1066Series(RALib.MachineID))
                        {
                            res = Path.Combine("Core/1066", name);
                        }
                        if (RALib.IsB41Series(RALib.MachineID))
                        {
                            var bmc = RALib.BMC;
                            var stroke = DoubleExtensions.Round(bmc.TableLength, 0);
                            var tonnage = DoubleExtensions.Round(bmc.Tonnage, 0);

                            // B41 machines choose by rounded table length and tonnage. For
                            // example, 3100.3 and 1499.8 round to 3100 and 1500 and select
                            // Core/B41/3100/150. Any pair not listed, such as 4100 with 1500,
                            // falls back to Core/B41.
                            res = stroke switch
                            {
                                3100 when tonnage == 1000 => Path.Combine("Core/B41/3100/100", name),
                                3100 when tonnage == 1500 => Path.Combine("Core/B41/3100/150", name),
                                4100 when tonnage == 2250 => Path.Combine("Core/B41/4100/225", name),
                                _ => Path.Combine("Core/B41", name)
                            };
                        }

                    }
                    // Copied as text lines, while the program files below are copied as raw bytes.
                    File.WriteAllLines(path, ResUtils.OpenRead(res).ReadAllLines());
                }
            }

            foreach (var name in sCalibFiles)
            {
                var path = RA.DataFile(name);
                if (!File.Exists(path))
                {
                    File.WriteAllLines(path, ResUtils.OpenRead(Path.Combine("Core", name)).ReadAllLines());
                }
            }

            var pgmMissing = false;
            foreach (var name in sPgmFiles)
            {
                var path = RA.DataFile(name);
                if (!File.Exists(path))
                {
                    pgmMissing = true;
                }
            }
            // Runs only after a fresh settings file was written, and after the copy because it
            // reads Settings. A settings file that already existed keeps its axis list unchanged.
            if (settingsReseted )
            {
                InitAxisSettings();
            }

            // The first loop only detects a gap; this one restores just the files that are absent.
            if (pgmMissing)
            {
                foreach (var name in sPgmFiles)
                {
                    var path = RA.DataFile(name);
                    if (!File.Exists(path))
                    {
                        File.WriteAllBytes(path, ResUtils.OpenRead(Path.Combine("Comm", name)).ReadAllBytes());
                    }
                }
            }
        }

        static byte[] sBufferData;

        /// <summary>
        /// One shared 256-byte receive buffer, allocated on first use; concurrent ReceiveUntil calls
        /// would overwrite each other's data.
        /// </summary>
        private static byte[] BufferData => sBufferData ?? (sBufferData = new byte[256]);

        /// <summary>
        /// Reads from the socket and appends each chunk to the text until that text contains
        /// expectedResponse. If Receive returns 0 because the peer closed the connection, it
        /// returns whatever text has arrived so far. A receive timeout on the socket raises a
        /// SocketException here instead.
        /// </summary>
        internal static string ReceiveUntil(Socket socket, string expectedResponse)
        {
            string response = "";
            int i = 0;

            while (!response.Contains(expectedResponse))
            {
                i = socket.Receive(BufferData);
                if (i == 0)
                    break;
                response += Encoding.UTF8.GetString(BufferData, 0, i);
            }
            // Strips "\0\r" pairs, so "user logged in\0\r\n" is returned as "user logged in\n".
            return response.Replace("\0\r", "");
        }


        /// <summary>
        /// Rewrites the axis list to match the BMC backgauge flags: X and R each become one
        /// combined axis or a pair of axes numbered 1 and 2. Every axis it creates is virtual and
        /// takes the next free node number, in order. The result is saved and the cache is cleared.
        /// </summary>
        public static void InitAxisSettings()
        {
            var bmc = RALib.BMC;
            var axisSettings = AxisSettings;
            // Node numbers already held by virtual axes; candidates from
            // LinqExtensions.Generate(16), minus the first, are kept only if they are not in this
            // list.
            var idsUsed = axisSettings.Where(a => a.Comm == ECommType.Virtual).Select(a=> (int)a.Node).ToList();
            var freeIds = LinqExtensions.Generate(16).Skip(1).Where(a => !idsUsed.Contains(a)).ToList();
            int idcounter = 0;
           
            var z1axis = axisSettings.FirstOrDefault(a => a.Name == "Z1");
            if (z1axis != null)
            {
                // A manual backgauge gives Z1 and Z2 the id -1; otherwise they get their ids from
                // Axis.GetID.
                z1axis.Id = bmc.BGXManual ? -1 : Axis.GetID("Z1");
            }
            var z2axis = axisSettings.FirstOrDefault(a => a.Name == "Z2");
            if (z2axis != null)
            {
                z2axis.Id = bmc.BGXManual ? -1 : Axis.GetID("Z2");
            }

            if (bmc.BGYTogether)
            {
                // Combined mode drops X2 and turns X1 into a virtual axis named X with a new node.
                // If there is no X1, nothing is renamed.
                axisSettings.RemoveIf(a => a.Name == "X2");
                var x1axis = axisSettings.FirstOrDefault(a => a.Name == "X1");
                if (x1axis != null)
                {
                    x1axis.Id = Axis.GetID("X1");
                    x1axis.Name = "X";
                    x1axis.Comm = ECommType.Virtual;
                    x1axis.Node = (ENodeId)freeIds[idcounter++];
                }
            }
            else
            {
                // New X1 and X2 entries are cloned from the combined X axis, or from the first
                // entry in the list when there is no X.
                var refXaxis = axisSettings.FirstOrDefault(a => a.Name == "X") ?? axisSettings.First();
                var x1axis = axisSettings.FirstOrDefault(a => a.Name == "X1");
                if (x1axis == null)
                {
                    x1axis = refXaxis.Clone<AxisSettings>();
                    x1axis.Id = Axis.GetID("X1");
                    x1axis.Name = "X1";
                    x1axis.Comm = ECommType.Virtual;
                    x1axis.Node = (ENodeId)freeIds[idcounter++];
                    axisSettings.Add(x1axis);
                }
                var x2axis = axisSettings.FirstOrDefault(a => a.Name == "X2");
                if (x2axis == null)
                {
                    x2axis = refXaxis.Clone<AxisSettings>();
                    x2axis.Id = Axis.GetID("X2");
                    x2axis.Name = "X2";
                    x2axis.Comm = ECommType.Virtual;
                    x2axis.Node = (ENodeId)freeIds[idcounter++];
                    axisSettings.Add(x2axis);
                }

                // Only an axis actually named X is removed, so falling back to the first entry
                // never deletes an unrelated axis.
                if (refXaxis.Name == "X")
                {
                    axisSettings.Remove(refXaxis);
                }
            }

            // Same handling as X above, applied to R1, R2 and the combined R axis.
            if (bmc.BGZTogether)
            {
                axisSettings.RemoveIf(a => a.Name == "R2");
                var r1axis = axisSettings.FirstOrDefault(a => a.Name == "R1");
                if (r1axis != null)
                {
                    r1axis.Id = Axis.GetID("R1");
                    r1axis.Name = "R";
                    r1axis.Comm = ECommType.Virtual;
                    r1axis.Node =  (ENodeId)freeIds[idcounter++]; 
                }
            }
            else
            {
                var refXaxis = axisSettings.FirstOrDefault(a => a.Name == "R") ?? axisSettings.First();
                var r1axis = axisSettings.FirstOrDefault(a => a.Name == "R1");
                if (r1axis == null)
                {
                    r1axis = refXaxis.Clone<AxisSettings>();
                    r1axis.Id = Axis.GetID("R1");
                    r1axis.Name = "R1";
                    r1axis.Comm = ECommType.Virtual;
                    r1axis.Node = (ENodeId)freeIds[idcounter++];
                    axisSettings.Add(r1axis);
                }
                var r2axis = axisSettings.FirstOrDefault(a => a.Name == "R2");
                if (r2axis == null)
                {
                    r2axis = refXaxis.Clone<AxisSettings>();
                    r2axis.Id = Axis.GetID("R2");
                    r2axis.Name = "R2";
                    r2axis.Comm = ECommType.Virtual;
                    r2axis.Node = (ENodeId)freeIds[idcounter++];
                    axisSettings.Add(r2axis);
                }

                if (refXaxis.Name == "R")
                {
                    axisSettings.Remove(refXaxis);
                }
            }

            // The list was changed in place; this stores it back in slot 2. ClearSettings after
            // the save makes the next read load the file from disk again, which reruns the
            // RAPostLoad hooks.
            AxisSettings = axisSettings;
            SaveSettings(Settings);
            ClearSettings();
        }

        /// <summary>
        /// On a background task, opens a connection to port 23 of the controller, falling back to a
        /// fixed default address when MUtil.ControllerIP does not parse. It then walks a login
        /// dialogue with a 4-second receive timeout. The caller is blocked for at most 10 seconds.
        /// </summary>
        public static void EckelmannReboot()
        {
            Task.Factory.StartNew(() =>
            {
                if (!IPAddress.TryParse(MUtil.ControllerIP, out IPAddress ipAddress))
                {
                    ipAddress = IPAddress.Parse("192.168.100.100");
                }
                using var client = new TcpClient(ipAddress.ToString(), 23)
                {
                    ReceiveTimeout = 4000
                };


                string[] responses =
                {
                    "username: ",
                    "password: ",
                    "user logged in",
                    "> ",
                    "..."
                };

                string[] requests =
                {
                    "admin\r\n",
                    "YOUR_PASSWORD\r\n",
                    "?",
                    "reboot\r\n",
                };

                // i keeps responses and requests in step. At index 0 it waits for "username: " and
                // sends the first request; at index 3 it waits for "> " and sends the reboot
                // command. At index 4 it only waits for "..." and sends nothing, which is why five
                // prompts are paired with four requests.
                var i = 0;
                foreach(var res in responses)
                {
                    PLog.OutL(ELog.Info, ReceiveUntil(client.Client, res));
                    if (i != responses.Length -1)
                    {
                        client.Client.Send(System.Text.Encoding.UTF8.GetBytes(requests[i]));
                    }

                    i++;
                }
            }).ContinueWith((t) =>
            {
                System.Threading.Thread.Sleep(1000);
            }).Wait(10000);
        }

        /// <summary>
        /// Drops the cache, optionally rebuilds the axis list from the reloaded file, then
        /// regenerates the files without forcing a download or a reboot.
        /// </summary>
        public static void ReInitSettings(bool initAxisSettings)
        {
            ClearSettings();
            if (initAxisSettings)
                InitAxisSettings();
            GenerateMKandYParam(false, false);
        }

        /// <summary>
        /// Regenerates the machine-constant file and the Y parameter file through temporary copies.
        /// The reboot flag outranks everything else; after that, changed constants or reloadMKFile
        /// lead to a full constant download, and only otherwise does a changed parameter file lead
        /// to a load trigger.
        /// </summary>
        public static void GenerateMKandYParam(bool reloadMKFile, bool rebootController)
        {
            var rebootTheController = false;
            var pathMK = GetDataFile(MKFile);

            OptionsDlg.RefreshOptions();
            var writer = new MKWriter();
            var tempMK = GetDataFile("ncr-new.mk");
            writer.Save(tempMK);
            // A missing stored file is compared as an empty array, so the first generation always
            // counts as changed and is copied into place.
            byte[] fileData1 = File.Exists(pathMK)? File.ReadAllBytes(pathMK): new byte[]{};
            byte[] fileData2 = File.ReadAllBytes(tempMK);

            // Use LINQ to compare the byte arrays
            var isEquals = fileData1.SequenceEqual(fileData2);
            if (!isEquals)
            {
                rebootTheController = true;    
                File.Copy(tempMK, pathMK, true);
            }

            // These updates and the machine reload run on every call, whether or not the constants
            // changed.
            writer.UpdateAddressAndBrake();
            writer.UpdateMachineOptions();

            MKWriter.UpdateMachineSettings(true);
            Flux.API.Machine.Reload(RALib.MachineID.ToString());
            PressBrake.Unload();

            tempMK = GetDataFile("YParam-new.bin");
            var pathYparam = GetDataFile(YParamFile);

            using var paramWriter = new BinaryParamWriter(tempMK);
            // The parameters are serialised from the current Settings, so they reflect any changes
            // made by InitAxisSettings before this call.
            new ParamWriter().Save(Settings, paramWriter);

            var reloadYParam = false;
            fileData1 = File.Exists(pathYparam)? File.ReadAllBytes(pathYparam): new byte[]{};
            fileData2 = File.ReadAllBytes(tempMK);

            // Use LINQ to compare the byte arrays
            isEquals = fileData1.SequenceEqual(fileData2);
            if (!isEquals)
            {
                reloadYParam = true;
                File.Copy(tempMK, pathYparam, true);
            }

            if (rebootController)
            {
                ControllerReboot();
                CommRestart();
            }
            else
            {
                // When a constant download happens, no separate parameter load trigger is sent,
                // even if the parameter file changed too.
                if (rebootTheController || reloadMKFile)
                {
                    DataComm.It.DownloadMachineConstant(pathMK);
                }
                else if (reloadYParam)
                {
                    PressBrake.RTMachine.Trigger(SettingsAdr.YParamLoad, 0, 0);
                }
            }

        }


        /// <summary>
        /// Stops the communication first, then asks for a reboot. A timeout shows a message asking
        /// for a manual reboot, and any other exception shows its message. Toast.Kill runs after
        /// either outcome.
        /// </summary>
        public static void ControllerReboot()
        {
            Toast.Show("S_IAMRebootingPleaseWait"._());
            DataComm.It.Kill();
            try
            {
                DataComm.It.Reboot();
            }
            catch (TimeoutException)
            {
                Toast.Error("E_PleaseRebootManualy"._());
            }
            catch (Exception e)
            {
                Toast.Error(e.Message);
            }
            Toast.Kill();
        }

        /// <summary>
        /// A nonzero result code is turned into an error message, and the progress toast is closed
        /// only on success. The real-time machine is reloaded in both cases.
        /// </summary>
        public static void CommRestart()
        {
            Toast.Show("S_RestartingTheCommunication"._());
            var rc = DataComm.It.CommRestart();
            if (rc != 0)
            {
                Toast.Error(DataComm.It.GetErrorMessage(rc));
            }
            else
            {
                Toast.Kill();
            }

            PressBrake.RTMachine.Reload();
        }

        /// <summary>
        /// Turns RA.DataFile's result into an absolute path, so both the files and the messages use
        /// full paths.
        /// </summary>
        public static string GetDataFile(string path)
        {
            return Path.GetFullPath(RA.DataFile(path));
        }

        /// <summary>
        /// True only when the machine option is switched on and the default settings also report a
        /// mounted manual X.
        /// </summary>
        public static bool IsManualXMounted(Machine macSettings, DefaultSettings defSettings)
        {
            return macSettings.AddtionalManualX == ESwitch.On && defSettings.Misc.IsManualXMounted;
        }

        /// <summary>
        /// Cached settings list; null means it has not been loaded yet, or was cleared or failed to
        /// load.
        /// </summary>
        internal static List<Object> sSettings;
        const string SettingsFileName = "Settings.curl";
        /// <summary>
        /// If LoadSettings returns null, the cache stays null, so every later read tries to load
        /// the file again.
        /// </summary>
        public static List<Object> Settings
        {
            get
            {
                lock (sSettingsObj)
                {
                    if (sSettings == null)
                    {
                        sSettings = LoadSettings(SettingsFilePath);
                    }

                    return sSettings;
                }
            }
        }

        /// <summary>
        /// Writes the current build number into slot 0 before saving. On the next load, that number
        /// is passed to each RAPostLoad hook as the version.
        /// </summary>
        public static void SaveSettings(List<object> settings )
        {
            if (settings != null)
            {
                if (settings[0] is GenSettings gs)
                {
                    gs.Machine.RAVersion = RA.BuildNo;
                }
            }

            Sys.SaveCurl(settings, SettingsFilePath);
        }

        /// <summary>
        /// Loads the list and calls RAPostLoad(version) on each public property whose type defines
        /// that method. For an item that is a list, such as the axis list in slot 2, this is done
        /// for each element. The version is 0 when slot 0 is not GenSettings.
        /// </summary>
        public static List<object> LoadSettings(string settingsFile)
        {
            var objList =  Sys.LoadCurl(settingsFile) as List<object>;

            void CallPostLoad(object obj, int version)
            {
                foreach (var p in obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {
                    var m = p.PropertyType.GetMethod("RAPostLoad");
                    if (m != null)
                    {
                        m.Invoke(p.GetValue(obj), new object[] { version });
                    }
                }
            }
            if (objList != null)
            {
                var version = 0;

                if (objList[0] is GenSettings gs)
                {
                    version = gs.Machine.RAVersion;
                }

                foreach(var item in objList)
                {
                    if (item is System.Collections.IList list)
                    {
                        foreach (var i in list)
                        {
                            CallPostLoad(i, version);
                        }
                    }
                    else
                    {
                        CallPostLoad(item, version);
                    }
                }
            }
            return objList;
        }
        public static void ClearSettings()
        {
            sSettings = null;
        }

        /// <summary>
        /// Only this accessor checks for a missing list; the other slot accessors index Settings
        /// directly.
        /// </summary>
        public static GenSettings General => Settings != null? Settings[0] as GenSettings : null;
        public static YAxisSettings YAxisSettings => Settings[1] as YAxisSettings;
        /// <summary>
        /// The setter is private, so only this class replaces slot 2, which InitAxisSettings does.
        /// </summary>
        public static List<AxisSettings> AxisSettings
        {
            get => Settings[2] as List<AxisSettings>;
            private set { Settings[2] = value; }
        }
        public static DefaultSettings Default => Settings[3] as DefaultSettings;

        public static string SettingsFilePath => Path.Combine(RALib.DataMachineFolder, SettingsFileName);

        /// <summary>
        /// True only if every settings file and every calibration file exists and the settings list
        /// also loads.
        /// </summary>
        public static bool SettingsOK
        {
            get
            {
                if (sSettingFiles.All(a => File.Exists(Path.Combine(RALib.DataMachineFolder, a))))
                {
                    if (sCalibFiles.All((a) => File.Exists(RA.DataFile(a))))
                    {
                        return Settings != null;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// True when either generated file is absent, meaning GenerateMKandYParam has not yet
        /// produced it.
        /// </summary>
        public static bool IsGenFilesMissing
        {
            get {
                return sGenFiles.Any((a) => !File.Exists(RA.DataFile(a)));
            }
        }

        /// <summary>
        /// Either automation licence feature enables the robot interface.
        /// </summary>
        public static bool AllowRobotInterface => Permit.IsFeatureValid(EFeature.Automation) ||
                                                  Permit.IsFeatureValid(EFeature.Automation_v2);

        public static bool AllowTandem => Permit.IsFeatureValid(EFeature.Tandem);
    }

    /// <summary>
    /// Slot 0 of the settings list. Every group starts as a new instance, so a new object has no
    /// null groups; Machine.RAVersion is the version stamp read by LoadSettings.
    /// </summary>
    public class GenSettings
    {
        [SettingsName(900)]
        public Machine Machine { get; set; } = new();
        [SettingsName(901)]
        public Tools Tools { get; set; } = new();
        [SettingsName(902)]
        public Safety Safety { get; set; } = new();
        [SettingsName(903)]
        public CANPorts CANPorts { get; set; } = new();
        [SettingsName(923)]
        public SequencerOptions SequencerOptions { get; set; } = new();
        [SettingsName(924)]
        public DIInputConfig DIInputConfig { get; set; } = new();
        [SettingsName(904)]
        public RemoteAssist RemoteAssist { get; set; } = new();
        [SettingsName(905)]
        public Maintenance Maintenance { get; set; } = new();
        [SettingsName(925)]
        public Log Log { get; set; } = new();
        [SettingsName(457)]
        public DiagnosticSetting Diagnostic { get; set; } = new();
        [SettingsName(005)]
        public DisplaySettings Display { get; set; } = new();
        [SettingsName(078)]
        public OCBSettings OCB { get; set; } = new();
        [SettingsName(295)]
        public BarCodeSettings BarCode { get; set; } = new();
        [SettingsName(607)]
        public EventLogSettings EventLog { get; set; } = new();
    }

    /// <summary>
    /// Slot 1 of the settings list. Each Cold property is built with ESettings.Cold and marked with
    /// IdInstance of that value, while its warm counterpart uses ESettings.Warm.
    /// </summary>
    public class YAxisSettings
    {
        [SettingsName(906)]
        public General General { get; set; } = new();
        [SettingsName(907)]
        public Mute Mute { get; set; } = new();
        [SettingsName(908)]
        public Feedback Feedback { get; set; } = new();
        [SettingsName(909)]
        public PressureValve PressureValve { get; set; } = new();
        [SettingsName(910)]
        public PressureSensor PressureSensors { get; set; } = new();
        [SettingsName(911)]
        public Monitoring Monitoring { get; set; } = new();
        [SettingsName(912)]
        public Idle Idle { get; set; } = new();
        [SettingsName(913)]
        public FastClosing FastClosing { get; set; } = new(ESettings.Warm);
        [SettingsName(919), IdInstance((int)ESettings.Cold)]
        public FastClosing FastClosingCold { get; set; } = new(ESettings.Cold);
        [SettingsName(914)]
        public FastClosingAdvance FastClosingAdvanced { get; set; } = new();
        [SettingsName(915)]
        public Pressing Pressing { get; set; } = new(ESettings.Warm);
        [SettingsName(920), IdInstance((int)ESettings.Cold)]
        public Pressing PressingCold { get; set; } = new(ESettings.Cold);
        [SettingsName(916)]
        public PressingAdvanced PressingAdvanced { get; set; } = new();
        [SettingsName(917)]
        public Decompression Decompression { get; set; } = new(ESettings.Warm);
        [SettingsName(921), IdInstance((int)ESettings.Cold)]
        public Decompression DecompressionCold { get; set; } = new(ESettings.Cold);
        [SettingsName(918)]
        public Opening Opening { get; set; } = new(ESettings.Warm);
        [SettingsName(922), IdInstance((int)ESettings.Cold)]
        public Opening OpeningCold { get; set; } = new(ESettings.Cold);
        [SettingsName(2006)]
        public Crowning Crowning { get; set; } = new();
        [SettingsName(2011)]
        public Pump Pump { get; set; } = new();
        [SettingsName(629)]
        public EPraxSettings EPraxSettings { get; set; } = new();
        [SettingsName(680)]
        public ElectricBrake ElectricBrake { get; set; } = new();

        /// <summary>
        /// True only for the three listed KOTable valve types; every other table value returns
        /// false.
        /// </summary>
        public bool IsFeedbackValveConfigured
        {
            get
            {
                var kotable = this.General.KOTable;
                return kotable == EKOTable.HoerbigerPIL_NG10 ||
                       kotable == EKOTable.HoerbigerPIL_NG06 ||
                       kotable == EKOTable.HoerbigerPIH_NG06;
            }
        }
    }

    /// <summary>
    /// Electric press-brake parameters, each with an Id attribute, a Range and a default;
    /// ForcePerRam starts at 180 within 10 to 1000.
    /// </summary>
    public class ElectricBrake
    {
        [GroupSettings(675), Id(3000, 0), Force()]
        [Range(10, 1000)]
        public double ForcePerRam { get; set; } = 180;

        [Id(3001, 0)]
        [Range(0, 6), Torque]
        public double MinimumMotorTorque { get; set; } = 4;

        [Id(3002, 0)]
        [Range(0, 0.5), MomentOfInertia]
        public double MassMomentOfIntertia { get; set; } = 0.1;

        [Id(3003, 0)]
        [Range(1, 10)]
        public double GearRatio { get; set; } = 1;

        /// <summary>
        /// Ignores propName and shows every property only when the machine type is Electric. It
        /// reads the type from EditSettings, not from MLib.Settings.
        /// </summary>
        public bool Filter(string propName)
        {
            return EditSettings.YAxisSettings.General.MachineType == EMachineType.Electric;
        }
    }
}
