// Stand-in for the common plug-in library's registry wrapper. There is no registry here: each value
// is kept as a small text file named after its key path and value name, below the stand-ins' folder.
using System.IO;
using Torritix.Client.Framework.Common;

namespace Torritix.Genoa.Agent.Plugin.Common.Utilities.Wrapper
{
	public interface IRegistryWrapper
	{
		void SetRegKeyInt(string path, string name, int value, ILog log);
		void DeleteValue(string path, string name, bool throwOnMissingValue);
	}

	/// <summary>
	/// One registry hive, kept as the folder Registry/{hive}/{key path}/{value name}.
	/// </summary>
	public sealed class RegistryWrapper : IRegistryWrapper
	{
		private readonly string _hive;

		public static IRegistryWrapper LocalMachine { get; } = new RegistryWrapper("HKEY_LOCAL_MACHINE");

		private RegistryWrapper(string hive)
		{
			_hive = hive;
		}

		/// <summary>
		/// The file that holds a value.
		/// </summary>
		public static string ValueFile(string hive, string path, string name)
		{
			return Path.Combine(StandInStorage.Root, "Registry", hive, path.Replace('\\', Path.DirectorySeparatorChar), name);
		}

		public void SetRegKeyInt(string path, string name, int value, ILog log)
		{
			string file = ValueFile(_hive, path, name);
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllText(file, value.ToString());
			log?.Debug($"{nameof(SetRegKeyInt)}: {_hive}\\{path}\\{name} = {value}");
		}

		public void DeleteValue(string path, string name, bool throwOnMissingValue)
		{
			string file = ValueFile(_hive, path, name);
			if (File.Exists(file))
			{
				File.Delete(file);
			}
			else if (throwOnMissingValue)
			{
				throw new FileNotFoundException($"No registry value {name} under {path}.", file);
			}
		}
	}
}
