/*
 * Handles CDM's job-status message in two directions. A notification is CDM's reply to the
 * plug-in's job-status query: its timeout is unregistered, and the reported status either signals
 * the flow manager that the step is running, or signals it stopped and shows the timeout message
 * in the UI. A failed or empty reply also shows the timeout message. Any other message type is
 * taken as CDM asking for the status and is answered with Status true and the current CDM job ID
 * from DataMigrationInfo.
 */
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using System;
using DataMigrationHelper = Torritix.DordeTor.Client.Plugin.DataMigration.Utilities.DataMigrationHelper;
using System.Runtime.Versioning;
using Torritix.DordeTor.Client.DataMigration.EnumUtilities;
using Torritix.DordeTor.Client.Utilities.Contracts;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.Handlers
{
    [SupportedOSPlatform("windows")]
    public class CDMJobStatusGetHandler(IMessageRouterManager messageRouter, IDataMigrationErrorsUtility dataMigrationErrorsUtility, IFlowManager flowManager, IMessageTracker messageTracker) : BaseHandler(messageRouter)
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(CDMJobStatusGetHandler));
        public readonly IDataMigrationErrorsUtility DataMigrationErrorsUtility = dataMigrationErrorsUtility;
        public readonly IFlowManager FlowManager = flowManager;
        public override void Invoke(BaseModel message)
        {
            if (message.MetaData.MessageType == EMessageType.NotificationMessage)
            {
                // The job-status query has its answer, so its timeout no longer applies.
                messageTracker.UnRegister(EMessageTrackerkey.CDMJobStatus);
                // A missing JobStatus entry becomes an empty string, which the next check treats
                // like a failed reply.
                string JobStatus = message.MessageHeader.Message.ContainsKey(ECdmRequestMessage.JobStatus.ToString()) ? message.MessageHeader.Message[ECdmRequestMessage.JobStatus.ToString()].ToString() : string.Empty;

                if (!message.MessageHeader.Status || string.IsNullOrEmpty(JobStatus))
                {                 
                    DataMigrationErrorsUtility.SendTimeoutMessageToUI();
                    return;
                }
                Logger.Debug($"Current JobStatus:-> {JobStatus}");
                // Matching is case-insensitive, so "Running" and "NOTRUNNING" both match.
                switch (JobStatus.ToLowerInvariant())
                {
                    case "running":
                        {
                            Logger.Info("Current job is still running");
                            // Only the flow manager is told; the UI gets no message while the job
                            // runs.
                            FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.Running.ToString());
                            return;
                        }
                    case "notrunning":
                        {
                            FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.Stopped.ToString());
                            DataMigrationErrorsUtility.SendTimeoutMessageToUI();
                            return;
                        }
                    // Any other status value is ignored: the tracker entry is already removed, and
                    // no signal or UI message is sent.
                    default:
                        {
                            return;
                        }
                }
            }
            else
            {
                // The reply uses the message ID and command from the JobStatusGetHandler entry of
                // the command table, not those of the incoming request.
                var responseMessage = DataMigrationHelper.FormBaseModelReponseToCdm(CdmCommandTable.JobStatusGetHandler.MessageID, CdmCommandTable.JobStatusGetHandler.Command);
                // Status is always true in this reply; it is set without checking
                // DataMigrationInfo.CdmJobID.
                responseMessage.MessageHeader.Message.Add(ECdmRequestMessage.Status.ToString(), true);
                // The current job ID goes under the JobID key, as in the plug-in's own job-status query.
                responseMessage.MessageHeader.Message.Add(ECdmRequestMessage.JobID.ToString(), DataMigrationInfo.CdmJobID);
                // Sent through the base handler's router, the one given to the base constructor.
                MessageRouter.SendMessageToExternalClient(responseMessage);
                Logger.Debug("Successfully send job status Get response to CDM.");
            }
        }
    }
}
