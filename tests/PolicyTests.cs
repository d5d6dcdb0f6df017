/*
 * Checks the plug-in's info before any policy, which policies IsValid and OnSetPolicies accept,
 * how PolicyIteration gates a new policy, and what stopping undoes. State is read through
 * GetAgentPluginInfo().PluginState and the applied iteration through plugin.data.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Torritix.Client.Framework;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Interfaces;
using Xunit;

namespace Analytics.Tests
{
	/// <summary>
	/// Start, info, policy and stop.
	/// </summary>
	public sealed class PolicyTests : PluginTestBase
	{
		[Fact]
		public void Start_ReportsNoPolicyAndItsInfo()
		{
			AgentPluginInfo info = Plugin.GetAgentPluginInfo();

			Assert.Equal("Analytics Plugin", info.PluginName);
			Assert.Equal("{33F004E3-CCA8-4D94-AC56-D3E7C988AE0B}", info.PluginGuid);
			Assert.Equal("1.0.0.0", info.PluginVersion);
			Assert.Equal("1.0", info.PluginApiVersion);
			// No Policy is reported right after the start done by the base constructor.
			Assert.Equal("No Policy", info.PluginState);
		}

		[Fact]
		public void Policy_IsAppliedOnceForEachHigherIteration()
		{
			Apply(Policy(5));
			Assert.Equal("Active", State);
			Assert.Equal(5, (long)PluginData["PolicyIteration"]);

			// The same iteration 5 with Enabled false is ignored, so the state stays Active.
			Apply(Policy(5, body => body["Enabled"] = false));
			Assert.Equal("Active", State);

			// Only a higher iteration is applied, and its number replaces the saved one.
			Apply(Policy(6, body => body["Enabled"] = false));
			Assert.Equal("Disabled", State);
			Assert.Equal(6, (long)PluginData["PolicyIteration"]);
		}

		[Theory]
		[InlineData("version")]
		[InlineData("json")]
		[InlineData("api")]
		[InlineData("watermark")]
		public void Policy_ThatIsNotValidIsRefused(string fault)
		{
			// Each case breaks one thing: version 2.0 instead of 2.1, a body that is not JSON, a
			// null Api, or a LowWatermark of 101 above the HighWatermark of 100.
			PluginPolicy policy = fault switch
			{
				"version" => Policy(1, version: "2.0"),
				"json" => new PluginPolicy { PolicyVersion = "2.1", PolicyIteration = 1, Policy = "not json" },
				"api" => Policy(1, body => body["AlertsQueue"]["Api"] = null),
				_ => Policy(1, body => body["SummariesQueue"]["Watermark"]["LowWatermark"] = 101),
			};

			Assert.False(Plugin.IsValid(policy));
			// Calling OnSetPolicies anyway must still leave no policy applied.
			Plugin.OnSetPolicies(policy, false);
			Assert.Equal("No Policy", State);
		}

		[Fact]
		public void Stop_RaisesPluginStoppedUnregistersAndSavesPluginData()
		{
			bool stopped = false;
			Plugin.PluginStopped += (sender, e) => stopped = true;
			// The started plug-in has registered exactly one session-change handler.
			Assert.Equal(1, Agent.HandlerCount(StandInAgent.SessionChangeEventGuid));

			Plugin.OnStopPlugin();

			Assert.True(stopped);
			Assert.Equal("Stopped", State);
			Assert.Equal(0, Agent.HandlerCount(StandInAgent.SessionChangeEventGuid));
			Assert.Equal(0, Agent.HandlerCount(StandInAgent.PowerBroadcastEventGuid));
			// Stopping writes plugin.data even though no policy was applied.
			Assert.True(File.Exists(PluginDataFile));
		}
	}
}
