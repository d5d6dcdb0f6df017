// Stand-in for the common plug-in library's data vault (DDV) XML models, their schema lookup and
// their sanitization.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using Torritix.Client.Framework.Common;
using Torritix.Genoa.Agent.Plugin.Common.Utilities.Telemetry;

namespace Torritix.Genoa.Agent.Plugin.Common.Utilities.Telemetry
{
	/// <summary>
	/// The identifying elements that are taken out of a document before it leaves the machine.
	/// </summary>
	[Flags]
	public enum SanitizationTargets
	{
		None = 0,
		AgentId = 1,
		ActiveNicMacHash = 2,
	}
}

namespace Torritix.Genoa.Agent.Plugin.Common.Interfaces
{
	public interface ISchemaValidator
	{
		void LookUpSchema(string name, string version, ref XmlSchema schema);
	}
}

namespace Torritix.Genoa.Agent.Plugin.Common.Utilities
{
	using Torritix.Genoa.Agent.Plugin.Common.Interfaces;

	/// <summary>
	/// Finds the XSDs shipped in the Schemas folder beside the program, by name and version.
	/// </summary>
	public sealed class SchemaValidator : ISchemaValidator
	{
		/// <summary>
		/// Loads Schemas/{name}_{version}.xsd into <paramref name="schema" />; leaves it null when
		/// there is none.
		/// </summary>
		public void LookUpSchema(string name, string version, ref XmlSchema schema)
		{
			string path = Path.Combine(AppContext.BaseDirectory, "Schemas", $"{name}_{version}.xsd");
			if (!File.Exists(path))
			{
				return;
			}
			using (XmlReader reader = XmlReader.Create(path))
			{
				schema = XmlSchema.Read(reader, null);
			}
		}
	}
}

namespace Torritix.Genoa.Agent.Plugin.Common.DDV
{
	/// <summary>
	/// Reads a data vault document that its schema accepts, and writes it back sanitized.
	/// </summary>
	public abstract class DdvXmlBase<T> where T : DdvXmlBase<T>
	{
		private static readonly XmlSerializer _serializer = new XmlSerializer(typeof(T));

		/// <summary>
		/// False when the XML is empty, is not well formed, or the schema does not accept it.
		/// </summary>
		public static bool TryParse(string xml, XmlSchema schema, out T result)
		{
			result = null;
			if (string.IsNullOrWhiteSpace(xml) || schema == null)
			{
				return false;
			}
			try
			{
				bool valid = true;
				XmlReaderSettings settings = new XmlReaderSettings { ValidationType = ValidationType.Schema };
				settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
				settings.Schemas.Add(schema);
				settings.ValidationEventHandler += (sender, e) => valid = false;
				XDocument document;
				using (XmlReader reader = XmlReader.Create(new StringReader(xml), settings))
				{
					document = XDocument.Load(reader);
				}
				if (valid)
				{
					using (XmlReader reader = document.CreateReader())
					{
						result = (T)_serializer.Deserialize(reader);
					}
				}
				return valid;
			}
			catch (Exception e) when (e is XmlException || e is XmlSchemaException || e is InvalidOperationException)
			{
				return false;
			}
		}

		/// <summary>
		/// The document as XML, without the elements that <paramref name="targets" /> name.
		/// </summary>
		public string Serialize(SanitizationTargets targets)
		{
			XDocument document = new XDocument();
			using (XmlWriter writer = document.CreateWriter())
			{
				_serializer.Serialize(writer, this, new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty }));
			}
			foreach (SanitizationTargets target in Enum.GetValues<SanitizationTargets>().Where(t => t != SanitizationTargets.None && targets.HasFlag(t)))
			{
				document.Descendants(target.ToString()).Remove();
			}
			return document.ToString();
		}
	}

	/// <summary>
	/// One alert of an alert file.
	/// </summary>
	public sealed class GandalfAlert
	{
		public string Guid { get; set; }
		public DateTime Time { get; set; }
	}

	/// <summary>
	/// The root of a data vault alert file.
	/// </summary>
	[XmlRoot(nameof(GandalfAlerts))]
	public sealed class GandalfAlerts : DdvXmlBase<GandalfAlerts>
	{
		/// <summary>
		/// The alert GUID of a heartbeat.
		/// </summary>
		public const string HeartbeatAlertGuid = "{8E5B3C1D-7A2F-4B6E-9C0D-1F2A3B4C5D6E}";

		public string ServiceTag { get; set; }
		public string AgentId { get; set; }
		public string ActiveNicMacHash { get; set; }

		[XmlElement("Alert")]
		public List<GandalfAlert> Alerts { get; set; } = new List<GandalfAlert>();

		/// <summary>
		/// An alert document from this machine with one heartbeat alert, or null.
		/// </summary>
		public static string GenerateHeartbeatXml(ILog log)
		{
			const string methodName = nameof(GenerateHeartbeatXml);
			try
			{
				GandalfAlerts heartbeat = new GandalfAlerts { ServiceTag = Environment.MachineName };
				heartbeat.Alerts.Add(new GandalfAlert { Guid = HeartbeatAlertGuid, Time = DateTime.Now });
				return heartbeat.Serialize(SanitizationTargets.None);
			}
			catch (Exception e)
			{
				log?.Error($"{methodName}: Failed to write heartbeat: {e.Message}");
				return null;
			}
		}
	}

	/// <summary>
	/// The root of a data vault summary file.
	/// </summary>
	[XmlRoot(nameof(DCSA_Summary_Log))]
	public sealed class DCSA_Summary_Log : DdvXmlBase<DCSA_Summary_Log>
	{
		public string ServiceTag { get; set; }
		public string AgentId { get; set; }
		public string ActiveNicMacHash { get; set; }

		[XmlElement("Entry")]
		public List<string> Entries { get; set; } = new List<string>();
	}
}
