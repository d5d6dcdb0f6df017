// Stand-in for the common plug-in library's upload queue: records, batches and the worker that
// trims, batches and uploads them, and saves them across suspend and restarts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;

namespace Torritix.Genoa.Agent.Plugin.Common.DataModels
{
	/// <summary>
	/// One queued item and how often its upload was refused.
	/// </summary>
	public sealed class GenoaRecord : IDisposable
	{
		public Guid Guid { get; set; } = Guid.NewGuid();
		public DateTime CreatedTimeStamp { get; set; } = DateTime.Now;
		public object Payload { get; set; }
		public short FailedAttempts { get; set; }

		public bool IsFailedAttemptExhausted(short maxFailedAttempts)
		{
			return FailedAttempts >= maxFailedAttempts;
		}

		public void addFailedAttempt()
		{
			FailedAttempts++;
		}

		public void Dispose()
		{
			(Payload as IDisposable)?.Dispose();
			Payload = null;
		}
	}

	/// <summary>
	/// Above HighWatermark records a queue is trimmed to LowWatermark.
	/// </summary>
	public sealed class Watermark
	{
		public int HighWatermark { get; set; }
		public int LowWatermark { get; set; }
	}

	/// <summary>
	/// A queue's settings from the policy.
	/// </summary>
	public sealed class GenoaQueueSettings
	{
		public string Api { get; set; }
		public Watermark Watermark { get; set; }
		public int MemoryThresholdInBytes { get; set; }
		public int IntervalInSeconds { get; set; }
	}

	/// <summary>
	/// One upload batch: what is sent, the records in it and the records to drop.
	/// </summary>
	public sealed class GenoaAggregatedPayload
	{
		public List<object> Payload { get; set; }
		public List<GenoaRecord> AggregatedRecords { get; } = new List<GenoaRecord>();
		public List<GenoaRecord> BadRecords { get; } = new List<GenoaRecord>();
	}

	public sealed class UniqueId
	{
		public Guid Id { get; set; }
		public int Version { get; set; }
	}

	/// <summary>
	/// The batch identifier that leads a payload.
	/// </summary>
	public sealed class PayloadData
	{
		public UniqueId UniqueId { get; }

		public PayloadData(UniqueId uniqueId)
		{
			UniqueId = uniqueId;
		}
	}
}

namespace Torritix.Genoa.Agent.Plugin.Common.Extensions
{
	public static class GenoaAggregatedPayloadExtensions
	{
		/// <summary>
		/// A line for the log that says what the batch holds.
		/// </summary>
		public static string GenerateDescription(this GenoaAggregatedPayload payload, string prefix)
		{
			return $"{prefix} {payload.AggregatedRecords.Count} record(s) to send, {payload.BadRecords.Count} record(s) dropped.";
		}
	}
}

namespace Torritix.Genoa.Agent.Plugin.Common.GenoaQueue
{
	public interface IGenoaQueue
	{
		void StartThread(GenoaQueueSettings settings, Func<List<GenoaRecord>, Watermark, bool> trimDataCallback, Func<List<GenoaRecord>, int, GenoaAggregatedPayload> generatePayloadCallback, Func<string, GenoaAggregatedPayload, bool> handlePayloadCallback);
		void StopThread(bool save);
		void Enqueue(GenoaRecord record, bool generateHeartbeat = false);
		void SaveDataToDisk();
		void LoadDataAndDeleteFromDisk();
	}

	/// <summary>
	/// Holds records and, while its worker runs, uploads them in batches every interval.
	/// </summary>
	public sealed class GenoaQueue : IGenoaQueue
	{
		private readonly object _sync = new object();
		private readonly List<GenoaRecord> _records = new List<GenoaRecord>();
		private readonly AutoResetEvent _wake = new AutoResetEvent(false);
		private readonly ILog _log;
		private readonly string _name;
		private CancellationTokenSource _stop;
		private Thread _worker;

		/// <summary>
		/// Takes back what an earlier stop or suspend saved.
		/// </summary>
		public GenoaQueue(IAgent agent, ILog log, string name)
		{
			_log = log;
			_name = name;
			LoadDataAndDeleteFromDisk();
		}

		private string QueueFile => Path.Combine(StandInStorage.Root, "Queues", _name + ".json");

		public void StartThread(GenoaQueueSettings settings, Func<List<GenoaRecord>, Watermark, bool> trimDataCallback, Func<List<GenoaRecord>, int, GenoaAggregatedPayload> generatePayloadCallback, Func<string, GenoaAggregatedPayload, bool> handlePayloadCallback)
		{
			CancellationTokenSource stop = _stop = new CancellationTokenSource();
			_worker = new Thread(() =>
			{
				while (WaitHandle.WaitAny(new[] { stop.Token.WaitHandle, _wake }, TimeSpan.FromSeconds(settings.IntervalInSeconds)) != 0)
				{
					try
					{
						Upload(settings, trimDataCallback, generatePayloadCallback, handlePayloadCallback);
					}
					catch (Exception e)
					{
						_log?.Error($"{_name}: Upload failed: {e.Message}");
					}
				}
			}) { IsBackground = true, Name = _name };
			_worker.Start();
		}

		public void StopThread(bool save)
		{
			_stop?.Cancel();
			_worker?.Join();
			_stop = null;
			_worker = null;
			if (save)
			{
				SaveDataToDisk();
			}
		}

		public void Enqueue(GenoaRecord record, bool generateHeartbeat = false)
		{
			lock (_sync)
			{
				_records.Add(record);
			}
			if (generateHeartbeat)
			{
				_wake.Set();
			}
		}

		public void SaveDataToDisk()
		{
			lock (_sync)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(QueueFile));
				File.WriteAllText(QueueFile, JsonConvert.SerializeObject(_records));
			}
		}

		public void LoadDataAndDeleteFromDisk()
		{
			lock (_sync)
			{
				if (!File.Exists(QueueFile))
				{
					return;
				}
				List<GenoaRecord> saved = JsonConvert.DeserializeObject<List<GenoaRecord>>(File.ReadAllText(QueueFile)) ?? new List<GenoaRecord>();
				_records.AddRange(saved.Where(s => _records.All(r => r.Guid != s.Guid)));
				File.Delete(QueueFile);
			}
		}

		/// <summary>
		/// One round: trim above the high watermark, build a batch, drop its bad records, send it and
		/// remove what the service took.
		/// </summary>
		private void Upload(GenoaQueueSettings settings, Func<List<GenoaRecord>, Watermark, bool> trimDataCallback, Func<List<GenoaRecord>, int, GenoaAggregatedPayload> generatePayloadCallback, Func<string, GenoaAggregatedPayload, bool> handlePayloadCallback)
		{
			GenoaAggregatedPayload payload;
			lock (_sync)
			{
				if (_records.Count > settings.Watermark.HighWatermark)
				{
					trimDataCallback(_records, settings.Watermark);
				}
				if (_records.Count == 0)
				{
					return;
				}
				payload = generatePayloadCallback(_records, settings.MemoryThresholdInBytes);
				Remove(payload.BadRecords);
			}
			if (payload.AggregatedRecords.Count > 0 && handlePayloadCallback(settings.Api, payload))
			{
				lock (_sync)
				{
					Remove(payload.AggregatedRecords);
				}
			}
		}

		private void Remove(List<GenoaRecord> records)
		{
			foreach (GenoaRecord record in records)
			{
				_records.Remove(record);
				record.Dispose();
			}
		}
	}
}
