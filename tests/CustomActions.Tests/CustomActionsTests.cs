/*
 * Tests four custom actions against a live session, the registry and a temporary folder tree. Each
 * test writes registry values under the machine and user keys, or session properties, runs one
 * action, and checks the properties it sets or the files it copies. The constructor and Dispose
 * clear both registry keys and create, then delete, a random root holding an empty rtcw folder.
 * This gives every test the same starting point.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

namespace CustomActions.Tests
{
	// One class: the msi.dll stand-in has one property table, and the registry is shared.
	public class CustomActionsTests : IDisposable
	{
		const string MachineKey = @"Software\WOW6432Node\RtcwPro.com";
		const string UserKey = @"Software\RtcwPro.com";
		readonly Session session = Session.FromHandle((IntPtr)1, false);
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own random folder under
		/// the temp path.
		/// </summary>
		readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public CustomActionsTests()
		{
			// Deleting here as well as in Dispose clears keys left by a run that stopped early.
			// The false argument makes a missing key no error.
			DeleteKeys();
			Directory.CreateDirectory(Path.Combine(root, "rtcw"));
		}

		public void Dispose()
		{
			DeleteKeys();
			Directory.Delete(root, true);
		}

		static void DeleteKeys()
		{
			Registry.LocalMachine.DeleteSubKeyTree(MachineKey, false);
			Registry.CurrentUser.DeleteSubKeyTree(UserKey, false);
		}

		static void SetValue(RegistryKey registryType, string key, string name, string value)
		{
			// Values go one level down, in the RtcwPro subkey, for example
			// Software\RtcwPro.com\RtcwPro. CreateSubKey also opens that subkey if it already
			// exists.
			using (RegistryKey rk = registryType.CreateSubKey(key + @"\RtcwPro"))
				rk.SetValue(name, value);
		}

		void AssertInstallType(string rtcwProExists, string installType)
		{
			Assert.Equal(ActionResult.Success, CustomActions.CheckIfPak0Exists(session));
			// Both properties are compared as one array, so a failure shows the pair that was set.
			Assert.Equal(new[] { rtcwProExists, installType }, new[] { session["RtcwProExists"], session["InstallType"] });
		}

		[Fact]
		public void SetInstallPathTakesMachineThenUserPathThenDefault()
		{
			SetValue(Registry.CurrentUser, UserKey, "Path", "/user/");
			SetValue(Registry.LocalMachine, MachineKey, "Path", "/machine/");
			Assert.Equal(ActionResult.Success, CustomActions.SetInstallPath(session));
			Assert.Equal("/machine/", session["APPDIR"]);
			// Without the false argument this throws if the key is missing. Here it exists because
			// it was set above.
			Registry.LocalMachine.DeleteSubKeyTree(MachineKey);
			CustomActions.SetInstallPath(session);
			Assert.Equal("/user/", session["APPDIR"]);
			DeleteKeys();
			CustomActions.SetInstallPath(session);
			Assert.Equal(@"C:\RtcwPro\", session["APPDIR"]);
		}

		[Fact]
		public void SetRootGamePathTakesRegistryValueThenDefault()
		{
			SetValue(Registry.CurrentUser, UserKey, "RootGamePath", "/user/");
			SetValue(Registry.LocalMachine, MachineKey, "RootGamePath", "/machine/");
			Assert.Equal(ActionResult.Success, CustomActions.SetRootGamePath(session));
			Assert.Equal("/machine/", session["RTCWDIR"]);
			DeleteKeys();
			CustomActions.SetRootGamePath(session);
			Assert.Equal(@"C:\", session["RTCWDIR"]);
		}

		[Fact]
		public void CheckIfPak0ExistsTellsUpdateFromInstall()
		{
			// The registered path and APPDIR match, so the only difference between the first two
			// checks is whether Main\pak0.pk3 exists.
			SetValue(Registry.LocalMachine, MachineKey, "Path", root + "/");
			session["APPDIR"] = root + "/";
			AssertInstallType("false", "installed");
			Directory.CreateDirectory(root + "/Main");
			File.WriteAllText(root + "/Main/pak0.pk3", "");
			AssertInstallType("true", "updated");
			// A folder other than the installed one is a new install.
			SetValue(Registry.LocalMachine, MachineKey, "Path", root + "/old/");
			AssertInstallType("false", "installed");
		}

		[Fact]
		public void CopyBaseFilesCopiesTheFilesFoundIntoAppDirMain()
		{
			foreach (string file in new[] { "pak0.pk3", "mp_pak0.pk3", "mp_pakmaps6.pk3", "other.pk3" })
				File.WriteAllText(Path.Combine(root, "rtcw", file), file);
			session["APPDIR"] = root + "/rtcwpro/";
			// RTCWDIR names a file, with mixed separators, inside the rtcw folder. The expected
			// result has three of the four files, so other.pk3 must not be copied.
			session["RTCWDIR"] = root + @"/rtcw\pak0.pk3";
			session["RtcwProExists"] = "false";
			Assert.Equal(ActionResult.Success, CustomActions.CopyBaseFiles(session));
			string[] copied = Directory.GetFiles(root + "/rtcwpro/Main").Select(Path.GetFileName).OrderBy(f => f).ToArray();
			Assert.Equal(new[] { "mp_pak0.pk3", "mp_pakmaps6.pk3", "pak0.pk3" }, copied);
			Assert.Equal("mp_pakmaps6.pk3", File.ReadAllText(root + "/rtcwpro/Main/mp_pakmaps6.pk3"));
			// A file that can't be copied fails the action.
			Directory.Delete(root + "/rtcwpro/Main", true);
			// A folder with the name of a base file cannot be copied as a file, which gives the
			// expected Failure.
			Directory.CreateDirectory(root + "/rtcw/mp_pak1.pk3");
			Assert.Equal(ActionResult.Failure, CustomActions.CopyBaseFiles(session));
		}

		[Fact]
		public void CopyBaseFilesCopiesNothingWhenInstalledOrSourceMissing()
		{
			File.WriteAllText(root + "/rtcw/pak0.pk3", "");
			session["APPDIR"] = root + "/rtcwpro/";
			session["RTCWDIR"] = root + "/rtcw";
			session["RtcwProExists"] = "true";
			Assert.Equal(ActionResult.Success, CustomActions.CopyBaseFiles(session));
			session["RTCWDIR"] = root + "/missing";
			session["RtcwProExists"] = "false";
			Assert.Equal(ActionResult.Success, CustomActions.CopyBaseFiles(session));
			Assert.False(File.Exists(root + "/rtcwpro/Main/pak0.pk3"));
			// pak0.pk3 already in APPDIR\Main: nothing more is copied.
			File.WriteAllText(root + "/rtcwpro/Main/pak0.pk3", "");
			File.WriteAllText(root + "/rtcw/mp_pak0.pk3", "");
			session["RTCWDIR"] = root + "/rtcw";
			Assert.Equal(ActionResult.Success, CustomActions.CopyBaseFiles(session));
			Assert.False(File.Exists(root + "/rtcwpro/Main/mp_pak0.pk3"));
		}
	}
}
