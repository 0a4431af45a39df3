/*
 * Runs a configured list of external test commands from a Windows Forms window and shows each
 * one's result. The constructor reads an XML file through ReadDoc and FormatXml. These fill
 * testInfoCollection, the checked list and the list view in step, so one index names the same
 * entry in all three. Start walks the checked entries one at a time: each test may run a
 * pre-command, its command and a post-command, chained through Exited handlers on the one shared
 * cmd process, while checkedIndex holds the position across these callbacks. After the last step
 * the log file is scanned for pass and fail counts in the format its log type names, and the row's
 * text and icon are set. Options in the file can check and run everything at startup, allow only
 * one selected test, and close the window when the run ends.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace testshell
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ImageList imageList1;
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Groups and tests alike, in document order; every handler uses the same index for this
		/// collection, checkedListBox1 and listView1.
		/// </summary>
		private TestInfoCollection testInfoCollection;
		private TestStatus testStatus;
        /// <summary>
        /// A position within checkedListBox1.CheckedIndices, not an item index, of the test whose
        /// steps are running; the exit handlers and Stop read it to find the current row.
        /// </summary>
        private int checkedIndex;
		private string strConfigDoc = "testshell.xml";
		/// <summary>
		/// Code of the last closed group at the current nesting level, used by FormatXml so the
		/// next sibling group gets the following character in its key.
		/// </summary>
		private int GroupCount;
		private System.Windows.Forms.Button button4;
		private System.Windows.Forms.Button button3;
		private System.Windows.Forms.Button button2;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Panel panel2;
		private System.Windows.Forms.Splitter splitter1;
		private System.Windows.Forms.ListView listView1;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		/// <summary>
		/// Captured once at startup; relworkingdir values are joined to it, so later changes of the
		/// current directory do not affect where tests run.
		/// </summary>
		string strCurrentDir;
		private System.Windows.Forms.CheckedListBox checkedListBox1;
		VScrollListener vsl;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Splitter splitter2;
		private System.Windows.Forms.Panel panel3;
		private System.Windows.Forms.StatusBar statusBar1;
		/// <summary>
		/// Holds the step now running; each new step replaces it, so only one step runs at a time
		/// and Stop kills whatever it holds.
		/// </summary>
		private System.Diagnostics.Process cmd;
		AppRunOptions options;
		private System.Windows.Forms.ToolTip toolTip1;
		/// <summary>
		/// Cleared by any failed, unreadable or unstartable test; StartNextProcess reads it to
		/// decide whether closeAfterRun may close the window.
		/// </summary>
		private bool bAllTestsPassed = true;

		public Form1()
		{
			InitializeComponent();
			vsl = new VScrollListener(ref checkedListBox1, ref listView1);

			try
			{ 
				// GetCommandLineArgs puts the program path at index 0, so index 1 is the first
				// user argument; with none, testshell.xml in the current directory is read.
				string[] arr = System.Environment.GetCommandLineArgs();
				if (arr.Length > 1)
					strConfigDoc = arr[1];
			}
			catch (Exception e)
			{
				MessageBox.Show("The following error occurred trying to get command line arguments from the system environment.\n\n" + e.Message,"TestShell",MessageBoxButtons.OK, MessageBoxIcon.Information);
				Close();
			}

			// Must be zero before loading so the first group's key character has code 1.
			GroupCount = 0;
			strCurrentDir = Directory.GetCurrentDirectory();
			testInfoCollection = new TestInfoCollection();
			// Must exist before loading, because FormatXml writes the options element's attributes
			// into it.
			options = new AppRunOptions();

			try 
			{
				// ReadDoc catches and reports its own exceptions, so this handler sees only errors
				// raised outside it.
				LoadConfiguration(strConfigDoc,checkedListBox1,listView1);
			}
			catch (Exception e)
			{
				MessageBox.Show("The following error occurred trying to process " + strConfigDoc +": "+ e.Message, "TestShell", MessageBoxButtons.OK, MessageBoxIcon.Information);
				Close();
			}

			// The single header-less column spans the list width less 4 pixels;
			// listView1_SizeChanged keeps it so on resize.
			columnHeader1.Width = listView1.Width-4;

			checkedIndex = 0;
			testStatus = TestStatus.Stopped;
			// Exited is marshalled through this form, which needs a handle for that, and runall
			// starts the first test from here, so the handle is created first.
			CreateHandle();
			// Runall checks every row and starts the first test; single-select then turns the
			// group boxes to Indeterminate after that checking.
			if (options.bRunall) RunAllTests(testInfoCollection);
			if (options.bSingleSelect) DisableGroupSelectionBoxes(testInfoCollection);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Form1));
			this.imageList1 = new System.Windows.Forms.ImageList(this.components);
			this.button4 = new System.Windows.Forms.Button();
			this.button3 = new System.Windows.Forms.Button();
			this.button2 = new System.Windows.Forms.Button();
			this.button1 = new System.Windows.Forms.Button();
			this.panel2 = new System.Windows.Forms.Panel();
			this.splitter1 = new System.Windows.Forms.Splitter();
			this.statusBar1 = new System.Windows.Forms.StatusBar();
			this.listView1 = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.checkedListBox1 = new System.Windows.Forms.CheckedListBox();
			this.panel1 = new System.Windows.Forms.Panel();
			this.panel3 = new System.Windows.Forms.Panel();
			this.splitter2 = new System.Windows.Forms.Splitter();
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this.panel2.SuspendLayout();
			this.panel1.SuspendLayout();
			this.panel3.SuspendLayout();
			this.SuspendLayout();
			// 
			// imageList1
			// 
			this.imageList1.ImageSize = new System.Drawing.Size(13, 13);
			this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
			this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// button4
			// 
			this.button4.Dock = System.Windows.Forms.DockStyle.Right;
			this.button4.Location = new System.Drawing.Point(434, 0);
			this.button4.Name = "button4";
			this.button4.Size = new System.Drawing.Size(62, 23);
			this.button4.TabIndex = 3;
			this.button4.Text = "&Help";
			this.toolTip1.SetToolTip(this.button4, "Display help information");
			this.button4.Click += new System.EventHandler(this.button4_Click);
			// 
			// button3
			// 
			this.button3.Dock = System.Windows.Forms.DockStyle.Right;
			this.button3.Location = new System.Drawing.Point(496, 0);
			this.button3.Name = "button3";
			this.button3.Size = new System.Drawing.Size(63, 23);
			this.button3.TabIndex = 2;
			this.button3.Text = "&Exit";
			this.toolTip1.SetToolTip(this.button3, "Exit application");
			this.button3.Click += new System.EventHandler(this.button3_Click);
			// 
			// button2
			// 
			this.button2.Dock = System.Windows.Forms.DockStyle.Left;
			this.button2.Enabled = false;
			this.button2.Location = new System.Drawing.Point(62, 0);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(63, 23);
			this.button2.TabIndex = 1;
			this.button2.Text = "S&top";
			this.toolTip1.SetToolTip(this.button2, "Terminate running tests");
			this.button2.Click += new System.EventHandler(this.button2_Click);
			// 
			// button1
			// 
			this.button1.Dock = System.Windows.Forms.DockStyle.Left;
			this.button1.Enabled = false;
			this.button1.Location = new System.Drawing.Point(0, 0);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(62, 23);
			this.button1.TabIndex = 0;
			this.button1.Text = "&Start";
			this.toolTip1.SetToolTip(this.button1, "Execute selected tests");
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// panel2
			// 
			this.panel2.AutoScroll = true;
			this.panel2.Controls.Add(this.splitter1);
			this.panel2.Controls.Add(this.button4);
			this.panel2.Controls.Add(this.button3);
			this.panel2.Controls.Add(this.button2);
			this.panel2.Controls.Add(this.button1);
			this.panel2.Controls.Add(this.statusBar1);
			this.panel2.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panel2.Location = new System.Drawing.Point(0, 422);
			this.panel2.Name = "panel2";
			this.panel2.Size = new System.Drawing.Size(559, 42);
			this.panel2.TabIndex = 10;
			// 
			// splitter1
			// 
			this.splitter1.Dock = System.Windows.Forms.DockStyle.Top;
			this.splitter1.Location = new System.Drawing.Point(125, 0);
			this.splitter1.Name = "splitter1";
			this.splitter1.Size = new System.Drawing.Size(309, 7);
			this.splitter1.TabIndex = 4;
			this.splitter1.TabStop = false;
			// 
			// statusBar1
			// 
			this.statusBar1.Location = new System.Drawing.Point(0, 23);
			this.statusBar1.Name = "statusBar1";
			this.statusBar1.Size = new System.Drawing.Size(559, 19);
			this.statusBar1.TabIndex = 12;
			// 
			// listView1
			// 
			this.listView1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.listView1.AutoArrange = false;
			this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						this.columnHeader1});
			this.listView1.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.listView1.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
			this.listView1.Location = new System.Drawing.Point(0, 0);
			this.listView1.MultiSelect = false;
			this.listView1.Name = "listView1";
			this.listView1.Size = new System.Drawing.Size(312, 422);
			this.listView1.SmallImageList = this.imageList1;
			this.listView1.TabIndex = 2;
			this.toolTip1.SetToolTip(this.listView1, "Double click to view log file");
			this.listView1.View = System.Windows.Forms.View.Details;
			this.listView1.SizeChanged += new System.EventHandler(this.listView1_SizeChanged);
			this.listView1.DoubleClick += new System.EventHandler(this.listView1_DoubleClick);
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "";
			this.columnHeader1.Width = 200;
			// 
			// checkedListBox1
			// 
			this.checkedListBox1.CheckOnClick = true;
			this.checkedListBox1.Dock = System.Windows.Forms.DockStyle.Left;
			this.checkedListBox1.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.checkedListBox1.HorizontalScrollbar = true;
			this.checkedListBox1.IntegralHeight = false;
			this.checkedListBox1.Location = new System.Drawing.Point(0, 0);
			this.checkedListBox1.Name = "checkedListBox1";
			this.checkedListBox1.Size = new System.Drawing.Size(240, 422);
			this.checkedListBox1.TabIndex = 0;
			this.checkedListBox1.ThreeDCheckBoxes = true;
			this.toolTip1.SetToolTip(this.checkedListBox1, "Select tests to run");
			this.checkedListBox1.SelectedIndexChanged += new System.EventHandler(this.checkedListBox1_SelectedIndexChanged);
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.panel3);
			this.panel1.Controls.Add(this.splitter2);
			this.panel1.Controls.Add(this.checkedListBox1);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel1.Location = new System.Drawing.Point(0, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(559, 422);
			this.panel1.TabIndex = 11;
			// 
			// panel3
			// 
			this.panel3.Controls.Add(this.listView1);
			this.panel3.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel3.Location = new System.Drawing.Point(247, 0);
			this.panel3.Name = "panel3";
			this.panel3.Size = new System.Drawing.Size(312, 422);
			this.panel3.TabIndex = 1;
			// 
			// splitter2
			// 
			this.splitter2.Location = new System.Drawing.Point(240, 0);
			this.splitter2.Name = "splitter2";
			this.splitter2.Size = new System.Drawing.Size(7, 422);
			this.splitter2.TabIndex = 0;
			this.splitter2.TabStop = false;
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(559, 464);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.panel2);
			this.MinimumSize = new System.Drawing.Size(310, 300);
			this.Name = "Form1";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.Text = "TestShell";
			this.panel2.ResumeLayout(false);
			this.panel1.ResumeLayout(false);
			this.panel3.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new Form1());
		}

		/// <summary>
		/// Keeps checks consistent after a click and enables Start only when something runnable is
		/// checked. In single-select mode groups cannot stay checked and at most one test stays
		/// checked; otherwise checking a group copies its state to every item in it and its
		/// subgroups.
		/// </summary>
		private void checkedListBox1_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			int iGroupCheckedIndex = checkedListBox1.SelectedIndex;
			if (options.bSingleSelect)
			{
				// Groups are forced back to Indeterminate so they never count as a selection in
				// single-select mode.
				if (testInfoCollection[iGroupCheckedIndex].TestType == "Group")
				{
					checkedListBox1.SetItemCheckState(iGroupCheckedIndex, CheckState.Indeterminate);
				}
				else if (testInfoCollection[iGroupCheckedIndex].TestType == "Test")
				{
					// The click has already toggled the item (CheckOnClick), so every other fully
					// checked item is cleared.
					for (int i = 0; i < checkedListBox1.CheckedIndices.Count; i++)
					{
						int idx = checkedListBox1.CheckedIndices[i];
						if (checkedListBox1.GetItemCheckState(idx) == CheckState.Checked)
						{
							if (idx != iGroupCheckedIndex)
							{
								checkedListBox1.SetItemCheckState(idx, CheckState.Unchecked);
							}
						}
					}
				}
				// Indeterminate items also appear in CheckedIndices, so each checked item's type
				// is tested before Start is enabled.
				button1.Enabled = false;
				for (int i = 0; i < checkedListBox1.CheckedIndices.Count; i++)
				{
					if (testInfoCollection[checkedListBox1.CheckedIndices[i]].TestType == "Test")
					{
						button1.Enabled = true;
						return;
					}
				}
				return;
			}

			// Membership is by key prefix: an item belongs when its Group starts with the group's
			// key, which covers tests directly in it (equal key) and nested groups and their tests
			// (longer key). The scan runs to the end of the list, but items of later sibling
			// groups fail the prefix test because their key differs in that position.
			if (testInfoCollection[checkedListBox1.SelectedIndex].TestType == "Group")
			{
				CheckState curState = checkedListBox1.GetItemCheckState(iGroupCheckedIndex);
				for (int i=checkedListBox1.SelectedIndex + 1; i < checkedListBox1.Items.Count; i++)
				{
					int iGroupLen = testInfoCollection[iGroupCheckedIndex].Group.Length;
					if (testInfoCollection[i].Group.Length >= iGroupLen)
					{
						if (testInfoCollection[i].Group.Substring(0,iGroupLen) == testInfoCollection[iGroupCheckedIndex].Group.Substring(0,iGroupLen))
						{
							// Only a Checked group checks its members; Unchecked or Indeterminate
							// unchecks them.
							checkedListBox1.SetItemChecked(i, curState.Equals(CheckState.Checked));
						}
					}
				}
			}
            // In multi-select mode any checked row, even a lone group, enables Start;
            // button1_Click then finds no test and starts nothing.
            button1.Enabled = checkedListBox1.CheckedIndices.Count > 0;
		}

		/// <summary>
		/// Starts only the first checked Test, skipping checked groups; the rest of the run is
		/// driven by the Exited handlers and StartNextProcess, not by this loop.
		/// </summary>
		private void button1_Click(object sender, System.EventArgs e)
		{
            checkedIndex = 0;
            while (checkedIndex < checkedListBox1.CheckedIndices.Count )
			{
                if (testInfoCollection[checkedListBox1.CheckedIndices[checkedIndex]].TestType == "Test")
				{
					button1.Enabled = false;
					button2.Enabled = true;
                    this.StartProcess(checkedListBox1.CheckedIndices[checkedIndex]);
					break;
				}
                checkedIndex ++;
			}
		}

		private void button2_Click(object sender, System.EventArgs e)
		{
			// checkedIndex still points at the running test because only StartNextProcess advances
			// it.
			listView1.Items[checkedListBox1.CheckedIndices[checkedIndex]].Text = "Terminated by user.";
			listView1.Items[checkedListBox1.CheckedIndices[checkedIndex]].ImageIndex = 3;
			// Exit events are turned off before Kill, whichever step is running. Otherwise the killed
			// process would trigger the next step and then move on to the next test.
			cmd.EnableRaisingEvents = false;
			cmd.Kill();
			cmd.Close();
			button2.Enabled = false;
			// checkedIndex is left in place; the next Start resets it to zero.
			button1.Enabled = checkedListBox1.CheckedIndices.Count > 0;
			testStatus = TestStatus.Stopped;
		}

		private void button3_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		private void button4_Click(object sender, System.EventArgs e)
		{
			// The path is passed as FileName, so the document opens with the program the shell
			// associates with its type.
			if (File.Exists(options.strHelpDocName))
			{
				Process myProcess = new Process();
				myProcess.StartInfo.FileName = options.strHelpDocName;
				myProcess.Start();
			}
			else
			{
				MessageBox.Show("Unable to find help document " + options.strHelpDocName + ".","TestShell",MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}

		/// <summary>
		/// Has the EventHandler signature so StartProcess can wrap it in a new EventHandler for
		/// Exited.
		/// </summary>
		public delegate void eventMethod(object source, EventArgs e);

		/// <summary>
		/// Launches one step of a test and names the handler to run when it exits. relworkingdir
		/// wins over workingdir and is joined to the startup directory, e.g. C:\tests with bin
		/// gives C:\tests\bin; with neither, the process keeps the default working directory.
		/// </summary>
		private void StartProcess(Int32 index, string strCommand, string strArgs, eventMethod exitEvent)
		{
			try
			{
				cmd = new Process();
				cmd.StartInfo.FileName = strCommand; 
				cmd.StartInfo.Arguments = strArgs; 

				if (testInfoCollection[index].RelWorkDir != null)
					cmd.StartInfo.WorkingDirectory = strCurrentDir + @"\" + testInfoCollection[index].RelWorkDir;
				else if (testInfoCollection[index].WorkDir != null)
					cmd.StartInfo.WorkingDirectory = testInfoCollection[index].WorkDir;

				cmd.Exited += new System.EventHandler(exitEvent);
				cmd.EnableRaisingEvents = true;
				// Exited is marshalled to the UI thread through this form, so the exit handlers
				// can update the controls directly. The process is started only after this: on
				// Mono, a handler added once the process has exited runs at once on another thread.
				cmd.SynchronizingObject = this;
				cmd.Start();
				// Image index 2 marks a row in progress; ShowResults and InitListViewItem use 1
				// for pass and 3 for fail, and 0 is the empty state.
				listView1.Items[index].ImageIndex = 2;
				listView1.Items[index].Text = "In Progress... " + strCommand + " " + strArgs;
				testStatus = TestStatus.Running;
			}
			catch(Exception e)
			{
				// When a step cannot start, the row is marked failed and the run moves to the next
				// checked test, so any remaining steps of this test are skipped. The message
				// appears when exceptions are enabled or the row does not exist.
				if (index >= listView1.Items.Count || options.bShowExceptions)
					MessageBox.Show("The following error occurred while starting '" + strCommand + "'" + "\nIndex=" + index +"\n" + e.Message, "TestShell", MessageBoxButtons.OK, MessageBoxIcon.Information);

				if (index < listView1.Items.Count)
				{
					listView1.Items[index].ImageIndex = 3;
					listView1.Items[index].Text = "Cannot run process: " + strCommand;
				}
				bAllTestsPassed = false;
				StartNextProcess();
			}
		}

		/// <summary>
		/// Picks the first step: the precommand when one is configured, whose exit handler then
		/// starts the main command; otherwise the main command itself.
		/// </summary>
		private void StartProcess(Int32 index)
		{
			if (testInfoCollection[index].PreCommand != null)
			{
				eventMethod exitEvent = new eventMethod(MyPreProcessExited);
				StartProcess(index, testInfoCollection[index].PreCommand, testInfoCollection[index].PreArguments, exitEvent);
			}
			else
			{
				eventMethod exitEvent =  new eventMethod(MyProcessExited);
				StartProcess(index, testInfoCollection[index].Command, testInfoCollection[index].Arguments, exitEvent);
			}
		}

		/// <summary>
		/// Skips checked groups to reach the next checked test. Example: checked positions [group,
		/// A, group, B] with A at position 1 running go to 2, a group, then start B at 3. With none
		/// left the run ends and, under closeAfterRun, the window closes if all tests passed or
		/// closeOnFail is set.
		/// </summary>
		private void StartNextProcess()
		{
			checkedIndex ++;
			while (checkedIndex < checkedListBox1.CheckedIndices.Count && 
				testInfoCollection[checkedListBox1.CheckedIndices[checkedIndex]].TestType == "Group")
			{
				checkedIndex ++; 
			}
			if (checkedIndex < checkedListBox1.CheckedIndices.Count)
			{
				StartProcess(checkedListBox1.CheckedIndices[checkedIndex]);
			}
			else
			{
				button1.Enabled = true;
				button2.Enabled = false;
				testStatus = TestStatus.Complete;
				if (options.bCloseAfterRun)
				{
					if (bAllTestsPassed || options.bCloseOnFail)
						Close();
				}
			}
		}

		//XXXXXXmultibyte encodingsXXXXXXXXXXXX
		public bool ResultsSearchShell98(ref string strPass, ref string strFail, int index, Encoding encoding)
		{
			// Scans the end of the log backwards for a "Pass =" label and a "Fail =" label; true
			// only when both are found in the same window.
			bool retValue = false;
			FileStream fs = null;
			try
			{
				fs = new FileStream(testInfoCollection[index].LogFile, FileMode.Open, FileAccess.Read, FileShare.Read);
				if (fs.Length > 0)
				{
					String strText;
					int seekOffset;
					// Bytes per character: 1 for Encoding.ASCII, 2 for Encoding.Unicode, so the
					// 60-character window is 60 or 120 bytes.
					int CharBytes = encoding.GetByteCount("A");
					byte[] bytes = new byte[60 * CharBytes];
					int bytesRead = 0;
					int idxPass;
					int idxFail = 0;
					int idxEOL = 0;
					// The first window is the last 60 characters, or the whole file if it is
					// shorter.
					seekOffset = -(int)Math.Min(bytes.Length, fs.Length);
					fs.Seek(seekOffset,System.IO.SeekOrigin.End);
					// Limit on total bytes read; with shell98MaxSearchChars at 100 and ASCII it is
					// 1000 bytes, about 17 windows of 60.
					int maxSearchBytes = options.maxShell98CharCount * CharBytes * 10;
				
					// bytesRead is a running total across windows and is used only for that limit.
					while ((bytesRead = bytesRead + fs.Read(bytes, 0, bytes.Length)) > 0)
					{
						strText = encoding.GetString(bytes);
						if ((idxPass = strText.IndexOf("Pass ="))  >= 0)
						{
							idxEOL = strText.IndexOf("\r\n",idxPass);
							// "Pass =" is six characters; skipping seven also skips the space, so
							// "Pass = 12\r\n" yields "12". If no CRLF follows, IndexOf returns -1,
							// Substring throws and the catch marks the row.
							strPass = strText.Substring(idxPass + 7, idxEOL - (idxPass+7));
							if ((idxFail = strText.IndexOf("Fail ="))  >= 0)
							{
								idxEOL = strText.IndexOf("\r\n",idxFail);
								strFail = strText.Substring(idxFail + 7, idxEOL - (idxFail+7));
								retValue = true;
								break;
							}
						}
						// The window slides back one character per pass, not a whole window, so a
						// label cut at the window edge is found on a later pass; the loop ends
						// once the window would start before the file.
						seekOffset = seekOffset - CharBytes;
						if ((-seekOffset) > fs.Length)
							break;
						fs.Seek(seekOffset,System.IO.SeekOrigin.End);

						//limit search characters on large file
						if (bytesRead > maxSearchBytes)
							break;
					}
				}
			}
			catch(Exception e)
			{
				if (options.bShowExceptions)
					MessageBox.Show("There was an error reading file " + testInfoCollection[index].LogFile + "\nException: " + e.ToString(),"TestShell",MessageBoxButtons.OK, MessageBoxIcon.Information);

				// At startup the row is not added yet, so only the result shows the error there.
				if (index < listView1.Items.Count)
				{
					listView1.Items[index].ImageIndex = 3;
					listView1.Items[index].Text = "Error reading file: " + testInfoCollection[index].LogFile;
				}
				bAllTestsPassed = false;
			}
			finally
			{
				if (fs != null)
					fs.Close();
			}
			return retValue; 
		}

		public bool ResultsSearchCSShell(ref string strPass, ref string strFail, int index, Encoding encoding)
		{
			// Works like ResultsSearchShell98 but with a 120-character window and the labels
			// "Passed:" and "Failed:"; finding either one ends the search, and the other count
			// stays "0".
			bool retValue = false;
			FileStream fs = null;

			try
			{
				fs = new FileStream(testInfoCollection[index].LogFile, FileMode.Open, FileAccess.Read, FileShare.Read);
				if (fs.Length > 0)
				{
					String strText;
					int seekOffset;
					int CharBytes = encoding.GetByteCount("A");
					byte[] bytes = new byte[120 * CharBytes];
					int bytesRead = 0;
					int idxPass;
					int idxFail = 0;
					int idxEOL = 0;
					seekOffset = -(int)Math.Min(bytes.Length, fs.Length);
					// These defaults are set only for a non-empty file; an empty file returns
					// false with both strings untouched.
					strPass = "0";
					strFail = "0";
					fs.Seek(seekOffset,System.IO.SeekOrigin.End);
					int maxSearchBytes = options.maxShell98CharCount * CharBytes * 10;
				
					while ((bytesRead = bytesRead + fs.Read(bytes, 0, bytes.Length)) > 0)
					{
						strText = encoding.GetString(bytes);
						if ((idxPass = strText.IndexOf("Passed:"))  >= 0)
						{
							idxEOL = strText.IndexOf("\r\n",idxPass);
							// Both labels are seven characters long, so the value starts right
							// after the colon and runs to the CRLF.
							strPass = strText.Substring(idxPass + 7, idxEOL - (idxPass+7));
							retValue = true;
						}
						if ((idxFail = strText.IndexOf("Failed:"))  >= 0)
						{
							idxEOL = strText.IndexOf("\r\n",idxFail);
							strFail = strText.Substring(idxFail + 7, idxEOL - (idxFail+7));
							retValue = true;
						}
						if (retValue)
							break;

						seekOffset = seekOffset - CharBytes;
						if ((-seekOffset) > fs.Length)
							break;
						fs.Seek(seekOffset,System.IO.SeekOrigin.End);

						//limit search characters on large file
						if (bytesRead > maxSearchBytes)
							break;
					}
				}
			}
			catch(Exception e)
			{
				if (options.bShowExceptions)
					MessageBox.Show("There was an error reading file " + testInfoCollection[index].LogFile + "\nException: " + e.ToString(),"TestShell",MessageBoxButtons.OK, MessageBoxIcon.Information);

				// At startup the row is not added yet, so only the result shows the error there.
				if (index < listView1.Items.Count)
				{
					listView1.Items[index].ImageIndex = 3;
					listView1.Items[index].Text = "Error reading file: " + testInfoCollection[index].LogFile;
				}
				bAllTestsPassed = false;
			}
			finally
			{
				if (fs != null)
					fs.Close();
			}
			return retValue; 
		}

		/// <summary>
		/// Dispatches on the test's logtype. For the count formats a test passes only when the fail
		/// text is exactly "0"; "plain" always passes and shows the log path; an unknown or missing
		/// logtype returns false and leaves fPass as the caller set it.
		/// </summary>
		public bool ResultsSearch(ref string strMsg, ref bool fPass, int index)
		{
			bool bHasResults = true;
			string strPass = null;
			string strFail = null;

			switch (testInfoCollection[index].LogType) 
			{ 
				case "shell98":
					bHasResults = ResultsSearchShell98(ref strPass, ref strFail, index, Encoding.ASCII);
					strMsg = "Test Results - Pass:" + strPass + " Fail:" + strFail;
					// A missing Fail line leaves strFail null, which counts as a failure.
					fPass = ((strFail != null) && (strFail == "0"));
					break;

				case "shell98u":
					bHasResults = ResultsSearchShell98(ref strPass, ref strFail, index, Encoding.Unicode);
					strMsg = "Test Results - Pass:" + strPass + " Fail:" + strFail;
					fPass = ((strFail != null) && (strFail == "0"));
					break;

				case "csshell":
					bHasResults = ResultsSearchCSShell(ref strPass, ref strFail, index, Encoding.ASCII);
					strMsg = "Test Results - Pass:" + strPass + " Fail:" + strFail;
					fPass = ((strFail != null) && (strFail == "0"));
					break;

				case "plain":
					bHasResults = true;
					strMsg = testInfoCollection[index].LogFile;
					fPass = true;
					break;

				default:
					bHasResults = false;
					strMsg = "";
					break;
			} 
			return bHasResults;
		}

		public void ShowResults()
		{
			// Fills the row of the test at position checkedIndex in CheckedIndices, once its last
			// step has exited.
			string strMsg = null;
			bool  bTestPass = false;

			if (ResultsSearch(ref strMsg, ref bTestPass, checkedListBox1.CheckedIndices[checkedIndex]))
			{
				listView1.Items[checkedListBox1.CheckedIndices[checkedIndex]].Text = strMsg;
				listView1.Items[checkedListBox1.CheckedIndices[checkedIndex]].ImageIndex = bTestPass?1:3;
				if (!bTestPass)
					bAllTestsPassed = false;
			}
			else
			{
				listView1.Items[checkedListBox1.CheckedIndices[checkedIndex]].Text = "Invalid Results File: " + testInfoCollection[checkedListBox1.CheckedIndices[checkedIndex]].LogFile;
				listView1.Items[checkedListBox1.CheckedIndices[checkedIndex]].ImageIndex = 3; // fail
				bAllTestsPassed = false;
			}
		}
		
		/// <summary>
		/// The precommand has exited, so the same test's main command starts; the precommand's exit
		/// code is not examined.
		/// </summary>
		public void MyPreProcessExited(object source, System.EventArgs e)
		{
			cmd.Close();	// required to close previous process invocation
			int idx = checkedListBox1.CheckedIndices[checkedIndex];
			eventMethod exitEvent =  new eventMethod(MyProcessExited);
			StartProcess(idx, testInfoCollection[idx].Command, testInfoCollection[idx].Arguments, exitEvent);
		}

		/// <summary>
		/// Results are read only after the postcommand exits, so anything it does to the log is
		/// seen by the scan.
		/// </summary>
		public void MyPostProcessExited(object source, System.EventArgs e)
		{
			cmd.Close();	// required to close previous process invocation
			ShowResults();
			StartNextProcess();
		}

		/// <summary>
		/// After the main command: start the postcommand if one is configured, else record results
		/// and move to the next test.
		/// </summary>
		public void MyProcessExited(object source, System.EventArgs e)
		{
			cmd.Close();	// required to close previous process invocation

			if (testInfoCollection[checkedListBox1.CheckedIndices[checkedIndex]].PostCommand != null)
			{
				eventMethod exitEvent =  new eventMethod(MyPostProcessExited);
				StartProcess(checkedListBox1.CheckedIndices[checkedIndex],
					testInfoCollection[checkedListBox1.CheckedIndices[checkedIndex]].PostCommand, 
					testInfoCollection[checkedListBox1.CheckedIndices[checkedIndex]].PostArguments, exitEvent);
			}
			else
			{
				ShowResults();
				StartNextProcess();
			}
		}

		private void listView1_DoubleClick(object sender, System.EventArgs e)
		{
			// Opens the log of the double-clicked row only while no run is going; a row still
			// showing the single-space placeholder from InitListViewItem has no result and is
			// ignored.
			if (listView1.SelectedIndices.Count == 0)
				return;
			Int32 iSelected = listView1.SelectedIndices[0];

			if (testStatus == TestStatus.Complete || testStatus == TestStatus.Stopped)
			{
				if (listView1.Items[iSelected].Text != " ")
				{
					try 
					{
						Process myProcess = new Process();
						FileInfo fi = new FileInfo(testInfoCollection[iSelected].LogFile);

						// view results file w/find results dialog using ResultView.exe
						if ((fi.Length < (options.resultsViewMaxKB * 1024)) && File.Exists(".\\ResultView.exe"))
						{
							myProcess.StartInfo.FileName = ".\\ResultView.exe";
							myProcess.StartInfo.Arguments = "\"" + testInfoCollection[iSelected].LogFile + "\" \"PASS\" \"FAIL\"";
						}
						else  // or view results file w/notepad
						{
							myProcess.StartInfo.FileName = "notepad.exe";
							myProcess.StartInfo.Arguments = "\"" + testInfoCollection[iSelected].LogFile + "\"";
						}
						myProcess.Start();
					}
					catch (Exception err)
					{
						if (options.bShowExceptions)
							MessageBox.Show("There was an error reading file " + testInfoCollection[iSelected].LogFile + "\nException: " + err.ToString(),"TestShell",MessageBoxButtons.OK, MessageBoxIcon.Information);
						listView1.Items[iSelected].ImageIndex = 3;
						listView1.Items[iSelected].Text = "Error reading file: " + testInfoCollection[iSelected].LogFile;

					}
				}
			}
		}

		public bool LoadConfiguration(string strConfigDoc, CheckedListBox clb, ListView lv)
		{
			return ReadDoc(strConfigDoc, clb, lv);
		}

		/// <summary>
		/// Adds one row per collection entry in the same order. Tests whose log already exists show
		/// results left from an earlier run; groups and tests without a log get the placeholder " "
		/// and image 0.
		/// </summary>
		public void InitListViewItem(ListView lv)
		{
			string strMsg = null;
			string msg = " ";
			bool bPass = false;

			for (int i = 0; i < testInfoCollection.Count; i++)
			{
				int nImageIdx = 0;

				msg = " ";
				if (testInfoCollection[i].TestType == "Test" && File.Exists(testInfoCollection[i].LogFile))
				{
					if (ResultsSearch(ref strMsg, ref bPass, i))
					{
						msg = strMsg;
						nImageIdx = bPass?1:3;
					}
					else
					{
						msg = "Invalid Results File: " + testInfoCollection[i].LogFile;
						nImageIdx = 3;
					}
				}
				ListViewItem lvItem = new ListViewItem(msg, i);
				lvItem.ImageIndex = nImageIdx;
				lv.Items.Add(lvItem);
			}
		}

		/// <summary>
		/// retResult is set in finally, so true is returned whether or not reading succeeded;
		/// failures are reported in two message boxes instead.
		/// </summary>
		public bool ReadDoc(string docFile, CheckedListBox clb, ListView lv)
		{
			bool retResult = false;
			XmlTextReader reader = null;

			try {
				reader = new XmlTextReader(docFile);
				FormatXml(reader, clb, lv);
				InitListViewItem(lv);
			}
			catch(Exception e) {
				MessageBox.Show("Failed to read the file " + docFile, "TestShell", MessageBoxButtons.OK, MessageBoxIcon.Information);
				MessageBox.Show("Exception: " + e.ToString(), "TestShell", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			finally {
				if (reader != null)
					reader.Close();
				retResult = true;
			}
			return retResult;
		}

		/// <summary>
		/// Streams the document once. group and test elements start entries, their name attribute
		/// giving the indented checked-list text; child elements such as command or logfile fill
		/// the test being built, testshell sets the window title and options fills AppRunOptions.
		/// stop is the group depth and strGroupNum the innermost open group's key, one character
		/// per level.
		/// </summary>
		private void FormatXml(XmlReader reader, CheckedListBox clb, ListView lv)
		{
			int stop = 0;
			string strGroupNum = "";
			TestInfo createTest = null;

			while (reader.Read())
			{
				switch (reader.NodeType)
				{
					case XmlNodeType.Element: // start element
						if (reader.Name == "group")
						{
							createTest = new TestInfo();
							if (reader.HasAttributes)
							{
								while (reader.MoveToNextAttribute())
								{
									if (reader.Name == "name")
									{
										// The key is the enclosing key plus one character with
										// code GroupCount+1. Example: the first top-level group
										// gets code 1; when it closes, GroupCount becomes 1, so
										// the next top-level group gets code 2.
										strGroupNum = strGroupNum + System.Convert.ToChar(GroupCount+1);
										stop++;
										createTest.Group =  strGroupNum;
										string spaces = "";
										for (int i = 0; i < stop; i++)
										{
											spaces += "   ";
										}
										// Three spaces per depth level; tests are indented one
										// level deeper than their group.
										clb.Items.Add(spaces + reader.Value);
										createTest.Description = reader.Value;
										createTest.Command = null;
										createTest.Arguments = null;
										createTest.LogFile = null;
										createTest.LogType = null;
										createTest.TestType = "Group";
										// Groups are added as soon as their name is read, so each
										// group precedes its members, matching the checked-list
										// order.
										if (createTest != null)
										{
											testInfoCollection.Add(createTest);
											createTest = null;
										}
									}
								}
							}
						}
						else if (reader.Name == "test") 
						{
							// A test is added to the collection only at its end tag, after its
							// child elements have filled it.
							createTest = new TestInfo();
							if (reader.HasAttributes)
							{
								while (reader.MoveToNextAttribute()) 
								{
									if (reader.Name == "name")
									{
										createTest.Group = strGroupNum;
										string spaces = "";
										for (int i = 0; i <= stop; i++)
										{
											spaces += "   ";
										}
										clb.Items.Add(spaces + reader.Value);
										createTest.Description = reader.Value;
										createTest.TestType = "Test";
									}
								}
							}
						} 
						else if (reader.Name == "command")
						{
							// Read moves into the element's content; only a text node is taken, so
							// an empty element leaves the field unchanged.
							reader.Read();
							if (reader.NodeType == XmlNodeType.Text && createTest != null)
							{	
								createTest.Command = reader.Value;
							}
						}
						else if (reader.Name == "parameters")
						{
							reader.Read();
							if (reader.NodeType == XmlNodeType.Text && createTest != null) 
							{
								createTest.Arguments = reader.Value; 
							}
						}
						else if (reader.Name == "precommand")
						{
							reader.Read();
							if (reader.NodeType == XmlNodeType.Text && createTest != null)
							{	
								createTest.PreCommand = reader.Value;
							}
						}
						else if (reader.Name == "preparameters")
						{
							reader.Read();
							if (reader.NodeType == XmlNodeType.Text && createTest != null) 
							{
								createTest.PreArguments = reader.Value; 
							}
						}
						else if (reader.Name == "postcommand")
						{
							reader.Read();
							if (reader.NodeType == XmlNodeType.Text && createTest != null)
							{	
								createTest.PostCommand = reader.Value;
							}
						}
						else if (reader.Name == "postparameters")
						{
							reader.Read();
							if (reader.NodeType == XmlNodeType.Text && createTest != null) 
							{
								createTest.PostArguments = reader.Value; 
							}
						}
						else if (reader.Name == "logfile")
						{
							reader.Read();
							if (reader.NodeType == XmlNodeType.Text && createTest != null)
							{	
								createTest.LogFile = reader.Value;
							}
						}
						else if (reader.Name == "logtype")
						{
							reader.Read();
							if (reader.NodeType == XmlNodeType.Text && createTest != null)
							{	
								createTest.LogType = reader.Value;
							}
						}
						else if (reader.Name == "relworkingdir")
						{
							reader.Read();
							if (reader.NodeType == XmlNodeType.Text && createTest != null)
							{	
								createTest.RelWorkDir = reader.Value;
							}
						}
						else if (reader.Name == "workingdir")
						{
							reader.Read();
							if (reader.NodeType == XmlNodeType.Text && createTest != null)
							{	
								createTest.WorkDir = reader.Value;
							}
						}
						else if (reader.Name == "testshell")
						{
							if (reader.HasAttributes)
							{
								while (reader.MoveToNextAttribute()) 
								{
									if (reader.Name == "title")
										this.Text = reader.Value;
								}
							}
						}
						else if (reader.Name == "options" && reader.HasAttributes)
						{
							while (reader.MoveToNextAttribute()) 
							{
								if (reader.Name == "runall" && reader.Value == "yes")
								{
									options.bRunall = true;
								}
								else if (reader.Name == "closeAfterRun" && reader.Value == "yes")
								{
									options.bCloseAfterRun = true; 
								}
								else if (reader.Name == "closeOnFail" && reader.Value == "yes")
								{
									options.bCloseOnFail = true; 
								}
								else if (reader.Name == "maxResultsViewKB")
								{
									// Convert.ToInt32 throws on a non-numeric value, which aborts
									// loading and is reported by ReadDoc.
									options.resultsViewMaxKB = System.Convert.ToInt32(reader.Value); 
								}
								else if (reader.Name == "enableExceptions" && reader.Value == "yes")
								{
									options.bShowExceptions = true; 
								}
								else if (reader.Name == "singleselect" && reader.Value == "yes")
								{
									options.bSingleSelect = true; 
								}
								else if (reader.Name == "shell98MaxSearchChars")
								{
									options.maxShell98CharCount = System.Convert.ToInt32(reader.Value); 
								}
								else if (reader.Name == "helpDocName" && reader.Value != "")
								{
									// An empty helpDocName is ignored, keeping the name already in
									// options.
									options.strHelpDocName = reader.Value; 
								}
							}
						}
						break;
					case XmlNodeType.EndElement: // end element                               
						if (reader.Name == "group") 
						{
							// Closing a group drops its key character, whose code becomes
							// GroupCount so the next sibling group numbers after it.
							stop--;
							GroupCount = System.Convert.ToInt32(strGroupNum[stop]);
							strGroupNum = strGroupNum.Substring(0, stop);
						}
						else if (reader.Name == "test" && createTest != null)
						{ 
							testInfoCollection.Add(createTest);
							createTest = null;
						}
						break;
				}
			}
		}

		/// <summary>
		/// checkedIndex is set to an item index here; that equals its position in CheckedIndices
		/// only because every row has just been checked.
		/// </summary>
		private void RunAllTests(TestInfoCollection testInfo)
		{
			Int32 iFirstTest = -1;

			for (int i = 0; i < checkedListBox1.Items.Count; i++)
			{
				checkedListBox1.SetItemChecked(i,true);
				if (testInfo[i].TestType == "Test" && iFirstTest == -1)
				{
					iFirstTest = i;
				}
			}

			if (iFirstTest != -1) 
			{
				checkedIndex = iFirstTest;
				this.StartProcess(checkedIndex);
			}
		}

		/// <summary>
		/// In single-select mode groups start as Indeterminate, and
		/// checkedListBox1_SelectedIndexChanged restores that whenever one is clicked.
		/// </summary>
		private void DisableGroupSelectionBoxes(TestInfoCollection testInfo)
		{
			for (int i = 0; i < testInfo.Count; i++)
			{
				if (testInfo[i].TestType == "Group") 
				{
					checkedListBox1.SetItemCheckState(i,CheckState.Indeterminate);
				}
			}
		}

		private void listView1_SizeChanged(object sender, System.EventArgs e)
		{
			columnHeader1.Width = listView1.Width - 4;
		}
	}
	
}
