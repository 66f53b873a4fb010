/*
 * Processes CDM's precheck migration response. Invoke lets the errors utility vet the message,
 * then PreCheckErrorInformation parses the result into shared DataMigrationInfo state. That state
 * holds the logged-in user info and a rebuilt PreCheckDetails from BuildPreCheckErrorDetails,
 * which walks six error categories and may add network-type and Wi-Fi entries. During that build,
 * UpdateNetworkName stores the network name, which Invoke sends to the UI after redirecting to
 * unprocessed requests. Because of this, parsing must run before the network-name check in Invoke.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DataMigration;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.Handlers
{
    [SupportedOSPlatform("windows")]
    public class PreCheckMigrationResponseHandler : BaseHandler
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(PreCheckMigrationResponseHandler));

        private readonly IDataMigrationPreCheckApi PreCheckHandlerApi;

        private readonly IDataMigrationErrorsUtility DataMigrationErrorsUtility;

        public PreCheckMigrationResponseHandler(IDataMigrationPreCheckApi dataMigrationPreCheckApi, IDataMigrationErrorsUtility dataMigrationErrorsApi, IMessageRouterManager messageRouter)
        : base(messageRouter)
        {
            PreCheckHandlerApi = dataMigrationPreCheckApi;
            DataMigrationErrorsUtility = dataMigrationErrorsApi;
        }

        /// <summary>
        /// This Method will parse the information from  response of PreCheck request from the CDM and later info will be sent to UI
        /// </summary>
        /// <param name="message">BaseModel received from CDM</param>
        public override void Invoke(BaseModel message)
        {
            try
            {
                Logger.Info("Precheck Migration Response: " + message.MessageHeader.MessageID + " " + message.MessageHeader.Command);
                // The rest runs only when ProcessErrorDetails accepts the message; otherwise the
                // method returns without sending anything.
                if (DataMigrationErrorsUtility.ProcessErrorDetails(message, true))
                {
                    // Update Source info from response from CDM for ErrorDetails
                    if (message.MessageHeader.Message != null)
                    {
                        Logger.Debug("Retrieve PreCheck error details from response and assign to PreCheckErrorList");
                        PreCheckErrorInformation(message);
                    }
                    // Redirect to uncompleted request.
                    PreCheckHandlerApi.RedirectUnProcessedMessage(ERequestType.PrecheckMigrationResponse);
                    // Send Network details from precheck gathering task to UI.
                    if (!string.IsNullOrEmpty(DataMigrationInfo.NetworkName))
                    {
                        PrecheckMigrationResponseData precheckMigrationResponseData = new PrecheckMigrationResponseData();
                        precheckMigrationResponseData.Network = DataMigrationInfo.NetworkName;
                        // The first in-progress entry whose value contains SendNetworkDetails
                        // supplies the request details for this reply.
                        RequestDetails requestDetails = DataMigrationHelper.MigrationInProgress.Where(x => x.Value.Contains(ERequestType.SendNetworkDetails)).FirstOrDefault().Key;
                        MessageResponse response = new MessageResponse
                        {
                            ErrorDetails = null,
                            Progress = 100,
                            RequestDetails = new System.Collections.Generic.List<RequestDetails>() { requestDetails },
                            ResponseData = precheckMigrationResponseData
                        };
                        MessageRouter.SendMessageToInternalClient(response);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error occurred while processing MigrationResponse : {ex.Message}");
                // Only exceptions raised in Invoke itself reach here, because
                // PreCheckErrorInformation and UpdateNetworkName catch and log their own.
                DataMigrationErrorsUtility.HandleCDMException();
            }
        }

        /// <summary>
        /// This method will extract useful Error message from MigrationResponse
        /// </summary>
        /// <param name="request">BaseModel from MigrationResponse</param>
        private void PreCheckErrorInformation(BaseModel request)
        {
            Logger.Info("Precheck Error response processing");
            try
            {
                if (request.MessageHeader.Message == null)
                {
                    return;
                }
                // Five entries are read from the message, each keyed by the text of an enum
                // member: PreCheckResult, JobId, Method, NewPC and Success. Convert.ToBoolean
                // accepts "True" or "false" in any case, and other text throws FormatException.
                // The catch below logs that exception, and the shared state is left unchanged.
                PreCheckResult preCheckResult = JsonSerializer.Deserialize<PreCheckResult>(request.MessageHeader.Message[ECdmReqMsg.PreCheckResult.ToString()].ToString());
                PreCheckMigrationResponse preCheckMigrationResponse = new PreCheckMigrationResponse
                {
                    PreCheckResultCDM = preCheckResult,
                    JobID = request.MessageHeader.Message[ECdmRequestMessage.JobId.ToString()].ToString(),
                    Component = request.MessageHeader.Message[ECdmRequestMessage.Method.ToString()].ToString(),
                    NewPC = Convert.ToBoolean(request.MessageHeader.Message[ECdmRequestMessage.NewPC.ToString()].ToString()),
                    PreCheckSuccess = Convert.ToBoolean(request.MessageHeader.Message[ECdmReqMsg.Success.ToString()].ToString()),

                };
                // The flag is set on the current details first; the replacement assigned at the
                // end carries the same value.
                DataMigrationInfo.PreCheckDetails.IsPreCheckSuccess = preCheckMigrationResponse.PreCheckSuccess;

                var loggedInUserInfo = preCheckResult.LoggedInUserInfo;

                if (!string.IsNullOrEmpty(loggedInUserInfo.ProfileName) && loggedInUserInfo.ProfileName.LastIndexOf('\\') > -1)
                {
                    loggedInUserInfo.ProfileName = loggedInUserInfo.ProfileName.Split('\\').Last();
                }
                if (string.IsNullOrEmpty(loggedInUserInfo.AccountPicture))
                {
                    // When no picture is given, a default image path under the application's base
                    // directory is used.
                    loggedInUserInfo.AccountPicture = $"{AppDomain.CurrentDomain.BaseDirectory}/Resource/DefaultUserProfileImage.png";
                }

                // A new result object replaces any earlier one and holds the adjusted name and
                // picture.
                DataMigrationInfo.LoggedUserInfoResults = new LoggedUserInfoResult();
                DataMigrationInfo.LoggedUserInfoResults.ProfileName = loggedInUserInfo.ProfileName;
                DataMigrationInfo.LoggedUserInfoResults.AccountPicture = loggedInUserInfo.AccountPicture;

                // The built details replace the shared PreCheckDetails wholesale, so entries from
                // an earlier response are dropped.
                PreCheckDetails preCheckErrorInformation = BuildPreCheckErrorDetails(preCheckMigrationResponse);
                DataMigrationInfo.PreCheckDetails = new PreCheckDetails();
                DataMigrationInfo.PreCheckDetails = preCheckErrorInformation;
                Logger.Info("Precheck Error response completed");
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to send Precheck Error Details from Core to UI: {ex.Message}");
            }
        }

        /// <summary>
        /// Build Error Details information from PreCheckMigrationResponse
        /// </summary>
        /// <param name="preCheckMigrationResponseCDM">PreCheckMigrationResponse</param>
        /// <returns>PreCheckDetails</returns>
        private PreCheckDetails BuildPreCheckErrorDetails(PreCheckMigrationResponse preCheckMigrationResponseCDM)
        {
            // The details start with empty error and application lists, and CheckErrors receives
            // this object together with each category's priority.
            PreCheckDetails preCheckDetails = new PreCheckDetails
            {
                IsPreCheckSuccess = preCheckMigrationResponseCDM.PreCheckSuccess,
                JobID = preCheckMigrationResponseCDM.JobID,
                Component = preCheckMigrationResponseCDM.Component,
                PreCheckErrorList = new System.Collections.Generic.List<PreCheckErrorList>(),
                ApplicationsList = new List<string>()
            };
            // This priority counter is shared by the whole build. The loop uses values 0 to 5 and
            // leaves it at 6, so the first extra entry below gets 7.
            int prechecklistPriority = 0;
            var precheckCDM = preCheckMigrationResponseCDM.PreCheckResultCDM;
            // The order of this list sets the priority numbers: OS 0, Network 1, up to Battery
            // 5. The counter advances even for categories that have no errors.
            List<string> errorCategories = new()
            {
                 ECdmErrorCategory.OS.ToString(),
                 ECdmErrorCategory.Network.ToString(),
                 ECdmErrorCategory.Locale.ToString(),
                 ECdmErrorCategory.Applications.ToString(),
                 ECdmErrorCategory.Firewall.ToString(),
                 ECdmErrorCategory.Battery.ToString()
            };

            for (int i = 0; i < errorCategories.Count; i++)
            {
                // Post-increment passes the current value, so the category at index i gets
                // priority i.
                bool isCategorySuccess = DataMigrationUtilities.CheckErrors<PreCheckResult>(precheckCDM, $"{errorCategories[i]}", preCheckDetails, prechecklistPriority++);
                if (!isCategorySuccess)
                {
                    // Applications are copied only when the Applications check reports errors.
                    // Precheck Applications must then be non-null.
                    if (errorCategories[i] == ECdmErrorCategory.Applications.ToString())
                    {
                        preCheckDetails.ApplicationsList = precheckCDM.Applications.ApplicationsList;
                    }
                }
                if (isCategorySuccess)
                {
                    // UpdateNetworkName runs only when the Network category passes, so a failed
                    // network check leaves DataMigrationInfo.NetworkName as it was.
                    if (errorCategories[i] == ECdmErrorCategory.Network.ToString())
                    {
                        UpdateNetworkName(precheckCDM);
                    }
                }
            }

            // A successful network on a Wi-Fi whose type text lacks "Private" (a case-sensitive
            // test) adds a NetworkType warning. For example, type "Public" gives PriorityNo "7".
            if (precheckCDM.Network != null && precheckCDM.Network.Success
                && !string.IsNullOrEmpty(precheckCDM.Network.Wifi?.Type) && !precheckCDM.Network.Wifi.Type.Contains("Private"))
            {
                prechecklistPriority++;
                preCheckDetails.PreCheckErrorList.Add(new PreCheckErrorList()
                {
                    ErrorCategory = ECdmErrorCategory.NetworkType,
                    DisplayStatus = ECdmDisplayStatus.Yes,
                    PriorityNo = prechecklistPriority.ToString(),
                    ErrorType = EErrorType.WARNING,
                    FailureCode = precheckCDM.Network.FailureCode
                });
            }

            string isWifiWarningListed = string.Empty;
            // isWifiWarningListed becomes "False" only when Wifi is absent from WarningList. An
            // existing Wifi warning leaves it empty, and the Wi-Fi check is skipped.
            if (!DataMigrationInfo.WarningList.Contains(ECdmErrorCategory.Wifi))
            {
                isWifiWarningListed = DataMigrationInfo.WarningList.Contains(ECdmErrorCategory.Wifi).ToString();
            }

            // The Wi-Fi entry is considered only when no Wifi warning is already listed and the
            // network check succeeded.
            if (precheckCDM.Network != null && precheckCDM.Network.Success && !string.IsNullOrEmpty(isWifiWarningListed))
            {
                if (!string.IsNullOrEmpty(precheckCDM.Network.Wifi?.WifiName))
                {
                    // Only an explicit false counts as unauthenticated. The entry takes the next
                    // priority: "8" after a NetworkType warning, or "7" without one.
                    if (precheckCDM.Network.Wifi?.Authenticated == false)
                    {
                        prechecklistPriority++;
                        preCheckDetails.PreCheckErrorList.Add(new PreCheckErrorList()
                        {
                            ErrorCategory = ECdmErrorCategory.Wifi,
                            DisplayStatus = ECdmDisplayStatus.Yes,
                            PriorityNo = prechecklistPriority.ToString(),
                            ErrorType = EErrorType.NEWFEATURE,
                            FailureCode = precheckCDM.Network.FailureCode
                        });
                    }
                }
            }
            return preCheckDetails;
        }

        /// <summary>
        /// Update network name
        /// </summary>
        /// <param name="preCheckResult">preCheckResult</param>
        private void UpdateNetworkName(PreCheckResult preCheckResult)
        {
            try
            {
                // The Wi-Fi name wins, and the LAN name is used when Wi-Fi is absent or its name
                // is null or empty. With neither adapter the name stays empty. With a nameless
                // Wi-Fi and no LAN it becomes the Wi-Fi name as given, possibly null.
                string networkName = string.Empty;

                // A null Network throws here; the catch logs it and leaves NetworkName unchanged.
                if (preCheckResult.Network.Wifi != null)
                {
                    networkName = preCheckResult.Network.Wifi?.WifiName;
                    if (string.IsNullOrEmpty(networkName) && preCheckResult.Network.Lan != null)
                    {
                        networkName = preCheckResult.Network.Lan.LanName;
                    }
                }
                else if (preCheckResult.Network.Lan != null)
                {
                    networkName = preCheckResult.Network.Lan.LanName;
                }
                // Once reached, the value is always overwritten, even with an empty or null name,
                // and such a name makes Invoke skip the network message.
                DataMigrationInfo.NetworkName = networkName;
                Logger.Info("Sucessfully updated the Network name");
            }
            catch (Exception ex)
            {
                Logger.Error($"Error occured while updating Network name :{ex.Message}");
            }
        }
    }
}
