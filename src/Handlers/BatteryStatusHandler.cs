/*
 * Handles a battery-status notification from CDM. Messages that ProcessErrorDetails rejects are
 * dropped; otherwise the handler records the CDM job ID and rebuilds
 * DataMigrationInfo.NetworkBatteryStatusDetails from the message. It then reports the outcome to
 * the UI as an ErrorDetailsData response, unless IgnoreBatteryNetworkEvents is set.
 * DataMigrationInfo is static state shared with the other handlers: when the compatibility stage
 * has already finished and the battery check passed, the compatibility response cached by
 * CompatibilityMigrationResponseHandler is sent to the UI again. Any exception is logged and
 * passed to HandleCDMException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DataMigration;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;


namespace Torritix.DordeTor.Client.Plugin.DataMigration.Handlers
{
    [SupportedOSPlatform("windows")]
    public class BatteryStatusHandler : BaseHandler
    {
        public IDataMigrationErrorsUtility DataMigrationErrorsUtility { get; set; }
        /// <summary>
        /// The same router is also given to the base class; the UI messages sent from Invoke go
        /// through this property.
        /// </summary>
        public IMessageRouterManager messageRouter { get; set; }
        public BatteryStatusHandler(IDataMigrationErrorsUtility dataMigrationErrorsUtility, IMessageRouterManager messageRouterManager) : base(messageRouterManager)
        {
            DataMigrationErrorsUtility = dataMigrationErrorsUtility;
            messageRouter = messageRouterManager;
        }

        /// <summary>
        ///  Method to Receive Battery Status notification message from CDM
        /// and forward the response to the UI
        /// </summary>
        public override void Invoke(BaseModel message)
        {
            //Validate the CDM response if it contains any Error Details. If there is any error, sends the error details to UI and returns from this method. 
            try
            {
                // A false result means the message carried error details, and the method returns
                // before anything in DataMigrationInfo is changed.
                if (!DataMigrationErrorsUtility.ProcessErrorDetails(message))
                {
                    return;
                }

                if (message.MessageHeader.Message != null)
                {
                    // Here the job ID is taken only when the header status is true;
                    // BatteryStatusErrorObjectConstruction stores it again whenever the key is
                    // present, whatever the status.
                    if (message.MessageHeader.Status && message.MessageHeader.Message.ContainsKey(ECdmRequestMessage.JobID.ToString()))
                    {
                        DataMigrationInfo.CdmJobID = message.MessageHeader.Message[ECdmRequestMessage.JobID.ToString()].ToString();
                    }
                }
                // Must run before the UI step, because SendBatteryStatusResponseToUI reads the
                // details object that this call replaces.
                BatteryStatusErrorObjectConstruction(message);
                Logger.Debug($" IgnoreBatteryNetworkEvents: {DataMigrationInfo.IgnoreBatteryNetworkEvents}");
                // With IgnoreBatteryNetworkEvents set, the details are still recorded in
                // DataMigrationInfo, but no battery response reaches the UI.
                if (DataMigrationInfo.NetworkBatteryStatusDetails != null && !DataMigrationInfo.IgnoreBatteryNetworkEvents)
                {
                    Logger.Debug("Initiating Battery Status Response to UI");
                    SendBatteryStatusResponseToUI(messageRouter);
                }
                // Either CheckCompatibilityCompleted or CheckCompatibilitySuccess counts as a
                // finished compatibility stage.
                if (DataMigrationInfo.CompatibilityStatusDetails.IsCompatabiltyStageCompleted == ECdmCompatibilityStatus.CheckCompatibilityCompleted || DataMigrationInfo.CompatibilityStatusDetails.IsCompatabiltyStageCompleted == ECdmCompatibilityStatus.CheckCompatibilitySuccess)
                {
                    // The cached response is null until CompatibilityMigrationResponseHandler has
                    // sent one, and that handler clears it while building a new one, so nothing is
                    // resent in between.
                    if (DataMigrationInfo.NetworkBatteryStatusDetails.IsBatteryStatusSuccess && DataMigrationInfo.CompatibilityStatusDetails.CompatibilityStatusResponse != null)
                    {
                        Logger.Debug($"Sending the Compatibility Status Details to UI");
                        messageRouter.SendMessageToInternalClient(DataMigrationInfo.CompatibilityStatusDetails.CompatibilityStatusResponse);
                    }
                }
            } catch (Exception e)
            {
                // Format errors from Convert.ToBoolean or Convert.ToInt32 in the construction step
                // also end here, so a bad field value becomes a CDM exception report instead of a
                // battery response.
                Logger.Error($"Exception occured while executing BatteryStatusHandler {e.Message}");
                DataMigrationErrorsUtility.HandleCDMException();
            }
        }

        private static readonly ILogger Logger = LogManager.GetLogger(typeof(BatteryStatusHandler));

        /// <summary>
        ///  Method to prepare the Battery status data 
        /// Parses the incoming JSON and fill in the Battery Status Details accordingly.
        /// Value for isBatteryStatusSuccess is Boolean. example:true or false.
        /// Error code is passed by CDM as a string value. example : "2332","2554" etc.
        /// </summary>
        private static void BatteryStatusErrorObjectConstruction(BaseModel request)
        {
            Logger.Info("Battery response From CDM: ");
            // Without a message body nothing is stored, so the details from an earlier battery
            // message stay in DataMigrationInfo and Invoke reports those.
            if (request.MessageHeader.Message == null)
            {
                return;
            }
            // A missing IsBatteryStatusSuccess entry counts as success.
            bool _isBatteryStatusSuccess = true;
            if (request.MessageHeader.Message.ContainsKey(ECdmRequestMessage.IsBatteryStatusSuccess.ToString()))
            {
                // Convert.ToBoolean accepts only "true" or "false" here; any other text throws
                // FormatException, which Invoke catches.
                _isBatteryStatusSuccess = Convert.ToBoolean(request.MessageHeader.Message[ECdmRequestMessage.IsBatteryStatusSuccess.ToString()].ToString().ToLowerInvariant());
            }

            NetworkBatteryStatusDetails networkBatteryStatusDetails = new NetworkBatteryStatusDetails
            {
                IsBatteryStatusSuccess = _isBatteryStatusSuccess
            };
            DataMigrationInfo.NetworkBatteryStatusDetails.IsBatteryStatusSuccess = _isBatteryStatusSuccess;
            // NewPC comes from the shared IsNewPCForDataMigration value, not from the message.
            networkBatteryStatusDetails.NewPC = DataMigrationInfo.IsNewPCForDataMigration;

            if (request.MessageHeader.Message.ContainsKey(ECdmRequestMessage.JobID.ToString()))
            {
                DataMigrationInfo.CdmJobID = request.MessageHeader.Message[ECdmRequestMessage.JobID.ToString()].ToString();
            }
            if (request.MessageHeader.Message.ContainsKey(ECdmRequestMessage.FailureDetails.ToString()))
            {
                networkBatteryStatusDetails.Details = request.MessageHeader.Message[ECdmRequestMessage.FailureDetails.ToString()].ToString();
            }
            if (request.MessageHeader.Message.ContainsKey(ECdmRequestMessage.FailureCode.ToString()))
            {
                // FailureCode stays 0 when the key is absent; a value such as "2465" becomes 2465,
                // and a non-numeric string throws FormatException.
                networkBatteryStatusDetails.FailureCode = Convert.ToInt32(request.MessageHeader.Message[ECdmRequestMessage.FailureCode.ToString()].ToString().ToLowerInvariant());
            }
            // The new object replaces the shared one as a whole, so Details and FailureCode from
            // an earlier message do not carry over.
            DataMigrationInfo.NetworkBatteryStatusDetails = networkBatteryStatusDetails;

        }

        /// <summary>
        /// Builds the UI payload from the stored battery details; Invoke calls it only after the
        /// construction step has run.
        /// </summary>
        private static void SendBatteryStatusResponseToUI(IMessageRouterManager messageRouterManager)
        {
            ErrorDetailsData batteryStatusData = new ErrorDetailsData();
            // A FailureCode of 0 means no failure and is shown as an empty display code; a code of
            // 2461, for example, is shown as "2461".
            if (DataMigrationInfo.NetworkBatteryStatusDetails.FailureCode == 0)
            {
                batteryStatusData.DisplayErrorCode = string.Empty;
            }
            else
            {
                batteryStatusData.DisplayErrorCode = DataMigrationInfo.NetworkBatteryStatusDetails.FailureCode.ToString();
            }
            batteryStatusData.Status = DataMigrationInfo.NetworkBatteryStatusDetails.IsBatteryStatusSuccess;

            if (DataMigrationInfo.NetworkBatteryStatusDetails != null)
            {
                // Only 2465 and 2461 map to an error category; any other code leaves ErrorCategory
                // unset.
                if (DataMigrationInfo.NetworkBatteryStatusDetails.FailureCode == 2465)
                {
                    batteryStatusData.ErrorCategory = ECdmErrorCategory.NotFullyCharged.ToString();
                }
                // For 2461 the source PC model from DataMigrationInfo is attached as well.
                if (DataMigrationInfo.NetworkBatteryStatusDetails.FailureCode == 2461)
                {
                    batteryStatusData.ErrorCategory = ECdmErrorCategory.BatteryDrainOut.ToString();
                    batteryStatusData.SourcePCModel = DataMigrationInfo.SourcePCModel;
                }
                //DM error recoverable set to true
                batteryStatusData.Recoverable = true;
                // Each response gets a fresh GUID request ID with SubAgent as the scan source,
                // instead of reusing a pending request's details.
                string requestId = Guid.NewGuid().ToString();
                RequestDetails requestDetails = new RequestDetails
                {
                    RequestId = requestId,
                    ScanSource = EScanSource.SubAgent
                };
                MessageResponse response = new MessageResponse();
                response.ErrorDetails = null;
                // The response is final, with Progress 100 and no ErrorDetails; the battery
                // outcome travels only in ResponseData.
                response.Progress = 100;
                response.RequestDetails = new List<RequestDetails>() { requestDetails };
                response.ResponseData = batteryStatusData;
                messageRouterManager.SendMessageToInternalClient(response);
            }
        }
    }
}
