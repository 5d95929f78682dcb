using System.Collections.Generic;
using System.Threading;

namespace Global
{
	/// <summary>
	/// Values shared by the whole server.
	/// </summary>
	public static class GBV
	{
		/// <summary>
		/// ICs built with the AndeSight v324 N9 configuration (makefile_9882T). The names are
		/// upper case, as the callers look them up with ToUpper().
		/// </summary>
		public static readonly List<string> strN9ICTable = new List<string> { "9882T", "9882V", "79900A" };

		/// <summary>
		/// ICs built with the AndeSight v511 (V5) tool chain (makefile_6600A).
		/// </summary>
		public static readonly List<string> strAds511ICTable = new List<string> { "6600A" };

		/// <summary>
		/// Held while the SVN contents are read and the project XML files are rewritten, so two
		/// updates never write them at once.
		/// </summary>
		public static readonly SyncLock lockForUpdateXml = new SyncLock();

		/// <summary>A lock taken and released by calls, as Monitor does for its object.</summary>
		public sealed class SyncLock
		{
			readonly object oLock = new object();

			public void Enter()
			{
				Monitor.Enter(oLock);
			}

			public void Exit()
			{
				Monitor.Exit(oLock);
			}
		}
	}
}
