/*
 * Drives the plug-in end to end against the loopback TestService: each test writes files into the
 * archive folder and applies a policy. It then polls Received or Service.Records until the
 * expected XML arrives, or sleeps before asserting that something is absent. The collect tests
 * check which archive files reach the service, both before and after a policy and across a
 * restart. The upload tests check the byte threshold, watermarks, retries and disabling. Every
 * policy here uploads every second, so the 1.5 to 2.5 second sleeps leave at least one more upload
 * round before an absence is asserted.
 */
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Analytics.Tests
{
	/// <summary>
	/// Archive files into the queues, and the queues to the service.
	/// </summary>
	public sealed class CollectAndUploadTests : PluginTestBase
	{
		/// <summary>
		/// A summary record whose tag and AgentId can be searched for in what the service receives.
		/// </summary>
		private const string SummaryXml = "<DCSA_Summary_Log><ServiceTag>SUMMARY</ServiceTag><AgentId>AGENT-7</AgentId><Entry>e1</Entry></DCSA_Summary_Log>";

		[Fact]
		public void Collect_MissedFilesAtPolicyThenNewFilesThroughTheWatcher()
		{
			WriteAlert("a_Alerts_1.xml", serviceTag: "MISSED");
			WriteArchiveFile("summary_1.xml", SummaryXml);

			Apply(Policy(1));
			// Both files existed before any policy, so their arrival shows that files already in
			// the archive are read when the policy is applied.
			Assert.True(WaitFor(() => Received("MISSED").Length == 1 && Received("SUMMARY").Length == 1));
			// No posted record may still hold the AgentId or ActiveNicMacHash values that every
			// written file carries.
			Assert.DoesNotContain(Service.Records, r => r.Contains("AGENT-7") || r.Contains("MAC-7"));

			// Written after the policy, so only the folder watcher can pick this one up.
			WriteAlert("b_Alerts_2.xml", serviceTag: "WATCHED");
			Assert.True(WaitFor(() => Received("WATCHED").Length == 1));
		}

		[Fact]
		public void Collect_KeepsOutWhatThePolicyOrTheSchemasRefuse()
		{
			// Its GUID is not AlertGuid, the only one listed in the policy's AlertGuids.
			WriteAlert("other_Alerts_1.xml", guid: "{00000000-0000-0000-0000-000000000001}", serviceTag: "OTHERGUID");
			WriteArchiveFile("empty_Alerts_2.xml", string.Empty);
			WriteArchiveFile("unknown_Alerts_3.xml", "<Unknown><ServiceTag>UNKNOWN</ServiceTag></Unknown>");
			WriteArchiveFile("summary_4.xml", SummaryXml);
			WriteAlert("good_Alerts_5.xml", serviceTag: "GOOD");

			// With IncludeOtherXml false, the summary file written above is expected to stay out
			// as well.
			Apply(Policy(1, body => body["IncludeOtherXml"] = false));

			// GOOD is the control: once it has arrived, collection has run, so the absences
			// asserted below are not just early timing.
			Assert.True(WaitFor(() => Received("GOOD").Length == 1));
			// Unlike the other alert names, this one has no _Alerts_ part, and the test expects it
			// never to be uploaded.
			WriteAlert("late.xml", serviceTag: "UNWATCHED");
			Thread.Sleep(2500);
			Assert.Empty(Received("UNWATCHED"));
			Assert.Empty(Received("OTHERGUID"));
			Assert.Empty(Received("UNKNOWN"));
			Assert.Empty(Received("SUMMARY"));
		}

		[Fact]
		public void Collect_ReadsNoFileTwiceAfterARestart()
		{
			WriteAlert("a_Alerts_1.xml", serviceTag: "ONCE");
			Apply(Policy(1));
			Assert.True(WaitFor(() => Received("ONCE").Length == 1));

			// A new plug-in starts on the same storage; iteration 2 is used because a policy whose
			// iteration is not higher than the saved one is not applied.
			Plugin.OnStopPlugin();
			Start();
			Apply(Policy(2));
			Thread.Sleep(2500);

			// The file is still in the archive, so a second copy would mean it was read again
			// after the restart.
			Assert.Single(Received("ONCE"));
		}

		[Fact]
		public void Upload_SendsTheNewestRecordsWithinTheThresholdOnceAndDropsOversizedOnes()
		{
			WriteAlert("a_Alerts_1.xml", serviceTag: "TAG1");
			WriteAlert("b_Alerts_2.xml", serviceTag: "TAG2");
			// A ServiceTag of over 400 characters makes this record alone larger than the 450-byte
			// threshold set below.
			WriteAlert("c_Alerts_3.xml", serviceTag: "BIG" + new string('x', 400));
			WriteAlert("d_Alerts_4.xml", serviceTag: "TAG4");

			Apply(Policy(1, body => body["AlertsQueue"]["MemoryThresholdInBytes"] = 450));

			Assert.True(WaitFor(() => Received("TAG1").Length == 1 && Received("TAG2").Length == 1));
			Thread.Sleep(1500);
			// Four records in all: one each of TAG1, TAG2 and TAG4, plus one other record, with
			// TAG4 pinned as the second received.
			Assert.Equal(4, Service.Records.Length);
			Assert.Contains("TAG4", Service.Records[1]);
			Assert.Empty(Received("BIG"));
			// Posts counts requests, so two or more shows the records did not all go in one post.
			Assert.True(Service.Posts >= 2);
		}

		[Fact]
		public void Upload_TrimsAQueueAboveItsHighWatermarkToTheNewest()
		{
			for (int i = 1; i <= 4; i++)
			{
				WriteAlert($"{i}_Alerts_{i}.xml", serviceTag: $"TAG{i}");
			}

			// High watermark 3 and low watermark 2, with four alerts queued.
			Apply(Policy(1, body => body["AlertsQueue"]["Watermark"] = JObject.FromObject(new { HighWatermark = 3, LowWatermark = 2 })));

			Assert.True(WaitFor(() => Received("TAG4").Length == 1));
			Thread.Sleep(1500);
			// Only two records reach the service, and TAG4 is among them, so the older ones were
			// dropped.
			Assert.Equal(2, Service.Records.Length);
		}

		[Fact]
		public void Upload_KeepsRecordsOnFailuresButDropsThemAfterThreeBadRequests()
		{
			// No archive files are written yet; the 500 answers keep whatever the plug-in queues
			// after the policy failing.
			Service.StatusCode = HttpStatusCode.InternalServerError;
			Apply(Policy(1));
			// Four or more failed posts show retries, and switching to OK then lets exactly one
			// record through.
			Assert.True(WaitFor(() => Service.Posts >= 4));
			Service.StatusCode = HttpStatusCode.OK;
			Assert.True(WaitFor(() => Service.Records.Length == 1));

			// BadRequest is handled apart from 500: the test expects exactly three more posts and
			// then none, even after OK returns.
			Service.StatusCode = HttpStatusCode.BadRequest;
			int posts = Service.Posts;
			WriteAlert("a_Alerts_1.xml", serviceTag: "REFUSED");
			Assert.True(WaitFor(() => Service.Posts == posts + 3));
			Service.StatusCode = HttpStatusCode.OK;
			Thread.Sleep(2500);

			Assert.Equal(posts + 3, Service.Posts);
			Assert.Empty(Received("REFUSED"));
		}

		[Fact]
		public void Upload_StopsWithADisabledPolicyAndRestartsWithANewOne()
		{
			Service.StatusCode = HttpStatusCode.InternalServerError;
			Apply(Policy(1));
			Assert.True(WaitFor(() => Service.Posts >= 1));

			// The disabling policy arrives while the one record is still failing, and nothing may
			// be delivered after it.
			Apply(Policy(2, body => body["Enabled"] = false));
			Service.StatusCode = HttpStatusCode.OK;
			Thread.Sleep(2500);
			Assert.Empty(Service.Records);

			// A newer enabled iteration starts uploads again and delivers the held record.
			Apply(Policy(3));
			Assert.True(WaitFor(() => Service.Records.Length == 1));
		}
	}
}
