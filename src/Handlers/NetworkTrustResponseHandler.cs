/*
 * Handles CDM's network trust response during pre-check. It stores the job id when one is present
 * and sends an ack when one is asked for. If the error utility approves the message, it marks the
 * network trust category as processed and counts the pre-check errors still unprocessed. It then
 * either redirects to the next unprocessed message or tells CDM to continue the pre-check.
 * Exceptions are logged and passed to HandleCDMException.
 */
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using System;
using System.Linq;
using System.Runtime.Versioning;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.Handlers
{
    [SupportedOSPlatform("windows")]
    public class NetworkTrustResponseHandler : BaseHandler
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(NetworkTrustResponseHandler));

        public IDataMigrationErrorsUtility DataMigrationErrorsUtility { get; set; }
        public IDataMigrationPreCheckApi dataMigrationPreCheckApi { get; set; }
        public NetworkTrustResponseHandler(IMessageRouterManager messageRouterManager, IDataMigrationErrorsUtility errorHandlerApi
            , IDataMigrationPreCheckApi DataMigrationPreCheckApi) : base(messageRouterManager)
        {
            DataMigrationErrorsUtility = errorHandlerApi;
            dataMigrationPreCheckApi = DataMigrationPreCheckApi;
        }

        public override void Invoke(BaseModel message)
        {
            try
            {
                // The job id is stored before the ack is sent. The stored value is kept when the
                // key is absent.
                if (message.MessageHeader.Message.ContainsKey(ECdmRequestMessage.CdmJobID.ToString()))
                {
                    DataMigrationInfo.CdmJobID = message.MessageHeader.Message[ECdmRequestMessage.CdmJobID.ToString()].ToString();
                }

                if (message.MetaData.AckRequired)
                {
                    BaseModel ackRequest = DataMigrationHelper.FormAckMessageForExternalClient(message.MessageHeader.MessageID, message.MessageHeader.Command);
                    ackRequest.MessageHeader.Message.Add(ECdmRequestMessage.Component.ToString(), DataMigrationInfo.Component);
                    MessageRouter.SendMessageToExternalClient(ackRequest);
                    Logger.Info($"Acknowledge send for Message: {message.MessageHeader.MessageID} and Command: {message.MessageHeader.Command}");
                }

                // Called without the second argument used by the status handler. When it returns
                // false, no processed-message update and no redirect or continue happen.
                if (DataMigrationErrorsUtility.ProcessErrorDetails(message))
                {
                    DataMigrationInfo.ErrorCatagory = ECdmErrorCategory.NetworkTrust.ToString();
                    // This runs before the count below, so any status change it makes to the
                    // pre-check list is reflected in the count.
                    DataMigrationUtilities.UpdateProcessedMessages(ECdmErrorCategory.NetworkTrust.ToString(), ECdmStage.PreCheck);
                    //Send Pre Check Continue to CDM
                    int unProcessedMessagesCount = DataMigrationInfo.PreCheckDetails?.PreCheckErrorList?.OrderBy(i => Convert.ToInt32(i.PriorityNo))
                                            ?.Where(k => k.DisplayStatus == ECdmDisplayStatus.UnProcessed).Count() ?? 0;

                    // For example, two entries still UnProcessed lead to a redirect, while zero
                    // lead to the pre-check continue message.
                    if (unProcessedMessagesCount > 0)
                    {
                        dataMigrationPreCheckApi.RedirectUnProcessedMessage(ERequestType.NetworkTrust);

                    }
                    else
                    {
                        dataMigrationPreCheckApi.SendPreCheckContinueMessage(ERequestType.NetworkTrust);
                        Logger.Info("Sucessfully send Pre Check Continue Message to CDM.");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Unable to process PreCheck->NetworkTrust Response command:{ex.Message}");
                DataMigrationErrorsUtility.HandleCDMException();
            }

        }

    }
}
