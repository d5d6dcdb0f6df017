using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Genoa.Agent.Interfaces;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.DDV;
using Torritix.Genoa.Agent.Plugin.Common.Extensions;
using Torritix.Genoa.Agent.Plugin.Common.GenoaQueue;
using Torritix.Genoa.Agent.Plugin.Common.GenoaRestProvider;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Policy.Analytics;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;
using Torritix.Genoa.Agent.Plugin.Common.Utilities.Telemetry;
using Torritix.Genoa.Agent.Plugin.Common.Utilities.Wrapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Xml.Schema;

namespace Torritix.Genoa.Agent.Plugin.Analytics
{
    [Plugin("{33F004E3-CCA8-4D94-AC56-D3E7C988AE0B}", "Analytics Plugin", Version = "1.0")]
    public sealed class AnalyticsPlugin : IAgentPlugin, IReceivesPolicy
    {
        /// <summary>
        /// Limit passed to IsFailedAttemptExhausted in GenerateQueuePayload; HandleQueuePayload
        /// adds one failed attempt to each batched record on a BadRequest reply, and once the limit
        /// is reported reached the record goes to BadRecords instead of into a batch.
        /// </summary>
        private const short _maxFailedAttemptAllowedBeforeDropping = 3;

        /// <summary>
        /// Read once in the constructor from the executing assembly's file version and reported by
        /// GetAgentPluginInfo.
        /// </summary>
        private readonly string _pluginFileVersion;
        private readonly ISchemaValidator _schemaValidator;
        /// <summary>
        /// Filled through ref by LookUpSchema in the constructor; ProcessFileAsync logs an error
        /// and skips every file while either schema is null.
        /// </summary>
        private XmlSchema _summarySchema;
        private XmlSchema _alertSchema;
        private IAnalyticsDataUtility _analyticsDataUtility;
        /// <summary>
        /// Last policy handed to OnSetPolicies; assigned under _syncObject and set back to null
        /// after ProcessPolicyAsync returns.
        /// </summary>
        private PluginPolicy _newPluginPolicy;
        /// <summary>
        /// Force flag from OnSetPolicies; when true, ProcessPolicyAsync applies a policy even if
        /// its iteration is not newer than the saved one.
        /// </summary>
        private bool _forceApplyPolicies;
        /// <summary>
        /// Validated and migrated policy in force; null until the first successful
        /// ProcessPolicyAsync, then read by file processing, queue setup, watcher setup and the
        /// registry update.
        /// </summary>
        private AnalyticsPolicy_V2_1 _analyticsPolicy;
        /// <summary>
        /// Written only through SetManagerState; ProcessPolicyAsync and OnSessionChangeEvent read
        /// it to decide whether to act, and GetAgentPluginInfo reports it.
        /// </summary>
        private ManagerState _managerState;

        private readonly IAgent _agent;
        private readonly ILog _log;

        /// <summary>
        /// Alerts and heartbeats go to _alertsQueue, summary files to _summariesQueue; both are
        /// created in OnStartPlugin and restarted by each applied policy.
        /// </summary>
        private IGenoaQueue _alertsQueue;
        private IGenoaQueue _summariesQueue;
        private IGenoaRestProvider _restProvider;
        /// <summary>
        /// Replaced by SetupFileWatcher and torn down by DecommissionFileWatcher, both under
        /// _syncObject, so at most one watcher raises OnFileCreated at a time.
        /// </summary>
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Repeating timer that calls GenerateHeartbeat; created, replaced and disposed only while
        /// _heartbeatSync is held.
        /// </summary>
        private System.Timers.Timer _heartbeatTimer;
        /// <summary>
        /// Created once and cancelled in OnStopPlugin; its token goes to policy and file
        /// processing, so after a stop those calls end at their first cancellation check.
        /// </summary>
        private readonly CancellationTokenSource _tokenSource;
        /// <summary>
        /// Local machine registry access, used only by UpdateDTPTransmissionRegistry.
        /// </summary>
        private readonly IRegistryWrapper registryHelperWrapper;

        /// <summary>
        /// Key and value names that UpdateDTPTransmissionRegistry sets to 1 or 0, or deletes,
        /// according to the policy's transmission section.
        /// </summary>
        private const string RegPathDTPTransmission = @"SOFTWARE\TORRITIX\Torritix.DataVault.DataCollector.SubAgent\UploadConfiguration";
        private const string RegValueSendDailyData = "SendDailyData";
        private const string RegValueSendHighPriorityAlerts = "SendHighPriorityAlerts";
        /// <summary>
        /// Full heartbeat period; GenerateHeartbeat also subtracts the time since the last
        /// heartbeat from it to schedule a shorter wait after a restart or resume.
        /// </summary>
        private const int _heartbeatSleepInterval = 86400 * 1000; // 24 hours in milliseconds
        public string FileCache { get; set; }

        public string FilePath { get; set; }
        /// <summary>
        /// Archive folder under the common application data folder; the missed-file scan and the
        /// watcher both read files from here.
        /// </summary>
        private string DdvFilePath { get; set; }
        public event EventHandler PluginStarted;

        public event EventHandler PluginStopped;

        /// <summary>
        /// SetManagerState logs a resource message for each state, and GetManagerStateString maps
        /// each state to the text shown in the plugin info.
        /// </summary>
        public enum ManagerState
        {
            Stopped = 0,
            Starting = 1,
            Active = 2,
            NoAgentDataHandlerPlugin = 3,
            NoPolicy = 4,
            Disabled = 5,
        }

