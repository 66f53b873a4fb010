// Stand-in for the host's Torritix.DordeTor.Client.DomainModel: the message, request and
// response shapes and the enums that the plug-in reads and writes, with only the members it uses.
using System;
using System.Collections.Generic;
using Torritix.DordeTor.Client.DomainModel.MigrationReportSummary;

namespace Torritix.DordeTor.Client.DomainModel
{
    /// <summary>A message exchanged with an external client (the CDM).</summary>
    public class BaseModel
    {
        public MetaData MetaData { get; set; }
        public MessageHeader MessageHeader { get; set; }
    }

    /// <summary>Routing data of a <see cref="BaseModel"/>.</summary>
    public class MetaData
    {
        public EClientSource Source { get; set; }
        public EClientSource Target { get; set; }
        public string Version { get; set; }
        public EMessageType MessageType { get; set; }
        public bool AckRequired { get; set; }
        public string SessionSignature { get; set; }
    }

    /// <summary>Content of a <see cref="BaseModel"/>.</summary>
    public class MessageHeader
    {
        public string MessageID { get; set; }
        public string Command { get; set; }
        public bool Status { get; set; }
        public Dictionary<string, object> Message { get; set; }
        public Dictionary<string, object> Progress { get; set; }
        public object ErrorDetails { get; set; }
    }

    /// <summary>An internal request handed to an "Api" handler.</summary>
    public class BaseCommand
    {
        public string MessageId { get; set; }
        public string Command { get; set; }
        public List<KeyValuePair<string, object>> Parameters { get; set; } = new();
    }

    /// <summary>An answer to the UI for the requests it names.</summary>
    public class MessageResponse
    {
        public object ErrorDetails { get; set; }
        public int Progress { get; set; }
        public List<RequestDetails> RequestDetails { get; set; }
        public object ResponseData { get; set; }
    }

    /// <summary>Identifies one UI request.</summary>
    public class RequestDetails
    {
        public string RequestId { get; set; }
        public EScanSource ScanSource { get; set; }
    }

    /// <summary>Marks the data of a response to the UI.</summary>
    public interface IResponseData
    {
    }

    /// <summary>A message id and command pair of the CDM protocol.</summary>
    public class CommandMapping
    {
        public string MessageID { get; set; }
        public string Command { get; set; }
    }

    public class InstallDetails
    {
        public string InstallDir { get; set; }
        public string ProgramDataDir { get; set; }
    }

    public class DeviceDetails
    {
        public string ServiceTag { get; set; }
        public string OSLocale { get; set; }
    }

    public class Proxy
    {
        public string ProxyAddress { get; set; }
        public int ProxyPort { get; set; }
        public string ProxyUserName { get; set; }
        public string ProxySecretCode { get; set; }
    }

    public class StateInfo
    {
        public EScanSource CurrentOwner { get; set; }
        public ELaunchContext Context { get; set; }
        public bool IsServiceBusy { get; set; }
        public bool IsUIBusy { get; set; }
        public EOperationType OperationType { get; set; }
    }

    public class CdmSubcription
    {
        public string ServiceLevelCode { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }

    public class WarrantyDetails
    {
        public EWarrantyStatus Status { get; set; }
    }

    /// <summary>A migration record kept by the data store.</summary>
    public class CdmDataMigration
    {
        public string Id { get; set; }
        public ECdmReqMsg ComponentType { get; set; }
        public string SourcePC { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public ECdmReqMsg MigrationStatus { get; set; }
        public long TimeElapsedInSeconds { get; set; }
        public string MigrationReportPath { get; set; }
    }

    public class DataMigrationSettings
    {
        public string DataMigrationId { get; set; }
        public int SuccessSettingsCount { get; set; }
        public int SkippedSettingsCount { get; set; }
        public long DataTransferredInBytes { get; set; }
    }

    public class DataMigrationCommonFiles
    {
        public string DataMigrationId { get; set; }
        public int SuccessFileCount { get; set; }
        public int SkippedFileCount { get; set; }
        public long DataTransferredInBytes { get; set; }
        public int FileBackedUpOrReplacedCount { get; set; }
        public long AlreadyExistingDataInBytes { get; set; }
    }

    public class FailureCodeDetails
    {
        public int FailureCode { get; set; }
        public string ErrorDetails { get; set; }
        public string DisplayErrorCode { get; set; }
        public bool Status { get; set; }
    }

    /// <summary>The error details a CDM message carries when its status is false.</summary>
    public class ErrorDetails
    {
        public string ErrorNumber { get; set; }
        public string Description { get; set; }
    }

    public class MigrationInfoDetailsData
    {
        public List<UserSettingsForDetails> UserSettings { get; set; }
        public List<UserAccounts> UserAccounts { get; set; }
        public LoggedInUserInfoData LoggedInUserInfo { get; set; }
        public List<DriveMapping> DriveMappings { get; set; }
        public DriveSpaceInfo DriveSpaceInfo { get; set; }
    }

