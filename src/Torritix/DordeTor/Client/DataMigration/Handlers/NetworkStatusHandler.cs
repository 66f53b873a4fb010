/*
 * Handles network-status messages from CDM during data migration. Once the error utility accepts a
 * message, the handler parses its readiness flag, exit code, details and Wi-Fi/LAN data into a new
 * NetworkBatteryStatusDetails held in the static DataMigrationInfo. Its UI response, the
 * failure-code mapping and the network-name update all read that stored object, so parsing has to
 * run before them. A successful status can also restart pairing and resend the cached
 * compatibility response. Any exception in Invoke is logged and swallowed, and shared state
 * written before the failure is kept.
 */
using Torritix.DordeTor.Client.DomainModel.DataMigration;
using Torritix.DordeTor.Client.Plugin.DataMigration;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.MessageRouter;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Runtime.Versioning;

namespace Torritix.DordeTor.Client.DataMigration.Handlers;

/// <summary>
/// Marked Windows-only, so platform analyzers flag calls to this handler from code not guarded for
/// Windows.
/// </summary>
[SupportedOSPlatform("windows")]
public class NetworkStatusHandler : BaseHandler
{
    /// <summary>
    /// One static logger serves every instance and the static helper methods below.
    /// </summary>
    private static readonly ILogger Logger = LogManager.GetLogger(typeof(NetworkStatusHandler));

    public IDataMigrationErrorsUtility DataMigrationErrorsUtility { get; set; }

    public IDataMigrationPreCheckApi dataMigrationPreCheckApi { get; set; }

    public IMessageRouterManager messageRouter { get; set; }

    /// <summary>
    /// The same router goes to the base class and into messageRouter. Invoke uses messageRouter for
    /// the pairing restart and the compatibility resend, and MessageRouter for the network status
    /// response.
    /// </summary>
    public NetworkStatusHandler(
        IMessageRouterManager messageRouterManager,
        IDataMigrationErrorsUtility errorHandlerApi,
        IDataMigrationPreCheckApi DataMigrationPreCheckApi)
        : base(messageRouterManager)
    {
        DataMigrationErrorsUtility = errorHandlerApi;
        dataMigrationPreCheckApi = DataMigrationPreCheckApi;
        messageRouter = messageRouterManager;
    }

