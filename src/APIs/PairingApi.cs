/*
 * Dispatches two pairing commands parsed case-insensitively from the incoming command name. A
 * verification-code request sends nothing itself. It marks the flow step complete only when the
 * pre-check succeeded and the IsPreCheckCancelledInUI flag, which PreCheckApi's cancel path sets,
 * is false. A verification-code response forwards the code from the incoming message's parameters
 * to the external client, stamped with the CDM client session. Neither sender has its own try, so
 * their failures are only logged by Invoke and HandleCDMException is never called here.
 */
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.DataMigration;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DataMigration.EnumUtilities;
using System;
using System.Runtime.Versioning;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.APIs
{
    [SupportedOSPlatform("Windows")]
    public class PairingApi : BaseHandler
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(PairingApi));

        public readonly IFlowManager FlowManager;

        public PairingApi(IMessageRouterManager messageRouter, IFlowManager flowManager) : base(messageRouter)
        {
            FlowManager = flowManager;
        }

        public override void Invoke(BaseCommand message)
        {
            try
            {
                // An unknown or null command name throws here and is logged below; a parsed value
                // other than the two cases is ignored.
                switch (Enum.Parse<ECdmFlowCommand>(message.Command, true))
                {
                    case ECdmFlowCommand.VerificationCodeRequest:
                        {
                            SendVerificationCodeRequestToCdm();
                            break;
                        }
                    case ECdmFlowCommand.VerificationCodeResponse:
                        {
                            SendVerificationCodeResponseToCdm(message);
                            break;
                        }
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error occured while running: {message.MessageId}->{message.Command}: {ex.Message}");
            }
        }

        private void SendVerificationCodeResponseToCdm(BaseCommand message)
        {
            BaseModel baseModel = DataMigrationHelper.FormBaseModelReponseToCdm(CdmCommandTable.PairingVerificationCodeResponse.MessageID, CdmCommandTable.PairingVerificationCodeResponse.Command);
            // Only this message is given a SessionSignature, taken from the router's CDM client
            // session.
            baseModel.MetaData.SessionSignature = MessageRouter.GetClientSession(EClientSource.CDM);
            baseModel.MessageHeader.Message.Add(ECdmRequestMessage.Component.ToString(), DataMigrationInfo.Component);
            baseModel.MessageHeader.Message.Add(ECdmRequestMessage.IsNewPCForDataMigration.ToString(), DataMigrationInfo.IsNewPCForDataMigration);
            // Takes the value of the first parameter whose key equals the VerificationCode name,
            // compared as a case-sensitive string; the code is copied as received, without
            // validation.
            baseModel.MessageHeader.Message.Add(ECdmRequestMessage.VerificationCode.ToString(), message.Parameters.Find(x => x.Key == ECdmRequestMessage.VerificationCode.ToString()).Value);
            Logger.Debug("VerificationResponse Send to CDM");
            MessageRouter.SendMessageToExternalClient(baseModel);
        }

        private void SendVerificationCodeRequestToCdm()
        {
            // PreCheckDetails is dereferenced without a null check, so a missing value throws into
            // Invoke's catch and the step stays unsignalled.
            if (DataMigrationInfo.PreCheckDetails.IsPreCheckSuccess)
            {
                if (!DataMigrationInfo.IsPreCheckCancelledInUI)
                {
                    // Battery and network events are handled again from this point; a pre-check
                    // cancelled in the UI keeps them ignored.
                    DataMigrationInfo.IgnoreBatteryNetworkEvents = false;
                    FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.Complete.ToString());
                }
            }
        }
    }
}