    public class UserSettingsForDetails
    {
        public string SourceUserName { get; set; }
        public string TargetUserName { get; set; }
    }

    public class UserAccounts
    {
        public string DisplayName { get; set; }
        public bool LoggedInUser { get; set; }
    }

    public class LoggedInUserInfoData
    {
        public string AccountPicture { get; set; }
        public string ProfileName { get; set; }
    }

    public class FolderTreeDetailsList
    {
        public List<FolderTreeDetailsData> FolderTreeDetails { get; set; }
        public string FailureCode { get; set; }
        public string Description { get; set; }
        public string ErrorCategory { get; set; }
    }

    public class FolderTreeDetailsData
    {
        public string FolderName { get; set; }
        public string FolderFullName { get; set; }
        public long TotalSizeBytes { get; set; }
        public bool HasChildren { get; set; }
    }

    public class RecalculateSpaceInfoData
    {
        public List<DriveMapping> DriveMappings { get; set; }
        public DriveSpaceInfo DriveSpaceInfo { get; set; }
    }

    public class ErrorDetailsData
    {
        public bool Status { get; set; }
        public int FailureCode { get; set; }
        public string ErrorCategory { get; set; }
        public ErrorCategorySource ErrorCategorySource { get; set; }
        public string Description { get; set; }
        public bool Recoverable { get; set; }
        public string SourcePCModel { get; set; }
        public string DisplayErrorCode { get; set; }
        public string WifiName { get; set; }
        public string WifiType { get; set; }
        public string LanName { get; set; }
        public string LanType { get; set; }
    }

    public enum EClientSource { Unknown, SA, CDM, Cdm, UI, DataMigration, DataMigrationUI, AppPluginCdm }

    public enum EMessageType { Request, Response, Acknowledgement, NotificationMessage, Part }

    public enum EScanSource { Direct, Manual, PreCheck, SubAgent, UI }

    public enum ELaunchContext { AutoLaunch, ConsoleLaunch }

    public enum EOperationType { DataMigration, Migration }

    public enum EFeatureName { DataMigration }

    public enum EServiceType { None, Plugin, CDS, DataMigration }

    public enum EAppSetting { WarrantyDetailsHidden, IsCopyFileFromCompatibilityScanResult }

    public enum EWarrantyStatus { Unknown }

    public enum EApiMessageId { ViewDetailedReportExpand }

    public enum ECdmMessageId { DataMigrationFlow }

    public enum EMessageTrackerkey { Timeout, Signal, UninstallApplication, FolderPreCheckTrackerId, CDMJobStatus, GetHighPressPrecheck, Migration, ReportSummary }

    public enum ECdmStage { PreCheck, Precheck, CheckCompatibility, Compatibility }

    public enum ECdmCompatibilityStatus { Uncompleted, Yes, CompatibilityCheckCompleted, CheckCompatibilityCompleted, CheckCompatibilitySuccess, Success, Failure }

    public enum ECdmDisplayStatus { Show, Yes, InlineMessage, Processed, UnProcessed, FAIL }

    public enum EErrorType { Error, WARNING, NEWFEATURE, INCOMPATIBLE, REQUESTUSERACTION, SourceDestConflict, ErrorDialog }

    public enum ECdmErrorStatus { Error }

    public enum EErrorDetails { errorCategory }

    public enum MigrationPcType { EPcType, IsDestinationNode }

    public enum ErrorCategorySource { Network }

    public enum InternalErrorCode
    {
        E_NET_BLUETOOTH_RETRY = 2491,
        E_NET_BLUETOOTH_FAIL = 2492,
        E_NET_NEW_INTERFACE_FAIL = 2493,
        E_NOT_COMPATIBLE_DEVICE = 2494
    }

    public enum ECdmReqMsg { PreCheckResult, Success, AppClosed, Migration, InProgress, MigrationInProgress, MigrationCompleted, MigrationFailed }

    public enum ECdmErrorCategory
    {
        undefined, unspecified, Success, Warning, Error, Stopped,
        OS, Language, Locale, Network, Firewall, Battery, PowerBattery, Applications, ApplicationsList,
        ClosingApplications, PrecheckClosingApplications, CdmNotRecognizedWarranty, CompatibleClientStatus, WarrantyApiStatus,
        NetworkCategory, NetworkType, NetworkTrust, Wifi, NotFullyCharged, BatteryDrainOut,
        TryAgain, TryAgainBluetooth, ContinuetoMigrate, ContinuetoMigrateBluetooth,
        ErrTargetDrive, FS_Exception, ErrFileTransfer, ErrCompatibilityCheck, ErrBrokenDependency,
        ErrLocaleIncompat, ErrUserNameIncompat, LocaleMismatch, ProfileNameMismatch, GetSpaceInformation
    }

    public enum EInitMessage
    {
        Language, WarrantyAlert, WarrantyCode, LoggedInuserDetails, ServiceLevelCode, StartDate, EndDate, ServiceTag,
        DefaultProxyAddress, ProxyAddress, ProxyPort, ProxyUserName, ProxyPassword
    }

