using System;

namespace Torritix.Genoa.Agent.Plugin.Analytics
{
	/// <summary>
	/// Reads, changes and saves the Analytics plugin's plugin.data.<br />
	/// </summary>
	public interface IAnalyticsDataUtility
	{
		/// <summary>
		/// Returns the value that <paramref name="reader" /> takes from the cached data.
		/// </summary>
		TResult ReadPluginData<TResult>(Func<AnalyticsPluginData, TResult> reader);

		/// <summary>
		/// Applies <paramref name="update" /> to the cached data.
		/// </summary>
		void UpdatePluginData(Action<AnalyticsPluginData> update);

		/// <summary>
		/// Writes the cached data to plugin.data.
		/// </summary>
		void SecureSavePluginCache();
	}
}
