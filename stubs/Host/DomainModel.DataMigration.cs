// Stand-in for the host's Torritix.DordeTor.Client.DomainModel.DataMigration: the precheck,
// compatibility, pairing and status shapes that the plug-in's handlers read from the CDM and send
// to the UI. Property names are the JSON names (System.Text.Json).
using System.Collections.Generic;
using Torritix.DordeTor.Client.DomainModel.MigrationReportSummary;

namespace Torritix.DordeTor.Client.DomainModel.DataMigration
{
    /// <summary>Result of one precheck check.</summary>
    public class CheckResult
    {
        public bool Success { get; set; }
        public int FailureCode { get; set; }
    }

    public class WifiResult
    {
        public string WifiName { get; set; }
        public string Type { get; set; }
        public bool? Authenticated { get; set; }
    }

    public class LanResult
    {
        public string LanName { get; set; }
        public string Type { get; set; }
    }

    public class NetworkResult : CheckResult
    {
        public WifiResult Wifi { get; set; }
        public LanResult Lan { get; set; }
    }

    public class ApplicationsResult : CheckResult
    {
        public List<string> ApplicationsList { get; set; } = new();
    }

    /// <summary>The CDM's precheck result, one property a check.</summary>
    public class PreCheckResult
    {
        public CheckResult OS { get; set; }
        public CheckResult Locale { get; set; }
        public CheckResult Firewall { get; set; }
        public CheckResult Battery { get; set; }
        public NetworkResult Network { get; set; }
        public ApplicationsResult Applications { get; set; }
        public LoggedUserInfoResult LoggedInUserInfo { get; set; }
    }

    public class PreCheckMigrationResponse
    {
        public PreCheckResult PreCheckResultCDM { get; set; }
        public string JobID { get; set; }
        public string Component { get; set; }
        public bool NewPC { get; set; }
        public bool PreCheckSuccess { get; set; }
    }

    public class PreCheckErrorList
    {
        public ECdmErrorCategory ErrorCategory { get; set; }
        public ECdmDisplayStatus DisplayStatus { get; set; }
        public string PriorityNo { get; set; }
        public int FailureCode { get; set; }
        public EErrorType ErrorType { get; set; }
    }

    public class PreCheckDetails
    {
        public bool IsPreCheckSuccess { get; set; }
        public string JobID { get; set; }
        public string Component { get; set; }
        public List<PreCheckErrorList> PreCheckErrorList { get; set; } = new();
        public List<string> ApplicationsList { get; set; } = new();
    }

    public class PrecheckMigrationResponseData : IResponseData
    {
        public bool Success { get; set; }
        public bool Status { get; set; }
        public bool PrecheckStatus { get; set; }
        public string NetworkName { get; set; }
        public string Network { get; set; }
        public ECdmErrorCategory ErrorCategory { get; set; }
        public EErrorType ErrorType { get; set; }
        public string DisplayErrorCode { get; set; }
        public List<string> ApplicationsList { get; set; }
    }

    public class ExtendedMigrationPrecheckResponse
    {
        public bool Success { get; set; }
        public string ErrorCategory { get; set; }
        public List<string> ApplicationsList { get; set; }
    }

    public class LoggedUserInfoResult
    {
        public string ProfileName { get; set; }
        public string AccountPicture { get; set; }
    }

    public class LocaleCompatibility
    {
        public bool LocaleCompatibilityStatus { get; set; }
        public string FailureCode { get; set; }
        public string OldPCLocale { get; set; }
        public string NewPCLocale { get; set; }
    }

    public class ProfileCompatibility
    {
        public bool ProfileCompatibilityStatus { get; set; }
        public string FailureCode { get; set; }
        public List<UserAccounts> OldPCUserAccounts { get; set; } = new();
        public List<UserAccounts> NewPCUserAccounts { get; set; } = new();
    }

