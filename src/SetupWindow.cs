/*
 * Per-user installer with two modes chosen in Main: an interactive window, or an --apply-update
 * handoff that replaces a running copy. Both extract the embedded MSI into a fresh temp folder and
 * run msiexec through InstallPackage, acting on its exit code. The update path waits for the old
 * process, holds an updating mutex and the instance mutex around the install, then relaunches
 * through UpdateHandoff.RestartVerified or reopens the unchanged old executable on failure.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SignalNZB.Packaging
{
	internal sealed class SetupWindow : Form
	{
		/// <summary>
		/// Install location under the user's local application data; the interactive launch and the
		/// update target both use it.
		/// </summary>
		static readonly string AppPath = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"Programs", "SignalNZB", Edition.ApplicationFile);
		readonly Label detail;
		readonly Button install;
		bool installing;

		public SetupWindow()
		{
			Text = "SignalNZB Setup";
			Font = new Font("Segoe UI", 10);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			AutoScaleMode = AutoScaleMode.Dpi;
			ClientSize = new Size(470, 250);
			BackColor = Color.FromArgb(32, 38, 34);
			ForeColor = Color.White;
			StartPosition = FormStartPosition.CenterScreen;
			Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
			var title = new Label { Text = "Install SignalNZB", AutoSize = true, Left = 28, Top = 24,
				Font = new Font(Font.FontFamily, 19, FontStyle.Bold) };
			detail = new Label {
				Text = Edition.IsPro
					? "Install for your Windows account, then add a news server and browse your indexer."
					: "Install for your Windows account, then open the setup wizard to connect NewsGroupDirect and NZBGeek.",
				Left = 30, Top = 78, Width = 405, Height = 80,
				ForeColor = Color.FromArgb(227, 230, 224)
			};
			install = new Button {
				Text = "Install and open", Left = 260, Top = 179, Width = 178, Height = 40,
				FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(255, 187, 101),
				ForeColor = Color.FromArgb(32, 38, 34), Cursor = Cursors.Hand
			};
			install.FlatAppearance.BorderSize = 0;
			install.Click += InstallClicked;
			Controls.AddRange(new Control[] { title, detail, install });
			AcceptButton = install;
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			if (installing && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
			base.OnFormClosing(e);
		}

		/// <summary>
		/// Windows Installer exit codes decide the outcome: 0 launches the app and closes, 3010
		/// asks for a reboot and closes without launching, 1602 reports a cancel, 1638 reports a
		/// newer release, and any other code stays open showing the code.
		/// </summary>
		async void InstallClicked(object sender, EventArgs e)
		{
			installing = true;
			install.Enabled = false;
			install.Text = "Installing…";
			detail.Text = "Windows Installer is setting up SignalNZB for your account.";
			try
			{
				// InstallPackage blocks until msiexec exits, so it runs on a pool thread; the
				// continuation returns to the UI thread before labels change.
				int code = await Task.Run(() => InstallPackage(false));
				if (code == 1602)
				{
					detail.Text = "Installation was canceled.";
					return;
				}
				if (code != 0 && code != 3010)
				{
					detail.Text = code == 1638
						? "A newer release is already installed."
						: $"Windows Installer could not complete setup (code {code}). Close any running copy of SignalNZB and retry.";
					return;
				}
				if (code == 3010)
					MessageBox.Show(this, "Restart Windows to finish installation, then open SignalNZB from Start.", Text);
				else
					Process.Start(new ProcessStartInfo(AppPath) {
						UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(AppPath)
					});
				// Cleared before Close because a Close call from code also reports
				// CloseReason.UserClosing, which OnFormClosing would cancel.
				installing = false;
				Close();
			}
			catch (Exception ex)
			{
				detail.Text = "Setup could not finish. " + ex.Message;
			}
			finally
			{
				installing = false;
				if (!IsDisposed) { install.Enabled = true; install.Text = "Install and open"; }
			}
		}

		/// <summary>
		/// Extracts the embedded package to a GUID-named temp folder, runs msiexec and returns its
		/// exit code; quiet picks /qn (no UI) over /qb (basic progress), and both suppress reboots.
		/// </summary>
		static int InstallPackage(bool quiet)
		{
			string directory = Path.Combine(Path.GetTempPath(), "SignalNZB-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(directory);
			string path = Path.Combine(directory, "SignalNZB.msi");
			try
			{
				using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("SignalNZB.Package"))
				using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
					resource.CopyTo(output);
				var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
					"/i \"" + path + (quiet ? "\" /qn /norestart" : "\" /qb /norestart")) { UseShellExecute = false };
				using (Process process = Process.Start(startInfo))
				{
					process.WaitForExit();
					return process.ExitCode;
				}
			}
			finally
			{
				// Cleanup errors are swallowed so they never replace the exit code or an earlier
				// exception; a non-empty folder is left behind.
				try
				{
					if (File.Exists(path)) File.Delete(path);
					Directory.Delete(directory, false);
				}
				catch (IOException) { }
				catch (UnauthorizedAccessException) { }
			}
		}

		[STAThread]
		static int Main(string[] args)
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			if (args.Length == 3 && args[0] == "--apply-update")
				return ApplyUpdate(args[1], args[2]);
			Application.Run(new SetupWindow());
			return 0;
		}
		static int ApplyUpdate(string processId, string startTicks)
		{
			try
			{
				int id;
				long ticks;
				if (!int.TryParse(processId, out id) || id <= 0 || !long.TryParse(startTicks, out ticks) || ticks <= 0)
					throw new InvalidDataException("Invalid update handoff.");
				Assembly setup = typeof(SetupWindow).Assembly;
				// The mutex name ends with the user's SID, so different Windows accounts do not
				// block each other.
				return ApplyUpdateCore(id, ticks, AppPath, setup.GetName().Version,
					UpdateHandoff.Resource(setup, "SignalNZB.AppSha256"),
					Edition.InstancePrefix + System.Security.Principal.WindowsIdentity.GetCurrent().User.Value,
					() => InstallPackage(true),
					message => MessageBox.Show(message, "SignalNZB update"));
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "SignalNZB update", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return 1;
			}
		}
		/// <summary>
		/// Waits up to 120 seconds, but only when the UTC start ticks match, so a reused pid
		/// belonging to another program is ignored; a missing process or one exiting mid-check
		/// counts as gone.
		/// </summary>
		static void WaitForExit(int id, long ticks)
		{
			Process process = null;
			try { process = Process.GetProcessById(id); } catch (ArgumentException) { }
			using (process)
			{
				if (process != null && !process.HasExited)
					try
					{
						if (process.StartTime.ToUniversalTime().Ticks == ticks && !process.WaitForExit(120_000))
							throw new IOException("SignalNZB is still running. Finish ongoing work and try the update again.");
					}
					catch (InvalidOperationException) { }
			}
		}
		/// <summary>
		/// An abandoned mutex is still granted to the waiter, so it counts as acquired.
		/// </summary>
		static bool Acquire(Mutex mutex, int milliseconds)
		{
			try { return mutex.WaitOne(milliseconds); }
			catch (AbandonedMutexException) { return true; }
		}
		/// <summary>
		/// The updating mutex is taken with no wait so a second updater fails at once, and stays
		/// held through the restart; the instance mutex covers only the hash snapshot and install.
		/// </summary>
		internal static int ApplyUpdateCore(int id, long ticks, string target, Version version, string digest,
			string mutexName, Func<int> install, Action<string> notice)
		{
			int code = 1;
			Exception caught = null;
			string previousDigest = null;
			using (var updating = new Mutex(false, mutexName + "-updating"))
			{
				if (!Acquire(updating, 0)) throw new IOException("Another SignalNZB update is already in progress.");
				try
				{
					WaitForExit(id, ticks);
					using (var instance = new Mutex(false, mutexName))
					{
						if (!Acquire(instance, 2000)) throw new IOException("SignalNZB is already running. Exit it before applying this update.");
						try
						{
							if (File.Exists(target))
								using (FileStream old = File.OpenRead(target)) previousDigest = UpdateHandoff.Hash(old);
							// Install failures are captured, not thrown, so the mutexes are
							// released and the rollback below still runs.
							try { code = install(); }
							catch (Exception ex) { caught = ex; }
						}
						finally { instance.ReleaseMutex(); }
					}
					// Only 0 triggers the verified restart; a verification or startup failure
					// throws out to ApplyUpdate, which shows it and returns 1.
					if (code == 0) UpdateHandoff.RestartVerified(target, version, digest);
				}
				finally { updating.ReleaseMutex(); }
			}
			if (code == 3010) notice("Restart Windows to finish setup, then open SignalNZB.");
			else if (code != 0)
			{
				bool rolledBack = false;
				// The old executable reopens only if its hash still equals the pre-install one.
				// Example: msiexec returns 1603 leaving the file untouched, so the notice reads
				// "Windows Installer returned 1603. The previous version has reopened."
				if (previousDigest != null && File.Exists(target))
					using (FileStream restored = File.OpenRead(target))
						if (UpdateHandoff.Hash(restored) == previousDigest)
						{
							var rollback = new ProcessStartInfo(target) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(target) };
							using (Process.Start(rollback)) rolledBack = true;
						}
				notice((caught == null ? $"Windows Installer returned {code}." : "Setup could not install the release. " + caught.Message) +
					(rolledBack ? " The previous version has reopened." : ""));
			}
			return code;
		}
	}
}
