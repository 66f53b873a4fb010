// Part of the CDM stand-in (see Program.cs): answers each request of the plug-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DataMigration;
using Torritix.DordeTor.Client.DomainModel.MigrationReportSummary;
using Torritix.DordeTor.Client.Plugin.DataMigration;

namespace TorritixDataManager
{
    /// <summary>The old PC and this machine's state, from cdmsettings.json or TORRITIX_CDM_SETTINGS.</summary>
    public class CdmSettings
    {
        public OldPc OldPc { get; set; } = new();
        public List<string> RunningApplications { get; set; } = new();
        public Dictionary<string, int> PreCheckFailures { get; set; } = new();
        public int MigrationSeconds { get; set; }
        public bool MigrationStalls { get; set; }

        public static CdmSettings Load()
        {
            string file = Environment.GetEnvironmentVariable("TORRITIX_CDM_SETTINGS");
            if (string.IsNullOrEmpty(file))
            {
                file = Path.Combine(AppContext.BaseDirectory, "cdmsettings.json");
            }
            return JsonSerializer.Deserialize<CdmSettings>(File.ReadAllText(file));
        }
    }

    public class OldPc
    {
        public string Name { get; set; }
        public string Model { get; set; }
        public string Locale { get; set; }
        public string UserName { get; set; }
        /// <summary>0 pairs; 2500: no device found; 2497: the network dropped (until it is back).</summary>
        public int PairingFailureCode { get; set; }
        public long TransferSpeed { get; set; }
        public List<FolderInfo> Folders { get; set; } = new();
        public List<string> Settings { get; set; } = new();
        public List<string> Applications { get; set; } = new();
    }

    public class Engine(string locale, string session, CdmSettings settings, Connection connection)
    {
        private const string PairingCodeLength = "6";
        private readonly string jobId = Guid.NewGuid().ToString("N");
        private readonly List<string> running = new(settings.RunningApplications);
        private readonly Dictionary<string, int> failures = new(settings.PreCheckFailures);
        private readonly string logFile = Path.Combine(AppContext.BaseDirectory, "cdm.log");
        private string pairingCode;
        private int pairingFailure = settings.OldPc.PairingFailureCode;
        private volatile bool migrationRunning;
        private CancellationTokenSource migrationCancel = new();
        private DateTime migrationStarted;
        private long migrationMilliseconds;
        private List<FolderTreeDetailsData> migratedFolders = new();
        private CommonFolder migratedFiles = new();
        private UserSettings migratedSettings = new();

        private string UserName => Environment.UserName;
        private string OldPcUserName => string.IsNullOrEmpty(settings.OldPc.UserName) ? UserName : settings.OldPc.UserName;