    public class CompatibilityMigrationResponseCdm
    {
        public bool CompatibilityStatus { get; set; }
        public bool NewPC { get; set; }
        public string JobID { get; set; }
        public string Component { get; set; }
        public LocaleCompatibility LocaleCompatibility { get; set; }
        public ProfileCompatibility ProfileCompatibility { get; set; }
    }

    public class CompatibilityErrorList
    {
        public bool NewPC { get; set; }
        public string ErrorCategory { get; set; }
        public EErrorType ErrorType { get; set; }
        public int PriorityNo { get; set; }
        public ECdmDisplayStatus DisplayStatus { get; set; }
        public string FailureCode { get; set; }
        public string OldPCLocale { get; set; }
        public string NewPCLocale { get; set; }
        public string OldPCUserDisplayName { get; set; }
        public string NewPCUserDisplayName { get; set; }
    }

    public class CompatibilityStatusDetails
    {
        public ECdmCompatibilityStatus IsCompatabiltyStageCompleted { get; set; }
        public bool IsCompatibilityStatusSuccess { get; set; }
        public string JobID { get; set; }
        public string Component { get; set; }
        public List<CompatibilityErrorList> CompatibilityErrorList { get; set; }
        public MessageResponse CompatibilityStatusResponse { get; set; }
    }

    public class CompatibilityMigrationResponseData
    {
        public string ErrorType { get; set; }
        public string ErrorCategory { get; set; }
        public string DisplayErrorCode { get; set; }
        public string OldPCProfile { get; set; }
        public string NewPCProfile { get; set; }
    }

    public class NetworkBatteryStatusDetails
    {
        public bool IsNetworkStatusSuccess { get; set; }
        public bool IsBatteryStatusSuccess { get; set; }
        public bool NewPC { get; set; }
        public string Details { get; set; }
        public int FailureCode { get; set; }
        public string WifiName { get; set; }
        public string WifiType { get; set; }
        public string LanName { get; set; }
        public string LanType { get; set; }
    }

    public class PairingVerificationCodeRequestData
    {
        public string VerificationCodeLength { get; set; }
        public string ValidationRegEx { get; set; }
    }

    public class PairingConfirmationData
    {
        public bool PairingStatus { get; set; }
        public string HostnameOfPairedPC { get; set; }
        public string ModelOfPairedPC { get; set; }
        public bool NewPC { get; set; }
        public string RetryDelayInSeconds { get; set; }
        public int FailureCode { get; set; }
        public string Component { get; set; }
        public string Details { get; set; }
        public string ErrorCategory { get; set; }
    }

    public class MigrationEstimatedTimeResponseData
    {
        public string AverageTransferSpeed { get; set; }
    }

    public class ApplicationDetails
    {
        public string Name { get; set; }
        public bool Installed { get; set; }
    }

    public class InstallApplicationResponseData
    {
        public bool Success { get; set; }
        public List<ApplicationDetails> ApplicationsList { get; set; }
    }

    public class MigrationStartData
    {
        public int MigrationCategory { get; set; }
        public object MigrationStartErrorList { get; set; }
    }

    public class MigrationStatusData
    {
        public string MigrationId { get; set; }
        public CommonFileProgressForMigrationStatus CommonFileProgress { get; set; }
        public List<SettingMigrationProgress> SettingMigrationProgress { get; set; }
    }

    public class MigrationReportResponseData
    {
        public string MigrationOccuredDate { get; set; }
        public string MigrationOccuredTime { get; set; }
        public string MigratedFrom { get; set; }
        public string TimeElapsed { get; set; }
        public bool RebootRequired { get; set; }
        public string ReasonForRebootKey { get; set; }
        public string ReasonForRebootValue { get; set; }
        public UserSettings UserSettings { get; set; }
        public CommonFolder CommonFolder { get; set; }
        public MigrationReport MigrationReport { get; set; }
        public DriveSpaceInfo DriveSpaceInfo { get; set; }
    }
}
