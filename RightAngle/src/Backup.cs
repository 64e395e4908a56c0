/*
 * Packs selected machine data into a zip archive and restores it from one. Save writes each
 * category under a fixed entry layout: bare names for calibration, program, general and install
 * files, a numeric machine-id folder for settings, "Programs/" for .fx programs,
 * "Data/BendTools/<id>/" for tools and two material-table names. Save also adds a version entry in
 * every case. Load opens entries by those same names, so the two methods must change together.
 * Load refuses archives from a newer version, restores each requested category, and uses
 * IsInsideFolder to keep program and tool entries inside their target folders. LoadPgm copies
 * program files from a plain folder instead.
 */
using Flux.API;
using System;
using System.Collections.Generic;
using System.Drawing.Design;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace RightAngle
{
	internal class Backup
	{
		#region members

		private const string ProgramFolder = "Programs";
		private const string CustomToolsFolder = "Data/BendTools/0";
		private const string BDTable = "material.curl";
		private const string CustomMaterial = "Data/System/material.curl";
		private const string BendToolsFolder = "Data/BendTools";
		private const string Version = "version.dat";
		private const string InstallMarker = "marker.bin";

		#endregion

		#region Save

		/// <summary>
		/// Backup data of the YAxis Machine, possible options are:
		/// - Calibration files
		/// - Settings files
		/// - Material table
		/// - Bend tools which are installed via the GUI
		/// - Program inventory
		/// - Tools under the folder 'Data/BendTools/0', saved separately from the rest.
		/// The files are zipped and can be browsed under windows explorer.
		/// </summary>
		public static string Save(string folderName, EBackUpData data)
		{
			try
			{
				// The name is built from machine name, machine id and a culture-dependent short
				// date, then passed through RA.SanitizeFilename. Two saves on the same day for the
				// same machine give the same path, and File.Create overwrites the earlier archive.
				var rName = $"{MLib.General.Machine.MachineName}_{RALib.BMC.Id}_{DateTime.Now.ToShortDateString()}";
				var filepath = Path.Combine(folderName, (RA.SanitizeFilename(rName) + ".dat"));

				// With leaveOpen false, disposing the archive also closes the file stream. The
				// archive is only complete after the using block ends, so the success message is
				// returned after it.
				using (ZipArchive zipArchive = new ZipArchive(File.Create(filepath), ZipArchiveMode.Create, false))
				{
					if (data.HasFlag(EBackUpData.MachineSettings))
					{
						// calibration and program files are machine independent
						foreach (var fileName in MLib.sCalibFiles.Concat(MLib.sPgmFiles).Concat(MLib.sGenFiles).Concat(MLib.sInstallFiles))
						{
							var fn = RA.DataFile(fileName);
							if (File.Exists(fn))
							{
								// The entry is named by the bare file name, which is the exact
								// name Load later passes to zipArchive.Open. Files missing on disk
								// are skipped without notice.
								zipArchive.AddEntry(fileName, File.ReadAllBytes(fn));
							}
						}


						// setting files are all saved in a machine related sub folder
						foreach (var fileName in MLib.sSettingFiles)
						{
							var fn = Path.Combine(RALib.DataMachineFolder, fileName);
							if (File.Exists(fn))
							{
								// Settings go under a "<MachineID>/" folder. Load relies on this
								// numeric first path segment to match or detect the machine id.
								zipArchive.AddEntry(RALib.MachineID + "/" + fileName, File.ReadAllBytes(fn));
							}
						}

						// we add a setting file for transferring settings between machine types
						var sw = new SettingsWriter();
						zipArchive.AddEntry(RALib.MachineID + "/" + "Parameter.txt", sw.ToData(MLib.Settings));
					}


					if (data.HasFlag(EBackUpData.Program))
					{
						DirectoryInfo dp = new DirectoryInfo(RALib.ProgramRootFolder);
						foreach (var fileInfo in dp.GetFiles("*.fx", SearchOption.AllDirectories))
						{
							// Stripping the root prefix leaves the relative subfolder. For root
							// C:\P and a file in C:\P\A\B this gives "\A\B", so the entry becomes
							// "Programs/A/B/x.fx". A file directly in the root gives
							// "Programs/x.fx".
							var nameToSave = fileInfo.DirectoryName.Replace(RALib.ProgramRootFolder, "");
							zipArchive.AddEntry(
								ProgramFolder + nameToSave.Replace("\\", "/") + "/" + fileInfo.Name,
								File.ReadAllBytes(fileInfo.FullName));
						}
					}

					if (data.HasFlag(EBackUpData.BendToolInventory))
					{
						var toolFolder = Path.Combine(Sys.DataDir, "BendTools");
						DirectoryInfo info = new DirectoryInfo(toolFolder);
						foreach (var dir in info.GetDirectories())
						{
							// Only numerically named tool folders other than 0 are considered, and
							// a folder named "abc" is ignored. Folder 0 is covered by the
							// CustomTools flag.
							if (int.TryParse(dir.Name, out int dummy) && dummy != 0) // skip the custom folder '0'
							{
								foreach (var fileInfo in dir.GetFiles("*.curl", SearchOption.TopDirectoryOnly))
								{
									var marker = Path.Combine(fileInfo.DirectoryName, InstallMarker);
									// A tool file is saved only when its folder holds the install
									// marker. Subfolders are not searched.
									if (File.Exists(marker))
									{
										zipArchive.AddEntry(
										$"{BendToolsFolder}/{dummy}/{fileInfo.Name}",
										File.ReadAllBytes(fileInfo.FullName));
									}

								}
							}

						}
					}
					if (data.HasFlag(EBackUpData.CustomTools))
					{
						var toolFolder = Path.Combine(Sys.DataDir, "BendTools", "0");
						DirectoryInfo info = new DirectoryInfo(toolFolder);
						if (info.Exists)
						{
							// Every top-level file in folder 0 is saved, not just .curl files.
							// Nothing is added if the folder does not exist.
							foreach (var fileInfo in info.GetFiles("*.*", SearchOption.TopDirectoryOnly))
							{
								zipArchive.AddEntry($"{CustomToolsFolder}/{fileInfo.Name}", File.ReadAllBytes(fileInfo.FullName));
							}
						}
					}
					if (data.HasFlag(EBackUpData.Materials))
					{
						var materialTable = Path.Combine(RALib.DataFolder, BDTable);
						if (File.Exists(materialTable))
						{
							zipArchive.AddEntry(BDTable, File.ReadAllBytes(materialTable));
						}
						var customMaterial = Path.Combine(Sys.DataDir, "System", BDTable);
						if (File.Exists(customMaterial))
						{
							// The custom table is stored as "Data/System/material.curl", which
							// keeps it apart from the standard table stored under its bare name at
							// the archive root.
							zipArchive.AddEntry(CustomMaterial, File.ReadAllBytes(customMaterial));
						}

					}
					zipArchive.AddEntry(Version, Encoding.UTF8.GetBytes(RA.Version));
				}
				return $"Achive has been created to {filepath}".X(550, filepath);
			}
			catch (Exception ex)
			{
				return ("Achive failed to be created.".X(551) + ".\r\n" + ex.Message);
			}
		}


		/// <summary>
		/// Checks that every program file exists before copying any, so a missing file leaves the
		/// data folder untouched. Returns an empty string on success. Copy errors are not caught
		/// here.
		/// </summary>
		public static string LoadPgm(string folderName)
		{
			foreach (var pgmFile in MLib.sPgmFiles)
			{
				var fn = Path.Combine(folderName, pgmFile);
				if (!File.Exists(fn))
					return $"Can't find program file: {pgmFile}".X(546, pgmFile);
			}


			foreach (var pgmFile in MLib.sPgmFiles)
			{
				var dstFn = RA.DataFile(pgmFile);
				var srcFn = Path.Combine(folderName, pgmFile);
				File.WriteAllBytes(dstFn, File.ReadAllBytes(srcFn));
			}

			return "";

		}


		/// <summary>
		/// Returns an error text (empty on success) plus a note about tools that were not restored.
		/// macId starts as the current machine id and changes only when checkForMachine is false.
		/// Files written before an exception stay written.
		/// </summary>
		public static (string info, string additionalInfo) Load(string fileName, EBackUpData data, out int macId, bool checkForMachine = true)
		{
			string mess = "";
			string addInfo = "";
			macId = RALib.MachineID;
			try
			{
				using (ZipArchive zipArchive = new ZipArchive(File.OpenRead(fileName), ZipArchiveMode.Read, false))
				{
					// An archive without the version entry is treated as 103.0.
					var versionOfBackup = 103.0; // lower limit, in this version this file was introduced
					var vEntry = zipArchive.Entries.FirstOrDefault(a => a.FullName.StartsWith(Version));
					if (vEntry != null)
					{
						versionOfBackup = Encoding.UTF8.GetString(zipArchive.Open(Version).ReadAllBytes()).ToDouble(versionOfBackup);
					}
					// For example, a backup of 104.0 loaded by running version "103.5" is rejected
					// before anything is written.
					if (versionOfBackup > RA.Version.ToDouble(0))
					{
						return (string.Format("The selected achive was created with a newer RA version ({0} > {1}).".X(427), versionOfBackup, RA.Version), addInfo);
					}

					if (data.HasFlag(EBackUpData.MachineSettings))
					{
						if(!checkForMachine)
						{
							// Takes the first path segment of each entry and uses the first one
							// that parses as an integer as the machine id, so "7/x.cfg" gives 7.
							// Other entry roots such as "Programs" or "Data" never parse.
							var dirNames = zipArchive.Entries.Select(a => a.FullName.Split('/', StringSplitOptions.RemoveEmptyEntries).First());
							string dirName = "";
							foreach (var d in dirNames)
							{
								if (int.TryParse(d, out _))
								{
									dirName = d;
									break;
								}
							}
							if (dirName.IsBlank())
								return ("The selected archive doesn't contain a machine id.".X(547), addInfo);
							macId = dirName.ToInt();

						}
						else if (!zipArchive.Entries.Any(a => a.FullName.StartsWith(RALib.MachineID.ToString() + "/")))
						{
							return ("The selected archive doesn't contain the current machine id.".X(547), addInfo);
						}


						// Every calibration and program file must be in the archive. When one is
						// missing, the method returns, but files earlier in the loop have already
						// been overwritten.
						foreach (var filename in MLib.sCalibFiles.Concat(MLib.sPgmFiles))
						{
							var fn = RA.DataFile(filename);
							var strm = zipArchive.Open(filename);
							if (strm == null)
								return ("Calibration file not part of archive, load operation not performed.".X(548), addInfo);

							File.WriteAllBytes(fn, strm.ReadAllBytes());
						}


						foreach (var filename in MLib.sSettingFiles)
						{
							var fn = Path.Combine(RALib.DataMachineFolder, filename);
							// Reads from the archive folder macId, which is the archive's own id
							// when checkForMachine is false. Writes into RALib.DataMachineFolder.
							var fn2 = macId + "/" + filename;
							var strm = zipArchive.Open(fn2);
							if (strm == null)
								return ("Settings file not part of archive, load operation not performed.".X(549), addInfo);

							File.WriteAllBytes(fn, strm.ReadAllBytes());
						}
					}


					if (data.HasFlag(EBackUpData.Program))
					{
						foreach (var entry in zipArchive.Entries)
						{
							if (entry.FullName.StartsWith(ProgramFolder + "/"))
							{
								// Removes the "Programs/" prefix to get the path relative to the
								// program root. Entries resolving outside the root, such as
								// through "..", are skipped, and missing subfolders are created.
								var fn = Path.Combine(RALib.ProgramRootFolder, entry.FullName.Replace(ProgramFolder + "/", ""));
								if (!IsInsideFolder(RALib.ProgramRootFolder, fn))
									continue;
								var folder = Path.GetDirectoryName(fn);
								if (!Directory.Exists(folder))
									Directory.CreateDirectory(folder);
								File.WriteAllBytes(fn, zipArchive.Open(entry.FullName).ReadAllBytes());
							}

						}
					}


					if (data.HasFlag(EBackUpData.BendToolInventory))
					{
						var directoriesWithoutMarkerFolder = new List<string>();
						// This also matches entries in folder 0. Those are excluded below by the
						// "/0/" test, and directory entries are excluded by their empty Name.
						var bentToolEntries = zipArchive.Entries.Where(a => a.FullName.StartsWith(BendToolsFolder + "/"));
						foreach (var entry in bentToolEntries)
						{
							var fn = Path.Combine(Sys.DataDir, entry.FullName.Replace("Data/", ""));
							if (!IsInsideFolder(Path.Combine(Sys.DataDir, "BendTools"), fn))
								continue;
							if (!fn.Contains("/0/") && !entry.Name.IsBlank())
							{
								var folder = Path.GetDirectoryName(fn);
								var flag = Path.Combine(folder, InstallMarker);
								// A tool file is restored only if this machine already has the
								// marker in that tool's folder. Otherwise the folder name is
								// collected for the note.
								if (!File.Exists(flag))
								{
									directoriesWithoutMarkerFolder.Add(Path.GetFileName(folder));
								}
								else
								{
									File.WriteAllBytes(fn, zipArchive.Open(entry.FullName).ReadAllBytes());
								}
							}
							
						}
						for (var i = 0; i < directoriesWithoutMarkerFolder.Count; i++)
						{
							// Numeric folder names are swapped for the matching tool name from
							// BTLIndex.Available. When there is no match, the number is kept.
							if (int.TryParse(directoriesWithoutMarkerFolder[i], out var id) && id != 0)
							{
								var tI = BTLIndex.Available.FirstOrDefault(a => a.Id == id);
								if (tI != null)
									directoriesWithoutMarkerFolder[i] = tI.Name;
							}
						}
						// One missing tool gives the singular message. Several are joined with ",
						// " in the plural one.
						if (directoriesWithoutMarkerFolder.Count == 1)
						{
							addInfo = $"The tool {directoriesWithoutMarkerFolder[0]} was not restored. Please reinstall it later with the installer.".X(676, directoriesWithoutMarkerFolder[0]);
						}
						if (directoriesWithoutMarkerFolder.Count > 1)
						{
							addInfo = $"The tools {string.Join(", ", directoriesWithoutMarkerFolder)} were not restored. Please reinstall it later with the installer.".X(677, string.Join(", ", directoriesWithoutMarkerFolder));
						}
					}

					if (data.HasFlag(EBackUpData.CustomTools))
					{
						// Custom tools need no marker. The folder is created if absent.
						var bentToolCustomEntries = zipArchive.Entries.Where(a => a.FullName.StartsWith(CustomToolsFolder + "/"));
						foreach (var entry in bentToolCustomEntries)
						{
							var fn = Path.Combine(Sys.DataDir, entry.FullName.Replace("Data/", ""));
							if (!IsInsideFolder(Path.Combine(Sys.DataDir, "BendTools", "0"), fn))
								continue;
							var folder = Path.GetDirectoryName(fn);
							if (!Directory.Exists(folder))
								Directory.CreateDirectory(folder);
							File.WriteAllBytes(fn, zipArchive.Open(entry.FullName).ReadAllBytes());
						}
					}

					if (data.HasFlag(EBackUpData.Materials))
					{
						// Exact name matches keep the standard table at the archive root apart
						// from the custom one under "Data/System/".
						var stdTable = zipArchive.Entries.FirstOrDefault(a => a.FullName == BDTable);
						if (stdTable != null)
						{
							var fn = Path.Combine(RALib.DataFolder, BDTable);
							File.WriteAllBytes(fn, zipArchive.Open(BDTable).ReadAllBytes());
						}

						var customTable = zipArchive.Entries.FirstOrDefault(a => a.FullName == CustomMaterial);
						if (customTable != null)
						{
							var fn = Path.Combine(Sys.DataDir, "System", BDTable);
							File.WriteAllBytes(fn, zipArchive.Open(CustomMaterial).ReadAllBytes());
						}
					}

				};
			}
			catch (Exception ex)
			{
				// The exception text becomes the info string, and addInfo keeps any note already
				// set.
				mess += ex.Message;
			}
			return (mess, addInfo);
		}

		/// <summary>
		/// Resolves both paths fully and requires the path to start with the base plus a separator.
		/// With base C:\D\T, "C:\D\T\..\x" resolves to C:\D\x and fails, and C:\D\TX\a also fails
		/// because of the added separator. The base itself fails too. The comparison is ordinal, so
		/// case differences count, and an empty base means the current directory.
		/// </summary>
		private static bool IsInsideFolder(string baseFolder, string path)
		{
			var root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
			if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
				root += Path.DirectorySeparatorChar;
			return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
		}



		#endregion
	}

}
