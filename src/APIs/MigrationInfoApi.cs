/*
 * Handles migration-info commands by parsing the command name case-insensitively and dispatching
 * it to one sender. Four of the senders build a response model with FormBaseModelReponseToCdm from
 * a CdmCommandTable entry. They copy Component, IsNewPCForDataMigration and command-specific
 * values from DataMigrationInfo into its message header, then pass it to
 * MessageRouter.SendMessageToExternalClient. The SendMigrationInfo command sends nothing and only
 * marks the current flow step complete through FlowManager. Sender failures are logged and passed
 * to DataMigrationErrorsUtility.HandleCDMException, while parse failures and exceptions escaping
 * SendMigrationInfoToCdm are only logged by Invoke.
 */
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DataMigration.EnumUtilities;
using System;
using System.Runtime.Versioning;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.APIs
{
    /// <summary>
    /// The attribute marks the handler as Windows-only for platform-compatibility analysis, so use
    /// from code targeting other platforms is flagged by the analyzer.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class MigrationInfoApi : BaseHandler
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(MigrationInfoApi));

        /// <summary>
        /// Used only by the SendMigrationInfo command, to report the current flow step as complete.
        /// </summary>
        public readonly IFlowManager FlowManager;

        /// <summary>
        /// Used only by the folder-details sender, to register a timeout before that request goes
        /// out.
        /// </summary>
        public readonly IMessageTracker MessageTracker;

        /// <summary>
        /// Every sender's catch block calls its HandleCDMException, and it supplies
        /// SendTimeoutMessageToUI, the callback that the folder-details sender registers.
        /// </summary>
        public readonly IDataMigrationErrorsUtility DataMigrationErrorsUtility;

        public MigrationInfoApi(IMessageRouterManager messageRouterManager, IFlowManager flowMgr, IMessageTracker messageTracker, IDataMigrationErrorsUtility dataMigrationErrorsUtility) : base(messageRouterManager)
        {
            FlowManager = flowMgr;
            MessageTracker = messageTracker;
            DataMigrationErrorsUtility = dataMigrationErrorsUtility;
        }

        /// <summary>
        /// Enum.Parse with ignoreCase true matches the command text in any letter case, so
        /// "setdrivemapping" selects SetDriveMapping. A null or unknown name throws and is only
        /// logged below. A parsed value with no case here, such as a numeric string naming no
        /// member, falls to default and does nothing.
        /// </summary>
        public override void Invoke(BaseCommand message)
        {
            try
            {
                switch (Enum.Parse<ECdmFlowCommand>(message.Command, true))
                {
                    case ECdmFlowCommand.SendMigrationInfo:
                        SendMigrationInfoToCdm();
                        break;
                    case ECdmFlowCommand.SendFolderDeatils:
                        SendFolderDeatilsToCdm();
                        break;
                    case ECdmFlowCommand.SendRecalculateSpaceInfo:
                        SendRecalculateSpaceInfoMessageToCdm();
                        break;
                    case ECdmFlowCommand.SetDriveMapping:
                        SendDriveMappingInfoToCdm();
                        break;
                    case ECdmFlowCommand.SendEstimatedTimeResponse:
                        SendEstimatedTimeResponseToCdm();
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Reached by parse failures and by exceptions from SendMigrationInfoToCdm, which
                // has no try of its own; HandleCDMException is not called on this path.
                Logger.Error($"Error occured while running: {message.MessageId}->{message.Command}: {ex.Message}");
            }
        }

        /// <summary>
        /// Like the other senders, a failure here is logged and HandleCDMException is called.
        /// </summary>
        private void SendDriveMappingInfoToCdm()
        {
            try
            {
                // The message carries only three entries, Component, IsNewPCForDataMigration and
                // DriveMapping, each read from DataMigrationInfo at send time.
                BaseModel baseModel = DataMigrationHelper.FormBaseModelReponseToCdm(CdmCommandTable.MigrationInfoSetDriveMapping.MessageID, CdmCommandTable.MigrationInfoSetDriveMapping.Command);
                baseModel.MessageHeader.Message.Add(ECdmRequestMessage.Component.ToString(), DataMigrationInfo.Component);
                baseModel.MessageHeader.Message.Add(ECdmRequestMessage.IsNewPCForDataMigration.ToString(), DataMigrationInfo.IsNewPCForDataMigration);
                baseModel.MessageHeader.Message.Add(ECdmMigrationDetails.DriveMapping.ToString(), DataMigrationInfo.DriveMapping);
                MessageRouter.SendMessageToExternalClient(baseModel);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to construct MigrationInfo SetDriveMapping message:" + ex.Message);
                DataMigrationErrorsUtility.HandleCDMException();
            }
        }

        private void SendRecalculateSpaceInfoMessageToCdm()
        {
            try
            {
                // Sends the whole space picture in one message: rescan flag, selected and
                // deselected common files, drive mapping and drive space info, followed by the two
                // identifying entries.
                BaseModel baseModel = DataMigrationHelper.FormBaseModelReponseToCdm(CdmCommandTable.MigrationInfoRecalculateSpaceInformation.MessageID, CdmCommandTable.MigrationInfoRecalculateSpaceInformation.Command);
                baseModel.MessageHeader.Message.Add(ECdmMigrationDetails.reScanDrives.ToString(), DataMigrationInfo.ReScanDrives);
                baseModel.MessageHeader.Message.Add(ECdmMigrationDetails.selectedCommonFiles.ToString(), DataMigrationInfo.SelectedCommonFiles);
                baseModel.MessageHeader.Message.Add(ECdmMigrationDetails.deselectedCommonFiles.ToString(), DataMigrationInfo.DeselectedCommonFiles);
                baseModel.MessageHeader.Message.Add(ECdmMigrationDetails.DriveMapping.ToString(), DataMigrationInfo.DriveMapping);
                baseModel.MessageHeader.Message.Add(ECdmMigrationDetails.DriveSpaceInfo.ToString(), DataMigrationInfo.DriveSpaceInfo);
                baseModel.MessageHeader.Message.Add(ECdmRequestMessage.Component.ToString(), DataMigrationInfo.Component);
                baseModel.MessageHeader.Message.Add(ECdmRequestMessage.IsNewPCForDataMigration.ToString(), DataMigrationInfo.IsNewPCForDataMigration);
                MessageRouter.SendMessageToExternalClient(baseModel);
            }
            catch (Exception ex)
            {
                Logger.Error("Data Migration: Exception occurred while sending RecalculateSpace Info message: " + ex.Message);
                DataMigrationErrorsUtility.HandleCDMException();
            }
        }

        private void SendFolderDeatilsToCdm()
        {
            try
            {
                BaseModel baseModel = DataMigrationHelper.FormBaseModelReponseToCdm(CdmCommandTable.MigrationInfoFolderTreeDetails.MessageID, CdmCommandTable.MigrationInfoFolderTreeDetails.Command);
                baseModel.MessageHeader.Message.Add(ECdmRequestMessage.Component.ToString(), DataMigrationInfo.Component);
                baseModel.MessageHeader.Message.Add(ECdmRequestMessage.IsNewPCForDataMigration.ToString(), DataMigrationInfo.IsNewPCForDataMigration);
                baseModel.MessageHeader.Message.Add(ECdmRequestMessage.RootDirectory.ToString(), DataMigrationInfo.RootDirectory);
                // The Timeout key is registered with SendTimeoutMessageToUI and 300 before the
                // send, so it is already registered even when SendMessageToExternalClient throws
                // into the catch below; no other sender here registers one.
                MessageTracker.Register(EMessageTrackerkey.Timeout, DataMigrationErrorsUtility.SendTimeoutMessageToUI, 300);
                MessageRouter.SendMessageToExternalClient(baseModel);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to construct MigrationInfo FolderTreeDetails message:" + ex.Message);
                DataMigrationErrorsUtility.HandleCDMException();
            }
        }

        /// <summary>
        /// Despite its name this sends no message; it only signals the current flow step Complete,
        /// and any exception from FlowManager reaches Invoke's catch, which logs without calling
        /// HandleCDMException.
        /// </summary>
        private void SendMigrationInfoToCdm()
        {
            FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.Complete.ToString());
        }

        private void SendEstimatedTimeResponseToCdm()
        {
            try
            {
                // The request carries only Component and IsNewPCForDataMigration; no estimate
                // values are included in it.
                BaseModel baseModel = DataMigrationHelper.FormBaseModelReponseToCdm(CdmCommandTable.MigrationEstimatedTime.MessageID, CdmCommandTable.MigrationEstimatedTime.Command);
                baseModel.MessageHeader.Message.Add(ECdmRequestMessage.Component.ToString(), DataMigrationInfo.Component);
                baseModel.MessageHeader.Message.Add(ECdmRequestMessage.IsNewPCForDataMigration.ToString(), DataMigrationInfo.IsNewPCForDataMigration);
                MessageRouter.SendMessageToExternalClient(baseModel);
            }
            catch (Exception ex)
            {
                Logger.Error("Data Migration: Exception occurred while sending MigrationEstimatedTime request: " + ex.Message);
                DataMigrationErrorsUtility.HandleCDMException();
            }
        }

    }
}
