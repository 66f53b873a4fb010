/*
 * Handles a migration status message from CDM and relays it as progress to the internal client. It
 * sends an ack when one is asked for. On the first status for a migration it records the migration
 * id and saves a new in-progress migration record in the central data store. It then records the
 * job id, signals the flow manager and lets the error utility decide whether to go on. If it goes
 * on, it builds a response from the message's progress entries. Any exception is logged and passed
 * to HandleCDMException, and the Migration tracker key is unregistered. The central data store is
 * resolved lazily through the plugin resolver on first use.
 */
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DataMigration;
using Torritix.DordeTor.Client.DomainModel.MigrationReportSummary;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.Utilities.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.Handlers
{
    [SupportedOSPlatform("windows")]
    public class MigrationStatusHandler : BaseHandler
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(MigrationStatusHandler));
        public readonly IMessageTracker MessageTracker;
        private readonly IDataMigrationErrorsUtility DataMigrationErrorsUtility;
        private IPluginResolver PluginResolver { get; set; }
        public IFlowManager FlowManager { get; set; }
        private ICentralDataStore centralDataStore;
        public ICentralDataStore CentralDataStore
        {
            get
            {
                if (centralDataStore == null)
                {
                    // The store is resolved on first read and cached. If the plugin lookup gives
                    // something that is not an ICentralDataStore, `as` yields null, nothing is
                    // cached and the lookup runs again on the next read.
                    centralDataStore = PluginResolver.GetExternalPlugin(DataMigrationPlugin.CDMAgent, typeof(ICentralDataStore)) as ICentralDataStore;
                }
                return centralDataStore;
            }
        }

        public MigrationStatusHandler(IMessageRouterManager messageRouterManager, IMessageTracker messageTracker,
            IDataMigrationErrorsUtility dataMigrationErrorsApi, IPluginResolver pluginResolver, IFlowManager flowManager)
            : base(messageRouterManager)
        {
            MessageTracker = messageTracker;

            DataMigrationErrorsUtility = dataMigrationErrorsApi;
            PluginResolver = pluginResolver;
            FlowManager = flowManager;
        }

        public override void Invoke(BaseModel message)
        {
            try
            {
                // The ack goes out before any other processing, so the sender is acknowledged even
                // if a later step throws.
                if (message.MetaData.AckRequired)
                {
                    BaseModel ackRequest = DataMigrationHelper.FormAckMessageForExternalClient(message.MessageHeader.MessageID, message.MessageHeader.Command);
                    ackRequest.MessageHeader.Message.Add(ECdmRequestMessage.Component.ToString(), DataMigrationInfo.Component);
                    MessageRouter.SendMessageToExternalClient(ackRequest);
                    Logger.Info($"Acknowledge send for Message: {message.MessageHeader.MessageID} and Command: {message.MessageHeader.Command}");
                }

                // A record is saved only while MigrationId is empty, so later statuses for the
                // same migration skip this block. The component name is parsed ignoring case, and
                // an unknown name throws into the catch. The save is waited on, so its failures
                // also reach the catch.
                if (string.IsNullOrEmpty(DataMigrationInfo.MigrationId))
                {
                    DataMigrationInfo.MigrationId = message.MessageHeader.Message[ECdmRequestMessage.MigrationId.ToString()].ToString();
                    //Insert migration data into CDM
                    CentralDataStore.SaveCdmDataMigrationAsync(new CdmDataMigration()
                    {
                        Id = DataMigrationInfo.MigrationId,
                        ComponentType = Enum.Parse<ECdmReqMsg>(message.MessageHeader.Message[ECdmRequestMessage.Component.ToString()].ToString(), true),
                        SourcePC = DataMigrationInfo.SourcePC,
                        StartDate = DateTime.Now,
                        EndDate = DateTime.Now,
                        MigrationStatus = ECdmReqMsg.InProgress,
                        TimeElapsedInSeconds = 0
                    }).ConfigureAwait(false).GetAwaiter().GetResult();
                }

                // CdmJobID is optional, and the stored value is kept unchanged when the key is
                // absent.
                if (message.MessageHeader.Message.ContainsKey(ECdmRequestMessage.CdmJobID.ToString()))
                {
                    DataMigrationInfo.CdmJobID = message.MessageHeader.Message[ECdmRequestMessage.CdmJobID.ToString()].ToString();
                }
                // The flow is signalled before the error check, so it sees the update even when
                // the check below ends the handler.
                FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.ProtocolUpdated.ToString());

                // When ProcessErrorDetails returns false, nothing is sent to the internal client
                // for this message.
                if (!DataMigrationErrorsUtility.ProcessErrorDetails(message, true))
                {
                    return;
                }

                // Zero means no speed has been captured yet, so the first non-zero speed is kept.
                // A message reporting 0 leaves the value open for the next message. The same
                // CommonFileProgress entry is deserialized again below into a different type.
                if (DataMigrationInfo.AverageTransferSpeed == 0)
                    DataMigrationInfo.AverageTransferSpeed = JsonSerializer.Deserialize<CommonFileProgress>(message.MessageHeader.Message[ECdmRequestMessage.CommonFileProgress.ToString()].ToString()).AverageTransferSpeed;
                var migrationStatusData = new MigrationStatusData();

                migrationStatusData.MigrationId = message.MessageHeader.Message[ECdmRequestMessage.MigrationId.ToString()].ToString();
                migrationStatusData.CommonFileProgress = JsonSerializer.Deserialize<CommonFileProgressForMigrationStatus>(message.MessageHeader.Message[ECdmRequestMessage.CommonFileProgress.ToString()].ToString());
                migrationStatusData.SettingMigrationProgress = JsonSerializer.Deserialize<List<SettingMigrationProgress>>(message.MessageHeader.Message[ECdmRequestMessage.SettingMigrationProgress.ToString()].ToString());
                // Takes the first in-progress request whose request types include MigrationStatus.
                // If there is none, the default key is what goes into the response's request list.
                RequestDetails migrationStatusRequestData = DataMigrationHelper.MigrationInProgress.FirstOrDefault(x => x.Value.Contains(ERequestType.MigrationStatus)).Key;

                // A missing CurrValue gives "0", so the progress is 0. Convert.ToInt32 rounds
                // halves to even, so 42.5 becomes 42 and 43.5 becomes 44.
                double currentValue = Convert.ToDouble(ConvertDictonaryToString(message.MessageHeader.Progress, "CurrValue"));

                MessageResponse MigrationStatus = new MessageResponse()
                {
                    ErrorDetails = null,
                    Progress = Convert.ToInt32(currentValue),
                    RequestDetails = new List<RequestDetails>()
                    {
                        migrationStatusRequestData
                    },
                    ResponseData = migrationStatusData
                };

                MessageRouter.SendMessageToInternalClient(MigrationStatus);
            }
            catch (Exception ex)
            {
                Logger.Error($"Migration Status from CDM failed. {ex.Message}");
                DataMigrationErrorsUtility.HandleCDMException();
                // Unregistering the Migration key drops tracking of the migration after any
                // failure in this handler.
                MessageTracker.UnRegister(EMessageTrackerkey.Migration);
            }
        }
        /// <summary>
        /// Returns "0" when the map is null or the key is absent, so such a status reports no progress.
        /// </summary>
        private static string ConvertDictonaryToString(Dictionary<string, object> messageKeys, string key)
        {
            if (messageKeys is not null)
            {
                if (messageKeys.TryGetValue(key, out var value))
                {
                    return value.ToString();
                }
            }

            return "0";
        }
    }
}
