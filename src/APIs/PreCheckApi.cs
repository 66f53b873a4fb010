/*
 * Handles pre-check commands parsed case-insensitively from the command name, dispatching each to
 * one method. The close-applications and firewall commands build and send a response model through
 * MessageRouter. Cancel clears the recorded pre-check errors and sends a stop message only if
 * pairing has started. It then sets flags on DataMigrationInfo that keep battery and network
 * events ignored and make PairingApi skip its flow signal. Continue uses the error list and the
 * stored error category to decide whether to resend the pre-check request or redirect an
 * unprocessed message through DataMigrationPreCheckApi.
 */
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DataMigration;
using Torritix.DordeTor.Client.DataMigration.EnumUtilities;
using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Collections.Generic;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.APIs
{
    [SupportedOSPlatform("windows")]
    public class PreCheckApi : BaseHandler
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(PreCheckApi));

        public readonly IDataMigrationErrorsUtility DataMigrationErrorsUtility;
        /// <summary>
        /// Supplies the two continue-path actions: resending the pre-check migration message and
        /// redirecting an unprocessed message by request type.
        /// </summary>
        public readonly IDataMigrationPreCheckApi DataMigrationPreCheckApi;

        public PreCheckApi(
            IMessageRouterManager messageRouterManager,
            IDataMigrationErrorsUtility dataMigrationErrorsUtility,
            IDataMigrationPreCheckApi dataMigrationPreCheckApi) : base(messageRouterManager)
        {
            DataMigrationErrorsUtility = dataMigrationErrorsUtility;
            DataMigrationPreCheckApi = dataMigrationPreCheckApi;
        }

        public override void Invoke(BaseCommand message)
        {
            try
            {
                switch (Enum.Parse<ECdmFlowCommand>(message.Command, true))
                {
                    case ECdmFlowCommand.SendCloseApplicationResponse:
                        SendCloseApplicationResponseToCdm();
                        break;
                    case ECdmFlowCommand.SendFireWallResponseToCdm:
                        SendFireWallResponse();
                        break;
                    case ECdmFlowCommand.CancelPreCheck:
                        SendCancelPrecheckToCdm();
                        break;
                    case ECdmFlowCommand.ContinuePreCheck:
                        SendContinuePrecheckMessageToCdm();
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error occured while running: {message.MessageId}->{message.Command}: {ex.Message}");
            }
        }

        private void SendContinuePrecheckMessageToCdm()
        {
            try
            {
                PreCheckDetails preCheckDetails = null;
                // Runs first on every continue request, with the current error category and the
                // PreCheck stage, even when no pre-check details exist and nothing else follows.
                DataMigrationUtilities.UpdateProcessedMessages(DataMigrationInfo.ErrorCatagory, ECdmStage.PreCheck);
                if (DataMigrationInfo.PreCheckDetails != null)
                {
                    preCheckDetails = DataMigrationInfo.PreCheckDetails;
                    // A null or empty error list ends the method with no message sent or
                    // redirected.
                    if (preCheckDetails.PreCheckErrorList != null && preCheckDetails.PreCheckErrorList.Count > 0)
                    {
                        // Resends only when no entry has DisplayStatus FAIL and the pre-check is
                        // not marked successful. For example, two non-FAIL entries with
                        // IsPreCheckSuccess false resend. One FAIL entry with category "Firewall"
                        // redirects as ContinuePreCheck, and with any other category as
                        // NetworkTrust. No FAIL entries with IsPreCheckSuccess true also fall
                        // through to the category checks.
                        if ((preCheckDetails.PreCheckErrorList.Where(k => k.DisplayStatus == ECdmDisplayStatus.FAIL).ToList().Count <= 0) && (!preCheckDetails.IsPreCheckSuccess))
                        {
                            DataMigrationPreCheckApi.SendPrechekMigrationMessageToCdm();
                        }
                        else if (DataMigrationInfo.ErrorCatagory == ECdmErrorCategory.Firewall.ToString())
                        {
                            DataMigrationPreCheckApi.RedirectUnProcessedMessage(ERequestType.ContinuePreCheck);
                        }
                        else
                        {
                            DataMigrationPreCheckApi.RedirectUnProcessedMessage(ERequestType.NetworkTrust);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike the other senders in these handlers, this catch only logs and does not
                // call HandleCDMException.
                Logger.Error("Error occurred while sending PreheckContinue message to CDM:" + ex.Message);
            }
        }

        private void SendCancelPrecheckToCdm()
        {
            try
            {
                PreCheckDetails preCheckDetails = DataMigrationInfo.PreCheckDetails;
                if (preCheckDetails != null && preCheckDetails.PreCheckErrorList != null && preCheckDetails.PreCheckErrorList.Count > 0)
                {
                    // The list is cleared in place on the stored details, so a later continue
                    // request finds it empty and stops after UpdateProcessedMessages unless the
                    // list is filled again.
                    preCheckDetails.PreCheckErrorList.Clear();
                }
                // The stop message is sent only once pairing has started; before that, the cancel
                // is recorded only through the flags below.
                if (DataMigrationInfo.IsPairingStarted)
                {
                    BaseModel baseModel = DataMigrationErrorsUtility.GenerateStopResponeToCdm();
                    MessageRouter.SendMessageToExternalClient(baseModel);
                    Logger.Info("Sucessfully send stop migration message to CDM");
                }
                // These flags are set after the send, so if building or sending the stop message
                // throws they stay unchanged; PairingApi reads IsPreCheckCancelledInUI to withhold
                // its flow signal.
                DataMigrationInfo.IgnoreBatteryNetworkEvents = true;
                DataMigrationInfo.IsPreCheckCancelledInUI = true;
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while canceling precheck:" + ex.Message);
                DataMigrationErrorsUtility.HandleCDMException();
            }
        }

        private void SendFireWallResponse()
        {
            try
            {
                BaseModel baseModel = DataMigrationHelper.FormBaseModelReponseToCdm(CdmCommandTable.PreCheckFireWallApplications.MessageID, CdmCommandTable.PreCheckFireWallApplications.Command);
                baseModel.MessageHeader.Message.Add(ECdmRequestMessage.Component.ToString(), DataMigrationInfo.Component);
                baseModel.MessageHeader.Message.Add(ECdmRequestMessage.IsNewPCForDataMigration.ToString(), DataMigrationInfo.IsNewPCForDataMigration);
                MessageRouter.SendMessageToExternalClient(baseModel);
                Logger.Info("Firewallrequest message  Send to CDM");
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to process Firewallrequest message  Send to CDM " + ex.Message);
                DataMigrationErrorsUtility.HandleCDMException();
            }
        }

        private void SendCloseApplicationResponseToCdm()
        {
            try
            {
                BaseModel baseModel = DataMigrationHelper.FormBaseModelReponseToCdm(CdmCommandTable.PreCheckCloseApplicationsHandler.MessageID, CdmCommandTable.PreCheckCloseApplicationsHandler.Command);
                // Falls back to a newly constructed PreCheckDetails when none is stored or its
                // ToString is empty, and the application list is then read from that new instance.
                PreCheckDetails preCheckDetails = DataMigrationInfo.PreCheckDetails != null && !string.IsNullOrEmpty(DataMigrationInfo.PreCheckDetails.ToString()) ? DataMigrationInfo.PreCheckDetails : new PreCheckDetails();
                List<string> preCheckApplicationList = preCheckDetails.ApplicationsList;
                // With no applications listed, nothing is sent and nothing is logged; the model
                // built above is discarded.
                if (preCheckApplicationList.Count > 0)
                {
                    baseModel.MessageHeader.Message.Add(ECdmRequestMessage.Component.ToString(), DataMigrationInfo.Component);
                    baseModel.MessageHeader.Message.Add(ECdmRequestMessage.IsNewPCForDataMigration.ToString(), DataMigrationInfo.IsNewPCForDataMigration);
                    // Only the list of application names is sent under the PreCheckDetails key,
                    // not the whole details object.
                    baseModel.MessageHeader.Message.Add(ECdmRequestMessage.PreCheckDetails.ToString(), preCheckApplicationList);
                    MessageRouter.SendMessageToExternalClient(baseModel);
                    Logger.Info("Close applications by CDM inittiated.");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while InitiateClosingApplications precheck flow:" + ex.Message);
                DataMigrationErrorsUtility.HandleCDMException();
            }
        }
    }
}
