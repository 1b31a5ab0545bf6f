/*
 * Handshake between the updater and the relaunched app, scoped by Windows user SID.
 * RestartVerified checks the installed executable's version and SHA-256, then passes a nonce
 * naming a ready event to the new process through an environment variable; WindowReady there
 * signals it and may show release notes. BlocksOrdinaryLaunch refuses other starts while the
 * updating mutex is held.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SignalNZB
{
	internal static class UpdateHandoff
	{
		internal const string ReadyVariable = Edition.ReadyVariable;
		internal static string EventName(string nonce)
		{
			return @"Local\SignalNZB-update-ready-" + System.Security.Principal.WindowsIdentity.GetCurrent().User.Value + "-" + nonce;
		}
		/// <summary>
		/// True only when another process holds the updating mutex and this process's nonce names
		/// no existing ready event; a free or abandoned mutex is released at once and allows
		/// launch.
		/// </summary>
		internal static bool BlocksOrdinaryLaunch(string scope)
		{
			Mutex updating;
			if (!Mutex.TryOpenExisting(scope + "-updating", out updating)) return false;
			using (updating)
			{
				bool acquired;
				try { acquired = updating.WaitOne(0); }
				catch (AbandonedMutexException) { acquired = true; }
				if (acquired) { updating.ReleaseMutex(); return false; }
				Guid correlation;
				EventWaitHandle ready;
				if (Guid.TryParseExact(Environment.GetEnvironmentVariable(ReadyVariable), "N", out correlation) &&
					EventWaitHandle.TryOpenExisting(EventName(correlation.ToString("N")), out ready))
				{ ready.Dispose(); return false; }
				return true;
			}
		}
		/// <summary>
		/// Lowercase hex SHA-256 from the stream's current position, always 64 characters, compared
		/// ordinally by callers.
		/// </summary>
		internal static string Hash(Stream file)
		{
			using (var sha = SHA256.Create())
				return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
		}
		/// <summary>
		/// Streams of 1 to 32768 bytes are read as UTF-8; the decoder throws on invalid bytes
		/// instead of substituting them.
		/// </summary>
		internal static string Resource(Assembly assembly, string name)
		{
			using (Stream stream = assembly.GetManifestResourceStream(name))
			{
				if (stream == null || stream.Length < 1 || stream.Length > 32768)
					throw new InvalidDataException("The release information is missing or too large.");
				using (var reader = new StreamReader(stream, new UTF8Encoding(false, true), true))
					return reader.ReadToEnd();
			}
		}
		/// <summary>
		/// Example: heading "SignalNZB 1.2.3" and notes "SignalNZB 1.2.3\r\n\r\n- Fix" give the
		/// heading, a blank line, "- Fix" and a final newline.
		/// </summary>
		internal static string FormatReleaseNotes(string heading, string notes)
		{
			string text = notes.Trim().Replace("\r\n", "\n").Replace('\r', '\n');
			using (var lines = new StringReader(text))
				if (lines.ReadLine() is string first && first.TrimEnd() == heading) text = lines.ReadToEnd().TrimStart('\n');
			string newline = Environment.NewLine;
			return heading + newline + (text.Length == 0 ? "" : newline + text.Replace("\n", newline) + newline);
		}
		internal static void WindowReady(Assembly app, string cache, Func<string> takeReleaseReceipt, Action<string> openNotes)
		{
			string correlation = Environment.GetEnvironmentVariable(ReadyVariable);
			// Cleared first so child processes started later do not inherit the nonce and slip
			// past BlocksOrdinaryLaunch.
			Environment.SetEnvironmentVariable(ReadyVariable, null);
			Guid id;
			EventWaitHandle ready;
			if (Guid.TryParseExact(correlation, "N", out id) && EventWaitHandle.TryOpenExisting(EventName(id.ToString("N")), out ready))
				using (ready) ready.Set();
			Version version = app.GetName().Version;
			string expected = takeReleaseReceipt();
			// Notes appear only when the receipt is a 64-character hash equal to the running
			// executable's and the assembly embeds notes.
			if (expected == null || expected.Length != 64) return;
			using (FileStream executable = File.OpenRead(app.Location))
				if (!string.Equals(Hash(executable), expected, StringComparison.Ordinal)) return;
			if (Array.IndexOf(app.GetManifestResourceNames(), "SignalNZB.ReleaseNotes") < 0) return;
			string heading = "SignalNZB " + version.ToString(3);
			string body = Resource(app, "SignalNZB.ReleaseNotes");
			string text = FormatReleaseNotes(heading, body);
			Directory.CreateDirectory(cache);
			string notes = Path.Combine(cache, "SignalNZB-" + version.ToString(3) + "-changes.txt");
			File.WriteAllText(notes, text, new UTF8Encoding(true));
			try { openNotes(notes); }
			catch (Exception error) { throw new IOException("The release notes are saved at " + notes + ". " + error.Message, error); }
		}
		internal static void RestartVerified(string appPath, Version expected, string digest)
		{
			string correlation = Guid.NewGuid().ToString("N");
			// The event exists before launch so the child's TryOpenExisting finds it; the
			// executable stays open with read-only sharing from the check until the wait ends, so
			// it cannot be rewritten in between.
			using (var ready = new EventWaitHandle(false, EventResetMode.ManualReset, EventName(correlation)))
			using (FileStream executable = new FileStream(appPath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				if (AssemblyName.GetAssemblyName(appPath).Version != expected || !string.Equals(Hash(executable), digest, StringComparison.Ordinal))
					throw new InvalidDataException("The installed SignalNZB executable does not match this release.");
				var start = new ProcessStartInfo(appPath) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(appPath) };
				start.EnvironmentVariables[ReadyVariable] = correlation;
				using (Process app = Process.Start(start))
				{
					Stopwatch wait = Stopwatch.StartNew();
					// Polls every 150 ms and fails if the child exits first or 60 seconds pass
					// without the signal.
					while (!ready.WaitOne(150))
					{
						if (app.HasExited) throw new IOException("The updated SignalNZB process exited before opening its window.");
						if (wait.Elapsed > TimeSpan.FromSeconds(60)) throw new IOException("SignalNZB was updated, but its window did not confirm startup. Open it from Start.");
					}
				}
			}
		}
	}
}