    /// <summary>
    /// invoke process the message received from CDM.
    /// </summary>
    /// <param name="message"></param>
    public override void Invoke(BaseModel message)
    {
        try
        {
            Logger.Info($"Network Error Message: {message.MessageHeader.MessageID} and Command: {message.MessageHeader.Command}");
            // Check the response status for failure and proceed if it's not a failure
            if (!DataMigrationErrorsUtility.ProcessErrorDetails(message, false))
            {
                Logger.Error("Network Status -> Status message is false!");
                // Go back to the previous stage . Network status is continously executes.
                // The corrosponding flow handles the UI response
                DataMigrationErrorsUtility.ProcessErrorDetails(message, true);
                // Returning here skips parsing, so the network details from the previous message
                // stay in DataMigrationInfo.
                return;
            }

            // The job id is taken here only when the header status is true.
            // NetworkStatusErrorObjectConstruction reads the same key again whatever the status
            // is.
            if (message.MessageHeader.Message != null && message.MessageHeader.Status)
            {
                if (message.MessageHeader.Message.ContainsKey(ECdmRequestMessage.JobId.ToString()))
                {
                    DataMigrationInfo.CdmJobID = message.MessageHeader.Message[ECdmRequestMessage.JobId.ToString()].ToString();
                }
            }

            // Must run before the UI send, the pairing check and UpdateNetworkName, which all read
            // the details this call stores.
            NetworkStatusErrorObjectConstruction(message);

            // IgnoreBatteryNetworkEvents suppresses only this UI message; the pairing restart and
            // the name update below still run.
            if (DataMigrationInfo.NetworkBatteryStatusDetails != null && !DataMigrationInfo.IgnoreBatteryNetworkEvents)
            {
                Logger.Debug("Initiating Network Status Response to UI");
                SendNetworkStatusResponseToUI(MessageRouter);
            }

            // Restart pairing when the network status is success after a network change
            if (DataMigrationInfo.NetworkBatteryStatusDetails.IsNetworkStatusSuccess && DataMigrationInfo.RestartPairingInit
                && DataMigrationInfo.NetworkBatteryStatusDetails.IsNetworkStatusSuccess)
            {
                Logger.Info("Network changed.Restart Pairing again");
                // An internal DataMigrationFlow command carrying StartPairing, routed through the
                // local message router rather than sent to CDM.
                BaseCommand command = new()
                {
                    MessageId = nameof(ECdmMessageId.DataMigrationFlow),
                    Command = ECdmFlowCommand.StartPairing.ToString()
                };
                // The flag is cleared before routing, so a later successful status does not
                // restart pairing again unless the flag is set once more.
                DataMigrationInfo.RestartPairingInit = false;
                // Call Pairing command to restart pairing again
                messageRouter.ProcessInternalRequest(command);
            }

            // Runs after the UI send, which may already have set the name from the LAN name.
            UpdateNetworkName();
            Logger.Debug($"NetworkName: {DataMigrationInfo.NetworkName}");

            // Check the Compatibity Completion and send it to UI
            if (DataMigrationInfo.CompatibilityStatusDetails.IsCompatabiltyStageCompleted ==
               ECdmCompatibilityStatus.CheckCompatibilityCompleted || DataMigrationInfo.CompatibilityStatusDetails.IsCompatabiltyStageCompleted ==
               ECdmCompatibilityStatus.CheckCompatibilitySuccess)
            {
                if (DataMigrationInfo.NetworkBatteryStatusDetails.IsNetworkStatusSuccess &&
                    DataMigrationInfo.CompatibilityStatusDetails.CompatibilityStatusResponse != null)
                {
                    Logger.Debug("Sending the Compatibility Status Details to UI");
                    messageRouter.SendMessageToInternalClient(DataMigrationInfo.CompatibilityStatusDetails.CompatibilityStatusResponse);
                }
            }
        }
        catch (System.Exception ex)
        {
            // Parse failures end up here, for example a FormatException from a non-numeric
            // ExitCode. The remaining steps of Invoke are then skipped.
            Logger.Error("Exception occured while executing NetworkStatusHandler " + ex.Message);
        }
    }