        /// <summary>
        /// Loads both XML schemas, fixes the archive path and registry hive, reads the plugin file
        /// version and registers the two agent event handlers. A failure while reading the file
        /// version is logged and rethrown, so construction fails in that case.
        /// </summary>
        public AnalyticsPlugin(IAgent agent)
        {
            _agent = agent;
            _log = agent.CreateLogger("ANALYTIC", _agent.GetType());
            _schemaValidator = new SchemaValidator();
            // If either lookup leaves its field null, ProcessFileAsync rejects every file with a
            // logged error.
            _schemaValidator.LookUpSchema("AnalyticsDDVAlert", "2.0", ref _alertSchema);
            _schemaValidator.LookUpSchema("AnalyticsDDVSummary", "3.0", ref _summarySchema);
            DdvFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix\\TorritixDataVault\\Archive");
            registryHelperWrapper = RegistryWrapper.LocalMachine;
            _tokenSource = new CancellationTokenSource();
            try
            {
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                _pluginFileVersion = fileVersionInfo.FileVersion;
            }
            catch (Exception exp)
            {
                _log?.Error($"{nameof(AnalyticsPlugin)}: Exception: {exp.Message}");
                _log?.Trace($"{nameof(AnalyticsPlugin)}: Stack Trace: {exp.StackTrace}");
                throw;
            }
            // Subscribes OnSessionChangeEvent and OnPowerBroadcastEvent by event id; OnStopPlugin
            // unregisters the same ids with the same handlers.
            _agent.RegisterForEvent("{B1F1608F-D309-4190-BDC0-80EBF85FD4BD}", OnSessionChangeEvent);
            _agent.RegisterForEvent("{0C8444C4-22DF-4C24-86DE-0198B828DEEF}", OnPowerBroadcastEvent);
        }

        /// <summary>
        /// _syncObject guards manager state, the current policy, the file watcher and heartbeat
        /// generation; _heartbeatSync guards only the timer. GenerateHeartbeat takes them in the
        /// order _syncObject, then _heartbeatSync.
        /// </summary>
        private readonly object _syncObject = new object();
        private readonly object _heartbeatSync = new object();

        /// <summary>
        /// Builds the queues, REST provider and cache utility, then waits in NoPolicy for
        /// OnSetPolicies; nothing is watched or uploaded until a policy is applied. A failure is
        /// logged and swallowed, which leaves the state at Starting and PluginStarted unraised.
        /// </summary>
        public void OnStartPlugin()
        {
            SetManagerState(ManagerState.Starting);
            try
            {
                _alertsQueue = new GenoaQueue(_agent, _log, "AlertsQueue");
                _summariesQueue = new GenoaQueue(_agent, _log, "SummariesQueue");
                _restProvider = new GenoaRestProvider(_agent, _log);
                _analyticsDataUtility = new AnalyticsDataUtility(_agent, _log);

                // Moves to NoPolicy only if the state is still Starting, so a state set by another
                // call in the meantime is not overwritten.
                if (_managerState == ManagerState.Starting)
                {
                    SetManagerState(ManagerState.NoPolicy);
                }

                this.PluginStarted?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                _log?.Error("OnStartPlugin: Failed during plugin start. Exception: " + e.Message);  
                _log?.Trace("OnStartPlugin: Stack Trace: " + e.StackTrace);
            }
        }

        /// <summary>
        /// On suspend, writes both queues and the plugin cache to disk; on resume, reloads both
        /// queues and deletes their disk copies. Any other status is only logged at debug level.
        /// </summary>
        private void OnPowerBroadcastEvent(object sender, EventManagerArgs e)
        {
            const string methodName = nameof(OnPowerBroadcastEvent);
            PowerBroadcastEventArgs powerBroadcastEventArgs = e as PowerBroadcastEventArgs;
            if (powerBroadcastEventArgs == null)
            {
                _log.Error($"{methodName}: args is not valid");
                return;
            }
            _log.Debug($"{methodName}: Status = {powerBroadcastEventArgs.Status}");
            switch (powerBroadcastEventArgs.Status)
            {
                case PowerBroadcastStatusChange.SUSPEND:
                    _log.Info($"{methodName}: Plugin is entering into suspension. Saving alerts and summary data in cache.");
                    try
                    {
                        this._alertsQueue.SaveDataToDisk();
                        this._summariesQueue.SaveDataToDisk();
                        _analyticsDataUtility.SecureSavePluginCache();
                    }
                    catch (Exception exp)
                    {
                        _log?.Error($"{methodName}: Failed saving plugin cache during suspension. Exception: " + exp.Message);
                        _log?.Trace($"{methodName}: Stack Trace: " + exp.StackTrace);
                    }
                    break;

                case PowerBroadcastStatusChange.RESUMESUSPEND:
                    _log.Info($"{methodName}: Plugin is Resuming. Loading alerts and summary data from cache.");
                    try
                    {
                        // Only the two queues are read back here; the plugin data cache saved on
                        // suspend is not reloaded in this branch.
                        this._alertsQueue.LoadDataAndDeleteFromDisk();
                        this._summariesQueue.LoadDataAndDeleteFromDisk();
                    }
                    catch (Exception exp)
                    {
                        _log?.Error($"{methodName}: Failed load plugin cache on resume. Exception: " + exp.Message);
                        _log?.Trace($"{methodName}: Stack Trace: " + exp.StackTrace);
                    }
                    break;

            }
        }

        /// <summary>
        /// Cancels pending work, disposes the heartbeat timer and the watcher, stops both queue
        /// threads and saves the cache. Unregistering the events and setting Stopped come after the
        /// try block, so they run even when an earlier step throws.
        /// </summary>
        public void OnStopPlugin()
        {
            const string methodName = nameof(OnStopPlugin);

            _log?.Trace($"{methodName}: Stopping plugin.");

            try
            {
                // Cancelling first lets in-flight policy or file processing see the token before
                // the watcher and queues are torn down.
                _tokenSource.Cancel();
                lock (_heartbeatSync)
                {
                    if (_heartbeatTimer != null)
                    {
                        _heartbeatTimer.Dispose();
                        _heartbeatTimer = null;
                    }
                }
                DecommissionFileWatcher();
                _log.Info($"{methodName}: Saving alerts and summary data in cache.");
                _alertsQueue.StopThread(true);
                _summariesQueue.StopThread(true);
                _analyticsDataUtility.SecureSavePluginCache();
                this.PluginStopped?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                _log?.Error($"{methodName}: Failed during plugin stop. Exception: " + e.Message);
                _log?.Trace($"{methodName}: Stack Trace: " + e.StackTrace);
            }

            _agent.UnregisterForEvent("{B1F1608F-D309-4190-BDC0-80EBF85FD4BD}", OnSessionChangeEvent);
            _agent.UnregisterForEvent("{0C8444C4-22DF-4C24-86DE-0198B828DEEF}", OnPowerBroadcastEvent);

            SetManagerState(ManagerState.Stopped);
        }

