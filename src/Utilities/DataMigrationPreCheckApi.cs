/*
 * Reports migration pre-check progress three ways: RedirectUnProcessedMessage turns the shared
 * pre-check state in DataMigrationInfo into a UI response for the internal client,
 * SendPrechekMigrationMessageToCdm sends the pre-check command to the external client, and
 * SendPreCheckContinueMessage hands a ContinuePreCheck command to internal request processing. All
 * three use the one IMessageRouterManager taken from MigrationDependencyResolver at construction.
 * The UI response is addressed by finding, in DataMigrationHelper.MigrationInProgress, the request
 * details whose registered request types include the caller's ERequestType.
 */
using Torritix.DordeTor.Client.DataMigration.EnumUtilities;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DataMigration;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.Utilities;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.Utilities
{
    [SupportedOSPlatform("windows")]
    public class DataMigrationPreCheckApi : IDataMigrationPreCheckApi
    {
        private readonly IMessageRouterManager _messageRouter;
        private static readonly Logger.ILogger Logger = LogManager.GetLogger(typeof(DataMigrationPreCheckApi));

        public DataMigrationPreCheckApi()
        {
            // Resolved once per instance from the migration service container; GetService returns
            // null when no router is registered, which would surface only when a send is
            // attempted.
            _messageRouter = MigrationDependencyResolver.Initialize.GetService<IMessageRouterManager>();
        }

        /// <summary>
        /// Redirect the failure message to UI and send to CDM.
        /// </summary>
        public void RedirectUnProcessedMessage(ERequestType eRequestType)
        {
            try
            {
                PreCheckDetails preCheckDetails = null;
                // Reads the shared static pre-check state; when no pre-check has stored details,
                // the else branch below reports success.
                if (DataMigrationInfo.PreCheckDetails != null)
                {
                    preCheckDetails = DataMigrationInfo.PreCheckDetails;
                }
                PrecheckMigrationResponseData responseData = new PrecheckMigrationResponseData();
                if (preCheckDetails != null)
                {
                    responseData.Success = preCheckDetails.IsPreCheckSuccess;
                    responseData.NetworkName = DataMigrationInfo.NetworkName;
                    // Status starts equal to the pre-check result and is overridden below only
                    // when errors were recorded.
                    responseData.Status = preCheckDetails.IsPreCheckSuccess;
                    if (preCheckDetails.PreCheckErrorList != null && preCheckDetails.PreCheckErrorList.Count > 0)
                    {
                        // With errors present, NetworkTrust and ContinuePreCheck requests still
                        // report Status true, while every other request type reports false.
                        responseData.Status = UpdateStatusBasedonRequestType(eRequestType);
                        // BuildUiResponse fills the error fields from the pre-check details and
                        // returns the response object, which is cast back to its concrete type.
                        responseData = (PrecheckMigrationResponseData)DataMigrationUtilities.BuildUiResponse(preCheckDetails, responseData);
                        if (responseData != null && responseData.ErrorCategory != ECdmErrorCategory.undefined)
                        {
                            // Only a defined error category is recorded as processed for the
                            // PreCheck stage.
                            DataMigrationUtilities.UpdateProcessedMessages(responseData.ErrorCategory.ToString(), ECdmStage.PreCheck);
                        }
                    }
                }
                else
                {
                    responseData.Status = true;
                    responseData.PrecheckStatus = true;
                }
                // FirstOrDefault returns a default pair when no entry lists this request type, so
                // the key added to RequestDetails is then the key type's default value.
                var uirequestDetails = DataMigrationHelper.MigrationInProgress.FirstOrDefault(x => x.Value.Contains(eRequestType)).Key;
                MessageResponse response = new MessageResponse();
                response.ErrorDetails = null;
                // Reported as complete (100) whatever the outcome; success or failure travels in
                // ResponseData.
                response.Progress = 100;
                response.RequestDetails = new List<RequestDetails>() { uirequestDetails };
                response.ResponseData = responseData;
                _messageRouter.SendMessageToInternalClient(response);

                Logger.Info("Sucessfully send Precheck error status core to UI.");
            }
            catch (Exception ex)
            {
                // Send failures are logged only; the caller is not told.
                Logger.Error("Error occurred while sending unprocessed message to UI:" + ex.Message);
            }
        }

        /// <summary>
        /// Send Precheck status to CDM
        /// </summary>
        public bool SendPrechekMigrationMessageToCdm()
        {
            bool result = true;
            try
            {
                // Set before the message is built and not reset here, even if sending fails.
                DataMigrationInfo.IgnoreBatteryNetworkEvents = true;
                BaseModel response = DataMigrationHelper.FormBaseModelReponseToCdm(CdmCommandTable.PreCheckMigrationHandler.MessageID, CdmCommandTable.PreCheckMigrationHandler.Command);
                response.MessageHeader.Message.Add(ECdmRequestMessage.Component.ToString(), DataMigrationInfo.Component);
                // Tells the receiver whether this machine is the destination of the migration.
                response.MessageHeader.Message.Add(MigrationPcType.IsDestinationNode.ToString(), DataMigrationInfo.IsNewPCForDataMigration);
                _messageRouter.SendMessageToExternalClient(response);
                Logger.Info("Sucessfully send Precheck message to CDM");
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to send precheck migration message from Core to CDM :" + ex.Message);
                // Any failure while building or sending turns the return value to false; true
                // means the router accepted the message without throwing.
                result = false;
            }
            return result;
        }
        /// <summary>
        /// Send continue precheck adter closed triplet flow to UI
        /// </summary>
        public void SendPreCheckContinueMessage(ERequestType eRequestType)
        {
            BaseModel baseModel = DataMigrationHelper.FormBaseModelReponseToCdm(CdmCommandTable.PreCheckUIContinuePreCheckHandler.MessageID, CdmCommandTable.PreCheckUIContinuePreCheckHandler.Command);
            baseModel.MessageHeader.Message.Add(EErrorDetails.errorCategory.ToString(), ECdmErrorCategory.unspecified.ToString());
            baseModel.MessageHeader.Message.Add(ECdmRequestMessage.Component.ToString(), "Migration");
            baseModel.MessageHeader.Message.Add(MigrationPcType.IsDestinationNode.ToString(), true);
            // Pushes a ContinuePreCheck command through internal request processing; there is no
            // try/catch, so router errors propagate to the caller.
            _messageRouter.ProcessInternalRequest(new BaseCommand() { Command = ECdmFlowCommand.ContinuePreCheck.ToString(), MessageId = ECdmHandlerApi.PreCheck.ToString() }
);
            Logger.Info("Sucessfully send Precheck Continue message  to UI");
        }

        /// <summary>
        /// Maps NetworkTrust and ContinuePreCheck to true and all other request types to false;
        /// used only when pre-check errors exist.
        /// </summary>
        private static bool UpdateStatusBasedonRequestType(ERequestType eRequestType)
        {
            bool result;
            if (eRequestType == ERequestType.NetworkTrust || eRequestType == ERequestType.ContinuePreCheck)
            {
                result = true;
            }
            else
            {
                result = false;
            }

            return result;
        }
    }
}
