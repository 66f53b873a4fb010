/*
 * Receives error details that CDM sends without being asked. When the message wants an
 * acknowledgement, one tagged with this plug-in's component is sent back first. The whole message
 * is then passed to ProcessErrorDetails with true as the second argument. Any exception is logged
 * by its message only and handed to HandleCDMException, so nothing escapes Invoke.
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
    /// <summary>
    /// Handles the error details CDM sends on its own; ProcessErrorDetails routes each category to
    /// the UI, to a stop request, or lets it pass.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class ErrorDetailsHandler : BaseHandler
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(ErrorDetailsHandler));
        public readonly IDataMigrationErrorsUtility DataMigrationErrorsUtility;

        public ErrorDetailsHandler(IMessageRouterManager messageRouterManager, IDataMigrationErrorsUtility dataMigrationErrorsUtility) : base(messageRouterManager)
        {
            DataMigrationErrorsUtility = dataMigrationErrorsUtility;
        }

        public override void Invoke(BaseModel message)
        {
            try
            {
                Logger.Info($"Error details received from CDM: {message.MessageHeader.MessageID} {message.MessageHeader.Command}");
                // The acknowledgement goes out before processing, so CDM gets it even if
                // processing then fails.
                if (message.MetaData.AckRequired)
                {
                    BaseModel ackMessage = DataMigrationHelper.FormAckMessageForExternalClient(message.MessageHeader.MessageID, message.MessageHeader.Command);
                    ackMessage.MessageHeader.Message.Add(ECdmRequestMessage.Component.ToString(), DataMigrationInfo.Component);
                    MessageRouter.SendMessageToExternalClient(ackMessage);
                    Logger.Info($"Acknowledge send for Message: {message.MessageHeader.MessageID} and Command: {message.MessageHeader.Command}");
                }
                // The returned flag is not used here; unlike the detailed report handler, this
                // handler has no reply to send afterwards.
                DataMigrationErrorsUtility.ProcessErrorDetails(message, true);
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to process ErrorDetails from CDM " + ex.Message);
                DataMigrationErrorsUtility.HandleCDMException();
            }
        }
    }
}