        /// <summary>
        /// Fills the info under _syncObject so the state string comes from one consistent read of
        /// _managerState; enabled and enforced are always reported as true.
        /// </summary>
        public AgentPluginInfo GetAgentPluginInfo()
        {
            AgentPluginInfo info = new AgentPluginInfo();

            lock (_syncObject)
            {
                info.PluginName = "Analytics Plugin";
                info.PluginGuid = PluginLookup.Analytics.Guid;
                info.PluginVersion = _pluginFileVersion;
                info.PluginApiVersion = PluginLookup.Analytics.ApiVersion;
                info.PluginState = GetManagerStateString(_managerState);
                info.PluginEnabled = true;
                info.PoliciesEnforced = true;
            }
            return info;
        }

        /// <summary>
        /// A null policy moves the plugin to NoPolicy, and a non-PluginPolicy object is ignored
        /// with an error. Any other policy is applied synchronously by blocking on
        /// ProcessPolicyAsync, so this call returns only after catch-up file processing and watcher
        /// setup finish.
        /// </summary>
        public void OnSetPolicies(object newPolicies, bool forceApply)
        {
            if (newPolicies == null)
            {
                _log?.Error("OnSetPolicies: New policy is null");

                SetManagerState(ManagerState.NoPolicy);

            }
            else
            {
                PluginPolicy newPluginPolicy = newPolicies as PluginPolicy;
                if (newPluginPolicy == null)
                {
                    _log?.Error("OnSetPolicies: New policy is the wrong type.");
                    return;
                }

                lock (_syncObject)
                {
                    _newPluginPolicy = newPluginPolicy;
                    _forceApplyPolicies = forceApply;
                }

                _log?.Info("OnSetPolicies: New policy set.");

                try
                {
                    // ConfigureAwait(false) keeps the awaited continuations off the caller's
                    // synchronization context, so blocking on the result here does not wait on
                    // that context.
                    ProcessPolicyAsync(_newPluginPolicy, _tokenSource.Token).ConfigureAwait(false).GetAwaiter().GetResult();
                    // ProcessPolicyAsync catches and logs its own exceptions, so this line
                    // normally runs after every attempt, whether or not the policy was applied.
                    _newPluginPolicy = null;
                }
                catch (OperationCanceledException oce) when (oce.CancellationToken == _tokenSource.Token)
                {
                    _log?.Trace("OnSetPolicies: Application of policy canceled.");
                }
                catch (Exception e)
                {
                    _log?.Error("OnSetPolicies: Failed to process policy: " + e.Message);
                    _log?.Trace("OnSetPolicies: Stack Trace: " + e.StackTrace);
                }
            }
        }

        /// <summary>
        /// A policy counts as valid exactly when the same ValidateAndMigrate used by
        /// ProcessPolicyAsync returns a migrated policy; no plugin state changes.
        /// </summary>
        public bool IsValid(PluginPolicy policy)
        {
            return AnalyticsPolicyManagement.GetInstance(_log).ValidateAndMigrate(policy) != null;
        }

        /// <summary>
        /// Only a session unlock while Active triggers a heartbeat. GenerateHeartbeat still skips
        /// if one was made less than 24 hours ago, so frequent unlocks enqueue at most one
        /// heartbeat per day.
        /// </summary>
        private void OnSessionChangeEvent(object sender, EventManagerArgs eventManagerArgs)
        {
            const string methodName = nameof(OnSessionChangeEvent);
            SessionChangeEventArgs sessionChangeEventArgs = eventManagerArgs as SessionChangeEventArgs;

            if (sessionChangeEventArgs == null)
            {
                _log?.Warning($"{methodName}: args is null");
            }
            else if (_managerState != ManagerState.Active)
            {
                _log?.Info($"{methodName}: Skipping processing events, plugin is inactive.");
            }
            else
            {
                if (sessionChangeEventArgs.Description.Reason == SessionChangeEventType.SessionUnlock)
                {
                    _log?.Trace($"{methodName} Detected User Session Unlock, generating heartbeat");
                    this.GenerateHeartbeat();
                }
            }
        }

        /// <summary>
        /// Catches up on archive files created after the stored LastFileProcessedCreationTime. The
        /// order matters because ProcessFileAsync skips any file that is not newer than the stored
        /// time and advances that time as it goes, so processing out of order would drop the older
        /// files. With no stored time, DateTime.MinValue makes every file in the folder eligible.
        /// </summary>
        private async Task ProcessMissedFilesAsync(CancellationToken cancellationToken)
        {
            const string methodName = nameof(ProcessMissedFilesAsync);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(DdvFilePath))
                {
                    _log?.Error($"{methodName}: DdvFilePath path is empty.");
                    return;
                }
                DirectoryInfo directoryInfo = new DirectoryInfo(path: DdvFilePath);
                if (!directoryInfo.Exists)
                {
                    _log?.Warning($"{methodName}: {DdvFilePath} path does not exist.");
                    return;
                }

                DateTime lastFileProcessedCreationTime = _analyticsDataUtility
                    .ReadPluginData(cache => cache.LastFileProcessedCreationTime) ?? DateTime.MinValue;

