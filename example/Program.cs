using System;
using Microsoft.Deployment.WindowsInstaller;

namespace CustomActions.Example
{
	// Plays Windows Installer's part: a session over the msi.dll stand-in (stubs/msi), the custom actions
	// in the installer's order, and the user's choices (NAME=VALUE arguments) set between them.
	class Program
	{
		static int Main(string[] args)
		{
			Session session = Session.FromHandle((IntPtr)1, false);
			// || stops at the first failure, so a later action never runs once one has failed.
			bool failed = CustomActions.SetInstallPath(session) == ActionResult.Failure
				|| CustomActions.SetRootGamePath(session) == ActionResult.Failure;
			if (!failed)
			{
				// Choices are set after the path actions, so a NAME=VALUE overrides the defaults
				// they set, as a dialog would.
				foreach (string arg in args)
				{
					int equals = arg.IndexOf('=');
					session[arg.Substring(0, equals)] = arg.Substring(equals + 1);
				}
				failed = CustomActions.CheckIfPak0Exists(session) == ActionResult.Failure
					|| CustomActions.CopyBaseFiles(session) == ActionResult.Failure;
			}

			foreach (string name in new[] { "APPDIR", "RTCWDIR", "RtcwProExists", "InstallType" })
				Console.WriteLine(string.Format("{0} = {1}", name, session[name]));
			return failed ? 1 : 0;
		}
	}
}
