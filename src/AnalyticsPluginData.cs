using Torritix.Genoa.Agent.Plugin.Common.Utilities;
using System;

namespace Torritix.Genoa.Agent.Plugin.Analytics
{
	/// <summary>
	/// This object is used to store Analytics plugin data in JSON format in plugin.data file.<br />
	/// </summary>
	public sealed class AnalyticsPluginData : IPolicyReceiverPluginData
	{
		/// <summary>
		/// Last Policy processed from server<br />
		/// </summary>
		public long PolicyIteration { get; set; }

		/// <summary>
		/// Creation time of the last XML file the agent processed<br />
		/// </summary>
		public DateTime? LastFileProcessedCreationTime { get; set; }

		/// <summary>
		/// Time when the last heartbeat was generated
		/// </summary>
		public DateTime? LastHeartbeatGenerated { get; set; }
	}
}
