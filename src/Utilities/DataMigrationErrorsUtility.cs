/*
 * Turns failure reports from CDM into a pass/fail status, a stop request back to CDM, or an error
 * message for the UI. ProcessErrorDetails gathers failure details from the header's ErrorDetails
 * JSON and, when asked, from a CdmErrorCode entry in the message dictionary, which takes priority.
 * GetErrorCategory then sorts the failure code into a category that sets the returned status and
 * chooses what is sent. SendErrorDetailsToUI works out that category again, marks it recoverable
 * or not and sends it through the message router. Results depend on static DataMigrationInfo
 * values such as IsViewSummaryStage, which are set elsewhere.
 */
using Torritix.DordeTor.Client.DataMigration.EnumUtilities;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
using Torritix.DordeTor.Client.Utilities;
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Text.Encodings.Web;
using System.Text.Json;
using static Torritix.DordeTor.Client.Utilities.LocalizedMessageProvider;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.Utilities
{
    /// <summary>
    /// To handle and process Error Details returned from CDM.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class DataMigrationErrorsUtility : IDataMigrationErrorsUtility
    {
        /// <summary>
        /// Reference to the Logger.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(DataMigrationErrorsUtility));

        /// <summary>
        /// One router carries both the UI-bound responses (SendMessageToInternalClient) and the
        /// stop request to CDM (SendMessageToExternalClient).
        /// </summary>
        private readonly IMessageRouterManager _messageRouter;

        /// <summary>
        /// Initializes a new instance of the <see cref="DataMigrationErrorsUtility"/> class.
        /// </summary>
        /// <param name="messageRouter">Message Router to communicate between clients</param>
        public DataMigrationErrorsUtility(IMessageRouterManager messageRouter)
        {
            _messageRouter = messageRouter;
        }

        /// <summary>
        /// To handle CDM error scenario/exceptions
        /// </summary>
        public void HandleCDMException()
        {
            // GENERIC_ERROR maps to the Error category in GetErrorCategory, so the UI receives it
            // as a non-recoverable error. The display code is the same number as text, which
            // SendErrorDetailsToUI keeps unless it parses to 0.
            FailureCodeDetails failureCodeDetails = new FailureCodeDetails
            {
                FailureCode = (int)EMigrationFailureCodes.GENERIC_ERROR,
                ErrorDetails = "Generic Error",
                DisplayErrorCode = Convert.ToString((int)EMigrationFailureCodes.GENERIC_ERROR)
            };
            SendErrorDetailsToUI(failureCodeDetails);
        }

        /// <summary>
        /// To send timeout message to UI when no response from CDM
        /// </summary>
        public void SendTimeoutMessageToUI()
        {
            Logger.Error("Send Error message to UI after Timeout Expired");
            // This is the same generic error as HandleCDMException, but with Status set to false.
            // SendErrorDetailsToUI does not read Status, so the UI message is identical.
            FailureCodeDetails failureCodeDetails = new FailureCodeDetails
            {
                ErrorDetails = "Generic Error",
                FailureCode = (int)EMigrationFailureCodes.GENERIC_ERROR,
                Status = false,
                DisplayErrorCode = Convert.ToString((int)EMigrationFailureCodes.GENERIC_ERROR)
            };
            SendErrorDetailsToUI(failureCodeDetails);
        }

        /// <summary>
        /// To handle error message received from CDM.
        /// </summary>
        /// <param name="request">payload</param>
        /// <param name="checkForFailureCode">Indicates whether to check for failure code</param>
        /// <returns>The status of the operation</returns>
        public bool ProcessErrorDetails(BaseModel request, bool checkForFailureCode = true)
        {
            // status starts true and becomes false when the header reports a failure, a nonzero
            // CDM code is found, or the category is Stopped or Error. A Warning category sets it
            // back to true. If an exception is thrown midway, the value reached so far is
            // returned.
            FailureCodeDetails failureCodeDetails = null;
            bool status = true;
            ECdmErrorCategory errorCategory = ECdmErrorCategory.Success;
            ErrorDetails errorDetails = null;
            try
            {
                // The flag is read once, so the header branch and the failure-code branch both use
                // the same stage value.
                bool IsViewSummaryStage = DataMigrationInfo.IsViewSummaryStage;
                // Process Format error
                if (!request.MessageHeader.Status && request.MessageHeader.ErrorDetails != null)
                {
                    status = false;
                    Logger.Error(" Status message is false MessageID:" + request.MessageHeader.MessageID + "Command:" + request.MessageHeader.Command);
                    // These options register the custom converters used by both ErrorDetails
                    // deserializations below. The header value is passed to them as its ToString
                    // text.
                    JsonSerializerOptions options = new()
                    {
                        Converters = { new StringConverter(), new BooleanConverter() }
                    };
                    // In the view-summary stage, CDM's number is replaced by FILE_TRANSFER_FAILED
                    // while CDM's description is kept. GetErrorCategory then yields
                    // ErrFileTransfer, and the UI gets a non-recoverable file-transfer error.
                    if (IsViewSummaryStage)
                    {
                        errorDetails = JsonSerializer.Deserialize<ErrorDetails>((request.MessageHeader.ErrorDetails).ToString(), options);
                        failureCodeDetails = new()
                        {
                            FailureCode = (int)EMigrationFailureCodes.FILE_TRANSFER_FAILED,       //2101 to handle FFU
                            ErrorDetails = errorDetails.Description,
                            DisplayErrorCode = Convert.ToString((int)EMigrationFailureCodes.FILE_TRANSFER_FAILED)
                        };
                    }
                    else
                    {
                        errorDetails = JsonSerializer.Deserialize<ErrorDetails>((request.MessageHeader.ErrorDetails).ToString(), options);
                        // Outside that stage, CDM's ErrorNumber is used as is. Convert.ToInt32
                        // gives 0 for a null string and throws on non-numeric text; in that case
                        // the catch below logs it, status stays false and nothing reaches the UI.
                        failureCodeDetails = new()
                        {
                            FailureCode = Convert.ToInt32(errorDetails.ErrorNumber),
                            ErrorDetails = errorDetails.Description,
                            DisplayErrorCode = errorDetails.ErrorNumber
                        };
                    }

                }

                // When enabled, a nonzero CdmErrorCode entry replaces any details taken from the
                // header. A missing key, or a value of "0" (which parses to 0), leaves them as
                // they were.
                if (checkForFailureCode)
                {
                    if (request.MessageHeader.Message.ContainsKey(ECdmRequestMessage.CdmErrorCode.ToString()))
                    {
                        // Convert.ToInt64 throws on non-numeric text, which ends processing
                        // through the catch with status as set so far.
                        if (Convert.ToInt64(request.MessageHeader.Message[ECdmRequestMessage.CdmErrorCode.ToString()].ToString().ToLowerInvariant()) != 0)
                        {
                            status = false;
                            Logger.Debug($"Failure Code: {request.MessageHeader.Message[ECdmRequestMessage.CdmErrorCode.ToString()]}");
                            // Both variants set Status true and take the description from the
                            // CdmErrorDesc entry; a missing entry throws into the catch. In the
                            // view-summary stage the code is again forced to FILE_TRANSFER_FAILED.
                            // In the other variant, a code beyond Int32 range passes the Int64
                            // check above but throws in Convert.ToInt32.
                            failureCodeDetails = IsViewSummaryStage ?
                              new()
                              {
                                  Status = true,
                                  FailureCode = (int)EMigrationFailureCodes.FILE_TRANSFER_FAILED,
                                  ErrorDetails = request.MessageHeader.Message[ECdmRequestMessage.CdmErrorDesc.ToString()].ToString(),
                                  DisplayErrorCode = Convert.ToString((int)EMigrationFailureCodes.FILE_TRANSFER_FAILED)
                              } :
                              new()
                              {
                                  Status = true,
                                  FailureCode = Convert.ToInt32(request.MessageHeader.Message[ECdmRequestMessage.CdmErrorCode.ToString()].ToString().ToLowerInvariant()),
                                  ErrorDetails = request.MessageHeader.Message[ECdmRequestMessage.CdmErrorDesc.ToString()].ToString(),
                                  DisplayErrorCode = request.MessageHeader.Message[ECdmRequestMessage.CdmErrorCode.ToString()].ToString().ToLowerInvariant()
                              };
                        }
                    }
                }
                if (failureCodeDetails != null)
                {
                    // For example, a nonzero code that is not defined in EMigrationFailureCodes
                    // becomes Stopped. A stop request then goes to CDM, false is returned and the
                    // UI gets nothing.
                    errorCategory = GetErrorCategory(failureCodeDetails.FailureCode);

                    // Warning returns true even when the header or code reported a failure.
                    // Categories without a case here, such as ErrTargetDrive or FS_Exception, keep
                    // the false already set.
                    switch (errorCategory)
                    {
                        // For warning
                        case ECdmErrorCategory.Warning:
                            status = true;
                            break;

                        // For cancel
                        case ECdmErrorCategory.Stopped:
                            {
                                // The stop message is built from static DataMigrationInfo values
                                // and sent to the external client before the UI switch below runs.
                                BaseModel stopRequest = GenerateStopResponeToCdm();
                                _messageRouter.SendMessageToExternalClient(stopRequest);
                                status = false;
                                break;
                            }

                        // For crash or error or exit
                        case ECdmErrorCategory.Error:
                            status = false;
                            break;

                        default: break;
                    }
                }

                // errorCategory stays Success when no failure details were built, so nothing is
                // sent. Warning and Stopped are not forwarded to the UI either.
                switch (errorCategory)
                {
                    case ECdmErrorCategory.Error:
                    case ECdmErrorCategory.ErrTargetDrive:
                    case ECdmErrorCategory.FS_Exception:
                    case ECdmErrorCategory.ErrFileTransfer:
                    case ECdmErrorCategory.ErrCompatibilityCheck:
                    case ECdmErrorCategory.ErrBrokenDependency:
                        Logger.Debug("Send Error Details to UI");
                        SendErrorDetailsToUI(failureCodeDetails);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing message key or a bad number, is logged here, and
                // the status reached so far is returned.
                Logger.Error("Error processing error details: " + ex.Message);
            }
            return status;
        }

        /// <summary>
        /// To send error details to UI
        /// </summary>
        /// <param name="failureCodeDetails">Warning or failure type details</param>
        public void SendErrorDetailsToUI(FailureCodeDetails failureCodeDetails)
        {
            try
            {
                // The category is computed from the code here rather than passed in, so
                // HandleCDMException and the timeout path get the same classification as
                // ProcessErrorDetails.
                ECdmErrorCategory errorCategory = GetErrorCategory(failureCodeDetails.FailureCode);
                // Only Error, ErrFileTransfer, ErrCompatibilityCheck and ErrBrokenDependency are
                // non-recoverable. ErrTargetDrive, FS_Exception and any other category reach the
                // UI as recoverable.
                bool recoverable = errorCategory is not (ECdmErrorCategory.Error or ECdmErrorCategory.ErrFileTransfer or ECdmErrorCategory.ErrCompatibilityCheck or ECdmErrorCategory.ErrBrokenDependency);
                // A display code that is null, empty or parses to 0 becomes an empty string; for
                // example "0" gives "". Non-numeric text throws in Convert.ToInt32, and then
                // nothing is sent.
                ErrorDetailsData errorDetailsData = new()
                {
                    FailureCode = failureCodeDetails.FailureCode,
                    ErrorCategory = errorCategory.ToString(),
                    Description = failureCodeDetails.ErrorDetails,
                    Recoverable = recoverable,
                    SourcePCModel = DataMigrationInfo.SourcePCModel,
                    DisplayErrorCode = (failureCodeDetails.DisplayErrorCode != string.Empty && Convert.ToInt32(failureCodeDetails.DisplayErrorCode) != 0) ? failureCodeDetails.DisplayErrorCode.ToString() : string.Empty
                };
                //If no display error code comes from CDM, the UI shows the default error message.
                string scanRequestID = Guid.NewGuid().ToString();
                // Each error message gets a fresh GUID request ID with ScanSource Direct, so no
                // two error messages share an ID.
                RequestDetails internalClientRequestDetails = new()
                {
                    RequestId = scanRequestID,
                    ScanSource = EScanSource.Direct
                };
                // Progress is reported as 100, and the error content travels in ResponseData as
                // ErrorDetailsData.
                MessageResponse failureResponse = new()
                {
                    ErrorDetails = null, //ErrorDetails has already been set in the response message to UI.
                    Progress = 100,
                    RequestDetails = new List<RequestDetails>() { internalClientRequestDetails },
                    ResponseData = errorDetailsData
                };
                _messageRouter.SendMessageToInternalClient(failureResponse);
                Logger.Info("Sucessfully send Migrationinfo setdrivemapping response to UI");
            }
            catch (Exception ex)
            {
                // Failures, such as a null argument or a non-numeric display code, are logged at
                // Debug level, and no message is sent.
                Logger.Debug("Sending Error Details to UI-" + ex.Message);
            }
        }

        /// <summary>
        /// To get error category based on failure code received from CDM.
        /// </summary>
        /// <param name="failureCode">FailureCode from CDM</param>
        /// <returns>Return error category</returns>
        private static ECdmErrorCategory GetErrorCategory(int failureCode)
        {
            // Warning is the result for any code defined in EMigrationFailureCodes but not listed
            // below, as well as for the stop and uninstall codes listed explicitly.
            ECdmErrorCategory errorCategory = ECdmErrorCategory.Warning;
            // A code not defined in EMigrationFailureCodes is replaced by 9999, so it falls into
            // the Stopped case.
            switch ((typeof(EMigrationFailureCodes).IsEnumDefined(failureCode) ? failureCode : 9999))
            {
                case (int)EMigrationFailureCodes.BLOCK_TIMEOUT:
                case (int)EMigrationFailureCodes.BLOCK_CRC_ERROR:
                case (int)EMigrationFailureCodes.JOURNAL_OPEN_ERROR:
                case (int)EMigrationFailureCodes.JOURNAL_CREATE_ERROR:
                case (int)EMigrationFailureCodes.JOURNAL_DATA_CORRUPT:
                case (int)EMigrationFailureCodes.CERTIFICATE_FORMAT_ERROR:
                case (int)EMigrationFailureCodes.CERTIFICATE_NOT_FOUND:
                case (int)EMigrationFailureCodes.CERTIFICATE_INVALID_ID:
                case (int)EMigrationFailureCodes.CERTIFICATE_EXPIREDATE_MISSING:
                case (int)EMigrationFailureCodes.DATE_FORMAT_ERROR:
                case (int)EMigrationFailureCodes.CERTIFICATE_OTHER_ERROR:
                case (int)EMigrationFailureCodes.CERT_SIGNATURE_MISSING:
                case (int)EMigrationFailureCodes.CERT_SIGNATURE_MISMATCH:
                case (int)EMigrationFailureCodes.STORE_HANDLE_ERROR:
                case (int)EMigrationFailureCodes.STORE_CERTIFICATE_ERROR:
                case (int)EMigrationFailureCodes.CDM_SOCKET_CONNECT_ERROR:
                case (int)EMigrationFailureCodes.CDM_SOCKET_CREATE_ERROR:
                case (int)EMigrationFailureCodes.TARGET_DRIVE_ERROR_DUPLICATE_DRIVEMAPPING:
                case (int)EMigrationFailureCodes.TARGET_DRIVE_ERROR_DUPMAP_WITH_DRIVEX:
                case (int)EMigrationFailureCodes.TARGET_DRIVE_ERROR_DUPMAP_WITH_SOURCESYSDRIVE:
                case (int)EMigrationFailureCodes.STORAGE_NOT_ENOUGH_SPACE_AVAILABLE:
                case (int)EMigrationFailureCodes.STORAGE_TARGET_DRIVE_COUNT_ERROR:
                case (int)EMigrationFailureCodes.STORAGE_ERR_DRIVESPACE_INSUFFICIENT_SYSDRIVE:
                case (int)EMigrationFailureCodes.STORAGE_ERR_DRIVESPACE_INSUFFICIENT:
                case (int)EMigrationFailureCodes.STORAGE_ERR_SPACE_CHECK_DRIVE_NOT_ENOUGH:
                case (int)EMigrationFailureCodes.STORAGE_BATT_CHK_COMPLETED_BUT_BATT_LOW:
                case (int)EMigrationFailureCodes.STORAGE_BATTERY_STATUS_CORDED:
                case (int)EMigrationFailureCodes.STORAGE_NETWORK_CHECK_FAILED:
                case (int)EMigrationFailureCodes.STORAGE_NETWORK_CHK_COMPLTD_INVALID_NWORKS:
                case (int)EMigrationFailureCodes.STORAGE_NW_CHK_CMPLTD_INVALID_NWRKS_BATT:
                case (int)EMigrationFailureCodes.MIGRATION_COMPATIBILITY_INCOMPATIBLE_USERNAME:
                case (int)EMigrationFailureCodes.MIGRATION_COMPATIBILITY_INCOMPATIBLE_LOCALE:
                    // These certificate, journal, socket, drive-mapping, storage, battery, network
                    // and compatibility codes all become the non-recoverable Error category.
                    errorCategory = ECdmErrorCategory.Error;
                    break;
                case (int)EMigrationFailureCodes.MIGRATION_CHECK_FAILURE:           //2701
                    errorCategory = ECdmErrorCategory.ErrCompatibilityCheck;
                    break;
                case (int)EMigrationFailureCodes.MIGRATION_COMPATIBILITY_BROKEN_DEPENDENCY:           //2702
                    errorCategory = ECdmErrorCategory.ErrBrokenDependency;
                    break;
                case (int)EMigrationFailureCodes.JOURNAL_UPDATE_ERROR:
                case (int)EMigrationFailureCodes.TARGET_DRIVE_ERROR_DUPLICATE_ROOTPATH:
                case (int)EMigrationFailureCodes.TARGET_DRIVE_COUNT_ERR:
                    // ErrTargetDrive codes are sent to the UI by ProcessErrorDetails, marked
                    // recoverable, and do not change the returned status.
                    errorCategory = ECdmErrorCategory.ErrTargetDrive;
                    break;
                case (int)EMigrationFailureCodes.REPORT_GENERATION_FAIL:
                case (int)EMigrationFailureCodes.BLOCK_OPEN_FILE:
                    // FS_Exception is handled like ErrTargetDrive: it is shown in the UI as
                    // recoverable.
                    errorCategory = ECdmErrorCategory.FS_Exception;
                    break;
                case (int)EMigrationFailureCodes.FILE_TRANSFER_FAILED:
                case (int)EMigrationFailureCodes.MIGRATION_FOLDER_FINALIZE_FAILURE:
                    errorCategory = ECdmErrorCategory.ErrFileTransfer;
                    break;
                case (int)EMigrationFailureCodes.CDM_PROCESS_MIGRATION_STOPPED_CMD:
                case (int)EMigrationFailureCodes.CDM_PROCESS_MIGRATION_STOP_SUCCESSFUL:
                case (int)EMigrationFailureCodes.CDM_PROCESS_EXITED_DUE_TO_UNINSTALLATION:
                    errorCategory = ECdmErrorCategory.Warning;
                    break;
                case 9999:
                    // Stopped makes ProcessErrorDetails send a stop request to CDM instead of
                    // notifying the UI.
                    errorCategory = ECdmErrorCategory.Stopped;
                    break;
                case (int)EMigrationFailureCodes.GENERIC_ERROR:
                    errorCategory = ECdmErrorCategory.Error;
                    break;
                default:
                    break;
            }
            return errorCategory;
        }

        /// <summary>
        /// To generate stop response message
        /// </summary>
        /// <returns>Returns BaseModal</returns>
        public BaseModel GenerateStopResponeToCdm()
        {
            // This builds a MigrationStop response envelope to CDM. The two keys go into the
            // fresh, empty dictionary from FormBaseModelReponseToCdm, so Add cannot hit a
            // duplicate.
            BaseModel response = DataMigrationHelper.FormBaseModelReponseToCdm(CdmCommandTable.MigrationStop.MessageID, CdmCommandTable.MigrationStop.Command);
            response.MessageHeader.Message.Add(ECdmRequestMessage.Component.ToString(), DataMigrationInfo.Component);
            response.MessageHeader.Message.Add(ECdmRequestMessage.IsNewPC.ToString(), DataMigrationInfo.IsNewPCForDataMigration);
            return response;
        }
    }
}
