/*
 * Handles the CDM's report response when a migration ends. Invoke stops tracking the ReportSummary
 * message and sends an acknowledgement if one is asked for. It then lets the errors utility decide
 * whether to go on; if so, it stores the report on DataMigrationInfo and saves a migration record.
 * GenerateReportResponseToUI re-reads the same message to build the UI summary and persists
 * settings and file counts through SaveMigrationDetails, which also writes a survey JSON file. It
 * then sends the summary to the internal client and may ask the CDM to stop. All database calls
 * block on async methods of one lazily resolved central data store.
 */
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DataMigration;
using Torritix.DordeTor.Client.DomainModel.MigrationReportSummary;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.DataMigration.Helper;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.UIMessageProvider;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;


namespace Torritix.DordeTor.Client.Plugin.DataMigration.Handlers
{
    /// <summary>
    /// Marked Windows-only, so the platform analyzer warns about calls to this class from code not
    /// guarded for Windows.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class MigrationReportResponseHandler : BaseHandler
    {
        private readonly Logger.ILogger Logger = LogManager.GetLogger(typeof (MigrationReportResponseHandler));

        /// <summary>
        /// Hours, minutes and seconds, each padded to at least two digits, for example 01:02:05.
        /// </summary>
        private const string timeElapsedFormat = "{0:D2}:{1:D2}:{2:D2}";

        /// <summary>
        /// Used here only to unregister the ReportSummary key when the response arrives.
        /// </summary>
        public readonly IMessageTracker MessageTracker;

        /// <summary>
        /// Decides whether an incoming message carries errors, builds the stop request for the CDM
        /// and handles exceptions thrown while processing.
        /// </summary>
        public IDataMigrationErrorsUtility DataMigrationErrorsUtility { get; set; }

        private IPluginResolver PluginResolver { get; set; }

        private ICentralDataStore centralDataStore;
        /// <summary>
        /// Resolved on first read from the CDMAgent external plugin and cached. If the resolver
        /// returns something that is not an ICentralDataStore, the `as` cast gives null and the
        /// next read asks the resolver again.
        /// </summary>
        public ICentralDataStore CentralDataStore
        {
            get
            {
                if(centralDataStore == null)
                {
                    centralDataStore = PluginResolver.GetExternalPlugin(DataMigrationPlugin.CDMAgent, typeof(ICentralDataStore), EServiceType.None) as ICentralDataStore;
                }
                return centralDataStore;
            }
        }

        // Construction
        public MigrationReportResponseHandler(IMessageRouterManager messageRouter, IMessageTracker messageTracker, IDataMigrationErrorsUtility dataMigrationErrorsUtility, IPluginResolver Pluginresolver) : base(messageRouter)
        {
            this.MessageTracker = messageTracker;
            this.DataMigrationErrorsUtility = dataMigrationErrorsUtility;
            this.PluginResolver = Pluginresolver;
        }

        /// <summary>
        /// Method to process the message for Report Summary.
        /// </summary>
        /// <param name="message"></param>
        public override void Invoke(BaseModel message)
        {
            try
            {
                // Unregistered first, so the tracker stops waiting for the ReportSummary reply
                // even if a later step throws.
                MessageTracker.UnRegister(EMessageTrackerkey.ReportSummary);
                if (message.MetaData.AckRequired)
                {
                    // The acknowledgement reuses the incoming message ID and command, so the CDM
                    // can match it to the message it sent.
                    BaseModel ackNowledgementMessage = DataMigrationHelper.FormAckMessageForExternalClient(message.MessageHeader.MessageID, message.MessageHeader.Command);
                    ackNowledgementMessage.MessageHeader.Message.Add(ECdmRequestMessage.PluginName.ToString(), DataMigrationInfo.Component);
                    MessageRouter.SendMessageToExternalClient(ackNowledgementMessage);
                    Logger.Info($"Acknowledge send for Message: {message.MessageHeader.MessageID} and Command: {message.MessageHeader.Command}");
                }
                // When the errors utility reports a problem, nothing is saved, no summary goes to
                // the UI and no stop request is sent.
                if (!DataMigrationErrorsUtility.ProcessErrorDetails(message, true))
                {
                    return;
                }
                // Message values are looked up by enum name. A missing key throws
                // KeyNotFoundException, which the catch below logs and hands to
                // HandleCDMException.
                var report = JsonSerializer.Deserialize<MigrationReport>(message.MessageHeader.Message[ECdmRequestMessage.MigrationReport.ToString()].ToString());
                DataMigrationInfo.MigrationReport = report;
                // The CDM reports milliseconds; the record keeps whole seconds. A value that fails
                // to parse is stored as 0 instead of throwing here.
                bool success = long.TryParse(message.MessageHeader.Message[ECdmRequestMessage.TimeElapsed.ToString()].ToString(), out long timeElapsedMilliseconds);
                // Blocks until the record is saved, so the UI summary is only built after the
                // database call has finished. Integer division truncates the elapsed time, for
                // example 125,400 ms gives 125 seconds. EndDate is local time.
                CentralDataStore.SaveCdmDataMigrationAsync(new CdmDataMigration
                {
                    Id = DataMigrationInfo.MigrationId,
                    MigrationStatus = DataMigrationInfo.CurrentMigrationState,
                    EndDate = DateTime.Now,
                    SourcePC = message.MessageHeader.Message[ECdmRequestMessage.MigratedFrom.ToString()].ToString(),
                    TimeElapsedInSeconds = success ? timeElapsedMilliseconds / 1000 : 0,
                    MigrationReportPath = report.Path

                }).ConfigureAwait(false).GetAwaiter().GetResult();
                // Reached only when the error check passed and the record was saved.
                GenerateReportResponseToUI(message);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack trace.
                Logger.Error($"Unable to process Migration -> ReportResponse command {ex.Message}");
                DataMigrationErrorsUtility.HandleCDMException();
            }
        }

        /// <summary>
        /// Reads the raw message again instead of reusing what Invoke parsed. An exception here or
        /// in SaveMigrationDetails reaches the catch in Invoke.
        /// </summary>
        private void GenerateReportResponseToUI(BaseModel request)
        {
            // Set before any parsing, so the flag stays set even if a later step throws.
            DataMigrationInfo.IsViewSummaryStage = true;
            MigrationReportResponseData viewSummaryInfo = new MigrationReportResponseData();
            // Convert.ToBoolean accepts "true" or "false" in any letter case; any other text
            // throws FormatException.
            viewSummaryInfo.RebootRequired = Convert.ToBoolean(request.MessageHeader.Message[ECdmRequestMessage.RebootRequired.ToString()].ToString().ToLowerInvariant());
            if (viewSummaryInfo.RebootRequired)
            {
                // The reboot reason keys are read only when a reboot is required, so the message
                // may leave them out otherwise.
                viewSummaryInfo.ReasonForRebootKey = request.MessageHeader.Message[ECdmRequestMessage.ReasonForReboot_Key.ToString()].ToString();
                viewSummaryInfo.ReasonForRebootValue = request.MessageHeader.Message[ECdmRequestMessage.ReasonForReboot_Value.ToString()].ToString();
            }
            // Index 0 holds the formatted date and index 1 the formatted time, both converted to
            // local time.
            string[] dateAndTime = SplitDateAndTime(request.MessageHeader.Message[ECdmRequestMessage.MigrationOccurred.ToString()].ToString());
            viewSummaryInfo.MigrationOccuredDate = dateAndTime[0];
            viewSummaryInfo.MigrationOccuredTime = dateAndTime[1];
            viewSummaryInfo.MigratedFrom = request.MessageHeader.Message[ECdmRequestMessage.MigratedFrom.ToString()].ToString();
            // Convert.ToInt32 throws on non-numeric text or on values above int.MaxValue, whereas
            // Invoke used TryParse for the same field. Example: 5,025,000 ms is 1 h 23 min 45 s.
            TimeSpan timeSpanObj = TimeSpan.FromMilliseconds(Convert.ToInt32(request.MessageHeader.Message[ECdmRequestMessage.TimeElapsed.ToString()].ToString().ToLowerInvariant()));
            // TotalHours is truncated to an int, so spans longer than a day show e.g. 26 hours
            // rather than wrapping. Minutes and Seconds are the components left after the hours,
            // so 5,025,000 ms gives "01:23:45".
            string timeElapsed = string.Format(timeElapsedFormat, (int)timeSpanObj.TotalHours, timeSpanObj.Minutes, timeSpanObj.Seconds);
            viewSummaryInfo.TimeElapsed = timeElapsed;
            // A JSON value of null deserializes to null, which SaveMigrationDetails checks for
            // before saving.
            var userSettingsDetails = JsonSerializer.Deserialize<UserSettings>(request.MessageHeader.Message[ECdmMigrationDetails.UserSettings.ToString()].ToString());
            var commonFiles = JsonSerializer.Deserialize<CommonFolder>(request.MessageHeader.Message[ECdmRequestMessage.CommonFolder.ToString()].ToString());
            var migrationReport = JsonSerializer.Deserialize<MigrationReport>(request.MessageHeader.Message[ECdmRequestMessage.MigrationReport.ToString()].ToString());

            // Kept in shared state so code outside this handler can read the summary later.
            DataMigrationInfo.ReportUserSettingsSummary = userSettingsDetails;
            DataMigrationInfo.ReportCommonFolderSummary = commonFiles;
            viewSummaryInfo.UserSettings = userSettingsDetails;
            viewSummaryInfo.CommonFolder = commonFiles;
            viewSummaryInfo.MigrationReport = migrationReport;
            var driveDetails = JsonSerializer.Deserialize<DriveSpaceInfo>(request.MessageHeader.Message[ECdmMigrationDetails.DriveSpaceInfo.ToString()].ToString());
            viewSummaryInfo.DriveSpaceInfo = driveDetails;

            // Progress 100 tells the UI this step is complete.
            var messageResponse = new MessageResponse()
            {
                Progress = 100,
                ErrorDetails = null,
                ResponseData = viewSummaryInfo
            };
            // Takes the first in-progress request whose request-type list contains
            // MigrationReportResponse. If none matches, FirstOrDefault returns a default pair, and
            // Key is the default value of its type.
            var requestDetails = DataMigrationHelper.MigrationInProgress.FirstOrDefault(x => x.Value.Contains(ERequestType.MigrationReportResponse)).Key;
            messageResponse.RequestDetails = new List<RequestDetails> { requestDetails };

            // Persisted before the UI is told, so a database failure throws and the summary is not
            // sent.
            SaveMigrationDetails(userSettingsDetails, commonFiles, timeElapsed);

            MessageRouter.SendMessageToInternalClient(messageResponse);

            // The stop decision comes after the UI has the summary.
            SendStopDataMigrationToCDM(request);
            Logger.Info("Successfully send Migration ReportResponse message from Core to UI ");
        }

        /// <summary>
        /// This method is used to save the migration summary details
        /// </summary>
        /// <param name="userSettings"> User settings details</param>
        /// <param name="commonFiles">Common Files details </param>
        /// <param name="timeElapsed"> Time elapsed for the migration</param>
        private void SaveMigrationDetails(UserSettings userSettings, CommonFolder commonFiles, string timeElapsed)
        {
            // The settings row is saved only when the message carried settings.
            if (userSettings != null)
            {
                DataMigrationSettings dataMigrationSettingsDetails = new DataMigrationSettings()
                {
                    DataMigrationId = DataMigrationInfo.MigrationId,
                    SuccessSettingsCount = Convert.ToInt32(userSettings.SuccessSettingsCount),
                    SkippedSettingsCount = Convert.ToInt32(userSettings.SkippedSettingsCount),
                    DataTransferredInBytes = userSettings.DataTransferredInBytes
                };
                var response = CentralDataStore.SaveDataMigrationSettingsAsync(dataMigrationSettingsDetails).ConfigureAwait(false).GetAwaiter().GetResult();
                Logger.Debug($"Successfully saved data migration settings details in DB :{response}");
            }

            // The file-counts row and the survey file both depend only on commonFiles. When it is
            // null, no survey file is written even if settings were saved.
            if (commonFiles != null)
            {
                DataMigrationCommonFiles dataMigrationCommonFilesDetails = new DataMigrationCommonFiles
                {
                    DataMigrationId = DataMigrationInfo.MigrationId,
                    SuccessFileCount = Convert.ToInt32(commonFiles.SuccessFileCount),
                    SkippedFileCount = Convert.ToInt32(commonFiles.SkippedFileCount),
                    DataTransferredInBytes = commonFiles.DataTransferredInBytes,
                    FileBackedUpOrReplacedCount = Convert.ToInt32(commonFiles.FileBackedUpOrReplacedCount),
                    AlreadyExistingDataInBytes = commonFiles.AlreadyExistingDataInBytes
                };

                var response = CentralDataStore.SaveDataMigrationCommonFilesAsync(dataMigrationCommonFilesDetails).ConfigureAwait(false).GetAwaiter().GetResult();
                Logger.Debug($"Successfully saved data migration files details in DB :{response}");

                ViewSummaryInfoDetails viewSummaryInfoDetails = new ViewSummaryInfoDetails();
                // Device details supply the service tag for the survey and the file name. A null
                // result throws here, and the exception reaches the catch in Invoke.
                var deviceDetailsFromDb = CentralDataStore.GetDeviceDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                viewSummaryInfoDetails.Version= "1.0" ;
                viewSummaryInfoDetails.ServiceTag = deviceDetailsFromDb.ServiceTag;
                viewSummaryInfoDetails.OsLocale = CultureInfo.CurrentUICulture.Name;
                // UTC, as the field name says. Invariant culture keeps the digits and separators
                // fixed.
                viewSummaryInfoDetails.Date_UTC = DateTime.UtcNow.ToString(DataMigrationConstants.UtcTimeStampFormat, CultureInfo.InvariantCulture);
                // Divided by 1000 and rounded to two places, for example 123,456 becomes 123.46.
                viewSummaryInfoDetails.AverageTransferSpeedInKbps = ConvertTrensferSpeedUnitToKbps(DataMigrationInfo.AverageTransferSpeed);
                viewSummaryInfoDetails.TotalFilesCopied = Convert.ToInt32(commonFiles.SuccessFileCount);
                // Bytes become megabytes in base 1024, for example 5,242,880 bytes is 5.
                viewSummaryInfoDetails.TotalDataTransferredInMB = ConvertBytesToMegabytes(commonFiles.DataTransferredInBytes);

                // The not-migrated count adds skipped files and skipped settings when settings
                // exist; otherwise it counts skipped files alone, and SettingsCopied is 0.
                if(userSettings != null )
                {
                    viewSummaryInfoDetails.FilesSettingsNotMigrated = Convert.ToInt32(commonFiles.SkippedFileCount) + Convert.ToInt32(userSettings.SkippedSettingsCount); 
                    viewSummaryInfoDetails.SettingsCopied = Convert.ToInt32(userSettings.SuccessSettingsCount);
                }
                else 
                {
                    viewSummaryInfoDetails.FilesSettingsNotMigrated = Convert.ToInt32(commonFiles.SkippedFileCount);
                    viewSummaryInfoDetails.SettingsCopied = 0;
                }

                viewSummaryInfoDetails.ElapsedTime = timeElapsed;
                viewSummaryInfoDetails.DataAlreadyOnThisPCInMB = ConvertBytesToMegabytes(commonFiles.AlreadyExistingDataInBytes);
                viewSummaryInfoDetails.SessionId = DataMigrationConstants.SessionId;
                viewSummaryInfoDetails.Rating = null;
                viewSummaryInfoDetails.Feedback = null;
                viewSummaryInfoDetails.SurveyType = "Migration";
                viewSummaryInfoDetails.SurveySource = "DataMigration";
                // WritetoJson catches its own exceptions, so a failed survey write never reaches
                // Invoke.
                WritetoJson(viewSummaryInfoDetails);
            }
        }

        /// <summary>
        /// The stop request goes out in two cases: the migration completed with no skipped settings
        /// or files, or the migration failed. The state cannot match both, so at most one request
        /// is sent. A completed migration with skips, or any other state, sends nothing.
        /// </summary>
        private void SendStopDataMigrationToCDM(BaseModel request)
        {
            var userSettingsDetails = JsonSerializer.Deserialize<UserSettings>(request.MessageHeader.Message[ECdmMigrationDetails.UserSettings.ToString()].ToString());
            var commonFiles = JsonSerializer.Deserialize<CommonFolder>(request.MessageHeader.Message[ECdmRequestMessage.CommonFolder.ToString()].ToString());
            if (userSettingsDetails.SkippedSettingsCount == 0 && commonFiles.SkippedFileCount == 0 && DataMigrationInfo.CurrentMigrationState == ECdmReqMsg.MigrationCompleted)
            {
                BaseModel stopRequest = DataMigrationErrorsUtility.GenerateStopResponeToCdm();
                MessageRouter.SendMessageToExternalClient(stopRequest);
                Logger.Debug($"Successfully send stop migration to CDM when there is no skipped file and migration is completed");
            }

            if (DataMigrationInfo.CurrentMigrationState == ECdmReqMsg.MigrationFailed)
            {
                BaseModel stopRequest = DataMigrationErrorsUtility.GenerateStopResponeToCdm();
                MessageRouter.SendMessageToExternalClient(stopRequest);
                Logger.Debug($"Successfully send stop migration to CDM when migration is Failed");
            }
        }

        /// <summary>
        /// This method is used to split the date and time in given format
        /// </summary>
        /// <param name="migrationOccured"></param>
        /// <returns></returns>
        static string[] SplitDateAndTime(string migrationOccured, bool convertToLocalTime = true)
        {
            // DateTime.Parse uses the current culture. A string with an offset or a Z suffix
            // parses as local time, while one without is treated as UTC by ToLocalTime.
            DateTime dateTimeMigrationOccuredValue = DateTime.Parse(migrationOccured);
            if (convertToLocalTime)
            {
                dateTimeMigrationOccuredValue = dateTimeMigrationOccuredValue.ToLocalTime();
            }
            // Month names and the AM/PM designator come from the current culture. The time uses a
            // 12-hour clock.
            string date = dateTimeMigrationOccuredValue.ToString("MMMM dd, yyyy");
            string time = dateTimeMigrationOccuredValue.ToString("hh:mm tt");
            return new[] { date, time };
        }

        private static double ConvertBytesToMegabytes(long bytes)
        {
            // Float division, then rounding to two places, for example 1,572,864 bytes gives 1.5.
            return Math.Round((bytes / 1024f / 1024f), 2);
        }

        private static double ConvertTrensferSpeedUnitToKbps(long averageTransferSpeed)
        {
            return Math.Round((averageTransferSpeed / 1000f), 2);
        }

        private void WritetoJson(ViewSummaryInfoDetails viewSummaryInfoDetails)
        {
            try
            {
                // Keys are enum names. Rating and Feedback are written as empty strings, while the
                // model holds null for them.
                Dictionary<string, object> data = new Dictionary<string, object>();
                // Calling ToString on a null field throws. The catch below then logs it and no
                // survey file is written, but the migration flow carries on.
                data.Add(ECdmMetaDataJson.Version.ToString(), viewSummaryInfoDetails.Version.ToString());
                data.Add(ECdmMetaDataJson.ServiceTag.ToString(), viewSummaryInfoDetails.ServiceTag.ToString());
                data.Add(ECdmMetaDataJson.OsLocale.ToString(), viewSummaryInfoDetails.OsLocale.ToString());
                data.Add(ECdmMetaDataJson.Date_UTC.ToString(), viewSummaryInfoDetails.Date_UTC.ToString());
                data.Add(ECdmMetaDataJson.AverageTransferSpeedInKbps.ToString(), viewSummaryInfoDetails.AverageTransferSpeedInKbps);
                data.Add(ECdmMetaDataJson.TotalFilesCopied.ToString(), viewSummaryInfoDetails.TotalFilesCopied);
                data.Add(ECdmMetaDataJson.TotalDataTransferredInMB.ToString(), viewSummaryInfoDetails.TotalDataTransferredInMB);
                data.Add(ECdmMetaDataJson.FilesSettingsNotMigrated.ToString(), viewSummaryInfoDetails.FilesSettingsNotMigrated);
                data.Add(ECdmMetaDataJson.SettingsCopied.ToString(), viewSummaryInfoDetails.SettingsCopied);
                data.Add(ECdmMetaDataJson.ElapsedTime.ToString(), viewSummaryInfoDetails.ElapsedTime.ToString());
                data.Add(ECdmMetaDataJson.DataAlreadyOnThisPCInMB.ToString(), viewSummaryInfoDetails.DataAlreadyOnThisPCInMB);
                data.Add(ECdmMetaDataJson.SessionId.ToString(), viewSummaryInfoDetails.SessionId.ToString());
                data.Add(ECdmMetaDataJson.Rating.ToString(), string.Empty);
                data.Add(ECdmMetaDataJson.Feedback.ToString(), string.Empty);
                data.Add(ECdmMetaDataJson.SurveyType.ToString(), viewSummaryInfoDetails.SurveyType.ToString());
                data.Add(ECdmMetaDataJson.SurveySource.ToString(), viewSummaryInfoDetails.SurveySource.ToString());

                // The name includes the service tag and a local timestamp formatted with the
                // invariant culture, so each run gets its own file.
                string fileName = $"Survey_{viewSummaryInfoDetails.ServiceTag}_{DateTime.Now.ToString(DataMigrationConstants.FileTimeStampForClickFeed, CultureInfo.InvariantCulture)}.json";

                var installDetails = CentralDataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();

                var filePath = installDetails.ProgramDataDir;
                // The survey file goes to the logs\Survey folder under the install's program data
                // directory, which is created if missing.
                string destinationDirectory = System.IO.Path.Combine(filePath, "logs",
                                                                        "Survey");

                if (!Directory.Exists(destinationDirectory))
                    Directory.CreateDirectory(destinationDirectory);

                JsonFileWriter.WriteJsonFileData(Path.Combine(destinationDirectory, fileName), data);
            }
            catch (Exception ex)
            {
                // Logged and swallowed, so a failed survey write does not stop the summary from
                // reaching the UI.
                Logger.Error("Exception occured while storing migration summary details :  " + ex.Message);
            }
        }

    }
}
