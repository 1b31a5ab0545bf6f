/*
 * Edition constants: the ready-signal environment variable, file names, the per-user mutex prefix,
 * and a Pro flag fixed to false.
 */
namespace SignalNZB
{
	internal static class Edition
	{
		internal const string Id = "SignalNZB";
		internal const string Name = "SignalNZB";
		internal const string ReadyVariable = "SIGNALNZB_UPDATE_READY";
		internal const string UpdateFormat = "SignalNZB/windows-x64/stable/1";
		internal const string ApplicationFile = "SignalNZB.exe";
		internal const string SetupFile = "SignalNZB-Setup.exe";
		internal const string InstancePrefix = @"Local\SignalNZB-";
		internal static bool IsPro => false;
	}
}
