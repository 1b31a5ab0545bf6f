/*
 * Installs the package into a throwaway data folder and checks the installed executable's SHA-256
 * against the hash embedded in the setup assembly; the private static InstallPackage is reached by
 * reflection and must return 0.
 */
using System;
using System.IO;
using System.Reflection;
using SignalNZB.Packaging;
using Xunit;

namespace SignalNZB.Tests
{
	public class InstallTests
	{
		[Fact]
		public void InstallPackageInstallsTheReleaseAtAppPath()
		{
			string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
			string data = Path.Combine(Path.GetTempPath(), "SignalNZB-test-" + Guid.NewGuid().ToString("N"));
			// Stubs lead PATH so tools looked up by name resolve there first.
			Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
			MethodInfo installPackage = typeof(SetupWindow).GetMethod("InstallPackage", BindingFlags.NonPublic | BindingFlags.Static);
			Assert.Equal(0, installPackage.Invoke(null, new object[] { false }));
			using (FileStream app = File.OpenRead(Path.Combine(data, "Programs", "SignalNZB", "SignalNZB.exe")))
				Assert.Equal(UpdateHandoff.Resource(typeof(SetupWindow).Assembly, "SignalNZB.AppSha256"), UpdateHandoff.Hash(app));
		}
	}
}
