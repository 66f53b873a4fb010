/*
 * Tests single rules of the plug-in in process, without a CDM. These cover the utilities that pick
 * which precheck or compatibility error the UI sees, the handlers for CDM notifications, the APIs'
 * time-out and unknown-command paths, and the checks that keep the CDM from starting. Most tests
 * set fields of the static DataMigrationInfo and put them back in finally, because that state is
 * shared with every other test. RecordingRouter catches the messages, and only the last two tests
 * need a PluginSession.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Torritix.DordeTor.Client.DataMigration.Handlers;
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DataMigration;
using Torritix.DordeTor.Client.DomainModel.MigrationReportSummary;
using Torritix.DordeTor.Client.Plugin.DataMigration;
using Torritix.DordeTor.Client.Plugin.DataMigration.APIs;
using Torritix.DordeTor.Client.Plugin.DataMigration.Handlers;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utility;
using Torritix.DordeTor.Client.Utilities;
using Xunit;

namespace DataMigration.Tests
{
    /// <summary>The rules and error paths the jobs rest on.</summary>
    public class RulesTests
    {
        [Fact]
        public void BuildUiResponse_ShowsTheVisibleErrorWithTheLowestPriorityNumberAndHidesACodeOfZero()
        {
            // Three errors: Firewall shown with priority 10, OS already Processed with priority 1,
            // and Applications shown with priority 2.
            var details = new PreCheckDetails
            {
                ApplicationsList = new() { "Outlook" },
                PreCheckErrorList = new()
                {
                    new() { ErrorCategory = ECdmErrorCategory.Firewall, DisplayStatus = ECdmDisplayStatus.Show, PriorityNo = "10", FailureCode = 2631 },
                    new() { ErrorCategory = ECdmErrorCategory.OS, DisplayStatus = ECdmDisplayStatus.Processed, PriorityNo = "1", FailureCode = 2000 },
                    new() { ErrorCategory = ECdmErrorCategory.Applications, DisplayStatus = ECdmDisplayStatus.Show, PriorityNo = "2", FailureCode = 0 }
                }
            };
            var response = (PrecheckMigrationResponseData)DataMigrationUtilities.BuildUiResponse(details, new PrecheckMigrationResponseData());

            // OS has the lowest number but is Processed, so it is skipped. Applications beats
            // Firewall because 2 < 10, so the priority strings are compared as numbers; as text
            // "10" would sort first.
            Assert.Equal(ECdmErrorCategory.Applications, response.ErrorCategory);
            Assert.Equal(new[] { "Outlook" }, response.ApplicationsList);
            // A FailureCode of 0 gives an empty display code rather than "0".
            Assert.Equal(string.Empty, response.DisplayErrorCode);
        }

        [Fact]
        public void UpdateProcessedMessages_MarksThePrecheckCategorySoTheNextErrorShows()
        {
            DataMigrationInfo.PreCheckDetails = new PreCheckDetails
            {
                PreCheckErrorList = new()
                {
                    new() { ErrorCategory = ECdmErrorCategory.Firewall, DisplayStatus = ECdmDisplayStatus.Show, PriorityNo = "4", FailureCode = 2631 },
                    new() { ErrorCategory = ECdmErrorCategory.PowerBattery, DisplayStatus = ECdmDisplayStatus.Show, PriorityNo = "5", FailureCode = 2621 }
                }
            };
            try
            {
                // The category is named in lower case and still matches Firewall. The call returns
                // true and marks that entry processed, so the next response shows PowerBattery
                // with 2621.
                Assert.True(DataMigrationUtilities.UpdateProcessedMessages("firewall", ECdmStage.PreCheck));
                var response = (PrecheckMigrationResponseData)DataMigrationUtilities.BuildUiResponse(DataMigrationInfo.PreCheckDetails, new PrecheckMigrationResponseData());
                Assert.Equal((ECdmErrorCategory.PowerBattery, "2621"), (response.ErrorCategory, response.DisplayErrorCode));
            }
            finally
            {
                // Puts back empty shared details for the other tests.
                DataMigrationInfo.PreCheckDetails = new();
            }
        }

        [Fact]
        public void GetSelectedCategoryForMigration_TellsSettingsOnlyFilesOnlyAndBoth()
        {
            // The only selection is a SubSetting, and that alone counts as selecting settings.
            var subSettingOnly = new List<UserSettings> { new() { Settings = new() { new() { SubSettings = new() { new() { Selected = true } } } } } };
            var files = new CdmMigrationCommonFolder { SelectedPath = new() { "/home/user/Documents" } };
            try
            {
                (DataMigrationInfo.UserSettings, DataMigrationInfo.CdmMigrationCommonFolder) = (subSettingOnly, null);
                // 1 means settings only, 2 files only, and 0 both.
                Assert.Equal(1, DataMigrationUtilities.GetSelectedCategoryForMigration());
                (DataMigrationInfo.UserSettings, DataMigrationInfo.CdmMigrationCommonFolder) = (null, files);
                Assert.Equal(2, DataMigrationUtilities.GetSelectedCategoryForMigration());
                (DataMigrationInfo.UserSettings, DataMigrationInfo.CdmMigrationCommonFolder) = (subSettingOnly, files);
                Assert.Equal(0, DataMigrationUtilities.GetSelectedCategoryForMigration());
            }
            finally
            {
                (DataMigrationInfo.UserSettings, DataMigrationInfo.CdmMigrationCommonFolder) = (null, null);
            }
        }

        [Fact]
        public void PopulateCompatibilityErrorList_AsksTheUserToChooseBetweenTheProfilesOfAUserNameMismatch()
        {
            var details = new CompatibilityStatusDetails
            {
                CompatibilityErrorList = new()
                {
                    new() { ErrorCategory = ECdmErrorCategory.ErrLocaleIncompat.ToString(), PriorityNo = 1, DisplayStatus = ECdmDisplayStatus.Processed },
                    new() { ErrorCategory = ECdmErrorCategory.ErrUserNameIncompat.ToString(), PriorityNo = 2, DisplayStatus = ECdmDisplayStatus.Show, OldPCUserDisplayName = "anna", NewPCUserDisplayName = "anna.b" }
                }
            };
            // The locale entry is Processed and skipped. The user-name mismatch asks the user to
            // choose and takes the second code passed, "2703", as its display code, along with
            // both profile names.
            var response = SADataMigrationUtilities.PopulateCompatibilityErrorList(details, new CompatibilityMigrationResponseData(), "2704", "2703");

            Assert.Equal((EErrorType.REQUESTUSERACTION.ToString(), "2703"), (response.ErrorType, response.DisplayErrorCode));
            Assert.Equal(("anna", "anna.b"), (response.OldPCProfile, response.NewPCProfile));
        }

        /// <summary>
        /// Builds a CDM notification with command Status and a positive status; ErrorRulesTests
        /// uses it too.
        /// </summary>
        internal static BaseModel Notification(string messageId, Dictionary<string, object> message) => new()
        {
            MetaData = new MetaData { MessageType = EMessageType.NotificationMessage },
            MessageHeader = new MessageHeader { MessageID = messageId, Command = "Status", Status = true, Message = message }
        };

        [Fact]
        public void NetworkAndBatteryStatus_MapTheirFailureCodesToCategories()
        {
            var router = new RecordingRouter();
            var errors = new DataMigrationErrorsUtility(router);
            try
            {
                // Lets network and battery events through and sets the summary stage for this
                // test; finally puts back true, false and null.
                DataMigrationInfo.IgnoreBatteryNetworkEvents = false;
                DataMigrationInfo.IsViewSummaryStage = true;
                DataMigrationInfo.SourcePCModel = "Latitude 7400";
                new NetworkStatusHandler(router, errors, null).Invoke(Notification("Network", new() { ["CheckReadinessStatus"] = "false", ["ExitCode"] = ((int)InternalErrorCode.E_NET_BLUETOOTH_FAIL).ToString() }));
                new BatteryStatusHandler(errors, router).Invoke(Notification("Battery", new() { ["IsBatteryStatusSuccess"] = "false", ["FailureCode"] = "2461" }));

                var network = (ErrorDetailsData)router.ToUi[0].ResponseData;
                var battery = (ErrorDetailsData)router.ToUi[1].ResponseData;
                // Network was invoked first, so it is ToUi[0]. A Bluetooth failure maps to
                // ContinuetoMigrateBluetooth with a false status, and battery code 2461 maps to
                // BatteryDrainOut, carrying the model set above.
                Assert.Equal((ECdmErrorCategory.ContinuetoMigrateBluetooth.ToString(), false), (network.ErrorCategory, network.Status));
                Assert.Equal((ECdmErrorCategory.BatteryDrainOut.ToString(), "Latitude 7400"), (battery.ErrorCategory, battery.SourcePCModel));
            }
            finally
            {
                (DataMigrationInfo.IgnoreBatteryNetworkEvents, DataMigrationInfo.IsViewSummaryStage, DataMigrationInfo.SourcePCModel) = (true, false, null);
                DataMigrationInfo.NetworkBatteryStatusDetails = new();
            }
        }

        [Fact]
        public void JobStatusRequestFromTheCdm_IsAnsweredWithTheJobIdUnderItsKey()
        {
            var router = new RecordingRouter();
            var request = Notification("CDMJobStatus", new());
            request.MetaData.MessageType = EMessageType.Request;
            DataMigrationInfo.CdmJobID = "7";
            try
            {
                new CDMJobStatusGetHandler(router, new DataMigrationErrorsUtility(router), new FlowManager(), new MessageTracker()).Invoke(request);
                // As a request from the CDM, the message is answered to the CDM, with CdmJobID
                // under the JobID key.
                Assert.Equal("7", Assert.Single(router.ToCdm).MessageHeader.Message[ECdmRequestMessage.JobID.ToString()]);
            }
            finally
            {
                DataMigrationInfo.CdmJobID = null;
            }
        }

        [Fact]
        public void StatusMessagesWithoutProgress_ReachTheUiWithNoProgress()
        {
            var router = new RecordingRouter();
            var errors = new DataMigrationErrorsUtility(router);
            DataMigrationInfo.MigrationId = "m-1";
            try
            {
                // An empty MigrationInfo notification still gives the UI a response, with no data.
                new MigrationInfoStatusHandler(router, new MessageTracker(), errors, new FlowManager()).Invoke(Notification("MigrationInfo", new()));
                // The progress fields arrive as JSON strings, and the MigrationId matches the
                // current one set above.
                new MigrationStatusHandler(router, new MessageTracker(), errors, null, new FlowManager()).Invoke(Notification("Migration", new()
                {
                    [ECdmRequestMessage.MigrationId.ToString()] = "m-1",
                    [ECdmRequestMessage.CommonFileProgress.ToString()] = "{\"TotalFiles\":2}",
                    [ECdmRequestMessage.SettingMigrationProgress.ToString()] = "[]"
                }));

                Assert.Equal(new[] { null, typeof(MigrationStatusData) }, router.ToUi.Select(r => r.ResponseData?.GetType()));
                // Neither message carries a progress value, so both responses show 0.
                Assert.All(router.ToUi, r => Assert.Equal(0, r.Progress));
            }
            finally
            {
                DataMigrationInfo.MigrationId = null;
            }
        }

        [Fact]
        public void FailedMigrationStart_ReachesTheUiWithoutMarkingTheMigrationStarted()
        {
            var router = new RecordingRouter();
            var ack = Notification("Migration", new() { [ECdmRequestMessage.CdmJobId.ToString()] = "7" });
            // A false status means the CDM refused the start.
            ack.MessageHeader.Status = false;
            try
            {
                new MigrationStartHandler(router, new DataMigrationErrorsUtility(router)).Invoke(ack);
                // The UI still gets start data, but the migration is not marked started and the
                // state does not become MigrationInProgress.
                Assert.IsType<MigrationStartData>(Assert.Single(router.ToUi).ResponseData);
                Assert.False(DataMigrationInfo.IsMigrationStarted);
                Assert.NotEqual(ECdmReqMsg.MigrationInProgress, DataMigrationInfo.CurrentMigrationState);
            }
            finally
            {
                (DataMigrationInfo.CdmJobID, DataMigrationInfo.IsMigrationStarted, DataMigrationInfo.CurrentMigrationState) = (null, false, default);
            }
        }

        [Fact]
        public void CompatibilityReplyThatCannotBeRead_EndsInTheGenericErrorNotAnEarlierResult()
        {
            var router = new RecordingRouter();
            // An earlier successful compatibility result is already in place.
            DataMigrationInfo.CompatibilityStatusDetails = new() { IsCompatibilityStatusSuccess = true };
            try
            {
                new CompatibilityMigrationResponseHandler(router, new DataMigrationErrorsUtility(router)).Invoke(Notification("Compatibility", new()
                {
                    [ECdmRequestMessage.JobID.ToString()] = "7",
                    [ECdmCompatibility.LocaleCompatibility.ToString()] = "not json"
                }));
                // The locale field cannot be parsed, so the only UI message is the generic error,
                // not an answer built from that earlier success.
                Assert.Equal((int)EMigrationFailureCodes.GENERIC_ERROR, Assert.IsType<ErrorDetailsData>(Assert.Single(router.ToUi).ResponseData).FailureCode);
            }
            finally
            {
                (DataMigrationInfo.CdmJobID, DataMigrationInfo.CompatibilityStatusDetails) = (null, new() { IsCompatabiltyStageCompleted = ECdmCompatibilityStatus.Uncompleted });
            }
        }

        [Fact]
        public void InitAck_CarriesTheSubscriptionDatesAsIsoTimestamps()
        {
            var subscription = new CdmSubcription { StartDate = new DateTime(2026, 1, 2, 3, 4, 5), EndDate = new DateTime(2027, 1, 2, 3, 4, 5) };
            var ack = new DataMigrationInitUtility(null).AddCdmInfoDetails(subscription, null, new BaseModel { MessageHeader = new MessageHeader { Message = new() } });

            // The stamp is written to the second with a numeric offset; the pattern accepts any
            // offset, so the test holds in every time zone.
            Assert.Matches(@"^2026-01-02T03:04:05[+-][0-9]{2}:[0-9]{2}$", (string)ack.MessageHeader.Message[EInitMessage.StartDate.ToString()]);
            Assert.Matches(@"^2027-01-02T03:04:05[+-][0-9]{2}:[0-9]{2}$", (string)ack.MessageHeader.Message[EInitMessage.EndDate.ToString()]);
        }

        [Fact]
        public void TrackedRequest_WithoutAnswerInTimeSendsTheGenericError()
        {
            var router = new RecordingRouter();
            var api = new MigrationInfoApi(router, null, new MessageTracker(), new DataMigrationErrorsUtility(router));
            // SendFolderDeatils, spelled as the enum has it, makes the API send FolderTreeDetails
            // to the CDM and track the request.
            api.Invoke(new BaseCommand { MessageId = ECdmHandlerApi.MigrationInfo.ToString(), Command = ECdmFlowCommand.SendFolderDeatils.ToString() });

            Assert.Equal("FolderTreeDetails", Assert.Single(router.ToCdm).MessageHeader.Command);
            // RecordingRouter never replies, so the tracker's time-out is what puts the generic
            // error on the UI; the test waits up to 20 seconds for it.
            Assert.True(SpinWait.SpinUntil(() => router.ToUi.Count > 0, TimeSpan.FromSeconds(20)));
            var error = Assert.IsType<ErrorDetailsData>(Assert.Single(router.ToUi).ResponseData);
            Assert.Equal((int)EMigrationFailureCodes.GENERIC_ERROR, error.FailureCode);
        }

        [Fact]
        public void UnknownCommand_IsOnlyLogged()
        {
            var router = new RecordingRouter();
            var api = new MigrationApi(router, new FlowManager(), new MessageTracker(), new DataMigrationErrorsUtility(router));
            // Rewind is no Migration command, so nothing goes to either side.
            api.Invoke(new BaseCommand { MessageId = ECdmHandlerApi.Migration.ToString(), Command = "Rewind" });

            Assert.Empty(router.ToCdm);
            Assert.Empty(router.ToUi);
        }

        [Fact]
        public void OfferNotAvailable_StartsNoFlowAndNoCdm()
        {
            // Without an open offer the plug-in answers no precheck, starts no new CDM process
            // (Cdm stays the same instance) and stores no AppState.
            using var session = new PluginSession(openOffer: false);
            var before = session.Cdm;
            session.Plugin.InitializeMigrationAsync(session.NewRequest()).Wait();

            Assert.False(session.Sees(r => r.ResponseData is PrecheckMigrationResponseData, 2));
            Assert.Same(before, session.Cdm);
            Assert.Null(PluginSession.Store.Read().AppState);
        }

        [Fact]
        public void CdmWithoutValidSignature_IsNotLaunchedAndEndsTheFlow()
        {
            // Moving the signature file away from the CDM executable makes its check fail; finally
            // moves it back so later tests can start the CDM.
            string signature = Path.Combine(AppContext.BaseDirectory, "CDM", "TorritixDataManager.exe.p7s");
            File.Move(signature, signature + ".away");
            try
            {
                using var session = new PluginSession();
                var before = session.Cdm;
                session.Plugin.InitializeMigrationAsync(session.NewRequest()).Wait();

                Assert.False(session.Sees(r => r.ResponseData is PrecheckMigrationResponseData, 2));
                Assert.Same(before, session.Cdm);
                // The flow manager is left with an empty current step, so the flow has ended.
                Assert.Equal(string.Empty, MigrationDependencyResolver.Initialize.GetService<IFlowManager>().GetCurrentFlowStep());
            }
            finally
            {
                File.Move(signature + ".away", signature);
            }
        }
    }
}
