// Stand-in for the Torritix Genoa agent's policy and agent-data contracts.
using System;
using System.Collections.Generic;

namespace Torritix.Genoa.Agent.Interfaces
{
	/// <summary>
	/// A plug-in that the agent hands policies to.
	/// </summary>
	public interface IReceivesPolicy
	{
		void OnSetPolicies(object newPolicies, bool forceApply);
		bool IsValid(PluginPolicy policy);
	}

	/// <summary>
	/// One policy for one plug-in: its version, its iteration and its body as JSON text.
	/// </summary>
	public sealed class PluginPolicy
	{
		public string PolicyVersion { get; set; }
		public long PolicyIteration { get; set; }
		public string Policy { get; set; }
	}
}

namespace Torritix.Genoa.Agent.Interfaces.DataModels
{
	public enum AgentDataType
	{
		InternalJson,
	}

	public interface IAgentData
	{
		string EventData { get; set; }
	}

	/// <summary>
	/// One item of data for the agent-data service.
	/// </summary>
	public sealed class AgentData : IAgentData
	{
		public AgentDataType DataType { get; set; }
		public string EventData { get; set; }
		public long EventId { get; set; }
		public string PluginId { get; set; }
		public DateTime EventTime { get; set; }
	}

	/// <summary>
	/// The body of a post to the agent-data service.
	/// </summary>
	public sealed class AgentDataPost
	{
		public List<IAgentData> DataList { get; set; }

		public AgentDataPost(List<IAgentData> dataList)
		{
			DataList = dataList;
		}
	}
}
