// Stand-in for the SignalNZB application, which is another program and not part of this project.
// It does the application's part of the update handoff and no more.
using System;
using System.IO;
using System.Windows.Forms;

namespace SignalNZB
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			// Mono has no WindowsIdentity.User: the scope is the instance prefix and the user name.
			if (UpdateHandoff.BlocksOrdinaryLaunch(Edition.InstancePrefix + Environment.UserName)) return;
			string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SignalNZB", "Cache");
			string receipt = Path.Combine(cache, "release-receipt");
			var notes = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill };
			var window = new Form { Text = Edition.Name };
			window.Controls.Add(notes);
			window.Shown += (sender, e) => UpdateHandoff.WindowReady(typeof(Program).Assembly, cache, () =>
			{
				if (!File.Exists(receipt)) return null;
				string text = File.ReadAllText(receipt).Trim();
				File.Delete(receipt);
				return text;
			}, path => notes.Text = File.ReadAllText(path));
			Application.Run(window);
		}
	}
}