        public void Log(string text)
        {
            lock (logFile)
            {
                File.AppendAllText(logFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {text}{Environment.NewLine}");
            }
        }

        /// <summary>Introduces this engine to the plug-in, then reports network and battery.</summary>
        public async Task StartAsync()
        {
            var init = Message("Init", "CDM", EMessageType.Request, true, new());
            init.MetaData.SessionSignature = session;
            await connection.SendAsync(init);
            await SendNetworkStatusAsync(0);
            await SendBatteryStatusAsync(0);
        }

        /// <summary>Answers one message of the plug-in; false when the engine is told to end.</summary>
        public async Task<bool> HandleAsync(BaseModel request)
        {
            var header = request.MessageHeader;
            Log($"Received {header.MessageID}->{header.Command} ({request.MetaData.MessageType})");
            if (request.MetaData.MessageType == EMessageType.Acknowledgement)
            {
                return true;
            }
            switch (header.MessageID, header.Command)
            {
                case ("Terminate", "CDM"):
                    migrationCancel.Cancel();
                    return false;
                case ("PreCheck", "Migration"):
                    await ReplyAsync(request, "MigrationResponse", PreCheck());
                    break;
                case ("PreCheck", "CloseApplications"):
                    await ReplyAsync(request, "CloseApplicationsResponse", CloseApplications(request));
                    break;
                case ("PreCheck", "FirewallApplications"):
                    failures.Remove(ECdmErrorCategory.Firewall.ToString());
                    await ReplyAsync(request, "FirewallApplicationsResponse", new());
                    break;
                case ("Network", "Trust"):
                    failures.Remove(ECdmErrorCategory.Network.ToString());
                    await ReplyAsync(request, "TrustResponse", new() { [ECdmRequestMessage.CdmJobID.ToString()] = jobId });
                    break;
                case ("PreCheck", "ExtendedPreCheck"):
                    await ReplyAsync(request, "ExtendedPreCheckResponse", new() { [ECdmErrorStatus.Error.ToString()] = new ExtendedMigrationPrecheckResponse { ApplicationsList = new(running), Success = running.Count == 0 } });
                    break;
                case ("Pairing", "Init"):
                    pairingCode = Random.Shared.Next(0, 1000000).ToString("D" + PairingCodeLength);
                    Log("Pairing code: " + pairingCode);
                    Console.WriteLine("Pairing code: " + pairingCode);
                    await ReplyAsync(request, "VerificationCodeRequest", new() { [ECdmRequestMessage.VerificationCodeLength.ToString()] = PairingCodeLength, [ECdmRequestMessage.ValidationRegEx.ToString()] = $"^[0-9]{{{PairingCodeLength}}}$" });
                    break;
                case ("Pairing", "VerificationCodeResponse"):
                    await SendAsync(header.MessageID, header.Command, EMessageType.Acknowledgement, new());
                    await ReplyAsync(request, "Confirmation", Confirmation(header.Message[ECdmRequestMessage.VerificationCode.ToString()]?.ToString()));
                    break;
                case ("Compatibility", "Migration"):
                    await ReplyAsync(request, "MigrationResponse", Compatibility());
                    break;
                case ("MigrationInfo", "Init"):
                    await SendAsync("MigrationInfo", "Status", EMessageType.NotificationMessage, new() { [ECdmRequestMessage.JobId.ToString()] = jobId }, 50);
                    await ReplyAsync(request, "Details", MigrationInfoDetails());
                    break;
                case ("MigrationInfo", "FolderTreeDetails"):
                    await FolderTreeAsync(request);
                    break;
                case ("MigrationInfo", "SetDriveMapping"):
                    await ReplyAsync(request, "SetDriveMapping", new());
                    break;
                case ("Migration", "EstimatedTime"):
                    await ReplyAsync(request, "EstimatedTimeResponse", new() { [ECdmRequestMessage.AvgTransferSpeed.ToString()] = settings.OldPc.TransferSpeed.ToString() });
                    break;
                case ("MigrationInfo", "RecalculateSpaceInformation"):
                    var mappings = Read<List<DriveMapping>>(header.Message, ECdmMigrationDetails.DriveMapping.ToString()) ?? DriveMappings();
                    await ReplyAsync(request, "RecalculateSpaceInformationResponse", new() { [ECdmMigrationDetails.DriveMappings.ToString()] = mappings.Where(m => m.IsChecked).ToList(), [ECdmMigrationDetails.DriveSpaceInfo.ToString()] = DriveSpace(), [ECdmRequestMessage.JobID.ToString()] = jobId });
                    break;
                case ("Migration", "InstallApplications"):
                    await ReplyAsync(request, "InstallApplicationsResponse", new() { [EInstallApplications.InstallApplications.ToString()] = settings.OldPc.Applications.Select(a => new ApplicationDetails { Name = a, Installed = true }).ToList(), [EInstallApplications.ApplicationStatus.ToString()] = true });
                    break;
                case ("Migration", "Start"):
                    StartMigration(request);
                    break;
                case ("Migration", "Stop"):
                case ("Migration", "Cancel"):
                    migrationCancel.Cancel();
                    migrationRunning = false;
                    await SendAsync(header.MessageID, header.Command, EMessageType.Acknowledgement, new());
                    break;
                case ("CDMJobStatus", "Get"):
                    await SendAsync("CDMJobStatus", "Get", EMessageType.NotificationMessage, new() { [ECdmRequestMessage.JobStatus.ToString()] = migrationRunning ? "running" : "notrunning" });
                    break;
                case ("Migration", "Report"):
                    await ReplyAsync(request, "ReportResponse", Report());
                    break;
                case ("Migration", "DetailedReport"):
                    var folder = Read<ReportFolderTreeDetailsToCdm>(header.Message, ECdmRequestMessage.ReportFolderTreeDetails.ToString());
                    await ReplyAsync(request, "DetailedReportResponse", new() { [ECdmRequestMessage.ReportFolderTreeDetails.ToString()] = DetailedReport(folder?.Path) });
                    break;
                default:
                    Log($"No answer for {header.MessageID}->{header.Command}");
                    break;
            }
            return true;
        }

        /// <summary>Reads the console: a pairing code typed here, or a notification to send.</summary>
        public async Task ReadConsoleAsync(TextReader input)
        {
            string line;
            while ((line = await input.ReadLineAsync()) != null)
            {
                string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                int code = words.Length > 1 && int.TryParse(words[1], out int value) ? value : 0;
                switch (words[0])
                {
                    case "network":
                        if (code == 0 && pairingFailure == 2497)
                        {
                            pairingFailure = 0;
                        }
                        await SendNetworkStatusAsync(code);
                        break;
                    case "battery":
                        await SendBatteryStatusAsync(code);
                        break;
                    case "error":
                        await SendAsync("Error", "Details", EMessageType.NotificationMessage, new() { [ECdmRequestMessage.CdmErrorCode.ToString()] = code.ToString(), [ECdmRequestMessage.CdmErrorDesc.ToString()] = "Reported by the engine" });
                        break;
                    default:
                        var message = Message("Pairing", "SendVerificationCodeAsResponse", EMessageType.Request, true, new() { [ECdmRequestMessage.VerificationCode.ToString()] = words[0] });
                        message.MetaData.SessionSignature = session;
                        await connection.SendAsync(message);
                        break;
                }
            }
        }

        private Task SendNetworkStatusAsync(int exitCode) => SendAsync("Network", "Status", EMessageType.NotificationMessage, new()
        {
            [ECdmRequestMessage.CheckReadinessStatus.ToString()] = exitCode == 0,
            [ECdmRequestMessage.ExitCode.ToString()] = exitCode.ToString(),
            [ECdmRequestMessage.JobId.ToString()] = jobId,
            [ECdmRequestMessage.Lan.ToString()] = Lan()
        });

        private Task SendBatteryStatusAsync(int failureCode) => SendAsync("Battery", "Status", EMessageType.NotificationMessage, new()
        {
            [ECdmRequestMessage.IsBatteryStatusSuccess.ToString()] = failureCode == 0,
            [ECdmRequestMessage.FailureCode.ToString()] = failureCode.ToString(),
            [ECdmRequestMessage.JobID.ToString()] = jobId
        });

        private static LanResult Lan()
        {
            var adapter = NetworkInterface.GetAllNetworkInterfaces().OrderBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback).FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up);
            return new LanResult { LanName = adapter?.Name ?? "lo", Type = "Private" };
        }

