namespace TCPServer
{
	/// <summary>
	/// Status words reported to the main server: NONE while no task has run (strCurrentStatus),
	/// NN while no build result is known (strBuildResult).
	/// </summary>
	public enum LogStatus
	{
		NONE,
		NN,
	}
}
