/*
 * Drives the Analytics plug-in from the console in place of the host agent. It builds a
 * StandInAgent, creates the plug-in around it, links the plug-in back to the agent and starts it.
 * Each input line's first word picks a command: policy reads a JSON file and applies it, info
 * prints the plug-in's report, and unlock, suspend and resume raise agent events to whatever
 * handlers the plug-in registered. Typing stop, or reaching the end of input, stops the plug-in
 * once.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torritix.Client.Framework;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Genoa.Agent.Interfaces;
using Torritix.Genoa.Agent.Plugin.Analytics;

namespace Example
{
	/// <summary>
	/// Plays the agent's part: starts the Analytics plug-in and carries out the commands read from
	/// standard input.
	/// </summary>
	public static class Program
	{
		public static void Main()
		{
			StandInAgent agent = new StandInAgent();
			AnalyticsPlugin plugin = new AnalyticsPlugin(agent);
			// Linked before OnStartPlugin so that any state-change report during start can print
			// the plug-in's state.
			agent.Plugin = plugin;
			plugin.OnStartPlugin();
			Console.WriteLine("Commands: policy FILE, info, unlock, suspend, resume, stop");
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				// Splitting into at most two parts keeps a file path with spaces whole in
				// words[1]; a blank line gives words[0] "", which the empty case ignores.
				string[] words = line.Trim().Split(' ', 2);
				switch (words[0])
				{
					case "policy":
						ApplyPolicy(plugin, words.Length > 1 ? words[1] : string.Empty);
						break;
					case "info":
						AgentPluginInfo info = plugin.GetAgentPluginInfo();
						Console.WriteLine($"[AGENT] {info.PluginName} {info.PluginGuid} version {info.PluginVersion} API {info.PluginApiVersion} state {info.PluginState}");
						break;
					case "unlock":
						agent.RaiseEvent(StandInAgent.SessionChangeEventGuid, new SessionChangeEventArgs { Description = { Reason = SessionChangeEventType.SessionUnlock } });
						break;
					case "suspend":
						agent.RaiseEvent(StandInAgent.PowerBroadcastEventGuid, new PowerBroadcastEventArgs { Status = PowerBroadcastStatusChange.SUSPEND });
						break;
					case "resume":
						agent.RaiseEvent(StandInAgent.PowerBroadcastEventGuid, new PowerBroadcastEventArgs { Status = PowerBroadcastStatusChange.RESUMESUSPEND });
						break;
					case "stop":
						plugin.OnStopPlugin();
						// Returning here skips the OnStopPlugin after the loop, so the plug-in is
						// not stopped twice.
						return;
					case "":
						break;
					default:
						Console.WriteLine($"[AGENT] Unknown command '{words[0]}'.");
						break;
				}
			}
			plugin.OnStopPlugin();
		}

		/// <summary>
		/// Reads a policy file (PolicyVersion, PolicyIteration and the body as Policy, an object or
		/// a string) and hands it to the plug-in if the plug-in finds it valid.
		/// </summary>
		private static void ApplyPolicy(AnalyticsPlugin plugin, string file)
		{
			PluginPolicy policy;
			try
			{
				JObject json = JObject.Parse(File.ReadAllText(file));
				// A missing PolicyIteration becomes 0. A string Policy is kept as is, while an
				// object such as {"Enabled": true} is written back as compact JSON text.
				policy = new PluginPolicy
				{
					PolicyVersion = (string)json["PolicyVersion"],
					PolicyIteration = (long?)json["PolicyIteration"] ?? 0,
					Policy = json["Policy"] is JValue body ? (string)body : json["Policy"]?.ToString(Formatting.None),
				};
			}
			catch (Exception e) when (e is IOException || e is JsonException || e is ArgumentException)
			{
				// An empty path reaches here too, because File.ReadAllText throws
				// ArgumentException for it.
				Console.WriteLine($"[AGENT] Cannot read policy file '{file}': {e.Message}");
				return;
			}
			// Asking IsValid first means a refused policy never reaches OnSetPolicies.
			if (!plugin.IsValid(policy))
			{
				Console.WriteLine("[AGENT] Policy refused: the plug-in finds it not valid.");
				return;
			}
			plugin.OnSetPolicies(policy, false);
		}
	}
}
