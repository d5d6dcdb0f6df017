// Stand-in for the Torritix client framework's plug-in contracts, logging and agent event types.
using System;

namespace Torritix.Client.Framework.Common
{
	/// <summary>
	/// A logger the agent hands to a plug-in.
	/// </summary>
	public interface ILog
	{
		void Error(string message);
		void Warning(string message);
		void Info(string message);
		void Debug(string message);
		void Verbose(string message);
		void Trace(string message);
	}
}

namespace Torritix.Client.Framework.Common.Annotations
{
	/// <summary>
	/// Marks a class as an agent plug-in with its GUID and name.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class PluginAttribute : Attribute
	{
		public string Guid { get; }

		public string Name { get; }

		public string Version { get; set; }

		public PluginAttribute(string guid, string name)
		{
			Guid = guid;
			Name = name;
		}
	}
}

namespace Torritix.Client.Framework.Interfaces
{
	using Torritix.Client.Framework.Common;
	using Torritix.Client.Framework.Interfaces.AgentEvents;

	/// <summary>
	/// The agent as a plug-in sees it.
	/// </summary>
	public interface IAgent
	{
		ILog CreateLogger(string name, Type type);
		void RegisterForEvent(string eventGuid, EventHandler<EventManagerArgs> handler);
		void UnregisterForEvent(string eventGuid, EventHandler<EventManagerArgs> handler);
		void NotifyPluginStateChanged();
	}

	/// <summary>
	/// A plug-in as the agent starts, stops and asks it.
	/// </summary>
	public interface IAgentPlugin
	{
		event EventHandler PluginStarted;
		event EventHandler PluginStopped;
		void OnStartPlugin();
		void OnStopPlugin();
		AgentPluginInfo GetAgentPluginInfo();
	}

	/// <summary>
	/// What a plug-in reports of itself.
	/// </summary>
	public sealed class AgentPluginInfo
	{
		public string PluginName { get; set; }
		public string PluginGuid { get; set; }
		public string PluginVersion { get; set; }
		public string PluginApiVersion { get; set; }
		public string PluginState { get; set; }
		public bool PluginEnabled { get; set; }
		public bool PoliciesEnforced { get; set; }
	}
}

namespace Torritix.Client.Framework.Interfaces.AgentEvents
{
	/// <summary>
	/// Base of every event the agent raises to plug-ins.
	/// </summary>
	public class EventManagerArgs : EventArgs
	{
	}

	public enum SessionChangeEventType
	{
		SessionUnlock,
	}

	public sealed class SessionChangeDescription
	{
		public SessionChangeEventType Reason { get; set; }
	}

	/// <summary>
	/// A user session changed.
	/// </summary>
	public sealed class SessionChangeEventArgs : EventManagerArgs
	{
		public SessionChangeDescription Description { get; set; } = new SessionChangeDescription();
	}

	public enum PowerBroadcastStatusChange
	{
		SUSPEND,
		RESUMESUSPEND,
	}

	/// <summary>
	/// The machine is going to sleep or waking.
	/// </summary>
	public sealed class PowerBroadcastEventArgs : EventManagerArgs
	{
		public PowerBroadcastStatusChange Status { get; set; }
	}
}
