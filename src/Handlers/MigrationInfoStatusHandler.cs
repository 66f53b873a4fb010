/*
 * Handles a migration-info status message from the external side. It resets the signal progress
 * tracker, reports the MigrationInfoStatus step to the flow manager, acknowledges the message when
 * asked, and records any job ID. It then forwards the reported progress to the internal client as
 * a MessageResponse tied to the pending MigrationInfoStatus request. Any exception unregisters the
 * signal tracker and hands off to the shared CDM error handling.
 */
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.Handlers
{
    [SupportedOSPlatform("windows")]
    public class MigrationInfoStatusHandler : BaseHandler
    {
        public readonly IMessageTracker MessageTracker;
        public readonly IDataMigrationErrorsUtility DataMigrationErrorsUtility;
        private IFlowManager FlowManager { get; set; }
        private readonly ILogger Logger = LogManager.GetLogger(typeof(MigrationInfoStatusHandler));

        public MigrationInfoStatusHandler(
            IMessageRouterManager messageRouterManager,
            IMessageTracker messageTracker,
            IDataMigrationErrorsUtility dataMigrationErrorsUtility,
            IFlowManager flowManager
        ) : base(messageRouterManager)
        {
            MessageTracker = messageTracker;
            DataMigrationErrorsUtility = dataMigrationErrorsUtility;
            this.FlowManager = flowManager;
        }

        public override void Invoke(BaseModel message)
        {
            try
            {
                MessageTracker.ResetProgress(EMessageTrackerkey.Signal);
                FlowManager.SignalStepStatusChaged(Diagnostics.FlowStateSignalStatus.MigrationInfoStatus.ToString());
                // The acknowledgement echoes the incoming message ID and command and adds the
                // component name. It is sent before any other processing, so a later failure still
                // leaves the message acknowledged.
                if (message.MetaData.AckRequired)
                {
                    BaseModel ackMessage = DataMigrationHelper.FormAckMessageForExternalClient(message.MessageHeader.MessageID, message.MessageHeader.Command);
                    ackMessage.MessageHeader.Message.Add(ECdmRequestMessage.Component.ToString(), DataMigrationInfo.Component);
                    MessageRouter.SendMessageToExternalClient(ackMessage);
                    Logger.Info("Acknowledge send for Message: " + message.MessageHeader.MessageID + " and Command: " + message.MessageHeader.Command);
                }

                // The stored job ID is overwritten only when the key is present; otherwise the
                // value from an earlier message stays in DataMigrationInfo.CdmJobID.
                if (message.MessageHeader.Message.ContainsKey(ECdmRequestMessage.JobId.ToString()))
                {
                    DataMigrationInfo.CdmJobID = message.MessageHeader.Message[ECdmRequestMessage.JobId.ToString()].ToString();
                }
                double currentValue = Convert.ToDouble(GetDictonaryValue(message.MessageHeader.Progress, "CurrValue"));
                // Picks the first in-progress entry whose request-type list contains
                // MigrationInfoStatus. With no match, FirstOrDefault returns a default pair, and
                // its Key is the default of its type.
                var request = DataMigrationHelper.MigrationInProgress.FirstOrDefault(x => x.Value.Contains(ERequestType.MigrationInfoStatus)).Key;
                MessageResponse migrationInfoResponse = new MessageResponse();
                migrationInfoResponse.ErrorDetails = null;
                // Convert.ToInt32 rounds to the nearest integer, with halves going to even: 37.6
                // becomes 38 and 42.5 becomes 42.
                migrationInfoResponse.Progress = Convert.ToInt32(currentValue);
                migrationInfoResponse.RequestDetails = new List<RequestDetails>() { request };
                migrationInfoResponse.ResponseData = null;
                MessageRouter.SendMessageToInternalClient(migrationInfoResponse);
            }
            catch (Exception ex)
            {
                // Signal tracking is unregistered first, and only then does the shared CDM
                // exception handling run.
                MessageTracker.UnRegister(EMessageTrackerkey.Signal);
                Logger.Error("MigrationInfo from CDM failed. " + ex.Message);
                DataMigrationErrorsUtility.HandleCDMException();
            }
        }

        //Method gets the corresponding value for the given key  
        private static string GetDictonaryValue(Dictionary<string, object> keys, string key)
        {
            // Returns the value's string form, or "0" when the dictionary is null or lacks the
            // key, so the caller gets a parseable default instead of an exception for absent
            // progress.
            if (keys != null && keys.TryGetValue(key, out object val))
            {
                return val.ToString();
            }
            return "0";
        }
    }
}