        private CheckResult Check(ECdmErrorCategory check, CheckResult result)
        {
            result.Success = !failures.TryGetValue(check.ToString(), out int code);
            result.FailureCode = code;
            return result;
        }

        private Dictionary<string, object> PreCheck()
        {
            var applications = (ApplicationsResult)Check(ECdmErrorCategory.Applications, new ApplicationsResult { ApplicationsList = new(running) });
            if (running.Count > 0 && applications.Success)
            {
                applications.Success = false;
                applications.FailureCode = (int)EMigrationFailureCodes.GENERIC_ERROR;
            }
            var result = new PreCheckResult
            {
                OS = Check(ECdmErrorCategory.OS, new CheckResult()),
                Locale = Check(ECdmErrorCategory.Locale, new CheckResult()),
                Network = (NetworkResult)Check(ECdmErrorCategory.Network, new NetworkResult { Lan = Lan() }),
                Applications = applications,
                Firewall = Check(ECdmErrorCategory.Firewall, new CheckResult()),
                Battery = Check(ECdmErrorCategory.Battery, new CheckResult()),
                LoggedInUserInfo = new LoggedUserInfoResult { ProfileName = Environment.MachineName + "\\" + UserName, AccountPicture = string.Empty }
            };
            bool success = new[] { result.OS, result.Locale, result.Network, result.Applications, result.Firewall, result.Battery }.All(c => c.Success);
            return new()
            {
                [ECdmReqMsg.PreCheckResult.ToString()] = result,
                [ECdmRequestMessage.JobId.ToString()] = jobId,
                [ECdmRequestMessage.Method.ToString()] = "Migration",
                [ECdmRequestMessage.NewPC.ToString()] = true,
                [ECdmReqMsg.Success.ToString()] = success
            };
        }

