/*
 * Acknowledges CDM's GetJobStatus message. Incomplete messages and those that ProcessErrorDetails
 * rejects are dropped; otherwise, if the sender asked for an acknowledgement, one carrying
 * DataMigrationInfo.Component goes back to CDM. No job state is read or changed, and failures are
 * only logged.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using System;
using System.Runtime.Versioning;


namespace Torritix.DordeTor.Client.Plugin.DataMigration.Handlers
{
    [SupportedOSPlatform("windows")]
    public class CDMJobStatusGetJobStatusHandler(IMessageRouterManager messageRouter, IDataMigrationErrorsUtility dataMigrationErrorsUtility) : BaseHandler(messageRouter)
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(CDMJobStatusGetJobStatusHandler));
        public IDataMigrationErrorsUtility DataMigrationErrorsUtility { get; set; } = dataMigrationErrorsUtility;
        public override void Invoke(BaseModel message)
        {
            try
            {
                // A null message, header, metadata, message ID or command leaves nothing to
                // acknowledge, so the message is dropped with only a debug log.
                if (message == null || message.MessageHeader == null || message.MetaData == null || message.MessageHeader.MessageID == null ||message.MessageHeader.Command == null)
                {
                    Logger.Debug("Invalid GetJobStatus request, hence skipping process");
                    return;
                }

                // Called with true, as in CompatibilityMigrationResponseHandler; a false result
                // ends processing without an acknowledgement.
                if (!DataMigrationErrorsUtility.ProcessErrorDetails(message, true))
                {
                    return;
                }

                // When AckRequired is false, the handler does nothing further.
                if (message.MetaData.AckRequired)
                {
                    var requestMessage = DataMigrationHelper.FormAckMessageForExternalClient(message.MessageHeader.MessageID, message.MessageHeader.Command);
                    requestMessage.MessageHeader.Message.Add(ECdmRequestMessage.Component.ToString(), DataMigrationInfo.Component);
                    MessageRouter.SendMessageToExternalClient(requestMessage);
                    Logger.Debug("Acknowledge send for Message: " + message.MessageHeader.MessageID + " and Command: " + message.MessageHeader.Command);
                }
             }
             catch(Exception ex)
             {
                 // Unlike the other handlers here, an exception is only logged and
                 // HandleCDMException is not called.
                 Logger.Error("Unable to retrieve CDM job Status:" + ex.Message);
             }
        }
    }
}
