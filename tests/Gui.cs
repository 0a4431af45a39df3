using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// WinForms on Mono is not thread-safe: the forms are tested one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Gui
{
	[DllImport("__Internal")]
	static extern int mono_runtime_set_main_args(int argc, string[] argv);

	// Gives Environment.GetCommandLineArgs() what "mono Program.exe args..." would.
	public static void SetArgs(params string[] args)
	{
		var all = new List<string> { "Program.exe" };
		all.AddRange(args);
		mono_runtime_set_main_args(all.Count, all.ToArray());
	}

	public static T Get<T>(object o, string field)
	{
		return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
	}

	public static object Call(object o, string method, params object[] args)
	{
		return o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(o, args);
	}

	// Runs the program's message loop until the condition holds or the time is up.
	public static bool Pump(Func<bool> until, int ms = 10000)
	{
		var sw = Stopwatch.StartNew();
		while (!until() && sw.ElapsedMilliseconds < ms)
		{
			Application.DoEvents();
			Thread.Sleep(10);
		}
		return until();
	}

	// Runs action, closing each modal dialog it opens; returns the dialogs' messages (or titles).
	public static List<string> Dialogs(Action action)
	{
		var seen = new List<string>();
		var timer = new System.Windows.Forms.Timer { Interval = 50 };
		timer.Tick += delegate
		{
			foreach (Form f in Application.OpenForms.OfType<Form>().ToList())
				if (f.Modal)
				{
					var text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
					seen.Add(text != null ? (string)text.GetValue(f) : f.Text);
					f.Close();
				}
		};
		timer.Start();
		try { action(); }
		finally { timer.Dispose(); }
		return seen;
	}

	// A new empty folder made the current one, as a program started there would see it.
	public static string TempDir()
	{
		string dir = Path.Combine(Path.GetTempPath(), "toolkit-tests-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		Directory.SetCurrentDirectory(dir);
		return dir;
	}
}
