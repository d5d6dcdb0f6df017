// Stand-in for the Torritix Genoa agent (the host program): console loggers, event registration
// and raising, and state-change reports. It loads nothing itself; its caller hands it the plug-in.
using System;
using System.Collections.Generic;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Interfaces.AgentEvents;

namespace Torritix.Client.Framework
{
	/// <summary>
	/// An agent that logs to the console and keeps the handlers registered for each event GUID.
	/// </summary>
	public sealed class StandInAgent : IAgent
	{
		/// <summary>
		/// The agent's session change event.
		/// </summary>
		public const string SessionChangeEventGuid = "{B1F1608F-D309-4190-BDC0-80EBF85FD4BD}";

		/// <summary>
		/// The agent's power broadcast event.
		/// </summary>
		public const string PowerBroadcastEventGuid = "{0C8444C4-22DF-4C24-86DE-0198B828DEEF}";

		private readonly Dictionary<string, List<EventHandler<EventManagerArgs>>> _handlers = new Dictionary<string, List<EventHandler<EventManagerArgs>>>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// The plug-in whose state changes are printed.
		/// </summary>
		public IAgentPlugin Plugin { get; set; }

		public ILog CreateLogger(string name, Type type)
		{
			return new ConsoleLog(name);
		}

		public void RegisterForEvent(string eventGuid, EventHandler<EventManagerArgs> handler)
		{
			lock (_handlers)
			{
				if (!_handlers.TryGetValue(eventGuid, out List<EventHandler<EventManagerArgs>> list))
				{
					_handlers[eventGuid] = list = new List<EventHandler<EventManagerArgs>>();
				}
				list.Add(handler);
			}
		}

		public void UnregisterForEvent(string eventGuid, EventHandler<EventManagerArgs> handler)
		{
			lock (_handlers)
			{
				if (_handlers.TryGetValue(eventGuid, out List<EventHandler<EventManagerArgs>> list))
				{
					list.Remove(handler);
				}
			}
		}

		/// <summary>
		/// How many handlers are registered for the event.
		/// </summary>
		public int HandlerCount(string eventGuid)
		{
			lock (_handlers)
			{
				return _handlers.TryGetValue(eventGuid, out List<EventHandler<EventManagerArgs>> list) ? list.Count : 0;
			}
		}

		/// <summary>
		/// Calls every handler registered for the event, in the order they registered.
		/// </summary>
		public void RaiseEvent(string eventGuid, EventManagerArgs args)
		{
			EventHandler<EventManagerArgs>[] handlers;
			lock (_handlers)
			{
				handlers = _handlers.TryGetValue(eventGuid, out List<EventHandler<EventManagerArgs>> list) ? list.ToArray() : Array.Empty<EventHandler<EventManagerArgs>>();
			}
			foreach (EventHandler<EventManagerArgs> handler in handlers)
			{
				handler(this, args);
			}
		}

		public void NotifyPluginStateChanged()
		{
			Console.WriteLine($"[AGENT] Plug-in state changed: {Plugin?.GetAgentPluginInfo().PluginState ?? "(no plug-in given)"}");
		}
	}

	/// <summary>
	/// Writes each line to the console with its level and the logger's name.
	/// </summary>
	public sealed class ConsoleLog : ILog
	{
		private readonly string _name;

		public ConsoleLog(string name)
		{
			_name = name;
		}

		public void Error(string message) => Write("ERROR", message);
		public void Warning(string message) => Write("WARNING", message);
		public void Info(string message) => Write("INFO", message);
		public void Debug(string message) => Write("DEBUG", message);
		public void Verbose(string message) => Write("VERBOSE", message);
		public void Trace(string message) => Write("TRACE", message);

		private void Write(string level, string message)
		{
			Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] {_name}: {message}");
		}
	}
}
