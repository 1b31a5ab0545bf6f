/*
 * Drives the update handoff through ApplyUpdateCore and UpdateHandoff. The tests cover waiting on
 * the old process, passing the installer's result through, deciding when the previous version
 * reopens, refusing a second concurrent update, and writing release notes only for a matching
 * receipt. Each test gets its own mutex scope, and ApplyUpdateCore's messages land in notices in
 * order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using SignalNZB.Packaging;
using Xunit;

namespace SignalNZB.Tests
{
	public class UpdateTests
	{
		static readonly int Running = Process.GetCurrentProcess().Id;
		/// <summary>
		/// A fresh GUID per test instance keeps mutex names from colliding across tests and runs.
		/// </summary>
		readonly string scope = @"Local\SignalNZB-test-" + Guid.NewGuid().ToString("N");
		readonly List<string> notices = new List<string>();

		/// <summary>
		/// The id and start ticks name the process to wait for; by default they pair this test
		/// process with ticks 1 rather than its real start time.
		/// </summary>
		int Apply(string target, Func<int> install, int id = 0, long ticks = 1)
		{
			return SetupWindow.ApplyUpdateCore(id == 0 ? Running : id, ticks, target, new Version(1, 0, 0, 0), "", scope, install, notices.Add);
		}

		// Holds scope + "-updating" on another thread, as a running update does, until the action returns.
		void WhileUpdating(Action action)
		{
			var held = new ManualResetEventSlim();
			var done = new ManualResetEventSlim();
			var holder = new Thread(() =>
			{
				// A mutex is owned by the thread that takes it, so a dedicated thread acquires and
				// later releases it while the action runs on the test thread.
				using (var updating = new Mutex(true, scope + "-updating")) { held.Set(); done.Wait(); updating.ReleaseMutex(); }
			});
			holder.Start();
			held.Wait();
			try { action(); }
			finally { done.Set(); holder.Join(); }
		}

		[Fact]
		public void ApplyUpdateWaitsForTheOldProcessThenInstalls()
		{
			using (Process old = Process.Start(new ProcessStartInfo("sleep", "1") { UseShellExecute = false }))
			{
				bool exitedFirst = false;
				// The callback records whether the old sleep process had already exited when
				// install ran; its 3010 comes back unchanged.
				Assert.Equal(3010, Apply("missing", () => { exitedFirst = old.HasExited; return 3010; }, old.Id, old.StartTime.ToUniversalTime().Ticks));
				Assert.True(exitedFirst);
				Assert.Equal(new[] { "Restart Windows to finish setup, then open SignalNZB." }, notices);
			}
		}

		[Fact]
		public void FailedUpdateReopensThePreviousVersionOnlyWhenUnchanged()
		{
			Assert.Equal(1603, Apply("/bin/true", () => 1603));
			string changed = Path.GetTempFileName();
			// An install that alters the target gets no reopen notice; an exception instead yields
			// 1 with its message appended.
			Assert.Equal(1603, Apply(changed, () => { File.WriteAllText(changed, "partly installed"); return 1603; }));
			File.Delete(changed);
			Assert.Equal(1, Apply("missing", () => { throw new IOException("The disk is full."); }));
			Assert.Equal(new[] {
				"Windows Installer returned 1603. The previous version has reopened.",
				"Windows Installer returned 1603.",
				"Setup could not install the release. The disk is full."
			}, notices);
		}

		[Fact]
		public void OneUpdateAtATimeAndItHoldsOrdinaryLaunches()
		{
			Assert.False(UpdateHandoff.BlocksOrdinaryLaunch(scope));
			WhileUpdating(() =>
			{
				Assert.True(UpdateHandoff.BlocksOrdinaryLaunch(scope));
				var error = Assert.Throws<IOException>(() => Apply("missing", () => 0));
				Assert.Equal("Another SignalNZB update is already in progress.", error.Message);
			});
		}

		[Fact]
		public void WindowReadyWritesAndOpensTheNotesOfAVerifiedRelease()
		{
			Assembly app = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SignalNZB.exe"));
			string cache = Path.Combine(Path.GetTempPath(), "SignalNZB-test-" + Guid.NewGuid().ToString("N"));
			var opened = new List<string>();
			UpdateHandoff.WindowReady(app, cache, () => new string('0', 64), opened.Add);
			Assert.False(Directory.Exists(cache));
			// Only a receipt equal to the embedded app hash writes the notes file and hands its
			// path to the open callback; the earlier receipt left no cache folder.
			UpdateHandoff.WindowReady(app, cache, () => UpdateHandoff.Resource(typeof(SetupWindow).Assembly, "SignalNZB.AppSha256"), opened.Add);
			string notes = Path.Combine(cache, "SignalNZB-1.0.0-changes.txt");
			Assert.Equal(new[] { notes }, opened);
			string text = File.ReadAllText(notes);
			Assert.StartsWith("SignalNZB 1.0.0" + Environment.NewLine + Environment.NewLine + "- ", text);
			Assert.Equal(text.IndexOf("SignalNZB 1.0.0"), text.LastIndexOf("SignalNZB 1.0.0"));
			Directory.Delete(cache, true);
		}

		[Fact]
		public void FormatReleaseNotesKeepsOneHeadingAndTheSystemNewline()
		{
			string newline = Environment.NewLine;
			// The repeated heading is dropped, and \r\n, lone \r and \n all become
			// Environment.NewLine.
			Assert.Equal("SignalNZB 1.0.0" + newline + newline + "a" + newline + "b" + newline + "c" + newline,
				UpdateHandoff.FormatReleaseNotes("SignalNZB 1.0.0", "SignalNZB 1.0.0\r\n\r\na\r\nb\rc\n"));
			Assert.Equal("SignalNZB 1.0.0" + newline, UpdateHandoff.FormatReleaseNotes("SignalNZB 1.0.0", " \r\n"));
		}
	}
}
