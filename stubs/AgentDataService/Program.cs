// Stand-in for the agent-data service: an HttpListener on the URL prefix given on the command line
// that takes AgentDataPost bodies, prints each batch and answers 200, or 400 to a body it cannot read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.Json;

namespace AgentDataService
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/agentdata/";
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(prefix);
			listener.Start();
			Console.WriteLine($"Agent-data service stand-in listening on {prefix}");
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				using (StreamReader reader = new StreamReader(context.Request.InputStream))
				{
					context.Response.StatusCode = TryPrintBatch(reader.ReadToEnd()) ? 200 : 400;
				}
				context.Response.Close();
			}
		}

		/// <summary>
		/// Prints the batch id and each record's XML of every item in the post; false when the body
		/// is not an AgentDataPost's JSON.
		/// </summary>
		private static bool TryPrintBatch(string body)
		{
			try
			{
				using JsonDocument post = JsonDocument.Parse(body);
				foreach (JsonElement item in post.RootElement.GetProperty("DataList").EnumerateArray())
				{
					using JsonDocument batch = JsonDocument.Parse(item.GetProperty("EventData").GetString());
					JsonElement[] entries = [.. batch.RootElement.EnumerateArray()];
					Console.WriteLine($"Batch {entries[0].GetProperty("UniqueId").GetProperty("Id")}: {entries.Length - 1} record(s)");
					for (int i = 1; i < entries.Length; i++)
					{
						Console.WriteLine(entries[i].GetProperty("XmlString").GetString());
					}
				}
				return true;
			}
			catch (Exception e) when (e is JsonException || e is InvalidOperationException || e is KeyNotFoundException || e is IndexOutOfRangeException || e is ArgumentNullException)
			{
				Console.WriteLine($"Refused a body it cannot read: {e.Message}");
				return false;
			}
		}
	}
}
