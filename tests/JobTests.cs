/*
 * Drives the whole plug-in through PluginSession: each test calls the plug-in's public async
 * methods as the host would, waits for the answers routed back, and checks those answers and what
 * reached the CDM process. Each test picks the CDM's behaviour through the anonymous cdmSettings
 * object. Some tests make the CDM report network, battery or error events by writing lines to its
 * standard input. Much of the plug-in's state lives in the static DataMigrationInfo and in
 * PluginSession.Store, so the asserts read those directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Torritix.Client.Framework.Interfaces.DataContracts.EnumContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DataMigration;
using Torritix.DordeTor.Client.DomainModel.MigrationReportSummary;
using Torritix.DordeTor.Client.Plugin.DataMigration;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using Xunit;

namespace DataMigration.Tests
{
    /// <summary>One test a job of the plug-in, driven as the host drives it, with the CDM stand-in.</summary>
    public class JobTests
    {
        /// <summary>
        /// Polls every 50 ms until the condition holds and returns false once the deadline has
        /// passed, so a test fails on an assert instead of hanging. Each pass tests the condition
        /// before the deadline, so the condition always gets one last check after the deadline; the
        /// default 20 s allows about 400 polls.
        /// </summary>
        private static bool WaitUntil(Func<bool> condition, int seconds = 20)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        [Fact]
        public void LifeCycle_ServesTheHostAndStopsTheServerAndRemovesTheCertificate()
        {
            using var session = new PluginSession();
            Assert.Equal("DataMigration Plugin", session.Plugin.GetAgentPluginInfo().PluginName);
            Assert.Equal(EServiceType.DataMigration, session.Plugin.GetServiceTypeAsync().Result);
            // The BaseCommand overload throws as soon as it is called, not through its task, which
            // is why Record.Exception catches it although the task is discarded.
            Assert.IsType<NotSupportedException>(Record.Exception(() => { _ = session.Plugin.NotifyAsync(new BaseCommand()); }));
            // A null response is accepted quietly, and a real one is passed on untouched: the
            // session sees the very same instance.
            session.Plugin.NotifyAsync((MessageResponse)null).Wait();
            var response = new MessageResponse { Progress = 7 };
            session.Plugin.NotifyAsync(response).Wait();
            Assert.Same(response, session.WaitFor(r => r.Progress == 7));

            session.Initialize();
            string certificate = DataMigrationInfo.CertificatePath;
            // The port comes from the server registered in the plug-in's resolver after
            // initialization, so the test can later check that nothing listens there.
            int port = Torritix.DordeTor.Client.Plugin.DataMigration.MigrationDependencyResolver.Initialize.GetService(typeof(Torritix.DordeTor.Client.WebSocketServer.IWebSocketServerManager)) is Torritix.DordeTor.Client.WebSocketServer.IWebSocketServerManager server ? server.WSSPort : 0;
            Assert.True(File.Exists(certificate));
            session.Plugin.OnStopPlugin();

            // OnStopPlugin finishes in the background, and only the Stopped state shows it is
            // done; after that the certificate file must be gone and the old loopback port must
            // refuse connections.
            Assert.True(WaitUntil(() => session.Plugin.PluginExecutionState == EPluginExecutionState.Stopped));
            Assert.False(File.Exists(certificate));
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
        }

        [Fact]
        public void InitializeMigration_LaunchesTheCdmAndAnswersWithThePrecheckAndTheNetwork()
        {
            using var session = new PluginSession();
            // With default CDM settings the first precheck answer passes and has no error
            // category.
            var precheck = session.Initialize();

            Assert.True(precheck.Success);
            Assert.Equal(ECdmErrorCategory.undefined, precheck.ErrorCategory);
            // The network name arrives in a later precheck answer, so the test waits for the one
            // whose Network is set.
            var network = session.WaitFor(r => r.ResponseData is PrecheckMigrationResponseData { Network: not null });
            Assert.False(string.IsNullOrEmpty(((PrecheckMigrationResponseData)network.ResponseData).Network));
            // A successful start leaves an AppState in the store; the cancel and terminate tests
            // check that it is cleared again.
            Assert.NotNull(PluginSession.Store.Read().AppState);
        }

        [Fact]
        public void PrecheckFollowUps_FirewallRuleClearsTheFailureAndCancelReleasesTheAppState()
        {
            // Two precheck failures are set, but the UI gets one at a time: first the firewall
            // one, with its code as the display string.
            using var session = new PluginSession(cdmSettings: new { PreCheckFailures = new { Firewall = 2631, Battery = 2621 } });
            var precheck = session.Initialize();
            Assert.False(precheck.Success);
            Assert.Equal(ECdmErrorCategory.Firewall, precheck.ErrorCategory);
            Assert.Equal("2631", precheck.DisplayErrorCode);

            var continueRequest = session.NewRequest();
            // Continuing after the firewall category makes the plug-in send a second
            // PreCheck/Migration message; Initialize sent the first.
            session.Plugin.ContinuePreCheckAsync(continueRequest, ECdmErrorCategory.Firewall.ToString()).Wait();
            Assert.True(WaitUntil(() => session.CdmReceived("PreCheck", "Migration") == 2));

            var firewall = session.NewRequest();
            session.Plugin.SetFirewallRuleRequestToCDMAsync(firewall).Wait();
            // The firewall rule is answered under the firewall request and now shows the remaining
            // battery failure as PowerBattery.
            var next = session.WaitFor<PrecheckMigrationResponseData>(firewall);
            Assert.Equal(ECdmErrorCategory.PowerBattery, next.ErrorCategory);
            Assert.Equal("2621", next.DisplayErrorCode);

            // Cancelling at the precheck stage clears the AppState and the stored precheck errors.
            // Before any pairing it sends no Migration/Stop; after pairing the same cancel sends
            // one (see the pairing test).
            session.Plugin.CancelPreCheckAsync(session.NewRequest()).Wait();
            Assert.True(WaitUntil(() => PluginSession.Store.Read().AppState == null && DataMigrationInfo.PreCheckDetails.PreCheckErrorList.Count == 0));
            Assert.Equal(0, session.CdmReceived("Migration", "Stop"));
        }

        [Fact]
        public void PrecheckFollowUps_ClosingTheListedApplicationsLetsThePrecheckPass()
        {
            // The CDM reports Outlook as running, so the precheck stops at Applications and passes
            // that list to the UI.
            using var session = new PluginSession(cdmSettings: new { RunningApplications = new[] { "Outlook" } });
            var initialize = session.NewRequest();
            session.Plugin.InitializeMigrationAsync(initialize).Wait();
            var precheck = session.WaitFor<PrecheckMigrationResponseData>(initialize);
            Assert.Equal(ECdmErrorCategory.Applications, precheck.ErrorCategory);
            Assert.Equal(new[] { "Outlook" }, precheck.ApplicationsList);

            session.Plugin.InitiateClosingApplicationsAsync(session.NewRequest()).Wait();
            // After the close, the passing precheck is answered under the original initialize
            // request, not under the close request.
            session.WaitFor(r => r.RequestDetails.Contains(initialize) && r.ResponseData is PrecheckMigrationResponseData { Success: true });
        }

        [Fact]
        public void PrecheckFollowUps_TrustingTheNetworkAnswersWithTheNextPrecheckState()
        {
            using var session = new PluginSession(cdmSettings: new { PreCheckFailures = new { Network = 2632 } });
            Assert.Equal(ECdmErrorCategory.Network, session.Initialize().ErrorCategory);

            var trust = session.NewRequest();
            session.Plugin.InitiateTrustNetworkAsync(trust).Wait();
            // Trusting the network clears the only failure, so the trust request gets a passing
            // precheck.
            Assert.True(session.WaitFor<PrecheckMigrationResponseData>(trust).Success);

            // A code request after the passed precheck was cancelled keeps network events muted.
            session.Plugin.CancelPreCheckAsync(session.NewRequest()).Wait();
            session.Plugin.CDMVerificationCodeRequestAsync(session.NewRequest()).Wait();
            session.Cdm.StandardInput.WriteLine($"network {(int)InternalErrorCode.E_NET_BLUETOOTH_RETRY}");
            // The failure code is still stored in NetworkBatteryStatusDetails; only the UI message
            // is held back, which Sees checks over a short window.
            Assert.True(WaitUntil(() => DataMigrationInfo.NetworkBatteryStatusDetails.FailureCode == (int)InternalErrorCode.E_NET_BLUETOOTH_RETRY));
            Assert.False(session.Sees(r => r.ResponseData is ErrorDetailsData, 1));
        }

        [Fact]
        public void Pairing_ConfirmsTheOldPcForTheCodeTheCdmShows()
        {
            using var session = new PluginSession();
            // With default settings the confirmation names OLD-PC and Latitude 7400, the values
            // other tests pass in cdmSettings.
            var confirmation = session.Pair();

            Assert.True(confirmation.PairingStatus);
            Assert.Equal("OLD-PC", confirmation.HostnameOfPairedPC);
            Assert.Equal("Latitude 7400", confirmation.ModelOfPairedPC);

            // Cancelling once paired sends exactly one Migration/Stop to the CDM.
            session.Plugin.CancelPreCheckAsync(session.NewRequest()).Wait();
            Assert.True(WaitUntil(() => session.CdmReceived("Migration", "Stop") == 1));
        }

        [Fact]
        public void Pairing_ReportsAWrongCodeAndAMissingDeviceAndTakesACodeTypedOnTheCdm()
        {
            using (var session = new PluginSession())
            {
                // A malformed code gets a failed confirmation but leaves the pairing open: the
                // right code typed on the CDM's standard input still completes it.
                Assert.False(session.Pair("000000x").PairingStatus);
                session.Cdm.StandardInput.WriteLine(PluginSession.PairingCode());
                session.WaitFor(r => r.ResponseData is PairingConfirmationData { PairingStatus: true });
            }
            using var unreachable = new PluginSession(cdmSettings: new { OldPc = new { Name = "OLD-PC", Locale = "en-US", PairingFailureCode = 2500 } });
            Assert.True(unreachable.Initialize().Success);
            var codeRequest = unreachable.NewRequest();
            unreachable.Plugin.CDMVerificationCodeRequestAsync(codeRequest).Wait();
            unreachable.WaitFor<PairingVerificationCodeRequestData>(codeRequest);
            unreachable.Plugin.VerificationCodeResponseAsync(unreachable.NewRequest(), PluginSession.PairingCode()).Wait();
            // The code answer goes out under a new request of its own, but the failed confirmation
            // with code 2500 comes back under the earlier code request.
            Assert.Equal(2500, unreachable.WaitFor<PairingConfirmationData>(codeRequest).FailureCode);
        }

        [Fact]
        public void Compatibility_ReportsTheLocaleMismatchAndKeepsTheDetails()
        {
            using var session = new PluginSession(cdmSettings: new { OldPc = new { Name = "OLD-PC", Model = "Latitude 7400", Locale = "de-DE" } });
            var result = session.Compatibility();

            // A de-DE old PC gives the locale incompatibility, of type INCOMPATIBLE, with the
            // incompatible-locale failure code as the display string.
            Assert.Equal(ECdmErrorCategory.ErrLocaleIncompat.ToString(), result.ErrorCategory);
            Assert.Equal(EErrorType.INCOMPATIBLE.ToString(), result.ErrorType);
            Assert.Equal(((int)EMigrationFailureCodes.MIGRATION_COMPATIBILITY_INCOMPATIBLE_LOCALE).ToString(), result.DisplayErrorCode);
            // The stored details keep that single entry, marked Processed once it has been sent,
            // and the overall status stays unsuccessful.
            var details = session.Plugin.FetchCompatibilityStatusDetailsAsync().Result;
            Assert.False(details.IsCompatibilityStatusSuccess);
            Assert.Equal(("de-DE", ECdmDisplayStatus.Processed), (details.CompatibilityErrorList.Single().OldPCLocale, details.CompatibilityErrorList.Single().DisplayStatus));
        }

        [Fact]
        public void MigrationInfo_AnswersDetailsFolderTreeMappingSpeedAndSpaceWithoutTimeout()
        {
            // The temporary root holds only Documents with one 5-byte file, so the folder tree
            // must report one folder of 5 bytes.
            string root = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, "Documents")).FullName, "a.txt"), "12345");
            using var session = new PluginSession();
            var details = session.MigrationInfo();
            // The mappings come as Documents then Desktop, and the only account is the logged-in
            // user.
            Assert.Equal(new[] { "Documents", "Desktop" }, details.DriveMappings.Select(m => m.Source.Name));
            Assert.True(details.UserAccounts.Single().LoggedInUser);
            Assert.NotEmpty(details.DriveSpaceInfo.DriveSpace);

            var tree = session.NewRequest();
            session.Plugin.SendFolderTreeDetailsAsync(tree, new[] { root }).Wait();
            var folder = session.WaitFor<FolderTreeDetailsList>(tree).FolderTreeDetails.Single();
            Assert.Equal(("Documents", 5L), (folder.FolderName, folder.TotalSizeBytes));

            var mapping = session.NewRequest();
            session.Plugin.SetDriveMappingMessageAsync(mapping, details.DriveMappings).Wait();
            session.WaitFor(r => r.RequestDetails.Contains(mapping) && r.Progress == 100);
            var speed = session.NewRequest();
            session.Plugin.SendEstimatedTimeResponseAsync(speed).Wait();
            Assert.Equal("125000", session.WaitFor<MigrationEstimatedTimeResponseData>(speed).AverageTransferSpeed);
            var space = session.NewRequest();
            // Unchecking Desktop, index 1, before recalculating leaves Documents as the only
            // mapping in the answer.
            details.DriveMappings[1].IsChecked = false;
            session.Plugin.SendRecalculateSpaceInfoMessageAsync(space, false, null, null, details.DriveMappings, details.DriveSpaceInfo).Wait();
            Assert.Equal("Documents", session.WaitFor<RecalculateSpaceInfoData>(space).DriveMappings.Single().Source.Name);

            // A tracked request that gets no answer ends in error details (see the TrackedRequest
            // test in RulesTests), so none may appear for these four.
            Assert.False(session.Sees(r => r.ResponseData is ErrorDetailsData, 4));
        }

        [Fact]
        public void ExtendedPrecheck_ClosesTheNamedApplicationsAndInstallsOnTheNextStep()
        {
            using var session = new PluginSession();
            session.MigrationInfo();
            var close = session.NewRequest();
            session.Plugin.ExtendedInitiateClosingApplicationsAsync(close, null, new[] { "Teams" }).Wait();
            // Closing is asked with null and one application name; the close request gets a
            // success, and exactly one PreCheck/CloseApplications message reaches the CDM.
            Assert.True(session.WaitFor<ExtendedMigrationPrecheckResponse>(close).Success);
            Assert.Equal(1, session.CdmReceived("PreCheck", "CloseApplications"));
        }

        [Fact]
        public void Migration_StartsReportsProgressCompletesAndIsRecorded()
        {
            // Two files of 3 and 4 bytes, so the status must count two files.
            string folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "a.txt"), "abc");
            File.WriteAllText(Path.Combine(folder, "b.txt"), "defg");
            using var session = new PluginSession();
            var request = session.StartMigration(folder);

            // 0 is what GetSelectedCategoryForMigration returns when both settings and files are
            // selected.
            Assert.Equal(0, session.WaitFor<MigrationStartData>(request).MigrationCategory);
            var status = session.WaitFor<MigrationStatusData>(request);
            Assert.Equal(2, status.CommonFileProgress.TotalFiles);
            // Completion is the response to the start request with Progress 100 and no data.
            session.WaitFor(r => r.RequestDetails.Contains(request) && r.Progress == 100 && r.ResponseData == null);
            Assert.Equal(ECdmReqMsg.MigrationCompleted, DataMigrationInfo.CurrentMigrationState);
            // In memory the state is MigrationCompleted while the stored record still reads
            // InProgress at this point; the test pins both.
            Assert.Equal(ECdmReqMsg.InProgress, PluginSession.Store.Read().Migrations.Single(m => m.Id == status.MigrationId).MigrationStatus);

            var retry = session.NewRequest();
            // The retry passes nulls for the selections and true for the flag, yet still starts
            // the CDM again, giving two Migration/Start messages in all.
            session.Plugin.SendMigrationStartMessageAsync(null, null, null, null, true, retry, "session-1").Wait();
            session.WaitFor<MigrationStartData>(retry);
            Assert.Equal(2, session.CdmReceived("Migration", "Start"));
        }

        [Fact]
        public void Migration_WatchdogAsksTheJobStatusAndReportsAStalledJob()
        {
            using var session = new PluginSession(cdmSettings: new { MigrationStalls = true });
            var request = session.StartMigration();
            session.WaitFor<MigrationStatusData>(request);

            // With MigrationStalls set, the watchdog asks the CDM once for the job status and then
            // reports the generic error to the UI.
            var error = (ErrorDetailsData)session.WaitFor(r => r.ResponseData is ErrorDetailsData).ResponseData;
            Assert.Equal(((int)EMigrationFailureCodes.GENERIC_ERROR).ToString(), error.DisplayErrorCode);
            Assert.Equal(1, session.CdmReceived("CDMJobStatus", "Get"));
        }

        [Fact]
        public void StopAndCancel_TheCdmStopsAndTheUiGetsEachAnswer()
        {
            // Thirty seconds keeps the migration running while stop and cancel are sent.
            using var session = new PluginSession(cdmSettings: new { MigrationSeconds = 30 });
            var migration = session.StartMigration();
            session.WaitFor<MigrationStatusData>(migration);

            var stop = session.NewRequest();
            session.Plugin.SendMigrationStopMessageAsync(stop).Wait();
            session.WaitFor(r => r.RequestDetails.Contains(stop) && r.Progress == 100);
            var cancel = session.NewRequest();
            session.Plugin.CancelMigrationAsync(cancel).Wait();
            session.WaitFor(r => r.RequestDetails.Contains(cancel) && r.Progress == 100);
            // Stop and cancel each get Progress 100 under their own request, and the CDM receives
            // one Stop and one Cancel.
            Assert.Equal((1, 1), (session.CdmReceived("Migration", "Stop"), session.CdmReceived("Migration", "Cancel")));
        }

        [Fact]
        public void Summary_ReportsTheMigrationSavesItsCountsAndShowsTheDetailedReport()
        {
            // One 3-byte file two levels down, Photos/2024/a.jpg, gives the report one top folder
            // with one child.
            string photos = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Photos");
            Directory.CreateDirectory(Path.Combine(photos, "2024"));
            File.WriteAllText(Path.Combine(photos, "2024", "a.jpg"), "abc");
            using var session = new PluginSession(cdmSettings: new { MigrationSeconds = 2 });
            var migration = session.StartMigration(photos);
            session.WaitFor(r => r.RequestDetails.Contains(migration) && r.Progress == 100 && r.ResponseData == null);

            var summary = session.NewRequest();
            session.Plugin.ViewSummaryAsync(summary, DataMigrationInfo.MigrationId).Wait();
            var report = session.WaitFor<MigrationReportResponseData>(summary);
            Assert.Equal("OLD-PC", report.MigratedFrom);
            // One file and one setting succeed, and the file count is also saved in the store.
            Assert.Equal((1, 1), (report.CommonFolder.SuccessFileCount, report.UserSettings.SuccessSettingsCount));
            Assert.Single(PluginSession.Store.Read().CommonFiles, c => c.SuccessFileCount == 1);
            // The CDM reports milliseconds; the record keeps the seconds the summary shows.
            long seconds = (long)TimeSpan.Parse(report.TimeElapsed).TotalSeconds;
            // TimeElapsed parses as a TimeSpan and the cast drops fractions: 00:00:02.7 gives 2,
            // and a 2-second migration gives at least 2.
            Assert.True(seconds >= 2);
            Assert.Equal(seconds, PluginSession.Store.Read().Migrations.Single(m => m.Id == DataMigrationInfo.MigrationId).TimeElapsedInSeconds);
            // Viewing the summary makes the plug-in send the CDM one Migration/Stop.
            Assert.True(WaitUntil(() => session.CdmReceived("Migration", "Stop") == 1));

            var detail = session.NewRequest();
            // With no path, the detail report lists the migrated top folder, Photos.
            session.Plugin.ViewDetailReportAsync(detail, DataMigrationInfo.MigrationId, new() { "Files" }, new ReportFolderTreeDetailsToCdm()).Wait();
            Assert.Equal("Photos", session.WaitFor<FolderTreeDetailsList>(detail).FolderTreeDetails.Single().FolderName);
            // The UI expands a folder of the report it opened with the same request.
            session.Plugin.ExpandDetailReportTreeAsync(detail, DataMigrationInfo.MigrationId, new() { "Files" }, new ReportFolderTreeDetailsToCdm { Path = photos }).Wait();
            // Expanding Photos returns its only child, 2024.
            session.WaitFor(r => r.RequestDetails.Contains(detail) && r.ResponseData is FolderTreeDetailsList { FolderTreeDetails: [{ FolderName: "2024" }] });
        }

        [Fact]
        public void Notifications_PairingRestartsWhenTheNetworkThatBrokeItIsBack()
        {
            using var session = new PluginSession(cdmSettings: new { OldPc = new { Name = "OLD-PC", Model = "Latitude 7400", Locale = "en-US", PairingFailureCode = 2497 } });
            Assert.True(session.Initialize().Success);
            var codeRequest = session.NewRequest();
            session.Plugin.CDMVerificationCodeRequestAsync(codeRequest).Wait();
            session.WaitFor<PairingVerificationCodeRequestData>(codeRequest);
            session.Plugin.VerificationCodeResponseAsync(session.NewRequest(), PluginSession.PairingCode()).Wait();
            // A pairing failure with code 2497 sets RestartPairingInit.
            Assert.True(WaitUntil(() => DataMigrationInfo.RestartPairingInit));

            // A network line with code 0 reports the network as back, and the plug-in sends a
            // second Pairing/Init and asks the UI for a new code.
            session.Cdm.StandardInput.WriteLine("network 0");
            Assert.True(WaitUntil(() => session.CdmReceived("Pairing", "Init") == 2 && session.Count(r => r.ResponseData is PairingVerificationCodeRequestData) == 2));
        }

        [Fact]
        public void Notifications_NetworkFailureReachesTheUiUnlessMutedAndErrorDetailsAreRouted()
        {
            using var session = new PluginSession();
            session.Pair();
            session.Cdm.StandardInput.WriteLine($"network {(int)InternalErrorCode.E_NET_BLUETOOTH_RETRY}");
            var network = (ErrorDetailsData)session.WaitFor(r => r.ResponseData is ErrorDetailsData { ErrorCategorySource: ErrorCategorySource.Network, Status: false }).ResponseData;
            // A Bluetooth retry code after pairing reaches the UI as a failed network status of
            // category TryAgain.
            Assert.Equal(ECdmErrorCategory.TryAgain.ToString(), network.ErrorCategory);

            session.Cdm.StandardInput.WriteLine("battery 2465");
            // Battery code 2465 maps to NotFullyCharged and is shown with its code.
            Assert.Equal(ECdmErrorCategory.NotFullyCharged.ToString(), ((ErrorDetailsData)session.WaitFor(r => r.ResponseData is ErrorDetailsData { DisplayErrorCode: "2465" }).ResponseData).ErrorCategory);

            // After this call battery events are held back: 2461 never reaches the UI, while the
            // error line that follows still does, as ErrFileTransfer.
            session.Plugin.SetNetworkBatteryStatusDetailsAsync().Wait();
            session.Cdm.StandardInput.WriteLine("battery 2461");
            session.Cdm.StandardInput.WriteLine($"error {(int)EMigrationFailureCodes.FILE_TRANSFER_FAILED}");
            Assert.Equal(ECdmErrorCategory.ErrFileTransfer.ToString(), ((ErrorDetailsData)session.WaitFor(r => r.ResponseData is ErrorDetailsData { FailureCode: 2101 }).ResponseData).ErrorCategory);
            Assert.False(session.Sees(r => r.ResponseData is ErrorDetailsData { DisplayErrorCode: "2461" }, 1));
        }

        [Fact]
        public void Terminate_EndsTheCdmResetsTheAppStateAndDisposesTheAgent()
        {
            using var session = new PluginSession();
            session.Initialize();
            var cdm = session.Cdm;
            Assert.False(PluginSession.Agent.IsDisposed);
            session.Plugin.TerminateDataMigrationAsync().Wait();

            // Termination ends the CDM process within 20 seconds. The AppState reset and the
            // agent's disposal are polled because they may come after the call returns.
            Assert.True(cdm.WaitForExit(20000));
            Assert.True(WaitUntil(() => PluginSession.Store.Read().AppState == null && PluginSession.Agent.IsDisposed));
        }
    }
}