        private Dictionary<string, object> CloseApplications(BaseModel request)
        {
            var names = Read<List<string>>(request.MessageHeader.Message, ECdmRequestMessage.PreCheckDetails.ToString())
                ?? Read<List<string>>(request.MessageHeader.Message, ECdmRequestMessage.applicationList.ToString()) ?? new();
            running.RemoveAll(names.Contains);
            Log("Closed " + string.Join(", ", names));
            return new() { [ECdmReqMsg.AppClosed.ToString()] = running.Count == 0, [ECdmErrorCategory.ApplicationsList.ToString()] = running };
        }

        private Dictionary<string, object> Confirmation(string code)
        {
            if (pairingFailure != 0)
            {
                return new() { [ECdmRequestMessage.PairingStatus.ToString()] = false, [ECdmRequestMessage.FailureCode.ToString()] = pairingFailure.ToString(), [ECdmRequestMessage.ErrorDetails.ToString()] = pairingFailure == 2500 ? "No device found" : "Network dropped", [ECdmRequestMessage.RetryDelayTime.ToString()] = "30" };
            }
            bool paired = code != null && code == pairingCode;
            Log(paired ? $"Paired with {settings.OldPc.Name}" : "Wrong pairing code: " + code);
            var reply = new Dictionary<string, object> { [ECdmRequestMessage.PairingStatus.ToString()] = paired, [ECdmRequestMessage.RetryDelayTime.ToString()] = paired ? "0" : "30" };
            if (paired)
            {
                reply[ECdmRequestMessage.NameOfDevicePaired.ToString()] = settings.OldPc.Name;
                reply[ECdmRequestMessage.ModelOfDevicePaired.ToString()] = settings.OldPc.Model;
            }
            return reply;
        }

        private Dictionary<string, object> Compatibility()
        {
            bool sameLocale = string.Equals(settings.OldPc.Locale, locale, StringComparison.OrdinalIgnoreCase);
            bool sameUser = string.Equals(OldPcUserName, UserName, StringComparison.OrdinalIgnoreCase);
            return new()
            {
                [ECdmRequestMessage.JobID.ToString()] = jobId,
                [ECdmRequestMessage.Component.ToString()] = "Migration",
                [ECdmRequestMessage.Status.ToString()] = true,
                [ECdmCompatibility.CompatibilityStatus.ToString()] = sameLocale && sameUser,
                [ECdmCompatibility.LocaleCompatibility.ToString()] = new LocaleCompatibility { LocaleCompatibilityStatus = sameLocale, FailureCode = sameLocale ? "0" : ((int)EMigrationFailureCodes.MIGRATION_COMPATIBILITY_INCOMPATIBLE_LOCALE).ToString(), OldPCLocale = settings.OldPc.Locale, NewPCLocale = locale },
                [ECdmCompatibility.ProfileCompatibility.ToString()] = new ProfileCompatibility
                {
                    ProfileCompatibilityStatus = sameUser,
                    FailureCode = sameUser ? "0" : ((int)EMigrationFailureCodes.MIGRATION_COMPATIBILITY_INCOMPATIBLE_USERNAME).ToString(),
                    OldPCUserAccounts = new() { new UserAccounts { DisplayName = OldPcUserName, LoggedInUser = true } },
                    NewPCUserAccounts = new() { new UserAccounts { DisplayName = UserName, LoggedInUser = true } }
                }
            };
        }

