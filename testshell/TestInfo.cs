using System;

namespace testshell
{
	/// <summary>
	/// One row of the configuration: a group or a test, as FormatXml reads it.
	/// </summary>
	public class TestInfo
	{
		public string Group;
		public string Description;
		// "Group" or "Test".
		public string TestType;
		public string Command;
		public string Arguments;
		public string PreCommand;
		public string PreArguments;
		public string PostCommand;
		public string PostArguments;
		public string LogFile;
		public string LogType;
		public string RelWorkDir;
		public string WorkDir;
	}
}
