/*
 * TestService answers the plug-in's uploads on a loopback port and keeps what it receives.
 * PluginTestBase gives each test a freshly started plug-in with empty storage and archive folders,
 * plus helpers to build policies, write archive files and poll. Test parallelization is turned off
 * for the assembly because every test shares the same fixed folders and deletes them in its
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torritix.Client.Framework;
using Torritix.Genoa.Agent.Interfaces;
using Torritix.Genoa.Agent.Plugin.Analytics;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Analytics.Tests
{
	/// <summary>
	/// Takes the agent-data service's place on loopback: keeps the XML of every record posted and
	/// answers with StatusCode.
	/// </summary>
	public sealed class TestService : IDisposable
	{
		private readonly HttpListener _listener = new HttpListener();
		private readonly List<string> _records = new List<string>();

		public string Api { get; }
		public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
		public int Posts { get; private set; }

		public TestService()
		{
			// Port 0 lets the OS pick a free port; the probe is stopped at once so that
			// HttpListener can bind that port under Api.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			Api = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/agentdata/";
			probe.Stop();
			_listener.Prefixes.Add(Api);
			_listener.Start();
			// A background thread does not keep the test process alive.
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public string[] Records
		{
			// Returns a copy taken under the lock, so callers can enumerate it while Serve keeps
			// adding.
			get { lock (_records) { return _records.ToArray(); } }
		}

		private void Serve()
		{
			while (_listener.IsListening)
			{
				try
				{
					// GetContext blocks until a request; the Close in Dispose makes it throw
					// HttpListenerException, which ends the loop.
					HttpListenerContext context = _listener.GetContext();
					string body = new StreamReader(context.Request.InputStream).ReadToEnd();
					lock (_records)
					{
						// Every request counts in Posts whatever the status, but records are kept
						// only when answering OK.
						Posts++;
						if (StatusCode == HttpStatusCode.OK)
						{
							// EventData of the first DataList entry is a JSON array held as a
							// string; its first element is skipped, and each later element gives
							// its XmlString.
							JArray batch = JArray.Parse((string)JObject.Parse(body)["DataList"][0]["EventData"]);
							_records.AddRange(batch.Skip(1).Select(r => (string)r["XmlString"]));
						}
					}
					context.Response.StatusCode = (int)StatusCode;
					context.Response.Close();
				}
				catch (HttpListenerException)
				{
					return;
				}
			}
		}

		public void Dispose()
		{
			_listener.Close();
		}
	}

	/// <summary>
	/// A started plug-in on a clean machine: no plugin.data, saved queues, registry values or
	/// archive files.
	/// </summary>
	public abstract class PluginTestBase : IDisposable
	{
		public const string AlertGuid = "{6F9619FF-8B86-D011-B42D-00C04FC964FF}";
		public static readonly string Archive = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix\\TorritixDataVault\\Archive");
		public static readonly string PluginDataFile = Path.Combine(StandInStorage.Root, "Analytics Plugin", "plugin.data");

		protected readonly StandInAgent Agent = new StandInAgent();
		protected readonly TestService Service = new TestService();
		protected AnalyticsPlugin Plugin;

		protected PluginTestBase()
		{
			// Both folders are deleted so nothing from an earlier test carries over.
			foreach (string folder in new[] { StandInStorage.Root, Archive })
			{
				if (Directory.Exists(folder))
				{
					Directory.Delete(folder, true);
				}
			}
			Directory.CreateDirectory(Archive);
			Start();
		}

		protected void Start()
		{
			// Each call makes a new plug-in on the same Agent and storage, so calling it after
			// OnStopPlugin acts as a restart.
			Plugin = new AnalyticsPlugin(Agent);
			Agent.Plugin = Plugin;
			Plugin.OnStartPlugin();
		}

		protected string State => Plugin.GetAgentPluginInfo().PluginState;

		protected static JObject PluginData => JObject.Parse(File.ReadAllText(PluginDataFile));

		/// <summary>
		/// A version 2.1 policy; <paramref name="change" /> edits its body first.
		/// </summary>
		protected PluginPolicy Policy(long iteration, Action<JObject> change = null, string version = "2.1")
		{
			// Both queues start from the same settings: watermarks 100 and 50, a 100000-byte
			// threshold and a 1-second interval.
			JObject queue = JObject.FromObject(new { Api = Service.Api, Watermark = new { HighWatermark = 100, LowWatermark = 50 }, MemoryThresholdInBytes = 100000, IntervalInSeconds = 1 });
			// SummariesQueue gets a deep copy, so change can edit one queue without touching the
			// other.
			JObject body = JObject.FromObject(new { Enabled = true, IncludeOtherXml = true, AlertGuids = new[] { AlertGuid }, AlertsQueue = queue, SummariesQueue = queue.DeepClone() });
			change?.Invoke(body);
			return new PluginPolicy { PolicyVersion = version, PolicyIteration = iteration, Policy = body.ToString(Formatting.None) };
		}

		protected void Apply(PluginPolicy policy)
		{
			// A policy that fails IsValid fails the test before it is applied.
			Assert.True(Plugin.IsValid(policy));
			Plugin.OnSetPolicies(policy, false);
		}

		/// <summary>
		/// Writes an alert file to the archive folder and returns its name.
		/// </summary>
		protected static string WriteAlert(string name, string guid = AlertGuid, string serviceTag = "TAG1")
		{
			// Each alert carries AgentId and ActiveNicMacHash so tests can check they are not
			// uploaded.
			return WriteArchiveFile(name, $"<GandalfAlerts><ServiceTag>{serviceTag}</ServiceTag><AgentId>AGENT-7</AgentId><ActiveNicMacHash>MAC-7</ActiveNicMacHash><Alert><Guid>{guid}</Guid><Time>2026-12-01T10:00:00</Time></Alert></GandalfAlerts>");
		}

		/// <summary>
		/// Writes the file beside the archive folder and moves it in whole, so the watcher never
		/// sees it half written.
		/// </summary>
		protected static string WriteArchiveFile(string name, string content)
		{
			// Archive + "." + name is a path beside the folder, not inside it: for a_Alerts_1.xml,
			// the file is first written as Archive.a_Alerts_1.xml.
			string written = Archive + "." + name;
			File.WriteAllText(written, content);
			File.Move(written, Path.Combine(Archive, name));
			Thread.Sleep(20);
			return name;
		}

		/// <summary>
		/// Waits up to 15 seconds for <paramref name="condition" />.
		/// </summary>
		protected static bool WaitFor(Func<bool> condition)
		{
			// SpinUntil returns false when 15 seconds pass, so the calling assertion fails instead
			// of hanging.
			return SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(15));
		}

		protected string[] Received(string text)
		{
			// Matches by substring across every record received so far, including any posted
			// before the current step.
			return Service.Records.Where(r => r.Contains(text)).ToArray();
		}

		public void Dispose()
		{
			// Stops the plug-in before closing the listener, so no upload is left waiting on a
			// closed service.
			Plugin.OnStopPlugin();
			Service.Dispose();
		}
	}
}
