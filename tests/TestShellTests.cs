/*
 * Runs the testshell window against throwaway folders. Each test writes a testshell.xml (or
 * another config named on the command line), builds the form, then clicks its buttons and list
 * items. When a run is started, the test pumps the message loop until the form's status reads
 * Complete. Tests are sh -c scripts that write their own logs, so each test sets the log text and
 * pass/fail counts itself. The checked list and the result list share indices: item 0 is the first
 * group and row i belongs to item i. Message boxes raised while the form is built are kept in the
 * static dialogs field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

public class TestShellTests
{
	/// <summary>
	/// Uses CRLF line ends; the tests expect it to be shown as "Test Results - Pass:3 Fail:1".
	/// </summary>
	const string Shell98Log = "a shell98 log\r\nPass = 3\r\nFail = 1\r\n";

	// A test element whose command is sh -c script.
	static string Test(string name, string script, string log, string logType, string more = "")
	{
		// The script goes inside double quotes in the parameters, so scripts use single quotes.
		// more holds extra child elements such as pre and post steps.
		return "<test name=\"" + name + "\"><command>sh</command><parameters>-c \"" + script + "\"</parameters>" +
			"<logfile>" + log + "</logfile><logtype>" + logType + "</logtype>" + more + "</test>";
	}

	static string Shell98(int pass, int fail)
	{
		// The C# text \\r\\n reaches printf as \r\n, which printf turns into CRLF. For example,
		// Shell98(1, 0) prints a "Pass = 1" line and a "Fail = 0" line.
		return "printf 'Pass = " + pass + "\\r\\nFail = " + fail + "\\r\\n'";
	}

	static string Config(string options, string tests)
	{
		// options is inserted as raw attribute text. All tests sit in one group G, so G is item 0
		// and the tests start at index 1.
		return "<testshell title=\"Tests\"><options " + options + " /><group name=\"G\">" + tests + "</group></testshell>";
	}

	/// <summary>
	/// Each Open overwrites this with the messages raised while that form was built and first
	/// shown.
	/// </summary>
	static List<string> dialogs;

	// A new current folder holding testshell.xml, where testshell is then started with no arguments.
	static void Folder(string config)
	{
		Gui.TempDir();
		File.WriteAllText("testshell.xml", config);
	}

	static testshell.Form1 Open()
	{
		Gui.SetArgs();
		testshell.Form1 form = null;
		// The form is built inside Dialogs so that startup message boxes, such as a missing config
		// or a log read error, are closed and recorded.
		dialogs = Gui.Dialogs(() => { form = new testshell.Form1(); form.Show(); Application.DoEvents(); });
		return form;
	}

	static testshell.Form1 Start(string config)
	{
		Folder(config);
		return Open();
	}

	static CheckedListBox List(Form form) { return Gui.Get<CheckedListBox>(form, "checkedListBox1"); }
	static ListView Rows(Form form) { return Gui.Get<ListView>(form, "listView1"); }
	static ListViewItem Row(Form form, int i) { return Rows(form).Items[i]; }
	static Button Button(Form form, string name) { return Gui.Get<Button>(form, name); }
	/// <summary>
	/// A disposed form also counts as complete, because closeAfterRun may close the window at the
	/// end of a run.
	/// </summary>
	static bool Complete(Form form) { return form.IsDisposed || Gui.Get<object>(form, "testStatus").ToString() == "Complete"; }

	// A click on an item: CheckOnClick toggles it first, then SelectedIndexChanged fires.
	static void ClickItem(Form form, int i)
	{
		var clb = List(form);
		clb.SetItemChecked(i, !clb.GetItemChecked(i));
		// Setting SelectedIndex to the index already selected raises no event, so in that case the
		// handler is called directly.
		if (clb.SelectedIndex != i)
			clb.SelectedIndex = i;
		else
			Gui.Call(form, "checkedListBox1_SelectedIndexChanged", clb, EventArgs.Empty);
	}

	[Fact]
	public void ListsTheConfigNamedOnTheCommandLineWithResultsOfLogsAlreadyThere()
	{
		Gui.TempDir();
		File.WriteAllText("other.xml", "<testshell title=\"Other\"><group name=\"G\">" + Test("t1", "", "t1.log", "plain") +
			"<group name=\"N\">" + Test("t2", "", "t2.log", "shell98") + "</group></group><group name=\"H\"></group></testshell>");
		File.WriteAllText("t2.log", Shell98Log);
		Gui.SetArgs("other.xml");
		// The form is not shown here, yet its title, list and rows are checked straight after
		// construction.
		var form = new testshell.Form1();
		Assert.Equal("Other", form.Text);
		// Each level of depth adds three spaces: G has 3, t1 and the nested group N have 6, t2 has
		// 9. The empty group H is still listed.
		Assert.Equal(new[] { "   G", "      t1", "      N", "         t2", "   H" }, List(form).Items.Cast<string>());
		// t1.log does not exist, so its row is blank. t2.log already holds shell98 counts.
		Assert.Equal(" ", Row(form, 1).Text);
		Assert.Equal("Test Results - Pass:3 Fail:1", Row(form, 3).Text);
		form.Close();
	}

	[Fact]
	public void MissingConfigShowsItsMessages()
	{
		Gui.TempDir();
		var form = Open();
		// The first message names the file, and the second gives the exception text.
		Assert.Equal("Failed to read the file testshell.xml", dialogs[0]);
		Assert.StartsWith("Exception: System.IO.FileNotFoundException", dialogs[1]);
		form.Close();
	}

	[Fact]
	public void CheckingAGroupChecksEverythingUnderIt()
	{
		var form = Start("<testshell><group name=\"G\">" + Test("t1", "", "t1.log", "plain") + "<group name=\"N\">" +
			Test("t2", "", "t2.log", "plain") + "</group></group><group name=\"H\">" + Test("t3", "", "t3.log", "plain") + "</group>" +
			"<group name=\"E\"></group></testshell>");
		ClickItem(form, 0);
		// Checking G checks t1, N and t2 (items 1 to 3) but not the next group H at 4.
		Assert.Equal(new[] { 0, 1, 2, 3 }, List(form).CheckedIndices.Cast<int>());
		Assert.True(Button(form, "button1").Enabled);
		ClickItem(form, 0);
		Assert.Empty(List(form).CheckedIndices);
		Assert.False(Button(form, "button1").Enabled);
		// A group with no tests gives Start nothing to run.
		ClickItem(form, 6);
		Button(form, "button1").PerformClick();
		Assert.False(Button(form, "button2").Enabled);
		Assert.True(Button(form, "button1").Enabled);
		form.Close();
	}

	[Fact]
	public void StartRunsTheCheckedTestsInOrderAndShowsEachResult()
	{
		// The pre step writes a line, the test appends its working folder, and the post step
		// appends another line. With relworkingdir w, ../staged.log is the file in the test
		// folder.
		string steps = "<precommand>sh</precommand><preparameters>-c \"echo pre > ../staged.log\"</preparameters>" +
			"<postcommand>sh</postcommand><postparameters>-c \"echo post >> ../staged.log\"</postparameters><relworkingdir>w</relworkingdir>";
		var form = Start(Config("", Test("staged", "echo $PWD >> ../staged.log", "staged.log", "plain", steps) +
			Test("unknown", "echo x > unknown.log", "unknown.log", "text") +
			Test("unchecked", "echo x > unchecked.log", "unchecked.log", "plain") +
			"<test name=\"no command\"><command>no-such-command</command><logfile>none.log</logfile><logtype>plain</logtype></test>" +
			Test("after", "echo x > after.log", "after.log", "plain")));
		// The working folder must exist before Start is clicked.
		Directory.CreateDirectory("w");
		ClickItem(form, 0);
		// Checking G checks every test, and the second click unchecks "unchecked" at index 3. Its
		// row stays blank.
		ClickItem(form, 3);
		Button(form, "button1").PerformClick();
		// Right after the click, the first test's row shows its running command.
		Assert.StartsWith("In Progress... sh -c", Row(form, 1).Text);
		Assert.True(Gui.Pump(() => Complete(form)));
		Assert.Equal(new[] { "pre", Path.GetFullPath("w"), "post" }, File.ReadAllLines("staged.log"));
		Assert.Equal("staged.log", Row(form, 1).Text);
		// logtype "text" is not a known log type, so the row reports an invalid log with icon 3.
		Assert.Equal("Invalid Results File: unknown.log", Row(form, 2).Text);
		Assert.Equal(3, Row(form, 2).ImageIndex);
		Assert.Equal(" ", Row(form, 3).Text);
		Assert.Equal("Cannot run process: no-such-command", Row(form, 4).Text);
		// The run goes on past a command that cannot start.
		Assert.Equal("after.log", Row(form, 5).Text);
		Assert.False(Button(form, "button2").Enabled);
		form.Close();
	}

	// Help opened during the run leaves Stop to the test.
	[Fact]
	public void StopEndsTheRunningTest()
	{
		// The help document is a script that sleeps, so clicking Help (button4) starts it during
		// the run. Stop (button2) is clicked while "slow" is still sleeping.
		var form = Start(Config("helpDocName=\"help.sh\"", Test("slow", "sleep 1", "slow.log", "plain") + Test("next", "echo x > next.log", "next.log", "plain")));
		File.WriteAllText("help.sh", "#!/bin/sh\nsleep 3\n");
		System.Diagnostics.Process.Start("chmod", "+x help.sh").WaitForExit();
		ClickItem(form, 0);
		Button(form, "button1").PerformClick();
		Button(form, "button4").PerformClick();
		Button(form, "button2").PerformClick();
		// next.log never appears, which shows the test after the stopped one was not started.
		Assert.False(Gui.Pump(() => File.Exists("next.log"), 2500));
		Assert.Equal("Terminated by user.", Row(form, 1).Text);
		Assert.True(Button(form, "button1").Enabled);
		form.Close();
	}

	[Fact]
	public void RunallRunsEverythingFromTheStart()
	{
		// runall checks every item at startup and starts the run without a click.
		var form = Start(Config("runall=\"yes\"", Test("a", Shell98(1, 0) + " > a.log", "a.log", "shell98") +
			Test("b", "echo x > b.log", "b.log", "plain")));
		Assert.True(List(form).GetItemChecked(0));
		Assert.True(Gui.Pump(() => Complete(form)));
		Assert.Equal("Test Results - Pass:1 Fail:0", Row(form, 1).Text);
		Assert.Equal("b.log", Row(form, 2).Text);
		form.Close();
	}

	// Logs that all pass close the window; a failing one keeps it open unless closeOnFail is set.
	[Theory]
	[InlineData("shell98", 0, "", true)]
	[InlineData("csshell", 0, "", true)]
	[InlineData("shell98", 1, "", false)]
	[InlineData("shell98", 1, "closeOnFail=\"yes\"", true)]
	public void CloseAfterRunClosesAfterAnAllPassRun(string logType, int fail, string closeOnFail, bool closes)
	{
		// csshell logs use "Passed:"/"Failed:" lines, and shell98 logs use "Pass = "/"Fail = ".
		// Test a always passes, so only b decides whether the window closes.
		string log = logType == "csshell" ? "printf 'Passed:2\\r\\nFailed:" + fail + "\\r\\n'" : Shell98(2, fail);
		var form = Start(Config("runall=\"yes\" closeAfterRun=\"yes\" " + closeOnFail,
			Test("a", Shell98(1, 0) + " > a.log", "a.log", "shell98") + Test("b", log + " > b.log", "b.log", logType)));
		Assert.True(Gui.Pump(() => Complete(form)));
		// Close still runs below when the run has already disposed the form.
		Assert.Equal(closes, form.IsDisposed);
		form.Close();
	}

	// At most one test stays checked, groups stay Indeterminate, and Start follows the checked test.
	[Fact]
	public void SingleSelectKeepsOneTestChecked()
	{
		var form = Start(Config("singleselect=\"yes\"", Test("a", "", "a.log", "plain") + Test("b", "", "b.log", "plain")));
		var clb = List(form);
		// The group starts Indeterminate rather than checked.
		Assert.Equal(CheckState.Indeterminate, clb.GetItemCheckState(0));
		ClickItem(form, 1);
		Assert.True(clb.GetItemChecked(1));
		Assert.True(Button(form, "button1").Enabled);
		ClickItem(form, 2);
		// Checking b moves the check away from a. The Indeterminate group at 0 is still counted in
		// CheckedIndices.
		Assert.Equal(new[] { 0, 2 }, clb.CheckedIndices.Cast<int>());
		ClickItem(form, 0);
		Assert.Equal(CheckState.Indeterminate, clb.GetItemCheckState(0));
		ClickItem(form, 2);
		// Unchecking the only checked test leaves nothing to run, so Start is disabled.
		Assert.False(Button(form, "button1").Enabled);
		form.Close();
	}

	// The rows at startup come from the same search as after a run.
	[Fact]
	public void LogsAreReadByTheirType()
	{
		Folder(Config("", Test("a", "", "a.log", "shell98") + Test("b", "", "b.log", "shell98u") + Test("c", "", "c.log", "csshell") +
			Test("d", "", "d.log", "plain") + Test("e", "", "e.log", "other") + Test("f", "", "f.log", "shell98") + Test("g", "", "g.log", "shell98") +
			Test("h", "", "h.log", "csshell") + Test("i", "", "i.log", "shell98") + Test("j", "", "j.log", "csshell")));
		File.WriteAllText("a.log", Shell98Log);
		// The same counts with 3 replaced by 7, written as UTF-16, are read by the shell98u type.
		File.WriteAllText("b.log", Shell98Log.Replace("3", "7"), Encoding.Unicode);
		// The 120 leading characters come before the counts, which sit at the end of the log.
		File.WriteAllText("c.log", new string('x', 120) + "\r\nPassed:5\r\nFailed:0\r\n");
		// For plain logs the row shows the log name whatever the log holds, with icon 1.
		File.WriteAllText("d.log", "x");
		// Valid shell98 text under the unknown type "other" is still invalid.
		File.WriteAllText("e.log", Shell98Log);
		// Shorter than the search window.
		File.WriteAllText("f.log", "Pass = 1\r\nFail = 0\r\n");
		File.WriteAllText("h.log", "Passed:4\r\nFailed:0\r\n");
		// Empty logs of a counting type are invalid.
		File.WriteAllText("i.log", "");
		File.WriteAllText("j.log", "");
		// The counts lie before the last window, so the window is moved back to them.
		File.WriteAllText("g.log", Shell98Log.Replace("3", "8") + new string('x', 70) + "\r\n");
		var form = Open();
		var expected = new[] { "Test Results - Pass:3 Fail:1", "Test Results - Pass:7 Fail:1", "Test Results - Pass:5 Fail:0",
			"d.log", "Invalid Results File: e.log", "Test Results - Pass:1 Fail:0", "Test Results - Pass:8 Fail:1",
			"Test Results - Pass:4 Fail:0", "Invalid Results File: i.log", "Invalid Results File: j.log" };
		// Icon 3 marks logs with a failure or an invalid log, and icon 1 marks all-pass or plain
		// logs.
		var icons = new[] { 3, 3, 1, 1, 3, 1, 3, 1, 3, 3 };
		for (int i = 0; i < expected.Length; i++)
		{
			Assert.Equal(expected[i], Row(form, i + 1).Text);
			Assert.Equal(icons[i], Row(form, i + 1).ImageIndex);
			// Each log is closed once it is read.
			new FileStream(((char)('a' + i)) + ".log", FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
		}
		form.Close();
	}

	[Fact]
	public void SearchLimitAndExceptionOptions()
	{
		Folder(Config("shell98MaxSearchChars=\"1\" enableExceptions=\"yes\"",
			Test("g", "", "g.log", "shell98") + Test("f", "", "f.log", "shell98")));
		// With the search limited to one character, the counts before the 72 trailing characters
		// are not found.
		File.WriteAllText("g.log", Shell98Log + new string('x', 70) + "\r\n");
		// The counts end in LF, not CRLF.
		File.WriteAllText("f.log", "Pass = 1\nFail = 0\n");
		var form = Open();
		Assert.Equal("Invalid Results File: g.log", Row(form, 1).Text);
		// With enableExceptions set, the error for f.log appears as a dialog.
		Assert.StartsWith("There was an error reading file f.log", Assert.Single(dialogs));
		form.Close();
	}

	// Logs under maxResultsViewKB open in .\ResultView.exe, larger ones in notepad.exe; here both record their arguments.
	[Fact]
	public void DoubleClickOpensTheLogInResultViewOrNotepad()
	{
		// The limit is 1 KB: small.log has 1 byte and large.log has 2048.
		Folder(Config("maxResultsViewKB=\"1\"", Test("small", "", "small.log", "plain") + Test("large", "", "large.log", "plain")));
		File.WriteAllText("small.log", "x");
		File.WriteAllText("large.log", new string('x', 2048));
		foreach (var viewer in new[] { "ResultView.exe", "notepad.exe" })
			File.WriteAllText(viewer, "#!/bin/sh\necho \"$@\" > " + viewer + ".args\n");
		System.Diagnostics.Process.Start("chmod", "+x ResultView.exe notepad.exe").WaitForExit();
		// The test folder goes first on PATH so the fake notepad.exe is found before any other.
		Environment.SetEnvironmentVariable("PATH", Directory.GetCurrentDirectory() + ":" + Environment.GetEnvironmentVariable("PATH"));
		var form = Open();
		for (int i = 1; i <= 2; i++)
		{
			Row(form, i).Selected = true;
			Gui.Call(form, "listView1_DoubleClick", Rows(form), EventArgs.Empty);
		}
		Assert.True(Gui.Pump(() => File.Exists("ResultView.exe.args") && File.Exists("notepad.exe.args")));
		// ResultView gets the log followed by the PASS and FAIL patterns.
		Assert.Equal("small.log PASS FAIL", File.ReadAllText("ResultView.exe.args").Trim());
		Assert.Equal("large.log", File.ReadAllText("notepad.exe.args").Trim());
		form.Close();
	}

	// Scrolling either list brings the other to the same top row.
	[Fact]
	public void TheTwoListsScrollTogether()
	{
		// The 80 tests share a log that does not exist, which gives enough rows to scroll.
		var form = Start(Config("", string.Concat(Enumerable.Range(0, 80).Select(i => Test("t" + i, "", "t.log", "plain")))));
		List(form).TopIndex = 30;
		// The lists are synced on a timer, so the message loop must be pumped until the other list
		// catches up.
		Assert.True(Gui.Pump(() => Rows(form).TopItem.Index == 30));
		Rows(form).TopItem = Row(form, 10);
		Assert.True(Gui.Pump(() => List(form).TopIndex == 10));
		form.Close();
	}

	[Fact]
	public void HelpWithoutItsDocumentSaysSo()
	{
		// The config holds no tests, and manual.chm is never written.
		var form = Start(Config("helpDocName=\"manual.chm\"", ""));
		Assert.Equal("Unable to find help document manual.chm.", Assert.Single(Gui.Dialogs(() => Button(form, "button4").PerformClick())));
		form.Close();
	}

	[Fact]
	public void ResizingKeepsTheColumnNarrowerThanItsListAndExitCloses()
	{
		var form = Start(Config("", Test("a", "", "a.log", "plain")));
		form.Width += 100;
		Application.DoEvents();
		// After the resize, the column is four pixels narrower than its list.
		Assert.Equal(Rows(form).Width - 4, Gui.Get<ColumnHeader>(form, "columnHeader1").Width);
		// button3 is Exit, which disposes the form.
		Button(form, "button3").PerformClick();
		Assert.True(form.IsDisposed);
	}
}
