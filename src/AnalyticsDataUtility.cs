/*
 * Ties the shared plugin.data handling in BasePluginDataUtility to AnalyticsPluginData. The class
 * only supplies a cache identifier string and passes the agent and log through to the base
 * constructor.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;

namespace Torritix.Genoa.Agent.Plugin.Analytics
{
	/// <summary>
	/// Manage plugin.data file for Analytics plugin.<br />
	/// </summary>
	public sealed class AnalyticsDataUtility : BasePluginDataUtility<AnalyticsPluginData>, IAnalyticsDataUtility
	{
		protected override string PluginCacheIdentifier => "Analytics Plugin";

		public AnalyticsDataUtility(IAgent p_agent, ILog p_log) : base(p_agent, p_log)
		{
		}
	}
}
