/*
 * Drives the ResultView window from xunit. Each test writes the same log into a fresh current
 * folder, sets the command-line arguments, builds and shows the form, then calls its private
 * toolbar, combo box and dialog handlers by reflection. It checks the rich text box's text,
 * colours and selection. Modal message boxes are closed by Gui.Dialogs, which hands back their
 * messages for the test to check. Most tests close their form at the end so the next test starts
 * without it; the exit test relies on the form already being disposed.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class ResultViewTests
{
	/// <summary>
	/// Lines end in LF only, and the tests compare selection offsets with Log.IndexOf. The
	/// mixed-case lines let one test check the default Pass/Fail patterns and another check the
	/// PASS/FAIL patterns. The "both" line shows which colour wins when a line holds both.
	/// </summary>
	const string Log = "start\nstep 1 Pass\nstep 2 Fail\nstep 3 PASS\nstep 4 FAIL\nboth Pass and Fail\nend\n";

	/// <summary>
	/// TempDir makes the new folder current before run.log is written into it, and the arguments
	/// are set before the form is built. DoEvents lets the shown form handle its pending messages
	/// before any assertion runs.
	/// </summary>
	static ResultView.Form1 Open(params string[] args)
	{
		File.WriteAllText(Path.Combine(Gui.TempDir(), "run.log"), Log);
		Gui.SetArgs(args);
		var form = new ResultView.Form1();
		form.Show();
		Application.DoEvents();
		return form;
	}

	static RichTextBox Text(Form form) { return Gui.Get<RichTextBox>(form, "richTextBox1"); }

	static void Click(Form form, string button)
	{
		// Calls the form's toolbar handler as a real click would, with a null sender and the named
		// button field in the event args.
		Gui.Call(form, "toolBar1_ButtonClick", null, new ToolBarButtonClickEventArgs(Gui.Get<ToolBarButton>(form, button)));
	}

	static Color ColourOf(Form form, string line)
	{
		var rtb = Text(form);
		// The colour of the first character of the first occurrence of the line stands for the
		// whole line.
		rtb.Select(rtb.Text.IndexOf(line), 1);
		return rtb.SelectionColor;
	}

	// The way testshell starts it. Matching is case-sensitive.
	[Fact]
	public void LogOnTheCommandLineIsColouredByThePatterns()
	{
		// The arguments are the log, then the pass pattern, then the fail pattern.
		var form = Open("run.log", "PASS", "FAIL");
		Assert.Equal(Log, Text(form).Text);
		Assert.Equal(Color.Green, ColourOf(form, "step 3 PASS"));
		Assert.Equal(Color.Red, ColourOf(form, "step 4 FAIL"));
		Assert.Equal(Color.Black, ColourOf(form, "step 1 Pass"));
		// The log is closed once it is shown.
		new FileStream("run.log", FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
		// The navigation tooltips quote the patterns given on the command line.
		Assert.Contains("'FAIL'", Gui.Get<ToolBarButton>(form, "toolBarButtonNextFail").ToolTipText);
		Assert.Contains("'PASS'", Gui.Get<ToolBarButton>(form, "toolBarButtonPrevPass").ToolTipText);
		var findNext = Gui.Get<ToolBarButton>(form, "toolBarButtonFindNext").Rectangle;
		// The combo box must start to the right of the Find Next button on the toolbar.
		Assert.True(Gui.Get<ComboBox>(form, "comboBox1").Left > findNext.Right);
		form.Close();
	}

	[Fact]
	public void HelpArgumentShowsUsageAndLoadsNothing()
	{
		ResultView.Form1 form = null;
		// The form is assigned inside the lambda so it can still be checked after the usage box is
		// closed.
		var dialogs = Gui.Dialogs(() => form = Open("/?"));
		Assert.Contains("Usage: ResultView", Assert.Single(dialogs));
		Assert.Equal("", Text(form).Text);
		form.Close();
	}

	[Fact]
	public void UnreadableLogShowsAnErrorAndTheWindowStillOpens()
	{
		ResultView.Form1 form = null;
		// missing.log is never written, so reading it fails, yet the form must still end up
		// visible.
		var dialogs = Gui.Dialogs(() => form = Open("missing.log"));
		Assert.StartsWith("There was an error reading file missing.log", Assert.Single(dialogs));
		Assert.True(form.Visible);
		form.Close();
	}

	// With no arguments the patterns are Pass and Fail; the dialog opens in the current folder.
	[Fact]
	public void OpenLogLoadsThePickedFileWithTheDefaultPatterns()
	{
		var form = Open();
		// Open Log shows the file dialog modally and Dialogs closes it. The test then sets
		// FileName and calls the FileOk handler itself, as accepting the dialog would.
		Assert.Single(Gui.Dialogs(() => Click(form, "toolBarButtonOpenLog")));
		var dialog = Gui.Get<OpenFileDialog>(form, "openFileDialog1");
		Assert.Equal(Directory.GetCurrentDirectory(), dialog.InitialDirectory);
		dialog.FileName = Path.GetFullPath("run.log");
		Gui.Call(form, "openFileDialog1_FileOk", dialog, new CancelEventArgs());
		// Opening a log again replaces the text.
		Gui.Call(form, "openFileDialog1_FileOk", dialog, new CancelEventArgs());
		// The log was loaded twice, yet the text equals Log once, not doubled.
		Assert.Equal(Log, Text(form).Text);
		Assert.Equal(Color.Green, ColourOf(form, "step 1 Pass"));
		Assert.Equal(Color.Red, ColourOf(form, "step 2 Fail"));
		// The fail pattern is checked first.
		Assert.Equal(Color.Red, ColourOf(form, "both Pass and Fail"));
		Assert.Equal(Color.Black, ColourOf(form, "start"));
		form.Close();
	}

	[Fact]
	public void TopAndBottomMoveTheCaret()
	{
		var form = Open("run.log");
		Click(form, "toolBarButtonBottom");
		// The caret goes to the end of the text, which is 77 characters long.
		Assert.Equal(Log.Length, Text(form).SelectionStart);
		Click(form, "toolBarButtonTop");
		Assert.Equal(0, Text(form).SelectionStart);
		form.Close();
	}

	[Fact]
	public void PreviousAndNextSelectFailsAndPasses()
	{
		var form = Open("run.log");
		var rtb = Text(form);
		Click(form, "toolBarButtonNextFail");
		// With the default patterns, the first Fail is at 25 and the match is the pattern's
		// length, 4 characters.
		Assert.Equal(Log.IndexOf("Fail"), rtb.SelectionStart);
		Assert.Equal(4, rtb.SelectionLength);
		Click(form, "toolBarButtonNextFail");
		// The next match skips the uppercase FAIL at 49 and lands on the Fail at 68 in the "both"
		// line.
		Assert.Equal(Log.IndexOf("Fail", Log.IndexOf("Fail") + 1), rtb.SelectionStart);
		Click(form, "toolBarButtonPrevFail");
		Assert.Equal(Log.IndexOf("Fail"), rtb.SelectionStart);
		Click(form, "toolBarButtonPrevPass");
		// Going back from 25, the previous Pass is at 13.
		Assert.Equal(Log.IndexOf("Pass"), rtb.SelectionStart);
		// None before the first one: the caret is left at the top.
		Assert.Equal("Pattern not found.", Assert.Single(Gui.Dialogs(() => Click(form, "toolBarButtonPrevPass"))));
		// After the not-found dialog, the caret stays at 0.
		Assert.Equal(0, rtb.SelectionStart);
		Click(form, "toolBarButtonBottom");
		// From the end of the text there is no later Pass.
		Assert.Equal("Pattern not found.", Assert.Single(Gui.Dialogs(() => Click(form, "toolBarButtonNextPass"))));
		form.Close();
	}

	[Fact]
	public void FindSearchesTheTypedOrPickedText()
	{
		var form = Open("run.log");
		var rtb = Text(form);
		var combo = Gui.Get<ComboBox>(form, "comboBox1");
		// Nothing typed yet: nothing to find.
		Click(form, "toolBarButtonFindNext");
		combo.Text = "step";
		// Enter searches for the box's text; "step" is first found at 6.
		Gui.Call(form, "comboBox1_KeyUp", combo, new KeyEventArgs(Keys.Enter));
		Assert.Equal(Log.IndexOf("step"), rtb.SelectionStart);
		Click(form, "toolBarButtonFindNext");
		// Find Next from the match at 6 reaches "step 2" at 18, and Find Prev returns to 6.
		Assert.Equal(Log.IndexOf("step 2"), rtb.SelectionStart);
		Click(form, "toolBarButtonFindPrev");
		Assert.Equal(Log.IndexOf("step 1"), rtb.SelectionStart);
		// Leaving the box adds the text to the top of the list, once.
		Gui.Call(form, "comboBox1_Leave", combo, EventArgs.Empty);
		combo.Text = "end";
		Gui.Call(form, "comboBox1_Leave", combo, EventArgs.Empty);
		Gui.Call(form, "comboBox1_Leave", combo, EventArgs.Empty);
		// "end" was left twice but is listed only once, above the earlier "step".
		Assert.Equal(new object[] { "end", "step" }, combo.Items.Cast<object>().ToArray());
		combo.SelectedIndex = 1;
		// Picking "step" from the list searches at once. From the match at 6, the next "step" is
		// at 18.
		Assert.Equal(Log.IndexOf("step 2"), rtb.SelectionStart);
		form.Close();
	}

	[Fact]
	public void ExitClosesTheWindow()
	{
		var form = Open();
		Click(form, "toolBarButtonExit");
		// Exit disposes the form, so no Close call follows.
		Assert.True(form.IsDisposed);
	}
}
