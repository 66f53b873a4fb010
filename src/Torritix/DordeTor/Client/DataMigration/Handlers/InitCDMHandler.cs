using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
using System;
using System.Runtime.Versioning;
using Torritix.DordeTor.Client.Diagnostics;

namespace Torritix.DordeTor.Client.DataMigration.Handlers
{
    /// <summary>
    /// Message handler
    /// to process the init request from React UI to 
    /// the CDM in client.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class InitCDMHandler : BaseHandler 
    {
        /// <summary>
        /// Handles the Init request, builds the reply, sends it to the external client and then
        /// signals the flow that a message went to the UI.
        /// </summary>
        readonly ILogger Logger = LogManager.GetLogger(typeof(InitCDMHandler));

        /// <summary>
        /// Variable to store the reference of message router manager
        /// </summary>
        private readonly IMessageRouterManager _messageRouter;

        /// <summary>
        /// Interface variable to access flow parameters
        /// </summary>
        public IFlowManager FlowManager { get; set; }

        /// <summary>
        /// defines the DataMigrationInitUtility 
        /// </summary>
        public IDataMigrationInitUtility DataMigrationInitUtility { get; set; }

        /// <summary>
        /// constructor of init command
        /// </summary>
        /// <param name="flowManager"></param>
        /// <param name="dataMigrationInitUtility"></param>
        /// <param name="messageRouter"></param>
        public InitCDMHandler(IFlowManager flowManager, IDataMigrationInitUtility dataMigrationInitUtility, IMessageRouterManager messageRouter)
            : base(messageRouter)
        {
            FlowManager = flowManager;
            DataMigrationInitUtility = dataMigrationInitUtility;
            _messageRouter = messageRouter;
        }

        /// <summary>
        /// Performs the basic required activities on the Init request
        /// the raised flag to send Init response to
        /// the client UI.
        /// </summary>
        /// <param name="message"></param>
        public override void Invoke(BaseModel message)
        {
            try
            {
                Logger.Info($"Init message receive from client:{message.MetaData.Source}");
                // The async builder is blocked on synchronously, so Invoke keeps its void
                // signature but holds the calling thread until the reply is built.
                BaseModel response = DataMigrationInitUtility.ConstructInitMessageStructureAsync(message).ConfigureAwait(false).GetAwaiter().GetResult();
                _messageRouter.SendMessageToExternalClient(response);
                Logger.Info($"Ack message send for MessageID-{message.MessageHeader.MessageID} and Command-{message.MessageHeader.Command} to client: {message.MetaData.Source}");
                // The flow signal is raised only after the reply has been sent; an exception
                // before this point skips the signal, so the flow never advances for that request.
                FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.SendMessageToUI.ToString());
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the sender gets no reply when building or
                // sending fails.
                Logger.Error("Error occurred while processing init message from source Details:" + ex.Message);
            }
        }
    }
}