    /// <summary>
    /// Network Error Object construction
    /// </summary>
    /// <param name="request"></param>
    private static void NetworkStatusErrorObjectConstruction(BaseModel request)
    {
        Logger.Info("Network Status resposne from CDM: ");
        Logger.Debug(request.ToString());

        // A missing payload leaves the previously stored details in place, and Invoke goes on with
        // them.
        if (request.MessageHeader.Message == null)
        {
            return;
        }

        // A message without CheckReadinessStatus counts as success.
        bool isNetworkStatusSuccess = true;
        if (request.MessageHeader.Message.ContainsKey(ECdmRequestMessage.CheckReadinessStatus.ToString()))
        {
            // Convert.ToBoolean accepts only "true" or "false" text; any other value throws and is
            // caught in Invoke.
            isNetworkStatusSuccess = Convert.ToBoolean(request.MessageHeader.Message[ECdmRequestMessage.CheckReadinessStatus.ToString()].ToString().ToLowerInvariant());
        }

        NetworkBatteryStatusDetails networkBatteryStatusDetails = new NetworkBatteryStatusDetails();
        networkBatteryStatusDetails.IsNetworkStatusSuccess = isNetworkStatusSuccess;

        DataMigrationInfo.NetworkBatteryStatusDetails.IsNetworkStatusSuccess = isNetworkStatusSuccess;

        // networkResult only holds the deserialized Wi-Fi and LAN parts for this call and is never
        // stored.
        NetworkResult networkResult = new NetworkResult();
        networkBatteryStatusDetails.NewPC = DataMigrationInfo.IsNewPCForDataMigration;

        // Read here regardless of the header status, unlike the check in Invoke.
        if (request.MessageHeader.Message.ContainsKey(ECdmRequestMessage.JobId.ToString()))
        {
            DataMigrationInfo.CdmJobID = request.MessageHeader.Message[ECdmRequestMessage.JobId.ToString()].ToString();
        }
        if (request.MessageHeader.Message.ContainsKey(ECdmRequestMessage.Details.ToString()))
        {
            networkBatteryStatusDetails.Details = request.MessageHeader.Message[ECdmRequestMessage.Details.ToString()].ToString();
        }
        if (request.MessageHeader.Message.ContainsKey(ECdmRequestMessage.ExitCode.ToString()))
        {
            // For example, "12" becomes FailureCode 12. Without the key, FailureCode keeps the
            // value the new object starts with.
            networkBatteryStatusDetails.FailureCode = Convert.ToInt32(request.MessageHeader.Message[ECdmRequestMessage.ExitCode.ToString()].ToString().ToLowerInvariant());
        }

        if (request.MessageHeader.Message.ContainsKey(ECdmRequestMessage.WiFi.ToString()))
        {
            // The entry's string form is parsed as JSON. A literal null yields a null WifiResult,
            // which the else branch handles.
            networkResult.Wifi = JsonSerializer.Deserialize<WifiResult>(
                request.MessageHeader.Message[ECdmRequestMessage.WiFi.ToString()].ToString());
            if (networkResult.Wifi != null)
            {
                networkBatteryStatusDetails.WifiName = networkResult.Wifi.WifiName;
                networkBatteryStatusDetails.WifiType = networkResult.Wifi.Type;
            }
            else
            {
                // Empty names make SendNetworkStatusResponseToUI and UpdateNetworkName ignore
                // Wi-Fi.
                networkBatteryStatusDetails.WifiName = string.Empty;
                networkBatteryStatusDetails.WifiType = string.Empty;
            }
        }
        if (request.MessageHeader.Message.ContainsKey(ECdmRequestMessage.Lan.ToString()))
        {
            networkResult.Lan = JsonSerializer.Deserialize<LanResult>(
                request.MessageHeader.Message[ECdmRequestMessage.Lan.ToString()].ToString());
            if (networkResult.Lan != null)
            {
                networkBatteryStatusDetails.LanName = networkResult.Lan.LanName;
                networkBatteryStatusDetails.LanType = networkResult.Lan.Type;
            }
            else
            {
                networkBatteryStatusDetails.LanName = string.Empty;
                networkBatteryStatusDetails.LanType = string.Empty;
            }
        }

        // The whole object is replaced, so values missing from this message, such as a LAN name,
        // are not carried over from earlier messages.
        DataMigrationInfo.NetworkBatteryStatusDetails = networkBatteryStatusDetails;
    }

    /// <summary>
    /// Send Network Status Response to UI
    /// </summary>
    /// <param name="messageRouterManager"></param>
    private static void SendNetworkStatusResponseToUI(IMessageRouterManager messageRouterManager)
    {
        ErrorDetailsData responseData = new ErrorDetailsData();
        if (DataMigrationInfo.NetworkBatteryStatusDetails != null)
        {
            responseData.ErrorCategorySource = ErrorCategorySource.Network;

            // ProcessFailureCode fills in the same instance and returns it.
            responseData = ProcessFailureCode(responseData);

            if (!string.IsNullOrEmpty(DataMigrationInfo.NetworkBatteryStatusDetails.WifiName))
            {
                responseData.WifiName = DataMigrationInfo.NetworkBatteryStatusDetails.WifiName;
                responseData.WifiType = DataMigrationInfo.NetworkBatteryStatusDetails.WifiType;
            }
            if (!string.IsNullOrEmpty(DataMigrationInfo.NetworkBatteryStatusDetails.LanName))
            {
                responseData.LanName = DataMigrationInfo.NetworkBatteryStatusDetails.LanName;
                responseData.LanType = DataMigrationInfo.NetworkBatteryStatusDetails.LanType;
            }
            // With no Wi-Fi name, the LAN name becomes the network name; when both are empty the
            // earlier name is kept, as UpdateNetworkName does.
            if (string.IsNullOrEmpty(DataMigrationInfo.NetworkBatteryStatusDetails.WifiName) && !string.IsNullOrEmpty(DataMigrationInfo.NetworkBatteryStatusDetails.LanName))
            {
                DataMigrationInfo.NetworkName = DataMigrationInfo.NetworkBatteryStatusDetails.LanName;
            }

            // The network response is always marked recoverable; Status carries whether the
            // network check passed.
            responseData.Recoverable = true;
            responseData.Status = DataMigrationInfo.NetworkBatteryStatusDetails.IsNetworkStatusSuccess;

            // Check the Current network status and response to UI
            string requestId = Guid.NewGuid().ToString();
            RequestDetails requestDetails = new()
            {
                RequestId = requestId,
                ScanSource = EScanSource.Manual
            };

            // Progress is reported as complete and ErrorDetails stays null; any failure is carried
            // in ResponseData.
            MessageResponse responseMessage = new()
            {
                ErrorDetails = null,
                Progress = 100,
                RequestDetails = new List<RequestDetails>() { requestDetails },
                ResponseData = responseData
            };

            messageRouterManager.SendMessageToInternalClient(responseMessage);
        }
    }