    public enum ECdmMigrationDetails
    {
        UserSettings, userSettings, EUserSettings, UserAccounts, DriveMapping, DriveMappings, EDriveMapping, DriveSpaceInfo, EDriveSpace,
        ERetry, reScanDrives, selectedCommonFiles, deselectedCommonFiles
    }

    public enum ECdmRequestMessage
    {
        Component, ComponentName, EComponent, IsNewPC, EIsNewPC, IsNewPCForDataMigration, NewPC, ECatGroup, ECommonFolder, EMigrationId,
        JobId, JobID, CdmJobId, CdmJobID, JobStatus, Method, Status, Details, ErrorDetails, FailureCode, FailureDetails, ExitCode,
        CdmErrorCode, CdmErrorDesc, CheckReadinessStatus, IsBatteryStatusSuccess, WiFi, Lan,
        VerificationCode, VerificationCodeLength, ValidationRegEx, PairingStatus, PairingErrorCategory, NameOfDevicePaired, ModelOfDevicePaired, RetryDelayTime,
        PreCheckDetails, ApplicationList, applicationList, applicationLists, RootDirectory, FolderTreeDetailsList,
        MigrationId, CommonFileProgress, SettingMigrationProgress, AvgTransferSpeed, PluginName,
        MigrationReport, TimeElapsed, MigratedFrom, MigrationOccurred, RebootRequired, ReasonForReboot_Key, ReasonForReboot_Value, CommonFolder,
        ReportFolderTree, ReportFolderTreeDetails, TerminatioReason
    }

    /// <summary>Failure codes the CDM reports.</summary>
    public enum EMigrationFailureCodes
    {
        GENERIC_ERROR = 2000,
        FILE_TRANSFER_FAILED = 2101,
        MIGRATION_FOLDER_FINALIZE_FAILURE = 2102,
        BLOCK_TIMEOUT = 2201,
        BLOCK_CRC_ERROR = 2202,
        BLOCK_OPEN_FILE = 2203,
        JOURNAL_OPEN_ERROR = 2211,
        JOURNAL_CREATE_ERROR = 2212,
        JOURNAL_DATA_CORRUPT = 2213,
        JOURNAL_UPDATE_ERROR = 2214,
        CERTIFICATE_FORMAT_ERROR = 2301,
        CERTIFICATE_NOT_FOUND = 2302,
        CERTIFICATE_INVALID_ID = 2303,
        CERTIFICATE_EXPIREDATE_MISSING = 2304,
        DATE_FORMAT_ERROR = 2305,
        CERTIFICATE_OTHER_ERROR = 2306,
        CERT_SIGNATURE_MISSING = 2307,
        CERT_SIGNATURE_MISMATCH = 2308,
        STORE_HANDLE_ERROR = 2311,
        STORE_CERTIFICATE_ERROR = 2312,
        CDM_SOCKET_CONNECT_ERROR = 2401,
        CDM_SOCKET_CREATE_ERROR = 2402,
        CDM_PROCESS_MIGRATION_STOPPED_CMD = 2411,
        CDM_PROCESS_MIGRATION_STOP_SUCCESSFUL = 2412,
        CDM_PROCESS_EXITED_DUE_TO_UNINSTALLATION = 2413,
        TARGET_DRIVE_ERROR_DUPLICATE_DRIVEMAPPING = 2601,
        TARGET_DRIVE_ERROR_DUPMAP_WITH_DRIVEX = 2602,
        TARGET_DRIVE_ERROR_DUPMAP_WITH_SOURCESYSDRIVE = 2603,
        TARGET_DRIVE_ERROR_DUPLICATE_ROOTPATH = 2604,
        TARGET_DRIVE_COUNT_ERR = 2605,
        STORAGE_NOT_ENOUGH_SPACE_AVAILABLE = 2611,
        STORAGE_TARGET_DRIVE_COUNT_ERROR = 2612,
        STORAGE_ERR_DRIVESPACE_INSUFFICIENT_SYSDRIVE = 2613,
        STORAGE_ERR_DRIVESPACE_INSUFFICIENT = 2614,
        STORAGE_ERR_SPACE_CHECK_DRIVE_NOT_ENOUGH = 2615,
        STORAGE_BATT_CHK_COMPLETED_BUT_BATT_LOW = 2621,
        STORAGE_BATTERY_STATUS_CORDED = 2622,
        STORAGE_NETWORK_CHECK_FAILED = 2631,
        STORAGE_NETWORK_CHK_COMPLTD_INVALID_NWORKS = 2632,
        STORAGE_NW_CHK_CMPLTD_INVALID_NWRKS_BATT = 2633,
        REPORT_GENERATION_FAIL = 2641,
        MIGRATION_CHECK_FAILURE = 2701,
        MIGRATION_COMPATIBILITY_BROKEN_DEPENDENCY = 2702,
        MIGRATION_COMPATIBILITY_INCOMPATIBLE_USERNAME = 2703,
        MIGRATION_COMPATIBILITY_INCOMPATIBLE_LOCALE = 2704
    }
}
