// Stand-in for the common plug-in library's table of plug-in identities.
namespace Torritix.Genoa.Agent.Plugin.Common
{
	/// <summary>
	/// The GUID and API version of each plug-in.
	/// </summary>
	public static class PluginLookup
	{
		public static class Analytics
		{
			public const string Guid = "{33F004E3-CCA8-4D94-AC56-D3E7C988AE0B}";
			public const string ApiVersion = "1.0";
		}
	}
}