                _log?.Info($"{methodName}: Checking missed files created after {lastFileProcessedCreationTime:MM/dd/yyyy HH:mm:ss}");
                // Process files in chronological order of file creation
                FileInfo[] filesToBeProcessed = directoryInfo
                    .GetFiles()
                    .Where(p => p.CreationTime > lastFileProcessedCreationTime)
                    .OrderBy(p => p.CreationTime)
                    .ToArray();
                // Unlike the watcher, the scan does not narrow to alert file names when
                // IncludeOtherXml is off; ProcessFileAsync then rejects non-alert content on its
                // own.
                foreach (FileInfo fi in filesToBeProcessed)
                {
                    if (string.Equals(fi.Extension, ".xml", StringComparison.OrdinalIgnoreCase))
                    {
                        // Files are awaited one at a time, so each file's creation time is stored
                        // before the next, newer file is checked against it.
                        await ProcessFileAsync(fi.FullName, cancellationToken);
                    }
                }

            }
            catch (OperationCanceledException oce) when (oce.CancellationToken == cancellationToken)
            {
                _log?.Trace($"{methodName}: File processing canceled.");
            }
            catch (UnauthorizedAccessException)
            {
                _log?.Error($"{methodName}: Access to {DdvFilePath} is denied, won't be able to process files.");
            }
            catch (Exception e)
            {
                _log?.Error($"{methodName}: Failed to process missed file: {e.Message}");
                _log?.Trace($"{methodName}: Stack Trace: {e.StackTrace}");
            }
        }

        /// <summary>
        /// Replaces any existing watcher with one on DdvFilePath that raises OnFileCreated for new
        /// file names. With IncludeOtherXml off, the filter admits only .xml names containing
        /// _Alerts_, matching the fact that summaries are then not queued.
        /// </summary>
        private void SetupFileWatcher()
        {
            const string methodName = nameof(SetupFileWatcher);
            try
            {
                lock (_syncObject)
                {
                    // Called inside the lock; DecommissionFileWatcher takes the same lock again,
                    // which Monitor allows on the same thread.
                    DecommissionFileWatcher();
                    string filters = _analyticsPolicy.IncludeOtherXml ? "*.xml" : "*_Alerts_*.xml";
                    _log?.Info($"{methodName}: Path = '{DdvFilePath}', Filter = '{filters}'");
                    // Only file-name changes are watched and only Created is handled, so a file
                    // rewritten in place after creation is not processed again.
                    _watcher = new FileSystemWatcher() { Path = DdvFilePath, NotifyFilter = NotifyFilters.FileName, Filter = filters };
                    _watcher.Created += OnFileCreated;
                    _watcher.EnableRaisingEvents = true;
                }
                _log?.Info($"{methodName}: Success.");
            }
            catch (FileNotFoundException) // Path Moved or deleted
            {
                _log?.Error($"{methodName}: Failed to create file watcher because path is not accessible.");
            }
            catch (Exception e)
            {
                _log?.Error($"{methodName}: Failed to create file watcher: {e.Message}");
                _log?.Trace($"{methodName}: Stack Trace: {e.StackTrace}");
            }
        }

        [SuppressMessage("Blocker Code Smell", "S2139:Exceptions should be either logged or rethrown but not both", Justification = "Not required")]
        private void DecommissionFileWatcher()
        {
            _log?.Info($"{nameof(DecommissionFileWatcher)}: Decommissioning the active file watcher...");
            lock (_syncObject)
            {
                if (_watcher != null)
                {
                    _watcher.EnableRaisingEvents = false;
                    _watcher.Created -= OnFileCreated;
                    _watcher.Dispose();
                    _watcher = null;
                }
            }
        }

        // Define the event handlers. 
        private async void OnFileCreated(Object source, FileSystemEventArgs e)
        {
            // async void is required by the event signature, so every exception is caught in this
            // method; one that escaped would not reach any caller.
            const string methodName = nameof(OnFileCreated);
            try
            {
                _log?.Info(message: $"{methodName}: Saw file being created at: {e.FullPath}");
                await ProcessFileAsync(e.FullPath, _tokenSource.Token);
            }
            catch (OperationCanceledException oce) when (oce.CancellationToken == _tokenSource.Token)
            {
                _log?.Trace($"AnalyticsPlugin-{methodName}: Processing XML data canceled.");
            }
            catch (Exception exp)
            {
                _log?.Error($"{methodName}: Exception occurred while processing the file: {exp.Message}");
                _log?.Trace($"{methodName}: Stack Trace: {exp.StackTrace}");
            }
        }

        /// <summary>
        /// Reads one archive XML file and tries it as an alert file, then as a summary file if
        /// IncludeOtherXml is on, and enqueues the serialization with agent id and active NIC MAC
        /// hash selected for sanitization. An IOException leads to up to three tries, 5 seconds
        /// apart. Once a FileInfo exists, the method finishes by storing the file's creation time,
        /// even after exhausted retries or a logged exception; only the early returns leave the
        /// stored time unchanged.
        /// </summary>
        public async Task ProcessFileAsync(string filepath, CancellationToken cancellationToken)
        {
            const string methodName = nameof(ProcessFileAsync);
            FileInfo fileInfo = null;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!string.Equals(Path.GetExtension(filepath), ".xml", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                string filename = Path.GetFileName(filepath);
                _log?.Info($"{methodName}: Processing file: {filename}");

                // attempt counts IOExceptions, and retry turns false after a pass without one.
                // With the loop condition attempt > 0 && attempt < 3, a clean first pass ends the
                // loop at once, while failures raise attempt to 1, 2 and then 3, where the loop
                // stops after three tries.
                int attempt = 0;
                bool retry = true;
                if (_alertSchema == null)
                {
                    _log?.Error($"{methodName}: Alert schema is null.");
                    return;
                }
                if (_summarySchema == null)
                {
                    _log?.Error($"{methodName}: Summary schema is null.");
                    return;
                }
                do
                {
                    try
                    {
                        // Rebuilt on each pass so the length and creation time are current on a
                        // retry.
                        fileInfo = new FileInfo(filepath);
                        var preprocessingState = new
                        {
                            Filename = fileInfo.Name,
                            FileInfo_Length = fileInfo.Length,
                            FileInfo_CreationTime = fileInfo.CreationTime,
                            LocalData_LastFileProcessedCreationTime = _analyticsDataUtility
                                .ReadPluginData(cache => cache.LastFileProcessedCreationTime),
                        };
                        _log?.Debug($"{methodName}: Pre-processing details: {JsonConvert.SerializeObject(preprocessingState, Formatting.Indented)}");

                        // Use FileInfo instead of reading in the entire file
                        if (fileInfo.CreationTime <= (_analyticsDataUtility.ReadPluginData(cache => cache.LastFileProcessedCreationTime) ?? DateTime.MinValue))
                        {
                            _log?.Verbose($"{methodName}: File was created earlier than the last processed file. Skipping processing.");
                            return;
                        }
                        // Empty files and files over 2 MiB are skipped, but they still fall
                        // through and record their creation time, so they are not looked at again.
                        // For example, 3,000,000 bytes gives about 2.86 and is skipped, while
                        // exactly 2,097,152 bytes gives 2.0, which is not greater than 2, so that
                        // file is processed.
                        if (fileInfo.Length == 0)
                        {
                            _log?.Verbose($"{methodName}: File is empty. Skipping processing.");
                        }
                        else if (fileInfo.Length / 1024f / 1024f > 2f)
                        {
                            _log?.Verbose($"{methodName}: File exceeds size limit. Skipping processing.");
                        }
                        else
                        {
                            // Alert and summary serialization both use these two sanitization
                            // targets.
                            SanitizationTargets sanitizationTargets = SanitizationTargets.AgentId
                                | SanitizationTargets.ActiveNicMacHash;
                            string sanitizedXml = null;

                            // The whole file is read into memory; the 2 MiB check above bounds its
                            // size.
                            string xml = File.ReadAllText(filepath);
                            if (DdvXmlBase<GandalfAlerts>.TryParse(xml, _alertSchema, out GandalfAlerts gandalfAlerts))
                            {
                                // With no alert GUIDs in the policy, alert files end by return, so
                                // their creation time is not stored.
                                if ((_analyticsPolicy.AlertGuids == null) || (_analyticsPolicy.AlertGuids.Length == 0))
                                {
                                    _log?.Warning($"{methodName}: No alert guids from policy to check for. Skipping processing.");
                                    return;
                                }
                                // break, unlike return, leaves the loop normally and so still
                                // records this file's creation time.
                                if (string.IsNullOrWhiteSpace(gandalfAlerts.ServiceTag))
                                {
                                    _log?.Warning($"{methodName}: Null or empty service tag. Skipping processing.");
                                    break;
                                }

                                sanitizedXml = gandalfAlerts.Serialize(sanitizationTargets);
                                // Matches when any policy GUID appears anywhere in the sanitized
                                // XML text as a case-sensitive substring.
                                if (!_analyticsPolicy.AlertGuids.Any(sanitizedXml.Contains))
                                {
                                    _log?.Warning($"{methodName}: File does not contain one of the alert guids from policy. Skipping processing.");
                                    return;
                                }
                                // The queued text is the sanitized serialization, not the raw file
                                // contents.
                                _alertsQueue.Enqueue(new GenoaRecord() { Payload = new AnalyticsXmlData(in sanitizedXml) });
                                _log?.Info($"{methodName}: Successfully enqueued alert file contents.");
                            }
                            else if (this._analyticsPolicy.IncludeOtherXml && DCSA_Summary_Log.TryParse(xml, _summarySchema, out DCSA_Summary_Log summaryLog))
                            {
                                // The summary parse is reached only when the alert parse fails and
                                // IncludeOtherXml is on; an empty serialization ends the loop
                                // through break.
                                sanitizedXml = summaryLog.Serialize(sanitizationTargets);
                                if (string.IsNullOrWhiteSpace(sanitizedXml))
                                {
                                    _log?.Error($"{methodName}: Summary File does not parse against a valid or expected schema. Skipping processing.");
                                    break;
                                }
                                _summariesQueue.Enqueue(new GenoaRecord() { Payload = new AnalyticsXmlData(in sanitizedXml) });
                                _log?.Info($"{methodName}: Successfully enqueued summary file contents.");
                            }

                            // sanitizedXml is still null when neither parse succeeded, for example
                            // for a summary file while IncludeOtherXml is off; the break still
                            // marks the file as processed.
                            if (string.IsNullOrWhiteSpace(sanitizedXml))
                            {
                                _log?.Error($"{methodName}: File does not parse against a valid or expected schema. Skipping processing.");
                                break;
                            }
                        }
                        #region check and implement retries
                        // Any pass that gets here without an IOException ends the loop, including
                        // the empty and oversized cases.
                        retry = false;
                    }
                    catch (IOException exp)
                    {
                        _log?.Error($"{methodName}: Failed to process file: {exp.Message} attempts: {attempt} retry:{retry}");

                        _log?.Error($"{exp}");
                        // The delay observes the token, so stopping the plugin during the 5 second
                        // wait ends processing in the canceled catch below.
                        attempt++;
                        await Task.Delay(5000, cancellationToken);
                    }

                } while ((retry) && (attempt > 0 && attempt < 3));
                #endregion
            }
            catch (OperationCanceledException oce) when (oce.CancellationToken == cancellationToken)
            {
                _log?.Trace($"{methodName}: File processing canceled");
            }
            catch (Exception e)
            {
                _log?.Error($"{methodName}: Failed to process file: " + e.Message);
                _log?.Trace($"{methodName}: Stack Trace: " + e.StackTrace);
            }
            // Runs after the loop or after a caught exception, but not after any return above; if
            // fileInfo is still null, UpdateLastProcessedCreationTime does nothing.
            UpdateLastProcessedCreationTime(fileInfo?.CreationTime);
        }

        #region UpdateHelpers
        /// <summary>
        /// Stores the time and saves the cache at once, so the value survives a restart and
        /// ProcessMissedFilesAsync starts after it. The stored value is replaced outright, not
        /// compared with the existing one.
        /// </summary>
        private void UpdateLastProcessedCreationTime(DateTime? creationTime)
        {
            if (!creationTime.HasValue)
            {
                return;
            }

            _analyticsDataUtility.UpdatePluginData(cache => cache.LastFileProcessedCreationTime = creationTime);
            _analyticsDataUtility.SecureSavePluginCache();
        }

        #endregion UpdateHelpers

        #region PluginStateHelpers

        /// <summary>
        /// Does nothing when the state is unchanged. Otherwise it logs the state's message, stores
        /// the state and notifies the agent under _syncObject; callers that already hold the lock,
        /// such as ProcessPolicyAsync, re-enter it on the same thread.
        /// </summary>
        private void SetManagerState(ManagerState state)
        {
            lock (_syncObject)
            {
                if (_managerState == state)
                {
                    return;
                }

                switch (state)
                {
                    case ManagerState.Active:
                        {
                            _log?.Info(Resources.logMsgManagerStateActive);
                            break;
                        }
                    case ManagerState.Starting:
                        {
                            _log?.Info(Resources.logMsgManagerStateStarting);
                            break;
                        }
                    case ManagerState.Stopped:
                        {
                            _log?.Info(Resources.logMsgManagerStateStopped);
                            break;
                        }
                    case ManagerState.NoAgentDataHandlerPlugin:
                        {
                            _log?.Info(Resources.logMsgNoAgentDataHandlerPlugin);
                            break;
                        }
                    case ManagerState.NoPolicy:
                        {
                            _log?.Info(Resources.logMsgManagerStateNoPolicy);
                            break;
                        }
                    case ManagerState.Disabled:
                        {
                            _log?.Info(Resources.logMsgManagerStateDisabled);
                            break;
                        }
                }

                _managerState = state;
                // The field is set before the agent is notified, so the notification follows the
                // new state.
                _agent.NotifyPluginStateChanged();
            }
        }

        /// <summary>
        /// Maps each state to its display string; any value outside the enum falls through to
        /// ManagerStateUnknown.
        /// </summary>
        private static string GetManagerStateString(ManagerState state)
        {
            switch (state)
            {
                case ManagerState.Active:
                    {
                        return Resources.ManagerStateActive;
                    }
                case ManagerState.Stopped:
                    {
                        return Resources.ManagerStateStopped;
                    }
                case ManagerState.Starting:
                    {
                        return Resources.ManagerStateStarting;
                    }
                case ManagerState.NoAgentDataHandlerPlugin:
                    {
                        return Resources.logMsgNoAgentDataHandlerPlugin;
                    }
                case ManagerState.NoPolicy:
                    {
                        return Resources.ManagerStateNoPolicy;
                    }
                case ManagerState.Disabled:
                    {
                        return Resources.ManagerStateDisabled;
                    }
                default:
                    {
                        return Resources.ManagerStateUnknown;
                    }
            }
        }

        #endregion PluginStateHelpers


        #region PolicyConfigurationHelpers

        /// <summary>
        /// Applies a policy only if its iteration is newer than the saved one, unless the plugin is
        /// in NoPolicy or the force flag is set. For example, a saved iteration of 5 and a received
        /// 5 while Active is skipped, but the same 5 received in NoPolicy, as right after start, is
        /// applied. The iteration is saved only at the end of the enabled or disabled branch, so a
        /// run cut short by cancellation or an exception is applied again when that iteration next
        /// arrives.
        /// </summary>
        public async Task ProcessPolicyAsync(PluginPolicy newPluginPolicy, CancellationToken cancellationToken)
        {
            const string methodName = nameof(ProcessPolicyAsync);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                _log?.Info($"{methodName}: Processing policy PolicyVersion: {newPluginPolicy.PolicyVersion}, PolicyIteration: {newPluginPolicy.PolicyIteration}");

                long savedPolicyIteration = _analyticsDataUtility.ReadPluginData(cache => cache.PolicyIteration);
                if ((newPluginPolicy.PolicyIteration <= savedPolicyIteration) && (_managerState != ManagerState.NoPolicy) && (!_forceApplyPolicies))
                {
                    _log?.Info($"{methodName}: Skipping policy process current PolicyIteration {savedPolicyIteration} received PolicyIteration {newPluginPolicy.PolicyIteration}");
                    return;
                }

                if (string.IsNullOrWhiteSpace(newPluginPolicy.Policy))
                {
                    _log?.Error($"{methodName}: Policy is null or empty unable to process");
                    return;
                }

                _log?.Info($"{methodName}: Processing policy: {newPluginPolicy.Policy}");

                // Returns null for a policy that cannot be validated or migrated; the state and
                // the current policy then stay as they were.
                AnalyticsPolicy_V2_1 policy = AnalyticsPolicyManagement.GetInstance(_log).ValidateAndMigrate(newPluginPolicy);
                if (policy == null)
                {
                    _log?.Error($"{methodName}: Failed to validate/migrate policy, dropping policy.");
                    return;
                }

                // Policy and state are set in one locked step; SetManagerState re-enters the same
                // lock.
                lock (_syncObject)
                {
                    _analyticsPolicy = policy;
                    SetManagerState(_analyticsPolicy.Enabled ? ManagerState.Active : ManagerState.Disabled);
                }

                // Queues are restarted for enabled and disabled policies alike; for a disabled
                // one, ConfigureAndStartGenoaQueue only stops them.
                ConfigureAndStartGenoaQueue();
                if (!_analyticsPolicy.Enabled)
                {
                    // A disabled policy still records its iteration, so the same disabled policy
                    // is not reapplied when it arrives again.
                    DecommissionFileWatcher();
                    _analyticsDataUtility.UpdatePluginData(cache => cache.PolicyIteration = newPluginPolicy.PolicyIteration);
                    _analyticsDataUtility.SecureSavePluginCache();
                    return;
                }

                // Catch-up runs before the watcher starts, so files already in the folder are
                // handled first in creation order, and the watcher then covers files created
                // afterwards.
                await ProcessMissedFilesAsync(cancellationToken);
                SetupFileWatcher();
                UpdateDTPTransmissionRegistry(_analyticsPolicy.DTPAstraTransmission);
                // Skipped if a heartbeat was made within 24 hours, but even then the timer is
                // armed for the remaining time.
                GenerateHeartbeat();

                _analyticsDataUtility.UpdatePluginData(cache => cache.PolicyIteration = newPluginPolicy.PolicyIteration);
                _analyticsDataUtility.SecureSavePluginCache();
            }
            catch (OperationCanceledException oce) when (oce.CancellationToken == cancellationToken)
            {
                _log?.Trace($"{methodName}: Policy processing canceled.");
            }
            catch (Exception exp)
            {
                _log?.Error($"{methodName}: Exception: {exp.Message}");
                _log?.Trace($"{methodName}: Stack Trace: {exp.StackTrace}");
            }
        }

        /// <summary>
        /// Stops both queue workers. For an enabled policy it then starts the alerts worker with
        /// the policy's alert settings and, only with IncludeOtherXml, the summaries worker; both
        /// workers use the same three callbacks.
        /// </summary>
        private void ConfigureAndStartGenoaQueue()
        {
            // Stop Worker Threads, if previously created by the last policy.
            _alertsQueue.StopThread(false);
            _summariesQueue.StopThread(false);

            // For a disabled policy both workers stay stopped until an enabled policy arrives.
            if (!_analyticsPolicy.Enabled)
            {
                return;
            }

            // Create and start a worker thread to upload alerts.
            _alertsQueue.StartThread(
                _analyticsPolicy.AlertsQueue,
                trimDataCallback: TrimQueueData,
                generatePayloadCallback: GenerateQueuePayload,
                handlePayloadCallback: HandleQueuePayload
            );


            // Summary records are enqueued only when IncludeOtherXml is on, so the summaries
            // worker runs under the same condition.
            if (_analyticsPolicy.IncludeOtherXml)
            {
                // Create and start a worker thread to upload summaries.
                _summariesQueue.StartThread(
                    _analyticsPolicy.SummariesQueue,
                    trimDataCallback: TrimQueueData,
                    generatePayloadCallback: GenerateQueuePayload,
                    handlePayloadCallback: HandleQueuePayload
                );
            }
        }

        /// <summary>
        /// Keeps only the newest LowWatermark records by sorting newest first, then cutting and
        /// disposing everything from that index on. For example, 10 records and a low watermark of
        /// 6 remove and dispose the 4 oldest. GetRange and RemoveRange need Count to be at least
        /// LowWatermark or they throw ArgumentException; the method always returns true.
        /// </summary>
        private static bool TrimQueueData(List<GenoaRecord> rawDataList, Watermark queueSize)
        {
            rawDataList.Sort((GenoaRecord x, GenoaRecord y) => { return y.CreatedTimeStamp.CompareTo(x.CreatedTimeStamp); });

            List<GenoaRecord> bulkRemove = rawDataList.GetRange(queueSize.LowWatermark, rawDataList.Count - queueSize.LowWatermark);
            rawDataList.RemoveRange(queueSize.LowWatermark, rawDataList.Count - queueSize.LowWatermark);

            // Dispose of each record before removing it from the collection
            bulkRemove.ForEach(r => r?.Dispose());
            bulkRemove.Clear();
            rawDataList.TrimExcess();
            return true;
        }

        /// <summary>
        /// Builds one batch from a newest-first snapshot. The first payload element is a fresh
        /// PayloadData with a new Guid and version 1, followed by record payloads while their total
        /// size stays within memoryThresholdInBytes. Records past their failed-attempt limit,
        /// records larger than the threshold on their own, and records whose payload cannot be
        /// turned into JSON go to BadRecords.
        /// </summary>
        private GenoaAggregatedPayload GenerateQueuePayload(List<GenoaRecord> rawDataList, int memoryThresholdInBytes)
        {
            const string methodName = nameof(GenerateQueuePayload);
            GenoaAggregatedPayload aggregatedPayload = new GenoaAggregatedPayload();
            // Create a snapshot of the current alerts, reverse chronological order.
            List<GenoaRecord> currentAlerts = new List<GenoaRecord>(rawDataList);
            currentAlerts.Sort((GenoaRecord x, GenoaRecord y) => { return y.CreatedTimeStamp.CompareTo(x.CreatedTimeStamp); });
            int accumulatedSize = 0;
            List<object> aggregatedAlerts = new List<object>() { new PayloadData(new UniqueId() { Id = Guid.NewGuid(), Version = 1 }) };
            foreach (GenoaRecord currentRecord in currentAlerts)
            {
                if (currentRecord.IsFailedAttemptExhausted(_maxFailedAttemptAllowedBeforeDropping))
                {
                    _log?.Error($"{methodName}: dropping record, {currentRecord.Guid} has max {_maxFailedAttemptAllowedBeforeDropping} upload failed attempts exhausted.");
                    aggregatedPayload.BadRecords.Add(currentRecord);
                    continue;
                }
                try
                {
                    // Size is the character count of the payload's compact JSON text.
                    int currentRecordSize = JObject.FromObject(currentRecord.Payload).ToString(Newtonsoft.Json.Formatting.None).Length;
                    // With a threshold of 1000, sizes 400 and 500 are added for a total of 900. A
                    // following 300 would make 1200, so the loop stops there, and that record and
                    // every older one, even smaller ones, wait for a later batch.
                    if (currentRecordSize > memoryThresholdInBytes)
                    {
                        _log?.Error($"{methodName}: dropping record, Single record too large, Size: {currentRecordSize} MemoryThreshold: {memoryThresholdInBytes}");
                        aggregatedPayload.BadRecords.Add(currentRecord);
                    }
                    else if ((currentRecordSize + accumulatedSize) <= memoryThresholdInBytes)
                    {
                        aggregatedPayload.AggregatedRecords.Add(currentRecord);
                        aggregatedAlerts.Add(currentRecord.Payload);
                        accumulatedSize += currentRecordSize;
                    }
                    else
                    {
                        _log?.Trace($"Hit memory threshold at {accumulatedSize}. Attempted to append {currentRecordSize}. MemoryThreshold: {memoryThresholdInBytes}");
                        break;
                    }
                }
                catch (Exception e)
                {
                    _log?.Error($"{methodName}: dropping record, {currentRecord.Guid} has corrupted data, Exception: {e.Message}");
                    _log?.Trace($"{methodName}: Stack Trace: {e.StackTrace}");
                    aggregatedPayload.BadRecords.Add(currentRecord);
                }
            }
            currentAlerts.Clear();
            currentAlerts.TrimExcess();
            // An empty batch still carries the PayloadData header as its only element.
            aggregatedPayload.Payload = aggregatedAlerts;
            return aggregatedPayload;
        }

        /// <summary>
        /// Wraps the batch in one AgentData of type InternalJson and posts it to api. A BadRequest
        /// reply counts one failed attempt against each batched record, which is how
        /// GenerateQueuePayload eventually drops records that keep being rejected. Returns true
        /// only for 200 OK; any other status or a null response gives false.
        /// </summary>
        private bool HandleQueuePayload(string api, GenoaAggregatedPayload aggregatedPayload)
        {
            AgentDataPost agentDataPost = new AgentDataPost(new List<IAgentData>()
            {
                new AgentData()
                {
                    DataType = AgentDataType.InternalJson,
                    EventData = JsonConvert.SerializeObject(aggregatedPayload.Payload),
                    EventId = 1000000,
                    PluginId = "8799",
                    EventTime = DateTime.Now
                }
            });
            _log?.Trace(aggregatedPayload.GenerateDescription("HandlePayloadCallback:"));
            string body = JsonConvert.SerializeObject(agentDataPost);
            IRestResponse restResponse = _restProvider.ExecuteRequest<string>(api, null, Method.POST, null, ref body);
            if (restResponse?.StatusCode == HttpStatusCode.BadRequest)
            {
                // Most likely we sent a malformed payload.
                aggregatedPayload.AggregatedRecords.ForEach(r => r.addFailedAttempt());
            }
            // Clears EventData and the list, dropping this method's references to the serialized
            // payload before it returns; nothing reads agentDataPost afterwards.
            agentDataPost.DataList.ForEach(agentData => agentData.EventData = null);
            agentDataPost.DataList.Clear();
            agentDataPost.DataList.TrimExcess();
            agentDataPost.DataList = null;
            agentDataPost = null;
            return restResponse?.StatusCode == HttpStatusCode.OK;
        }

        #endregion PolicyConfigurationHelpers

        #region HeartbeatHelpers
        /// <summary>
        /// Stops and disposes the timer and nulls the field, or does nothing when no timer exists;
        /// SetHeartbeatTimer calls it while already holding _heartbeatSync, which re-entry allows.
        /// </summary>
        private void ClearHeartbeatTimer()
        {
            const string methodName = nameof(ClearHeartbeatTimer);
            _log?.Trace($"{methodName}: Clearing heartbeat timer...");
            lock (_heartbeatSync)
            {
                if (_heartbeatTimer == null)
                {
                    return;
                }
                _heartbeatTimer.Stop();
                _heartbeatTimer.Dispose();
                _heartbeatTimer = null;
            }
        }

        /// <summary>
        /// Replaces any existing timer with a repeating one that fires after overrideSleepInterval
        /// milliseconds, or after the full 24 hours when the override is zero or negative.
        /// </summary>
        private void SetHeartbeatTimer(double overrideSleepInterval = 0)
        {
            const string methodName = nameof(SetHeartbeatTimer);
            lock (_heartbeatSync)
            {
                if (_heartbeatTimer != null)
                {
                    _log?.Trace($"{methodName} Found existing timer clearing previous timer.");
                    ClearHeartbeatTimer();
                }
                _heartbeatTimer = new System.Timers.Timer(overrideSleepInterval > 0 ? overrideSleepInterval : _heartbeatSleepInterval);
                _heartbeatTimer.Elapsed += HeartbeatTimerCallback;
                // AutoReset keeps the timer repeating, but each GenerateHeartbeat run replaces it
                // anyway, so a shortened interval becomes a full 24 hours after the next heartbeat
                // is generated.
                _heartbeatTimer.AutoReset = true;
                _heartbeatTimer.Enabled = true;
                _log?.Info($"{methodName}" + $" Next heartbeat occurs at {DateTime.Now.AddMilliseconds(overrideSleepInterval > 0 ? overrideSleepInterval : _heartbeatSleepInterval)}");
            }
        }

        /// <summary>
        /// Elapsed runs on a thread-pool thread, so the _syncObject lock in GenerateHeartbeat is
        /// what serializes it with policy processing and session events.
        /// </summary>
        private void HeartbeatTimerCallback(Object sender, ElapsedEventArgs e)
        {
            GenerateHeartbeat();
        }

        /// <summary>
        /// Enqueues a heartbeat alert at most once per 24 hours, using the stored
        /// LastHeartbeatGenerated so the limit holds across restarts. It leaves a timer armed for
        /// the next heartbeat unless building or enqueuing the heartbeat fails.
        /// </summary>
        private void GenerateHeartbeat()
        {
            const string methodName = nameof(GenerateHeartbeat);

            lock (_syncObject)
            {
                try
                {
                    DateTime? lastSavedHeartbeat = this._analyticsDataUtility.ReadPluginData(cache => cache.LastHeartbeatGenerated);
                    if (lastSavedHeartbeat != null)
                    {
                        DateTime lastGeneratedTime = lastSavedHeartbeat.Value;
                        // If the last heartbeat was at 10:00 and it is now 16:00, 6 hours have
                        // passed, so nothing is enqueued. The timer is set to 86,400,000 minus
                        // 21,600,000, that is 64,800,000 ms, and fires at 10:00 the next day.
                        double hoursSinceHeartbeat = (DateTime.Now - lastGeneratedTime).TotalHours;
                        if (hoursSinceHeartbeat < 24)
                        {
                            _log?.Info($"{methodName}: Already generated heartbeat in the last 24 hours on {lastGeneratedTime}.");

                            // So timer is accurate when process starts back up, reset timer to account for resume.
                            SetHeartbeatTimer(_heartbeatSleepInterval - (DateTime.Now - lastGeneratedTime).TotalMilliseconds);
                            return;
                        }
                    }


                    // If the XML cannot be built, nothing is stored and no new timer is set, so
                    // any existing timer remains the only later trigger.
                    string dataVaultAlertsXml = GandalfAlerts.GenerateHeartbeatXml(_log);
                    if (string.IsNullOrEmpty(dataVaultAlertsXml))
                    {
                        _log?.Error($"{methodName}: Failed to generate heartbeat.");
                        return;
                    }
                    // Only heartbeat records are enqueued with the generateHeartbeat flag; the
                    // time is saved only after enqueuing succeeds.
                    _alertsQueue.Enqueue(new GenoaRecord { Payload = new AnalyticsXmlData(dataVaultAlertsXml) }, generateHeartbeat: true);
                    _analyticsDataUtility.UpdatePluginData(cache => cache.LastHeartbeatGenerated = DateTime.Now);
                    _analyticsDataUtility.SecureSavePluginCache();
                    _log?.Info($"{methodName}: Heartbeat generated successfully.");

                    //This resets the timer if generate occured manually and no time has elapsed, does not do anything if occured on timer.
                    SetHeartbeatTimer();
                }
                catch (Exception e)
                {
                    _log?.Error($"{methodName}: Failed to generate heartbeat. Exception: " + e.Message);
                    _log?.Trace($"{methodName}: Stack Trace: " + e.StackTrace);
                }
            }
        }
        #endregion HeartbeatHelpers

        /// <summary>
        /// Writes the two transmission flags only while the policy is enabled. Each becomes 1 when
        /// its policy value is true and 0 when it is false or unset; with no transmission section
        /// at all, both values are deleted instead.
        /// </summary>
        private void UpdateDTPTransmissionRegistry(DTPAstraTransmission dtpAstraTransmissionPolicy)
        {
            if (!this._analyticsPolicy.Enabled)
            {
                return;
            }
            if (dtpAstraTransmissionPolicy != null)
            {
                // Overwrite the existing value
                this.registryHelperWrapper.SetRegKeyInt(RegPathDTPTransmission, RegValueSendDailyData, dtpAstraTransmissionPolicy.SendDailyData == true ? 1 : 0, _log);
                this.registryHelperWrapper.SetRegKeyInt(RegPathDTPTransmission, RegValueSendHighPriorityAlerts, dtpAstraTransmissionPolicy.SendHighPriorityAlerts == true ? 1 : 0, _log);
            }
            else
            {
                this.registryHelperWrapper.DeleteValue(RegPathDTPTransmission, RegValueSendDailyData, false);
                this.registryHelperWrapper.DeleteValue(RegPathDTPTransmission, RegValueSendHighPriorityAlerts, false);
            }
        }
    }
}