    /// <summary>
    /// Update Network Name
    /// </summary>
    private static void UpdateNetworkName()
    {
        // Wi-Fi takes priority. For example, WifiName "" with LanName "Eth1" sets NetworkName to
        // "Eth1", and if both are empty the earlier name is kept.
        if (!string.IsNullOrEmpty(DataMigrationInfo.NetworkBatteryStatusDetails.WifiName))
        {
            DataMigrationInfo.NetworkName = DataMigrationInfo.NetworkBatteryStatusDetails.WifiName;
        }
        else if (!string.IsNullOrEmpty(DataMigrationInfo.NetworkBatteryStatusDetails.LanName))
        {
            DataMigrationInfo.NetworkName = DataMigrationInfo.NetworkBatteryStatusDetails.LanName;
        }
    }

    /// <summary>
    /// Process the failure code and construct the response data for UI
    /// </summary>
    /// <param name="responseData"></param>
    /// <returns></returns>
    private static ErrorDetailsData ProcessFailureCode(ErrorDetailsData responseData)
    {
        // Zero means no error to show. For example, FailureCode 0 gives "" and 7 gives "7".
        if (DataMigrationInfo.NetworkBatteryStatusDetails.FailureCode == 0)
        {
            responseData.DisplayErrorCode = string.Empty;
        }
        else
        {
            responseData.DisplayErrorCode = DataMigrationInfo.NetworkBatteryStatusDetails.FailureCode.ToString();
        }

        // Check for network status and raiseError accordingly
        switch (DataMigrationInfo.NetworkBatteryStatusDetails.FailureCode)
        {
            // A Bluetooth retry lets the user continue migrating from the summary stage and offers
            // a retry at any other stage.
            case (int)InternalErrorCode.E_NET_BLUETOOTH_RETRY:
                if (DataMigrationInfo.IsViewSummaryStage)
                    responseData.ErrorCategory = ECdmErrorCategory.ContinuetoMigrate.ToString();
                else
                    responseData.ErrorCategory = ECdmErrorCategory.TryAgain.ToString();
                break;
            // Same stage split as the retry case, but with the Bluetooth-specific categories.
            case (int)InternalErrorCode.E_NET_BLUETOOTH_FAIL:
                if (DataMigrationInfo.IsViewSummaryStage)
                    responseData.ErrorCategory = ECdmErrorCategory.ContinuetoMigrateBluetooth.ToString();
                else
                    responseData.ErrorCategory = ECdmErrorCategory.TryAgainBluetooth.ToString();
                break;
            // A new-interface failure always maps to TryAgainBluetooth, whatever the stage.
            case (int)InternalErrorCode.E_NET_NEW_INTERFACE_FAIL:
                responseData.ErrorCategory = ECdmErrorCategory.TryAgainBluetooth.ToString();
                break;
            case (int)InternalErrorCode.E_NOT_COMPATIBLE_DEVICE:
                // Blocks the calling thread for one second without setting a category, then
                // returns normally.
                System.Threading.Thread.Sleep(1000);
                break;
            // Any other code leaves ErrorCategory at whatever the new ErrorDetailsData holds.
            default:
                break;
        }

        // This is the same object the caller passed in, now with the display code and category
        // set.
        return responseData;
    }
}
