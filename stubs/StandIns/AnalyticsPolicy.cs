// Stand-in for the common plug-in library's Analytics policy model and its validation.
using System;
using Newtonsoft.Json;
using Torritix.Client.Framework.Common;
using Torritix.Genoa.Agent.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;

namespace Torritix.Genoa.Agent.Plugin.Common.Policy.Analytics
{
	/// <summary>
	/// The body of a version 2.1 Analytics policy.
	/// </summary>
	public sealed class AnalyticsPolicy_V2_1
	{
		public bool Enabled { get; set; }
		public bool IncludeOtherXml { get; set; }
		public string[] AlertGuids { get; set; }
		public GenoaQueueSettings AlertsQueue { get; set; }
		public GenoaQueueSettings SummariesQueue { get; set; }
		public DTPAstraTransmission DTPAstraTransmission { get; set; }
	}

	/// <summary>
	/// The upload flags that the policy writes to the registry.
	/// </summary>
	public sealed class DTPAstraTransmission
	{
		public bool? SendDailyData { get; set; }
		public bool? SendHighPriorityAlerts { get; set; }
	}

	/// <summary>
	/// Reads a plug-in policy into the current Analytics policy form, or refuses it.
	/// </summary>
	public sealed class AnalyticsPolicyManagement
	{
		private const string _currentVersion = "2.1";
		private readonly ILog _log;

		private AnalyticsPolicyManagement(ILog log)
		{
			_log = log;
		}

		public static AnalyticsPolicyManagement GetInstance(ILog log)
		{
			return new AnalyticsPolicyManagement(log);
		}

		/// <summary>
		/// The policy body as AnalyticsPolicy_V2_1, or null when its version is not 2.1, its body
		/// is not that JSON, or it is enabled with a queue that lacks an Api or whose LowWatermark
		/// exceeds its HighWatermark.
		/// </summary>
		public AnalyticsPolicy_V2_1 ValidateAndMigrate(PluginPolicy pluginPolicy)
		{
			const string methodName = nameof(ValidateAndMigrate);
			if (pluginPolicy?.PolicyVersion != _currentVersion)
			{
				_log?.Error($"{methodName}: Unsupported policy version '{pluginPolicy?.PolicyVersion}'.");
				return null;
			}
			AnalyticsPolicy_V2_1 policy;
			try
			{
				policy = JsonConvert.DeserializeObject<AnalyticsPolicy_V2_1>(pluginPolicy.Policy ?? string.Empty);
			}
			catch (JsonException e)
			{
				_log?.Error($"{methodName}: Policy body is not valid: {e.Message}");
				return null;
			}
			if (policy == null)
			{
				_log?.Error($"{methodName}: Policy body is empty.");
				return null;
			}
			if (policy.Enabled && !(IsValidQueue(policy.AlertsQueue) && IsValidQueue(policy.SummariesQueue)))
			{
				_log?.Error($"{methodName}: A queue lacks an Api or its LowWatermark exceeds its HighWatermark.");
				return null;
			}
			return policy;
		}

		private static bool IsValidQueue(GenoaQueueSettings settings)
		{
			return !string.IsNullOrWhiteSpace(settings?.Api)
				&& settings.Watermark != null
				&& settings.Watermark.LowWatermark <= settings.Watermark.HighWatermark;
		}
	}
}
