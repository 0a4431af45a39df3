/*
 * Run state of testshell; the tests wait for Complete.
 */
using System;

namespace testshell
{
	public enum TestStatus
	{
		Stopped,
		Running,
		Complete
	}
}
