/*
 * Processes CDM's check-compatibility result and reports it to the UI. After an optional
 * acknowledgement and the error-details check, the locale and profile JSON entries are
 * deserialized into a CompatibilityMigrationResponseCdm. GetCompatibilityErrorDetails then turns
 * this into a prioritised error list on the shared DataMigrationInfo.CompatibilityStatusDetails.
 * When the list is not empty, SADataMigrationUtilities builds the UI data and the error category
 * is recorded for the CheckCompatibility stage. The response goes to the request pending for
 * CompatibilityMigrationResponse and is cached where BatteryStatusHandler can resend it; any
 * failure is logged and passed to HandleCDMException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DataMigration;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utility;
using Torritix.DordeTor.Client.Utilities;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.Handlers
{
    [SupportedOSPlatform("windows")]
    public class CompatibilityMigrationResponseHandler : BaseHandler
    {

        public CompatibilityMigrationResponseHandler(IMessageRouterManager messageRouterManager, IDataMigrationErrorsUtility dataMigrationErrorsUtility) : base(messageRouterManager)
        {
            DataMigrationErrorsUtility = dataMigrationErrorsUtility;
        }
        /// <summary>
        /// A per-instance logger, unlike the static loggers of the other handlers.
        /// </summary>
        private readonly ILogger Logger = LogManager.GetLogger(typeof(CompatibilityMigrationResponseHandler));
        private readonly IDataMigrationErrorsUtility DataMigrationErrorsUtility;
        /// <summary>
        /// Failure codes read during parsing are kept per instance and passed to
        /// PopulateCompatibilityErrorList; the profile code is assigned only when a profile entry
        /// is parsed, so otherwise it keeps its earlier value, starting from empty.
        /// </summary>
        private string DisplayErrorCodeForLocale = string.Empty;
        private string DisplayErrorCodeForProfile = string.Empty;
        /// <summary>
        /// Method to Receive CheckCompatibility Migration results from CDM
        /// and forward the same to UI
        /// </summary>
        public override void Invoke(BaseModel message)
        {
            try
            {

                // Stays an empty object when no compatibility errors are found, so the UI still
                // gets a response.
                CompatibilityMigrationResponseData responseData = new CompatibilityMigrationResponseData();
                // The acknowledgement goes out before the error check, so even a message carrying
                // error details is acknowledged.
                if (message.MetaData.AckRequired)
                {
                    base.SendAckMessageToExternalClient(message);
                    Logger.Info($"Acknowledge send for Message: {message.MessageHeader.MessageID} and Command: {message.MessageHeader.Command}");
                }

                //Validate the CDM response if it contains any Error Details. If there is any error, sends the error details to UI and returns from this method.
                if (!DataMigrationErrorsUtility.ProcessErrorDetails(message, true))
                {
                    return;
                }
                // JobID is required: if the entry is missing, the indexer throws and the catch
                // block reports a CDM exception.
                DataMigrationInfo.CdmJobID = message.MessageHeader.Message[ECdmRequestMessage.JobID.ToString()].ToString();

                // Cleared before parsing so that, if parsing throws, BatteryStatusHandler finds no
                // response from an earlier run to resend.
                DataMigrationInfo.CompatibilityStatusDetails.CompatibilityStatusResponse = null;
                CompatibilityStatusDetailsObjectConstruction(message);
                // The header status is overwritten with the compatibility result taken from the
                // message's CompatibilityStatus entry.
                message.MessageHeader.Status = DataMigrationInfo.CompatibilityStatusDetails.IsCompatibilityStatusSuccess;
                if (DataMigrationInfo.CompatibilityStatusDetails.CompatibilityErrorList != null && DataMigrationInfo.CompatibilityStatusDetails.CompatibilityErrorList.Count > 0)
                {
                    // Both failure codes collected during parsing are passed along with the
                    // details.
                    responseData = SADataMigrationUtilities.PopulateCompatibilityErrorList(DataMigrationInfo.CompatibilityStatusDetails, responseData, DisplayErrorCodeForLocale, DisplayErrorCodeForProfile);
                    if(responseData != null && responseData.ErrorCategory != null )
                    {
                        DataMigrationUtilities.UpdateProcessedMessages(responseData.ErrorCategory, ECdmStage.CheckCompatibility);
                    }
                }
                // Looks up the UI request waiting for a CompatibilityMigrationResponse; if none is
                // pending, FirstOrDefault yields a default pair and the list below holds a null
                // entry.
                RequestDetails requestDetail = DataMigrationHelper.MigrationInProgress.FirstOrDefault(x => x.Value.Contains(ERequestType.CompatibilityMigrationResponse)).Key;
                var responseObject = new MessageResponse
                {
                    ErrorDetails = null,
                    Progress = 100,
                    RequestDetails = new() { requestDetail },
                    ResponseData = responseData
                };
                MessageRouter.SendMessageToInternalClient(responseObject);
                // Cached only after a successful send; BatteryStatusHandler reads this field once
                // the compatibility stage is finished.
                DataMigrationInfo.CompatibilityStatusDetails.CompatibilityStatusResponse = responseObject;
                Logger.Info("Sucessfully processed Compatibility MigrationResponse message");
            }
            catch (Exception e)
            {
                Logger.Error("Unable to get Compatibility Response: " + e.Message);
                DataMigrationErrorsUtility.HandleCDMException();
            }
        }
        /// <summary>
        /// Fills DataMigrationInfo.CompatibilityStatusDetails from the message, and must run before
        /// Invoke reads the error list.
        /// </summary>
        private void CompatibilityStatusDetailsObjectConstruction(BaseModel message)
        {
            Logger.Info("Compatibility Migration response From CDM");
            Logger.Debug(message.ToString());
            // A parse failure is logged here and passed on, so Invoke sends no result built from
            // the earlier CompatibilityStatusDetails and reports the CDM failure instead.
            try
            {
                ProfileCompatibility profileCompatibility = null;
                // Both deserializations share these options, with the custom StringConverter and
                // BooleanConverter registered.
                JsonSerializerOptions jsonSerializerOptions = new();
                jsonSerializerOptions.Converters.Add(new StringConverter());
                jsonSerializerOptions.Converters.Add(new BooleanConverter());
                // The LocaleCompatibility entry must be present; a missing key throws before any
                // shared state is changed.
                LocaleCompatibility localeCompatibility = JsonSerializer.Deserialize<LocaleCompatibility>(message.MessageHeader.Message[ECdmCompatibility.LocaleCompatibility.ToString()].ToString(), jsonSerializerOptions);
                DisplayErrorCodeForLocale = localeCompatibility.FailureCode;
                // The CompatibilityStatus, Status, JobID and Component entries must all be
                // present, and NewPC is read from the Status entry. The boolean entries go through
                // Convert.ToBoolean, so anything other than true or false throws FormatException.
                CompatibilityMigrationResponseCdm compatibilityMigrationResponseCdm = new()
                {
                    CompatibilityStatus = Convert.ToBoolean(message.MessageHeader.Message[ECdmCompatibility.CompatibilityStatus.ToString()].ToString().ToLowerInvariant()),
                    NewPC = Convert.ToBoolean(message.MessageHeader.Message[ECdmRequestMessage.Status.ToString()].ToString().ToLowerInvariant()),
                    JobID = message.MessageHeader.Message[ECdmRequestMessage.JobID.ToString()].ToString(),
                    Component = message.MessageHeader.Message[ECdmRequestMessage.Component.ToString()].ToString(),
                };
                // An absent or empty profile entry is skipped; CheckProfileCompatibility then
                // counts the missing profile as incompatible.
                if (!string.IsNullOrEmpty(message.MessageHeader.Message.GetValueOrDefault(ECdmCompatibility.ProfileCompatibility.ToString())?.ToString()))
                {
                    profileCompatibility = JsonSerializer.Deserialize<ProfileCompatibility>(message.MessageHeader.Message[ECdmCompatibility.ProfileCompatibility.ToString()].ToString(), jsonSerializerOptions);
                    DisplayErrorCodeForProfile = profileCompatibility.FailureCode;
                    compatibilityMigrationResponseCdm.ProfileCompatibility = profileCompatibility;
                }
                compatibilityMigrationResponseCdm.LocaleCompatibility = localeCompatibility;
                // The result is assigned back to DataMigrationInfo.CompatibilityStatusDetails,
                // which then holds this message's status, job ID, component and error list.
                DataMigrationInfo.CompatibilityStatusDetails = GetCompatibilityErrorDetails(compatibilityMigrationResponseCdm);
            }
            catch (Exception e)
            {
                Logger.Error($"Failed to send Compatibility Error Details from Core to UI: {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// This method gets the Compatibility error details from CDM
        /// </summary>
        /// <param name="compatibilityMigrationResponseCDM"></param>
        private CompatibilityStatusDetails GetCompatibilityErrorDetails(CompatibilityMigrationResponseCdm compatibilityMigrationResponseCDM)
        {
            // priorityNo counts failing checks in order: a locale failure alone gets 1, a profile
            // failure alone gets 1, and when both fail, locale gets 1 and profile gets 2.
            int priorityNo = 0;
            // Starts from the current shared details, so fields not set here, such as the
            // CompatibilityStatusResponse cleared in Invoke, keep their values.
            CompatibilityStatusDetails compatibilityStatusDetails = DataMigrationInfo.CompatibilityStatusDetails;
            compatibilityStatusDetails.IsCompatibilityStatusSuccess = compatibilityMigrationResponseCDM.CompatibilityStatus;
            compatibilityStatusDetails.JobID = compatibilityMigrationResponseCDM.JobID;
            compatibilityStatusDetails.Component = compatibilityMigrationResponseCDM.Component;
            // A new list is created on each call, so errors from an earlier result are dropped.
            compatibilityStatusDetails.CompatibilityErrorList = new List<CompatibilityErrorList>();
            if (!SADataMigrationUtilities.CheckLocaleCompatibility(compatibilityMigrationResponseCDM))
            {
                priorityNo++;
                Logger.Error("Locale mismatch found between Source and Target PC - OldPCLocale is : " + compatibilityMigrationResponseCDM.LocaleCompatibility.OldPCLocale + " , NewPCLocale is : " + compatibilityMigrationResponseCDM.LocaleCompatibility.NewPCLocale);
                compatibilityStatusDetails.CompatibilityErrorList.Add(new CompatibilityErrorList()
                {
                    NewPC = compatibilityMigrationResponseCDM.NewPC,
                    ErrorCategory = ECdmErrorCategory.ErrLocaleIncompat.ToString(),
                    ErrorType = EErrorType.SourceDestConflict,
                    PriorityNo = priorityNo,
                    DisplayStatus = ECdmDisplayStatus.Show,
                    FailureCode = compatibilityMigrationResponseCDM.LocaleCompatibility.FailureCode,
                    OldPCLocale = compatibilityMigrationResponseCDM.LocaleCompatibility.OldPCLocale,
                    NewPCLocale = compatibilityMigrationResponseCDM.LocaleCompatibility.NewPCLocale,
                });
            }
            // When the profile entry was skipped, the FailureCode below comes out null through the
            // ?. access.
            if (!SADataMigrationUtilities.CheckProfileCompatibility(compatibilityMigrationResponseCDM))
            {
                priorityNo++;
                Logger.Info("Profile mismatch found between Source and Target PC");
                // Each PC's logged-in user is the first account with LoggedInUser set; when none
                // is found, a fresh UserAccounts supplies the display name below.
                UserAccounts Profile = compatibilityMigrationResponseCDM.ProfileCompatibility?.OldPCUserAccounts.FirstOrDefault(i => i.LoggedInUser == true);
                UserAccounts NewProfile = compatibilityMigrationResponseCDM.ProfileCompatibility?.NewPCUserAccounts.FirstOrDefault(i => i.LoggedInUser == true);
                UserAccounts oldPCAccount = new();
                UserAccounts newPCAccount = new();

                if (Profile != null && Profile.LoggedInUser)
                {
                    oldPCAccount = compatibilityMigrationResponseCDM.ProfileCompatibility.OldPCUserAccounts.FirstOrDefault(i => i.LoggedInUser == true);
                }

                if (NewProfile != null && NewProfile.LoggedInUser)
                {
                    newPCAccount = compatibilityMigrationResponseCDM.ProfileCompatibility.NewPCUserAccounts.FirstOrDefault(i => i.LoggedInUser == true);
                }
                // Locale conflicts are typed SourceDestConflict, while profile conflicts are typed
                // ErrorDialog.
                compatibilityStatusDetails.CompatibilityErrorList.Add(new CompatibilityErrorList()
                {
                    NewPC = compatibilityMigrationResponseCDM.NewPC,
                    ErrorCategory = ECdmErrorCategory.ErrUserNameIncompat.ToString(),
                    ErrorType = EErrorType.ErrorDialog,
                    PriorityNo = priorityNo,
                    DisplayStatus = ECdmDisplayStatus.Show,
                    FailureCode = compatibilityMigrationResponseCDM.ProfileCompatibility?.FailureCode,
                    OldPCUserDisplayName = (oldPCAccount != null) ? oldPCAccount.DisplayName : string.Empty,
                    NewPCUserDisplayName = (newPCAccount != null) ? newPCAccount.DisplayName : string.Empty,
                });
            }
            return compatibilityStatusDetails;
        }
    }
}
