/*
 * Handles CDM's reply to the firewall applications request during precheck. When error processing
 * accepts the message, the firewall category is recorded as processed in the PreCheck stage. The
 * shared precheck error list then decides the next step: any displayable error redirects to the
 * unprocessed messages, and otherwise a continue message is sent to CDM. Exceptions are logged and
 * not rethrown.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DataMigration;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using System;
using System.Linq;
using System.Runtime.Versioning;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.Handlers
{
    [SupportedOSPlatform("windows")]
    public class PreCheckFirewallApplicationsResponseHandler : BaseHandler
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(PreCheckFirewallApplicationsResponseHandler));
        private readonly IDataMigrationErrorsUtility DataMigrationErrorsUtility;
        private readonly IDataMigrationPreCheckApi PreCheckHandlerApi;

        public PreCheckFirewallApplicationsResponseHandler(IDataMigrationErrorsUtility dataMigrationErrorsApi, IDataMigrationPreCheckApi dataMigrationPreCheck, IMessageRouterManager messageRouter)
        : base(messageRouter)
        {
            DataMigrationErrorsUtility = dataMigrationErrorsApi;
            PreCheckHandlerApi = dataMigrationPreCheck;
        }

        /// <summary>
        /// This firewall applications handler will parse the information from  response of firewall applications request from the CDM and later info will be sent to UI
        /// </summary>
        /// <param name="message">BaseModel received from CDM</param>
        public override void Invoke(BaseModel message)
        {
            try
            {
                // Nothing below runs unless ProcessErrorDetails returns true for this message.
                if (DataMigrationErrorsUtility.ProcessErrorDetails(message, true))
                {
                    DataMigrationUtilities.UpdateProcessedMessages(ECdmErrorCategory.Firewall.ToString(), ECdmStage.PreCheck);
                    PreCheckDetails preCheckDetails = DataMigrationInfo.PreCheckDetails;
                    // Count enumerates the ordered sequence, so every PriorityNo goes through
                    // Convert.ToInt32, and a non-numeric value throws FormatException that lands
                    // in the catch. Only entries with DisplayStatus Yes are counted.
                    int errorDisplayCount = preCheckDetails.PreCheckErrorList.OrderBy(i => Convert.ToInt32(i.PriorityNo)).Count(k => k.DisplayStatus == ECdmDisplayStatus.Yes);
                    if (errorDisplayCount > 0) 
                    { 
                        // With at least one visible error, processing moves on to the unprocessed
                        // messages for the FireWall request instead of continuing the precheck.
                        PreCheckHandlerApi.RedirectUnProcessedMessage(ERequestType.FireWall);
                    }
                    else
                    {
                        // No visible errors remain, so the precheck continue message is sent for
                        // FireWall.
                        PreCheckHandlerApi.SendPreCheckContinueMessage(ERequestType.FireWall);
                        Logger.Info("Sucessfully send Pre Check Continue Message to CDM.");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Exception occurred while executing the Firewall response response {ex.Message}");
            }
        }
    }
}
