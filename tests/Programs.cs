using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using Xunit;

// message boxes and the programs' shared state are kept out of parallel runs
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	// starts a program's Main as its user would, with the texts of the message boxes it shows
	static class Programs
	{
		public const string VirtualDirectory = "001_C1VirtualDirectory/src/TestMultipleC1Charts/C1VirtualDirectory";
		public const string LaunchUrlV4 = "002_06C1LaunchUrlV4/src";
		public const string LaunchUrlPart = "003_part/src";

		// <root>/tests/bin/<configuration>/net48: each program is built to <root>/<folder>/bin/<configuration>/net48
		static readonly string testDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
		public static readonly string Root = Path.GetFullPath(Path.Combine(testDir, "../../../.."));

		public static string Dir(string folder)
		{
			// For example, a testDir of /r/tests/bin/Debug/net48 and a folder of 003_part/src give
			// /r/003_part/src/bin/Debug/net48.
			return Path.Combine(Root, folder, testDir.Substring(Path.Combine(Root, "tests").Length + 1));
		}

		public static List<string> Run(string folder, params string[] args)
		{
			// both launchers are named C1LaunchUrl: LoadFile keeps them apart; LoadFrom finds the stand-in beside C1VirtualDirectory
			Assembly program = folder == VirtualDirectory
				? Assembly.LoadFrom(Path.Combine(Dir(folder), "C1VirtualDirectory.exe"))
				: Assembly.LoadFile(Path.Combine(Dir(folder), "C1LaunchUrl.exe"));
			List<string> boxes = new List<string>();
			// This is a Windows Forms timer, so it ticks inside the modal loop MessageBox.Show
			// runs on this thread.
			Timer timer = new Timer { Interval = 200 };
			timer.Tick += delegate
			{
				// The forms are copied first because Close changes OpenForms while it is being
				// enumerated.
				List<Form> open = new List<Form>();
				foreach (Form box in Application.OpenForms)
				{
					open.Add(box);
				}
				foreach (Form box in open)
				{
					// This reads the private field where Mono's MessageBox form keeps its text.
					boxes.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
					box.Close();
				}
			};
			timer.Start();
			try
			{
				program.EntryPoint.Invoke(null, new object[] { args });
			}
			catch (TargetInvocationException e)
			{
				// The inner exception is rethrown so Assert.Throws sees the program's own
				// exception type, with its stack kept.
				ExceptionDispatchInfo.Capture(e.InnerException).Throw();
			}
			finally
			{
				timer.Dispose();
			}
			return boxes;
		}
	}
}
