/*
 * Wraps an XML string in a disposable holder. Dispose clears the reference and suppresses
 * finalization, so XmlString reads null from then on.
 */
using System;

#nullable enable

namespace Torritix.Genoa.Agent.Plugin.Analytics
{
	public sealed class AnalyticsXmlData : IDisposable
	{
		public string? XmlString { get; private set; }

		public AnalyticsXmlData(in string xml)
		{
			XmlString = xml;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#region Private Methods

		private void Dispose(bool disposing)
		{
			XmlString = null;
		}
		#endregion
	}
}
