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

namespace Torritix.DordeTor.Client.Plugin.DataMigration.Handlers
{
    /// <summary>
    /// Provides access to the services to perform operation when Migration data is received from the CDM.
    /// </summary>
    /// <remarks>
    /// <para>This handler is used to handle the data received from CDM for Migration Estimated time.</para>
    /// </remarks>
    /// <example>
    /// <code>
    ///  MigrationEstimatedTimeResponse Data
    ///{ 
    ///   "TransferSpeed":"123456"
    ///}
    ///</code>
    /// </example>
    /// <seealso cref="BaseHandler"/>
    /// <seealso cref="MigrationEstimatedTimeResponseData"/>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class MigrationEstimatedTimeResponseHandler : BaseHandler
    {
        #region Private Members

        private readonly ILogger Logger = LogManager.GetLogger(typeof(MigrationEstimatedTimeResponseHandler));
        private readonly IDataMigrationErrorsUtility dataMigrationErrors;
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="MigrationEstimatedTimeResponseHandler"/> class.
        /// </summary>
        /// <param name="messagerouter">The message router manager instance.<see cref="IMessageRouterManager"/></param>
        /// <param name="dataMigrationErrorsApi">The Data Migration Errors Utility instance<see cref="IDataMigrationErrorsUtility"/></param> 
        public MigrationEstimatedTimeResponseHandler(IMessageRouterManager messagerouter, IDataMigrationErrorsUtility dataMigrationErrorsApi) : base(messagerouter)
        {
            dataMigrationErrors = dataMigrationErrorsApi;
        }

        #region Public Methods
        /// <summary>
        /// This method is invoked to process the Migration EstimatedTimeResponse data obtained from the CDM.
        /// </summary>
        /// <param name="message">The data returned by the CDM</param><see cref="BaseModel"/>
        public override void Invoke(BaseModel message)
        {
            // Any exception from the acknowledgement, the error check or parsing lands in the
            // catch below, so a bad payload reaches the engine-error path instead of escaping to
            // the router.
            try
            {
                // The acknowledgement is sent before the error check, so the engine gets it even
                // when the message carries a failure.
                if (message.MetaData.AckRequired)
                {
                    BaseModel ackMessage = DataMigrationHelper.FormAckMessageForExternalClient(message.MessageHeader.MessageID, message.MessageHeader.Command);
                    ackMessage.MessageHeader.Message.Add(ECdmRequestMessage.Component.ToString(), DataMigrationInfo.Component);
                    MessageRouter.SendMessageToExternalClient(ackMessage);
                    Logger.Info("Acknowledge send for Message: " + message.MessageHeader.MessageID + " and Command: " + message.MessageHeader.Command);
                }
                // A false result means the message reported an error that has already been dealt
                // with, and nothing is forwarded to the UI.
                if (!dataMigrationErrors.ProcessErrorDetails(message))
                {
                    return;
                }

                MigrationEstimatedTimeResponseData estimatedTimeData = new MigrationEstimatedTimeResponseData();
                // The speed arrives as a string, for example "123456". It is kept as text for the
                // UI and also parsed below into the shared state.
                estimatedTimeData.AverageTransferSpeed = message.MessageHeader.Message[ECdmRequestMessage.AvgTransferSpeed.ToString()].ToString();
                // Convert.ToInt64 throws on text that is not a whole number or is outside the long
                // range, and the catch then treats that as an engine failure. The UI copy was
                // already filled in the line above, but it is never sent.
                DataMigrationInfo.AverageTransferSpeed = Convert.ToInt64(message.MessageHeader.Message[ECdmRequestMessage.AvgTransferSpeed.ToString()].ToString());

                // FirstOrDefault gives a null key when no pending request is waiting for this
                // response type, and the UI then gets a list holding one null entry.
                RequestDetails request = DataMigrationHelper.MigrationInProgress.FirstOrDefault(x => x.Value.Contains(ERequestType.MigrationEstimatedTimeResponse)).Key;

                // Progress is fixed at 100 because this single message is the complete answer to
                // the request.
                MessageResponse messageResponse = new MessageResponse()
                {
                    ErrorDetails = null,
                    Progress = 100,
                    RequestDetails = new System.Collections.Generic.List<RequestDetails>() { request },
                    ResponseData = estimatedTimeData
                };

                MessageRouter.SendMessageToInternalClient(messageResponse);
                Logger.Info("Successfully send Migration EstimatedTimeResponse message from Core to UI ");

            }
            catch (Exception ex)
            {
                Logger.Error("Unable to process EstimatedTimeResponse -> EstimatedTimeResponse command " + ex.Message);
                dataMigrationErrors.HandleCDMException();
            }

        }

        #endregion


    }
}
