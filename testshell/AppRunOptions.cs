using System;

namespace testshell
{
	/// <summary>
	/// The attributes of the options element. These defaults apply when testshell.xml leaves one out.
	/// </summary>
	public class AppRunOptions
	{
		public bool bRunall = false;
		public bool bCloseAfterRun = false;
		public bool bCloseOnFail = false;
		public bool bShowExceptions = false;
		public bool bSingleSelect = false;
		// Logs of this size or larger open in Notepad instead of ResultView.
		public int resultsViewMaxKB = 1024;
		// Bounds the backward search of shell98 and csshell logs.
		public int maxShell98CharCount = 1000;
		public string strHelpDocName = "testshell.chm";
	}
}