        private List<DriveMapping> DriveMappings() => settings.OldPc.Folders.Select(folder => new DriveMapping
        {
            Source = new FolderInfo { Name = folder.Name, Path = $"\\Users\\{OldPcUserName}\\{folder.Name}", SizeInBytes = folder.SizeInBytes },
            Target = new FolderInfo { Name = folder.Name, Path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), folder.Name), SizeInBytes = folder.SizeInBytes },
            IsChecked = true
        }).ToList();

        private static DriveSpaceInfo DriveSpace() => new()
        {
            DriveSpace = DriveInfo.GetDrives().Where(d => d.IsReady && d.TotalSize > 0 && d.DriveType == DriveType.Fixed).Select(d => new Torritix.DordeTor.Client.DomainModel.MigrationReportSummary.DriveSpace
            {
                DriveName = d.Name,
                DriveSizeBytes = d.TotalSize.ToString(),
                FreeSpaceBytes = d.AvailableFreeSpace.ToString(),
                UsedSpaceBytes = (d.TotalSize - d.TotalFreeSpace).ToString()
            }).ToList()
        };

        private Dictionary<string, object> MigrationInfoDetails() => new()
        {
            [ECdmRequestMessage.JobID.ToString()] = jobId,
            [ECdmMigrationDetails.UserSettings.ToString()] = new List<UserSettingsForDetails> { new() { SourceUserName = OldPcUserName, TargetUserName = UserName } },
            [ECdmMigrationDetails.UserAccounts.ToString()] = new Dictionary<string, List<UserAccounts>> { ["UserAccount"] = new() { new() { DisplayName = OldPcUserName, LoggedInUser = true } } },
            [ECdmMigrationDetails.DriveMappings.ToString()] = DriveMappings(),
            [ECdmMigrationDetails.DriveSpaceInfo.ToString()] = DriveSpace()
        };

        private async Task FolderTreeAsync(BaseModel request)
        {
            var roots = Read<List<string>>(request.MessageHeader.Message, ECdmRequestMessage.RootDirectory.ToString()) ?? new();
            string missing = roots.FirstOrDefault(root => !Directory.Exists(root));
            if (missing != null)
            {
                var error = Message(request.MessageHeader.MessageID, "FolderTreeDetailsResponse", EMessageType.Response, true, new());
                error.MessageHeader.Status = false;
                error.MessageHeader.ErrorDetails = new ErrorDetails { ErrorNumber = "2606", Description = "Folder not found: " + missing };
                await connection.SendAsync(error);
                return;
            }
            var tree = roots.SelectMany(Directory.GetDirectories).Select(Folder).ToList();
            await ReplyAsync(request, "FolderTreeDetailsResponse", new() { [ECdmRequestMessage.FolderTreeDetailsList.ToString()] = tree, [ECdmRequestMessage.JobID.ToString()] = jobId });
        }

        private static FolderTreeDetailsData Folder(string path)
        {
            var files = Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Select(f => new FileInfo(f));
            return new FolderTreeDetailsData { FolderName = Path.GetFileName(path), FolderFullName = path, TotalSizeBytes = files.Sum(f => f.Length), HasChildren = Directory.EnumerateDirectories(path).Any() };
        }

        /// <summary>The migrated folders; for a path in one of them, that folder's subfolders.</summary>
        private List<FolderTreeDetailsData> DetailedReport(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return migratedFolders;
            }
            string folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            bool migrated = migratedFolders.Select(f => Path.TrimEndingDirectorySeparator(Path.GetFullPath(f.FolderFullName)))
                .Any(m => folder == m || folder.StartsWith(m + Path.DirectorySeparatorChar));
            return migrated && Directory.Exists(folder) ? Directory.GetDirectories(folder).Select(Folder).ToList() : new();
        }

        /// <summary>Acknowledges the start, reports progress and completion from a task of its own.</summary>
        private void StartMigration(BaseModel request)
        {
            var message = request.MessageHeader.Message;
            var folders = Read<CdmMigrationCommonFolder>(message, ECdmRequestMessage.ECommonFolder.ToString())?.SelectedPath ?? new();
            var userSettings = Read<List<UserSettings>>(message, ECdmMigrationDetails.EUserSettings.ToString()) ?? new();
            migrationCancel = new CancellationTokenSource();
            var token = migrationCancel.Token;
            migrationRunning = true;
            migrationStarted = DateTime.UtcNow;
            string migrationId = Guid.NewGuid().ToString();
            _ = Task.Run(async () =>
            {
                await SendAsync("Migration", "Start", EMessageType.Acknowledgement, new() { [ECdmRequestMessage.CdmJobId.ToString()] = jobId });
                var existing = folders.Where(Directory.Exists).ToList();
                migratedFolders = existing.Select(Folder).ToList();
                var files = existing.SelectMany(f => Directory.EnumerateFiles(f, "*", SearchOption.AllDirectories)).Select(f => new FileInfo(f)).ToList();
                var groups = userSettings.SelectMany(u => u.Settings).ToList();
                int selectedSettings = groups.Count(g => g.Selected) + groups.Sum(g => g.SubSettings.Count(s => s.Selected));
                migratedFiles = new CommonFolder { SuccessFileCount = files.Count, SkippedFileCount = folders.Count - existing.Count, DataTransferredInBytes = files.Sum(f => f.Length) };
                migratedSettings = new UserSettings { SuccessSettingsCount = selectedSettings, DataTransferredInBytes = 0 };
                await SendMigrationStatusAsync(migrationId, files.Count, files.Count / 2, 50);
                if (settings.MigrationStalls)
                {
                    migrationRunning = false;
                    Log("Migration stalled");
                    return;
                }
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(settings.MigrationSeconds), token);
                }
                catch (TaskCanceledException)
                {
                    return;
                }
                await SendMigrationStatusAsync(migrationId, files.Count, files.Count, 100);
                migrationMilliseconds = (long)(DateTime.UtcNow - migrationStarted).TotalMilliseconds;
                migrationRunning = false;
                await SendAsync("Migration", "CompleteOnTarget", EMessageType.NotificationMessage, new() { [ECdmRequestMessage.Component.ToString()] = "Migration", [ECdmRequestMessage.MigrationId.ToString()] = migrationId });
                Log($"Migration {migrationId} completed: {files.Count} files, {selectedSettings} settings");
            });
        }

        private Task SendMigrationStatusAsync(string migrationId, int totalFiles, int copiedFiles, int progress) => SendAsync("Migration", "Status", EMessageType.NotificationMessage, new()
        {
            [ECdmRequestMessage.MigrationId.ToString()] = migrationId,
            [ECdmRequestMessage.Component.ToString()] = "Migration",
            [ECdmRequestMessage.CdmJobID.ToString()] = jobId,
            [ECdmRequestMessage.CommonFileProgress.ToString()] = new { AverageTransferSpeed = settings.OldPc.TransferSpeed, TotalFiles = totalFiles, CopiedFiles = copiedFiles },
            [ECdmRequestMessage.SettingMigrationProgress.ToString()] = settings.OldPc.Settings.Select(s => new SettingMigrationProgress { Name = s, Progress = progress }).ToList()
        }, progress);

        private Dictionary<string, object> Report() => new()
        {
            [ECdmRequestMessage.MigrationReport.ToString()] = new MigrationReport { Path = Path.Combine(AppContext.BaseDirectory, "MigrationReport.json") },
            [ECdmRequestMessage.TimeElapsed.ToString()] = migrationMilliseconds.ToString(),
            [ECdmRequestMessage.MigratedFrom.ToString()] = settings.OldPc.Name,
            [ECdmRequestMessage.MigrationOccurred.ToString()] = migrationStarted.ToString("o"),
            [ECdmRequestMessage.RebootRequired.ToString()] = false,
            [ECdmMigrationDetails.UserSettings.ToString()] = migratedSettings,
            [ECdmRequestMessage.CommonFolder.ToString()] = migratedFiles,
            [ECdmMigrationDetails.DriveSpaceInfo.ToString()] = DriveSpace()
        };

        private static T Read<T>(Dictionary<string, object> message, string key) where T : class =>
            message != null && message.TryGetValue(key, out object value) && value is JsonElement element && element.ValueKind != JsonValueKind.Null ? element.Deserialize<T>() : null;

        private Task ReplyAsync(BaseModel request, string command, Dictionary<string, object> message) => SendAsync(request.MessageHeader.MessageID, command, EMessageType.Response, message);

        private Task SendAsync(string messageId, string command, EMessageType type, Dictionary<string, object> message, int? progress = null)
        {
            var model = Message(messageId, command, type, type != EMessageType.Acknowledgement, message);
            if (progress != null)
            {
                model.MessageHeader.Progress = new Dictionary<string, object> { ["CurrValue"] = progress.Value };
            }
            Log($"Sending {messageId}->{command}");
            return connection.SendAsync(model);
        }

        private static BaseModel Message(string messageId, string command, EMessageType type, bool ackRequired, Dictionary<string, object> message) => new()
        {
            MetaData = new MetaData { Source = EClientSource.CDM, Target = EClientSource.SA, Version = "1.0.0", MessageType = type, AckRequired = ackRequired },
            MessageHeader = new MessageHeader { MessageID = messageId, Command = command, Status = true, Message = message }
        };
    }
}
