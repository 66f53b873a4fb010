/*
 * Handles a command from the UI: when its name is SendCompatibilty, it marks the compatibility
 * stage as passed in the shared DataMigrationInfo state and tells the flow manager that the step
 * status changed. Any other known command name is ignored, and parse failures are only logged.
 */
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using System;
using Torritix.DordeTor.Client.DomainModel.DataMigration;
using Torritix.DordeTor.Client.Utilities.Contracts;
using System.Runtime.Versioning;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.APIs
{
    [SupportedOSPlatform("windows")]
    public class CompatibilityMigrationApi : BaseHandler
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(CompatibilityMigrationApi));
        public readonly IFlowManager FlowManager;

        public CompatibilityMigrationApi(IMessageRouterManager messageRouterManager, IFlowManager flowMgr)
            : base(messageRouterManager)
        {
            FlowManager = flowMgr;
        }

        /// <summary>
        /// This Method Checks if Command is valid SendCompatibilty
        /// </summary>
        /// <param name="message">The base command sent from UI.</param>
        public override void Invoke(BaseCommand message)
        {
            try
            {
                // Enum.Parse ignores case here, so "sendcompatibilty" also matches. A name that is
                // not an ECdmFlowCommand member, or a null command, throws and ends in the catch
                // below.
                if (Enum.Parse<ECdmFlowCommand>(message.Command, true) == ECdmFlowCommand.SendCompatibilty)
                {
                    SendCompatibilityToCdm();
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error occured while running: {message.MessageId}->{message.Command}: {ex.Message}");
            }
        }

        /// <summary>
        /// This Method sends Compatibility to cdm
        /// </summary>
        private void SendCompatibilityToCdm()
        {
            // No check runs here. The stage is set to CheckCompatibilitySuccess before the flow
            // manager is signalled with the text of FlowStateSignalStatus.UPDATED.
            DataMigrationInfo.CompatibilityStatusDetails.IsCompatabiltyStageCompleted = ECdmCompatibilityStatus.CheckCompatibilitySuccess;
            FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.UPDATED.ToString());
        }
    }
}
