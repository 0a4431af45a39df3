/*
 * Shows a text log in a read-only rich text box, colouring each line red if it contains the fail
 * pattern, green if it contains the pass pattern, and black otherwise. The constructor builds the
 * controls and reads the command line, which supplies the log path and the pass and fail patterns.
 * It then forces the text box handle and loads the log. Toolbar clicks, combo box events and the
 * open dialog all work on the shared fields strLogFile, strPassPattern, strFailPattern and
 * strSearchPattern. Searches move through the log by selecting the matched text.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Text;

namespace ResultView
{
    public class Form1 : System.Windows.Forms.Form
	{

        private System.Windows.Forms.RichTextBox richTextBox1;
        private System.Windows.Forms.ToolBar toolBar1;
        private System.Windows.Forms.ToolBarButton toolBarButtonTop;
        private System.Windows.Forms.ToolBarButton toolBarButtonBottom;
        private System.Windows.Forms.ToolBarButton toolBarButtonPrevPass;
        private System.Windows.Forms.ToolBarButton toolBarButtonNextPass;
        private System.Windows.Forms.ToolBarButton toolBarButtonPrevFail;
        private System.Windows.Forms.ToolBarButton toolBarButtonNextFail;
        private System.Windows.Forms.ComboBox comboBox1;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ImageList imageList1;
        private string strLogFile;
        private string strPassPattern;
        private string strFailPattern;
        private System.Windows.Forms.ToolBarButton toolBarButtonFindNext;
        private System.Windows.Forms.ToolBarButton toolBarButtonFindPrev;
        private System.Windows.Forms.ToolBarButton toolBarButton1;
        private System.Windows.Forms.ToolBarButton toolBarButtonOpenLog;
        private System.Windows.Forms.ToolBarButton toolBarButtonExit;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private string strSearchPattern;

		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// 
			// Parse the command line for the file directory and pattern to use.
			//

			ParseCommandLine();

			// Lay out the combo box on the toolbar
			int mid = toolBarButtonFindNext.Rectangle.Height/2;
			// Centres the combo vertically on the find button and places it 50 pixels to its
			// right; e.g. button height 40 gives mid 20, combo height 24 gives 12, so the combo's
			// Y is the button's Y plus 8.
			int midCombo = comboBox1.Height/2;
			comboBox1.Location = new Point(toolBarButtonFindNext.Rectangle.X + toolBarButtonFindNext.Rectangle.Width + 50, 
				toolBarButtonFindNext.Rectangle.Y + mid - midCombo);

			// Colours set before the text box has a window handle are lost (seen on Mono), so the
			// handle is created before the log is loaded.
			IntPtr hRichTextBox = richTextBox1.Handle;
			if (strLogFile != null)
				LoadLogFile();

			// The tooltips are built after ParseCommandLine so they show the patterns actually in
			// use, replacing the generic designer text.
			toolBarButtonPrevFail.ToolTipText = "Go to previous occurrence of failure string '" + this.strFailPattern + "'";
			toolBarButtonNextFail.ToolTipText = "Go to next occurrence of failure string '" + strFailPattern + "'";
			toolBarButtonPrevPass.ToolTipText = "Go to previous occurrence of pass string '" + strPassPattern + "'";
			toolBarButtonNextPass.ToolTipText = "Go to next occurrence of pass string '" + strPassPattern + "'";
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
				if (components != null)
					components.Dispose();
			base.Dispose( disposing );
		}

        #region Windows Form Designer generated code
        /// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();

            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Form1));
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.toolBar1 = new System.Windows.Forms.ToolBar();
            this.toolBarButtonOpenLog = new System.Windows.Forms.ToolBarButton();
            this.toolBarButtonExit = new System.Windows.Forms.ToolBarButton();
            this.toolBarButton1 = new System.Windows.Forms.ToolBarButton();
            this.toolBarButtonTop = new System.Windows.Forms.ToolBarButton();
            this.toolBarButtonPrevFail = new System.Windows.Forms.ToolBarButton();
            this.toolBarButtonNextFail = new System.Windows.Forms.ToolBarButton();
            this.toolBarButtonPrevPass = new System.Windows.Forms.ToolBarButton();
            this.toolBarButtonNextPass = new System.Windows.Forms.ToolBarButton();
            this.toolBarButtonBottom = new System.Windows.Forms.ToolBarButton();
            this.toolBarButtonFindPrev = new System.Windows.Forms.ToolBarButton();
            this.toolBarButtonFindNext = new System.Windows.Forms.ToolBarButton();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.comboBox1 = new System.Windows.Forms.ComboBox();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.SuspendLayout();

            //
            // richTextBox1
            //
            this.richTextBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right));
            this.richTextBox1.ForeColor = System.Drawing.Color.Black;
            this.richTextBox1.Location = new System.Drawing.Point(0, 48);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.ReadOnly = true;
            this.richTextBox1.Size = new System.Drawing.Size(792, 496);
            this.richTextBox1.TabIndex = 0;
            this.richTextBox1.Text = "";
            this.richTextBox1.WordWrap = false;

            //
			// toolBar1
			//
			this.toolBar1.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
																						 this.toolBarButtonOpenLog,
																						 this.toolBarButtonExit,
																						 this.toolBarButton1,
																						 this.toolBarButton1,
																						 this.toolBarButtonTop,
																						 this.toolBarButtonPrevFail,
																						 this.toolBarButtonNextFail,
																						 this.toolBarButtonPrevPass,
																						 this.toolBarButtonNextPass,
																						 this.toolBarButtonBottom,
																						 this.toolBarButton1,
																						 this.toolBarButton1,
																						 this.toolBarButtonFindPrev,
																						 this.toolBarButtonFindNext});
			this.toolBar1.ButtonSize = new System.Drawing.Size(40, 40);
			this.toolBar1.DropDownArrows = true;
			this.toolBar1.ImageList = this.imageList1;
			this.toolBar1.Name = "toolBar1";
			this.toolBar1.ShowToolTips = true;
			this.toolBar1.Size = new System.Drawing.Size(792, 43);
			this.toolBar1.TabIndex = 1;
			this.toolBar1.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.toolBar1_ButtonClick);
			//
			// toolBarButtonOpenLog
			//
			this.toolBarButtonOpenLog.ImageIndex = 8;
			this.toolBarButtonOpenLog.Tag = "OpenLog";
			this.toolBarButtonOpenLog.ToolTipText = "Open log file";
			//
			// toolBarButtonExit
			//
			this.toolBarButtonExit.ImageIndex = 9;
			this.toolBarButtonExit.Tag = "Exit";
			this.toolBarButtonExit.ToolTipText = "Exit application";
			//
			// toolBarButton1
			//
			this.toolBarButton1.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
            //
            // toolBarButtonTop
            //
            this.toolBarButtonTop.ImageIndex = 4;
			this.toolBarButtonTop.Tag = "TOF";
			this.toolBarButtonTop.ToolTipText = "Go to the top of the file";
			//
			// toolBarButtonPrevFail
			//
			this.toolBarButtonPrevFail.ImageIndex = 0;
			this.toolBarButtonPrevFail.Tag = "PrevFail";
			this.toolBarButtonPrevFail.ToolTipText = "Go to previous occurrence of failure string";
			//
			// toolBarButtonNextFail
			//
			this.toolBarButtonNextFail.ImageIndex = 1;
			this.toolBarButtonNextFail.Tag = "NextFail";
			this.toolBarButtonNextFail.ToolTipText = "Go to next occurrence of failure string";
			//
			// toolBarButtonPrevPass
			//
			this.toolBarButtonPrevPass.ImageIndex = 2;
			this.toolBarButtonPrevPass.Tag = "PrevPass";
			this.toolBarButtonPrevPass.ToolTipText = "Go to previous occurrence of pass string";
			//
			// toolBarButtonNextPass
			//
			this.toolBarButtonNextPass.ImageIndex = 3;
			this.toolBarButtonNextPass.Tag = "NextPass";
			this.toolBarButtonNextPass.ToolTipText = "Go to next occurrence of pass string";
			//
			// toolBarButtonBottom
			//
			this.toolBarButtonBottom.ImageIndex = 5;
			this.toolBarButtonBottom.Tag = "BOF";
			this.toolBarButtonBottom.ToolTipText = "Go to the bottom of the file";
			//
			// toolBarButtonFindPrev
			//
			this.toolBarButtonFindPrev.ImageIndex = 6;
			this.toolBarButtonFindPrev.Tag = "FindPrev";
			this.toolBarButtonFindPrev.ToolTipText = "Find previous search string";
			//
			// toolBarButtonFindNext
			//
			this.toolBarButtonFindNext.ImageIndex = 7;
			this.toolBarButtonFindNext.Tag = "FindNext";
			this.toolBarButtonFindNext.ToolTipText = "Find next search string";
			//
			// imageList1
			//
			this.imageList1.ColorDepth = System.Windows.Forms.ColorDepth.Depth8Bit;
			this.imageList1.ImageSize = new System.Drawing.Size(32, 32);
			this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
			this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
			//
			// comboBox1
			//
			this.comboBox1.Location = new System.Drawing.Point(448, 8);
			this.comboBox1.Name = "comboBox1";
			this.comboBox1.Size = new System.Drawing.Size(121, 24);
			this.comboBox1.TabIndex = 2;
			this.comboBox1.Text = "Find";
			this.comboBox1.KeyUp += new System.Windows.Forms.KeyEventHandler(this.comboBox1_KeyUp);
			this.comboBox1.TextChanged += new System.EventHandler(this.comboBox1_TextChanged);
			this.comboBox1.SelectedValueChanged += new System.EventHandler(this.comboBox1_SelectedValueChanged);
			this.comboBox1.Leave += new System.EventHandler(this.comboBox1_Leave);
			//
			// openFileDialog1
			//
			this.openFileDialog1.Filter = "Log files (*.log)|*.log|All files (*.*)|*.*";
			this.openFileDialog1.Title = "Open Log File";
			this.openFileDialog1.FileOk += new System.ComponentModel.CancelEventHandler(this.openFileDialog1_FileOk);
            //
            // Form1
            //
            this.AutoScaleBaseSize = new System.Drawing.Size(6, 15);
            this.ClientSize = new System.Drawing.Size(792, 542);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                          this.richTextBox1,
                                                                          this.comboBox1,
                                                                          this.toolBar1});
            this.Name = "Form1";
            this.Text = "Results Viewer";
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
		/// Fills every pattern field with a default first, so searches and colouring work with no
		/// arguments. The return value is false on a help request or an exception, and true
		/// otherwise.
		/// </summary>
		private bool ParseCommandLine()
		{
			try
			{
				// set defaults

				strFailPattern = "Fail";
				strPassPattern = "Pass";
				strSearchPattern = "";
				strLogFile = null;

				//
				// Retrieve the command line arguments from the hosting environment.
				//
				string[] args = System.Environment.GetCommandLineArgs();
				// 
				// Arg 0 is the entry point. Arg 1 is the log file path. 
				//
				if (args.Length > 1)
				{
					// Any help token stops parsing before the log path is set, so no file is
					// loaded and the default patterns stay.
					switch (args[1])
					{
						case "?":
						case "-?":
						case "/?":
						case "help":
						case "HELP":
							MessageBox.Show("Missing input file name.\n" + 
								"Usage: ResultView [LogFilePath] [PassPatternString] [FailPatternString]\n", 
								"ResultView", MessageBoxButtons.OK, MessageBoxIcon.Information);
							return false;
					}

					strLogFile = args[1];
					// Adds the log path to the window caption.
					Text += " - " + strLogFile;
				}

				// Patterns are positional: a fail pattern can only be given after a pass pattern.
				if (args.Length > 2) 
					strPassPattern = args[2];
				if (args.Length > 3)
					strFailPattern = args[3];
			}
			catch(Exception exception)
			{
				MessageBox.Show("The following error occurred trying to get command line " + 
					"arguments from the system environment.\n\n" + exception.Message, "ResultView",
					MessageBoxButtons.OK, MessageBoxIcon.Information);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Appends the lines of strLogFile to the text box, so callers that reload must clear the
		/// box first. An empty file adds nothing, and any read error is shown in a message box.
		/// </summary>
		private void LoadLogFile()
		{
            FileStream fs = null;
            try
            {
                fs = new FileStream(strLogFile,
                    System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                if (fs.Length > 0)
                {
                    Encoding theEncoding = Encoding.ASCII;
                    // Passing true detects the encoding from a byte order mark; files without one
                    // are read as ASCII.
                    TextReader tr = new StreamReader(strLogFile, theEncoding, true);
                    while (true)
                    {
                        string strLine = tr.ReadLine();
                        if (strLine == null)
                            break;
                        // ReadLine strips the line terminator, so a newline is added back to keep
                        // one log line per text box line.
                        strLine += "\n";
                        // SelectionColor set before AppendText colours the appended text. The fail
                        // pattern is tested first, so a line containing both patterns is red.
                        richTextBox1.SelectionColor = Color.Black;
                        if (strLine.IndexOf(strFailPattern) != -1)
                            richTextBox1.SelectionColor = Color.Red;
                        else if (strLine.IndexOf(strPassPattern) != -1)
                            richTextBox1.SelectionColor = Color.Green;
                        richTextBox1.AppendText(strLine);
                    }
                    tr.Close();

                    // Set SelectionStart/SelectionLength to 0 so the file is scrolled 
                    // to it's beginning
                    richTextBox1.SelectionStart = 0;
                    richTextBox1.SelectionLength = 0;
                }
            }
            catch (Exception exec)
            {
                MessageBox.Show("There was an error reading file " + strLogFile + "\n" +
                    "\nException: " + exec.ToString(), "ResultView", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
		}

		/// <summary>
		/// bDir true searches forward from the end of the current selection, so repeated calls step
		/// through matches; e.g. a selection at 100 of length 4 searches from 104. A match is shown
		/// by selecting it.
		/// </summary>
		private void textSearch(string strPattern, bool bDir)
		{
			int pos = 0;

			if (!richTextBox1.Focused)
				richTextBox1.Focus();
			
			// Seach down for the pattern
			if (bDir)
				pos = richTextBox1.Text.IndexOf(strPattern, richTextBox1.SelectionStart + 
					richTextBox1.SelectionLength);
			else
			{
				pos = richTextBox1.SelectionStart;
				richTextBox1.SelectionStart = richTextBox1.SelectionLength = 0;
				// Searches backward starting at the character before the old selection start,
				// covering the pos characters before it. The selection was reset to 0 just before,
				// so a failed backward search leaves the caret at the top. A selection starting at
				// 0 has nothing before it.
				pos = pos > 0 ? richTextBox1.Text.LastIndexOf(strPattern, pos - 1, pos) : -1;
			}

			if (pos == -1)
				MessageBox.Show("Pattern not found.", "ResultView", MessageBoxButtons.OK, 
					MessageBoxIcon.Information);
			else
			{
				richTextBox1.SelectionStart = pos;
				richTextBox1.SelectionLength = strPattern.Length;
			}
		}

		/// <summary>
		/// Dispatches on the Tag strings assigned in InitializeComponent; a button whose Tag
		/// matches no case, such as the separator, does nothing.
		/// </summary>
		private void toolBar1_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
		{
			switch ((string)e.Button.Tag)
			{
					case "OpenLog":
						// The dialog starts in the process's current directory each time it opens;
						// loading happens in openFileDialog1_FileOk.
						openFileDialog1.InitialDirectory = Directory.GetCurrentDirectory();
						openFileDialog1.ShowDialog();
						break;
				case "Exit":
						Close();
						break;
				case "TOF":
						richTextBox1.SelectionStart = 0;
						richTextBox1.SelectionLength = 0;
						break;
				case "BOF":
						// Places the caret after the last character.
						richTextBox1.SelectionStart = richTextBox1.Text.Length;
						richTextBox1.SelectionLength = 0;
						break;    
				case "PrevFail":
						textSearch(strFailPattern, false);
						break;
				case "NextFail":
						textSearch(strFailPattern, true);
						break;
				case "PrevPass":
						textSearch(strPassPattern, false);
						break;
				case "NextPass":
						textSearch(strPassPattern, true);
						break;
				case "FindPrev":
						textSearch(strSearchPattern, false);
						break;
				case "FindNext":
						textSearch(strSearchPattern, true);
						break;
			}
		}

        /// <summary>
        /// Picking an item from the list updates the search pattern and searches forward at once.
        /// </summary>
        private void comboBox1_SelectedValueChanged(object sender, System.EventArgs e)
		{
			strSearchPattern = comboBox1.Text;
			textSearch(strSearchPattern, true);
		}

		/// <summary>
		/// Keeps strSearchPattern in step with typing so the find buttons and Enter use the current
		/// text.
		/// </summary>
		private void comboBox1_TextChanged(object sender, System.EventArgs e)
		{
			strSearchPattern = comboBox1.Text;
		}

		/// <summary>
		/// When focus leaves, the typed text is put first in the history list unless an item with
		/// exactly the same text, case included, is already there.
		/// </summary>
		private void comboBox1_Leave(object sender, System.EventArgs e)
		{
			bool bFound = false;

			for (int i = 0; i < comboBox1.Items.Count; i++)
			{
				if (comboBox1.Text == comboBox1.Items[i].ToString())
				{
					bFound = true;
					break;
				}
			}
			if (!bFound)
				comboBox1.Items.Insert(0, comboBox1.Text);
		}

		private void comboBox1_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			// Enter searches forward with the text already stored by comboBox1_TextChanged.
			if (e.KeyCode == Keys.Enter)
				textSearch(strSearchPattern, true);
		}

		/// <summary>
		/// Runs only after a file is confirmed in the dialog. The box is cleared first because
		/// LoadLogFile appends.
		/// </summary>
		private void openFileDialog1_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
		{
			strLogFile = openFileDialog1.FileName;
			richTextBox1.Clear();
			LoadLogFile();
		}
	}
}
