// Stand-in for the common plug-in library's plugin.data utility, and the one folder where the
// stand-ins keep their files.
using System;
using System.IO;
using Newtonsoft.Json;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Genoa.Agent.Plugin.Common.Utilities
{
	/// <summary>
	/// Plugin data that remembers the last policy iteration applied.
	/// </summary>
	public interface IPolicyReceiverPluginData
	{
		long PolicyIteration { get; set; }
	}

	/// <summary>
	/// The folder below CommonApplicationData that holds every file the stand-ins keep.
	/// </summary>
	public static class StandInStorage
	{
		public static string Root { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorritixGenoaStandIns");
	}

	/// <summary>
	/// Holds a plug-in's data, loads it from its plugin.data (JSON) when built and saves it whole.
	/// </summary>
	public abstract class BasePluginDataUtility<T> where T : class, new()
	{
		private readonly object _sync = new object();
		private readonly ILog _log;
		private readonly T _data;

		/// <summary>
		/// Names the plug-in's folder under the stand-ins' root.
		/// </summary>
		protected abstract string PluginCacheIdentifier { get; }

		/// <summary>
		/// The plugin.data file of this plug-in.
		/// </summary>
		private string PluginDataFile => Path.Combine(StandInStorage.Root, PluginCacheIdentifier, "plugin.data");

		protected BasePluginDataUtility(IAgent agent, ILog log)
		{
			const string methodName = nameof(BasePluginDataUtility<T>);
			_log = log;
			try
			{
				_data = File.Exists(PluginDataFile) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(PluginDataFile)) : null;
			}
			catch (Exception e) when (e is IOException || e is JsonException)
			{
				_log?.Error($"{methodName}: Failed to read {PluginDataFile}: {e.Message}");
			}
			_data = _data ?? new T();
		}

		public TResult ReadPluginData<TResult>(Func<T, TResult> reader)
		{
			lock (_sync)
			{
				return reader(_data);
			}
		}

		public void UpdatePluginData(Action<T> update)
		{
			lock (_sync)
			{
				update(_data);
			}
		}

		public void SecureSavePluginCache()
		{
			lock (_sync)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(PluginDataFile));
				File.WriteAllText(PluginDataFile, JsonConvert.SerializeObject(_data, Formatting.Indented));
			}
		}
	}
}
