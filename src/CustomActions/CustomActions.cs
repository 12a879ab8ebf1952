/*
 * Windows Installer custom actions that work out the game's install and source folders and copy
 * the base game files into the install folder. GetRegistryValue reads one string from the
 * registry. SetInstallPath, SetRootGamePath and CheckIfPak0Exists each look first under HKLM's
 * WOW6432Node branch, then under HKCU. The results go into the session properties APPDIR, RTCWDIR,
 * RtcwProExists and InstallType. CopyBaseFiles reads RtcwProExists, so CheckIfPak0Exists must run
 * before it for that check to take effect.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;

namespace CustomActions
{
	/// <summary>
	/// Stateless holder for the custom actions; all state passes through Session properties.
	/// </summary>
	public class CustomActions
	{
		// Common Method to get value for given key
		public static string GetRegistryValue(Session session, RegistryKey registryType, string keyParent, string keyFolder, string keyName)
		{
			string retVal = string.Empty;
			// With keyParent "WOW6432Node" and keyFolder "RtcwPro" this yields
			// "Software\WOW6432Node\RtcwPro.com\RtcwPro\". With an empty keyParent it yields
			// "Software\RtcwPro.com\RtcwPro\".
			string keyPath = @"Software\{0}RtcwPro.com\{1}\";
			string keyFolderValue = string.Format(keyPath, keyParent + (!String.IsNullOrEmpty(keyParent) ? @"\" : ""), keyFolder);
			try
			{
				session.Log(string.Format("***** CA ***** Looking up registry value {0}\\{1}{2}", registryType.ToString(), keyFolderValue, keyName));
				// OpenSubKey returns null for a missing key. A missing key or a missing value both
				// leave retVal empty, which lets callers fall back with IsNullOrEmpty.
				using (RegistryKey rk = registryType.OpenSubKey(keyFolderValue))
				{
					if(rk == null)
						session.Log(string.Format("***** CA ***** Key was null for {0}\\{1}{2}", registryType.ToString(), keyFolderValue, keyName));

					if (rk != null)
					{
						var registryValue = rk.GetValue(keyName);
						if (registryValue == null)
						{
							session.Log(string.Format("***** CA ***** {0}\\{1}{2} Value was null", registryType.ToString(), keyFolderValue, keyName));
						}
						if (registryValue != null)
						{
							session.Log(string.Format("***** CA ***** {0}\\{1}{2} Value was {3}", registryType.ToString(), keyFolderValue, keyName, registryValue.ToString()));
							retVal = registryValue.ToString();
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}

			return retVal;
		}

		// Set installation directory from the registry, defaulting to C:\RtcwPro
		[CustomAction]
		public static ActionResult SetInstallPath(Session session)
		{
			// The HKLM entry takes priority; HKCU is consulted only when the HKLM lookup gives an
			// empty string.
			string strInstallDir = GetRegistryValue(session, Registry.LocalMachine, @"WOW6432Node", "RtcwPro", "Path");
			if (string.IsNullOrEmpty(strInstallDir))
				strInstallDir = GetRegistryValue(session, Registry.CurrentUser, @"", "RtcwPro", "Path");
			if(string.IsNullOrEmpty(strInstallDir))
				strInstallDir = @"C:\RtcwPro\";
			session["APPDIR"] = strInstallDir;
			session.Log(string.Format("***** CA ***** APPDIR = {0}", strInstallDir));

			return ActionResult.Success;
		}

		[CustomAction]
		public static ActionResult SetRootGamePath(Session session)
		{
			string strRootGamePath = GetRegistryValue(session, Registry.LocalMachine, @"WOW6432Node", "RtcwPro", "RootGamePath");
			if (string.IsNullOrEmpty(strRootGamePath))
				strRootGamePath = GetRegistryValue(session, Registry.CurrentUser, @"", "RtcwPro", "RootGamePath");
			if(string.IsNullOrEmpty(strRootGamePath))
				strRootGamePath = @"C:\";
			session["RTCWDIR"] = strRootGamePath;
			session.Log(string.Format("***** CA ***** RTCWDIR = {0}", strRootGamePath));

			return ActionResult.Success;
		}

		[CustomAction]
		public static ActionResult CheckIfPak0Exists(Session session)
		{
			var appdir = session["APPDIR"];
			string currentInstallDirInRegistry = String.Empty;
			bool isChangingInstallDir = false;
			session.Log("Begin CheckIfPak0Exists");

			currentInstallDirInRegistry = GetRegistryValue(session, Registry.LocalMachine, @"WOW6432Node", "RtcwPro", "Path");
			if (string.IsNullOrEmpty(currentInstallDirInRegistry))
				currentInstallDirInRegistry = GetRegistryValue(session, Registry.CurrentUser, @"", "RtcwPro", "Path");

			session.Log(string.Format("**** CA ***** Current game install director = {0}", currentInstallDirInRegistry));
			// This is an exact, case-sensitive string comparison. On a first install the registry
			// lookup returns empty, so any non-empty APPDIR counts as a change. A
			// trailing-backslash difference also counts as a change.
			if (!appdir.Equals(currentInstallDirInRegistry))
			{
				isChangingInstallDir = true;
				appdir = currentInstallDirInRegistry;
			}

			if (isChangingInstallDir)
			{
				session.Log("***** CA ***** New install directory is not equal to currently installed directory.");
				session["RtcwProExists"] = "false";
				session["InstallType"] = "installed";
			}
			else if (File.Exists(session["APPDIR"] + @"\Main\pak0.pk3"))
			{
				session.Log("***** CA ***** RtcwPro pak0.pk3 already exists.");
				session["RtcwProExists"] = "true";
				session["InstallType"] = "updated";
			}
			else
			{
				session.Log("***** CA ***** RtcwPro pak0.pk3 DOES NOT exist.");
				session["RtcwProExists"] = "false";
				session["InstallType"] = "installed";
			}

			return ActionResult.Success;
		}

		[CustomAction]
		public static ActionResult CopyBaseFiles(Session session)
		{
			session.Log("Begin CopyBaseFiles");

			// If pak0.pk3 is already in the destination, nothing is copied.
			if (File.Exists(session["APPDIR"] + @"\Main\pak0.pk3"))
			{
				session.Log("RtcwPro pak0.pk3 already exists. Exiting.");
				return ActionResult.Success;
			}

			string strRtcwProExists = session["RtcwProExists"];
			if (strRtcwProExists == "true" || session["RTCWDIR"] == "C:\\pak0.pk3")
			{
				session.Log("RtcwPro pak0.pk3 already exists. Exiting.");
				return ActionResult.Success;
			}

			string fileName = string.Empty;
			// For example, "D:\Games\RTCW\Main\pak0.pk3" becomes the source folder
			// "D:\Games\RTCW\Main".
			string sourcePath = session["RTCWDIR"].Replace(@"\pak0.pk3","");
			string sourceFile = string.Empty;
			string destinationPath = session["APPDIR"] + @"Main";
			string destinationFile = string.Empty;

			session.Log("Beginning copy of Rtcw Base files...");
			// Source and destination names are the same, since every entry is a bare file name.
			string[] listFilesToCopy = { "pak0.pk3", "rtcwkey", "cgame_mp_x86.dll", "qagame_mp_x86.dll", "mp_pak0.pk3", "mp_pak01.pk3", "mp_pak1.pk3", "mp_pak2.pk3", 
			                             "mp_pak3.pk3", "mp_pak4.pk3", "mp_pak5.pk3", "mp_pakmaps0.pk3", "mp_pakmaps1.pk3", "mp_pakmaps2.pk3", "mp_pakmaps3.pk3", "mp_pakmaps4.pk3", 
			                             "mp_pakmaps5.pk3", "mp_pakmaps6.pk3" };

			// If destination path doesn't exist then create it.
			if (!Directory.Exists(destinationPath))
			{
				Directory.CreateDirectory(destinationPath);
				session.Log(string.Format("Created path '{0}'",destinationPath));
			}

			// If the base RtCW Directory path exists then copy the files
			if (Directory.Exists(sourcePath))
			{
				foreach (var file in listFilesToCopy)
				{
					sourceFile = System.IO.Path.Combine(sourcePath, file);
					fileName = System.IO.Path.GetFileName(file);  // fileName won't necessarily == file
					destinationFile = System.IO.Path.Combine(destinationPath, fileName);

					// Copy the file, overwrite if the file exists
					try
					{
						// Existing destination files are replaced, so a rerun refreshes them.
						System.IO.File.Copy(sourceFile, destinationFile, true);
						session.Log(string.Format("Created file '{0}'", destinationFile));
					}
					catch (Exception e)
					{
						// A missing file is fatal only when its name contains "pak0.pk3", which
						// matches pak0.pk3 and mp_pak0.pk3 but not mp_pak01.pk3. Other missing
						// files are skipped without logging.
						if (e is FileNotFoundException)
						{
							// Show an error message and fail installation if pak0.pk3 not found.
							if (fileName.Contains("pak0.pk3"))
							{
								MessageBox.Show(string.Format("'{0}' file not found in base RtCW directory. Installation failed. Please verify you selected the correct RtCW 1.4 directory to copy files from.",
								sourceFile), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
								return ActionResult.Failure;
							}
						}
						else
						{
							// Any other copy error fails the action at that point; files copied
							// earlier stay in place.
							session.Log(string.Format("Copying '{0}' failed: {1}", sourceFile, e.Message));
							return ActionResult.Failure;
						}
					}
				}
			}
			else
			{
				// A missing source folder is only logged, and the action still reports Success.
				session.Log(string.Format("Source path '{0}' does not exist!", sourcePath));
			}

			return ActionResult.Success;
		}
	}
}
