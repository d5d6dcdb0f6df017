/*
 * Checks the daily heartbeat record, what happens to the queues on suspend, resume and restart,
 * and the upload flags a policy writes. Events reach the plug-in through Agent.RaiseEvent with the
 * event GUIDs the agent class exposes. State is read back from plugin.data, from the saved queue
 * files, and from the files RegistryWrapper.ValueFile names for registry values. One test reaches
 * the private _analyticsDataUtility field by reflection to move the last heartbeat time back,
 * which ties it to that field name.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using Torritix.Client.Framework;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Genoa.Agent.Plugin.Analytics;
using Torritix.Genoa.Agent.Plugin.Common.DDV;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;
using Torritix.Genoa.Agent.Plugin.Common.Utilities.Wrapper;
using Xunit;

namespace Analytics.Tests
{
	/// <summary>
	/// The heartbeat, suspend and resume, restart and the upload flags in the registry.
	/// </summary>
	public sealed class HeartbeatAndPowerTests : PluginTestBase
	{
		/// <summary>
		/// Key holding the SendDailyData and SendHighPriorityAlerts values read by the last test.
		/// </summary>
		private const string UploadConfiguration = @"SOFTWARE\TORRITIX\Torritix.DataVault.DataCollector.SubAgent\UploadConfiguration";
		/// <summary>
		/// Folder for saved queues: it should hold AlertsQueue.json and SummariesQueue.json after a
		/// suspend and be empty after a resume.
		/// </summary>
		private static readonly string QueueFolder = Path.Combine(StandInStorage.Root, "Queues");

		private void Unlock()
		{
			// A session unlock is one of the events that lead to a heartbeat check.
			Agent.RaiseEvent(StandInAgent.SessionChangeEventGuid, new SessionChangeEventArgs { Description = { Reason = SessionChangeEventType.SessionUnlock } });
		}

		private void Power(PowerBroadcastStatusChange status)
		{
			Agent.RaiseEvent(StandInAgent.PowerBroadcastEventGuid, new PowerBroadcastEventArgs { Status = status });
		}

		/// <summary>
		/// Heartbeat records are found by the heartbeat alert GUID inside their XML.
		/// </summary>
		private string[] Heartbeats => Received(GandalfAlerts.HeartbeatAlertGuid);

		[Fact]
		public void Heartbeat_OnceADayAtPolicyOrUnlock()
		{
			Apply(Policy(1));
			Assert.True(WaitFor(() => Heartbeats.Length == 1));
			Assert.Contains(Environment.MachineName, Heartbeats[0]);
			// The saved LastHeartbeatGenerated is what keeps later checks on the same day from
			// sending again.
			Assert.NotNull((DateTime?)PluginData["LastHeartbeatGenerated"]);

			// A new policy and an unlock within the same day must not add a second heartbeat.
			Apply(Policy(2));
			Unlock();
			Thread.Sleep(2000);
			Assert.Single(Heartbeats);

			// A day passes.
			IAnalyticsDataUtility data = (IAnalyticsDataUtility)typeof(AnalyticsPlugin).GetField("_analyticsDataUtility", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Plugin);
			// 25 hours back is more than a day, so the next unlock sends a second heartbeat.
			data.UpdatePluginData(cache => cache.LastHeartbeatGenerated = DateTime.Now.AddHours(-25));
			Unlock();
			Assert.True(WaitFor(() => Heartbeats.Length == 2));
		}

		[Fact]
		public void Heartbeat_TimerFiresWhenTheDaySinceTheLastIsUp()
		{
			Plugin.OnStopPlugin();
			// The saved last heartbeat is three seconds short of 24 hours ago, so the timer should
			// fire about three seconds after the policy rather than at once.
			File.WriteAllText(PluginDataFile, new JObject { ["LastHeartbeatGenerated"] = DateTime.Now.AddHours(-24).AddSeconds(3) }.ToString());
			Start();

			Apply(Policy(1));
			Thread.Sleep(1500);
			Assert.Empty(Heartbeats);
			Assert.True(WaitFor(() => Heartbeats.Length == 1));
		}

		[Fact]
		public void SuspendSavesTheQueuesAndResumeTakesThemBackOnce()
		{
			// Failing uploads keep HELD in the queue until the suspend.
			Service.StatusCode = HttpStatusCode.InternalServerError;
			Apply(Policy(1));
			WriteAlert("a_Alerts_1.xml", serviceTag: "HELD");
			Thread.Sleep(500);

			// The queue files and the saved creation time are checked straight after the event, so
			// the suspend must save them before RaiseEvent returns.
			Power(PowerBroadcastStatusChange.SUSPEND);
			Assert.True(File.Exists(Path.Combine(QueueFolder, "AlertsQueue.json")));
			Assert.True(File.Exists(Path.Combine(QueueFolder, "SummariesQueue.json")));
			Assert.Contains("HELD", File.ReadAllText(Path.Combine(QueueFolder, "AlertsQueue.json")));
			Assert.NotNull((DateTime?)PluginData["LastFileProcessedCreationTime"]);

			// Resume reads the saved queues back and deletes the files; HELD then arrives once,
			// and the heartbeat is not sent again.
			Power(PowerBroadcastStatusChange.RESUMESUSPEND);
			Assert.Empty(Directory.GetFiles(QueueFolder));
			Service.StatusCode = HttpStatusCode.OK;
			Assert.True(WaitFor(() => Received("HELD").Length == 1));
			Thread.Sleep(1500);
			Assert.Single(Received("HELD"));
			Assert.Single(Heartbeats);
		}

		[Fact]
		public void Restart_SendsWhatWasQueuedAtStop()
		{
			// The failing service keeps the policy's heartbeat undelivered when the plug-in stops.
			Service.StatusCode = HttpStatusCode.InternalServerError;
			Apply(Policy(1));
			Assert.True(WaitFor(() => Service.Posts >= 1));
			Plugin.OnStopPlugin();

			Service.StatusCode = HttpStatusCode.OK;
			Start();
			Apply(Policy(2));

			// The saved heartbeat time blocks a new heartbeat within the day, so the one that
			// arrives is the record queued before the stop.
			Assert.True(WaitFor(() => Heartbeats.Length == 1));
		}

		[Fact]
		public void UploadFlags_AreWrittenByAnEnabledPolicyOnly()
		{
			// ValueFile names the file holding a registry value's data, which the assertions read
			// as text.
			string sendDailyData = RegistryWrapper.ValueFile("HKEY_LOCAL_MACHINE", UploadConfiguration, "SendDailyData");
			string sendHighPriorityAlerts = RegistryWrapper.ValueFile("HKEY_LOCAL_MACHINE", UploadConfiguration, "SendHighPriorityAlerts");

			// true is written as "1" and a null flag as "0".
			Apply(Policy(1, body => body["DTPAstraTransmission"] = new JObject { ["SendDailyData"] = true, ["SendHighPriorityAlerts"] = null }));
			Assert.Equal("1", File.ReadAllText(sendDailyData));
			Assert.Equal("0", File.ReadAllText(sendHighPriorityAlerts));

			// A disabled policy leaves the flags as they were.
			Apply(Policy(2, body =>
			{
				body["Enabled"] = false;
				body["DTPAstraTransmission"] = new JObject { ["SendDailyData"] = false };
			}));
			Assert.Equal("1", File.ReadAllText(sendDailyData));

			// An enabled policy without DTPAstraTransmission removes both values.
			Apply(Policy(3));
			Assert.False(File.Exists(sendDailyData));
			Assert.False(File.Exists(sendHighPriorityAlerts));
		}
	}
}
