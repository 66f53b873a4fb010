/*
 * Processes the extended precheck reply that CDM sends for a close-application request and
 * forwards the result to the UI. Invoke unregisters the tracked high-press precheck, acknowledges
 * the message when asked, deserializes the reply and hands it to SendPrecheckExtendMessageTOUI.
 * That method derives the Success flag from the application list. It then sends the result to the
 * internal client, with request details taken from DataMigrationHelper.MigrationInProgress. Each
 * of the two methods catches and logs its own exceptions, so nothing propagates to the caller.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DataMigration;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;
using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.Handlers
{
    [SupportedOSPlatform("windows")]
    public class PreCheckExtendedPreCheckResponseHandler : BaseHandler
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(PreCheckExtendedPreCheckResponseHandler));
        /// <summary>
        /// Tracker from which the pending high-press precheck entry is removed when this reply
        /// arrives.
        /// </summary>
        private readonly IMessageTracker messageTracker;

        public PreCheckExtendedPreCheckResponseHandler(IDataMigrationErrorsUtility dataMigrationErrorsApi,
            IMessageTracker dataMigrationPreCheck,
            IMessageRouterManager messageRouter) : 
            base(messageRouter)
        {
            messageTracker = dataMigrationPreCheck;
        }

        /// <summary>
        /// This extended precheck response handler for close application request
        /// </summary>
        /// <param name="message">BaseModel received from CDM</param>
        public override void Invoke(BaseModel message)
        {
            try
            {
                Logger.Info("ExtendedPrecheckResponse: " + message.MessageHeader.MessageID + " "+ message.MessageHeader.Command);
                // Unregistering comes first, so the tracker entry is cleared even when the
                // acknowledgement or the parse below fails.
                messageTracker.UnRegister(EMessageTrackerkey.GetHighPressPrecheck);
                if (message.MetaData.AckRequired)
                {
                    // The acknowledgement reuses the incoming message ID and command and goes to
                    // the external client, not the UI.
                    BaseModel command = DataMigrationHelper.FormAckMessageForExternalClient(message.MessageHeader.MessageID, message.MessageHeader.Command);
                    MessageRouter.SendMessageToExternalClient(command);
                    Logger.Debug(string.Format("Acknowledge send for Message: {0} and Command: {1}", message.MessageHeader.MessageID, message.MessageHeader.Command));
                }
                // The reply body is read from the message entry keyed by the text of
                // ECdmErrorStatus.Error. It is deserialized with default System.Text.Json options,
                // so property names must match case exactly.
                ExtendedMigrationPrecheckResponse extendedMigrationPrecheckResponse = JsonSerializer.Deserialize<ExtendedMigrationPrecheckResponse>(message.MessageHeader.Message[ECdmErrorStatus.Error.ToString()].ToString());
                SendPrecheckExtendMessageTOUI(extendedMigrationPrecheckResponse);
            }
            catch (Exception ex)
            {
                Logger.Error($"Unable to process PreCheck->ExtendedPrecheckResponse command:{ex.Message}");
            }
        }

        /// <summary>
        /// This Private method will prepare the response to UI for extended response for close application request
        /// </summary>
        /// <param name="extendedPrecheckResponseCDM">ExtendedMigrationPrecheckResponse from cdm response</param>
        private void SendPrecheckExtendMessageTOUI(ExtendedMigrationPrecheckResponse extendedPrecheckResponseCDM)
        {
            try
            {
                // Any listed application turns the result into a failure with category Error, and
                // a null or empty list means success. For example, a list of two applications
                // gives Success false.
                if (extendedPrecheckResponseCDM.ApplicationsList != null && extendedPrecheckResponseCDM.ApplicationsList.Count > 0)
                {
                    extendedPrecheckResponseCDM.Success = false;
                    extendedPrecheckResponseCDM.ErrorCategory = ECdmErrorStatus.Error.ToString();
                }
                else
                {
                    extendedPrecheckResponseCDM.Success = true;
                }
                // The first in-progress entry whose value contains CloseApplicationReponse
                // supplies the request details. Its Key is sent as the only element of
                // RequestDetails.
                RequestDetails requestDetails = DataMigrationHelper.MigrationInProgress.Where(x => x.Value.Contains(ERequestType.CloseApplicationReponse)).FirstOrDefault().Key;
                MessageResponse precheckExtendedResponse = new MessageResponse()
                {
                    ResponseData = extendedPrecheckResponseCDM,
                    RequestDetails = new System.Collections.Generic.List<RequestDetails> { requestDetails },
                    Progress = 100
                };
                MessageRouter.SendMessageToInternalClient(precheckExtendedResponse);
            }
            catch (Exception ex)
            {
                Logger.Error($"Error occurred while sending precheckextended closeapplication response to UI:{ex.Message}");
            }
        }
    }
}
