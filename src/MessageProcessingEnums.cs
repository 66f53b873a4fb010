/*
 * Enumerations shared by CDM message processing: handler APIs, metadata JSON keys, flow steps,
 * install-application parts, migration statuses and request types.
 */
using System;

namespace Torritix.DordeTor.Client.Plugin.DataMigration
{
    /// <summary>
    /// CompatibilityMigration is 0 and MigrationExpandDetailReportTree is 11 by declaration order.
    /// </summary>
    public enum ECdmHandlerApi
    {
        CompatibilityMigration,
        ExtendedPrecheck,
        MigrationInfo,
        Pairing,
        Migration,
        MigrationUI,
        InitializeMigration,
        NetworkTrust,
        PreCheck,
        ViewSummary,
        AutoLaunch,
        MigrationExpandDetailReportTree,
    }

    public enum ECdmMetaDataJson
    {
        ServiceTag,
        OsLocale,
        SessionId,
        Date_UTC,
        Rating,
        Feedback,
        TotalFilesCopied,
        TotalDataTransferredInMB,
        FilesSettingsNotMigrated,
        SettingsCopied,
        ElapsedTime,
        DataAlreadyOnThisPCInMB,
        MigrationID,
        AverageTransferSpeedInKbps,
        SurveyType,
        SurveySource,
        Version
    }
    /// <summary>
    /// Declared in flow order from Init to ViewSummary, so each step has an implicit value one
    /// higher than the step before it, with Init being 0.
    /// </summary>
    public enum ECdmFlowSteps
    {
        Init,
        PreCheck,
        Pairing,
        Compatibility,
        MigrationInfo,
        PreCheckExtendedUI,
        Migration,
        ViewSummary
    }

    public enum EInstallApplications
    {
        InstallApplications,
        ApplicationsList,
        ApplicationStatus
    }

    /// <summary>
    /// Values are fixed explicitly, so reordering members keeps stored integers mapping the same
    /// way; for example, 4 always reads as InProgress.
    /// </summary>
    public enum ECdmMigrationStatus
    {
        /// <summary>
        /// NotStarted is 0, so it is the default value of an uninitialised status field.
        /// </summary>
        NotStarted = 0,
        Completed = 1,
        Cancelled = 2,
        Paused = 3,
        InProgress = 4,
        Failed = 5
    }

    /// <summary>
    /// Without explicit values, CompatibilityMigrationResponse is 0 and each later member is one
    /// higher, so MigrationReportResponse is 26.
    /// </summary>
    public enum ERequestType
    {
        CompatibilityMigrationResponse,
        PrecheckMigrationResponse,
        MigrationInfoDetails,
        MigrationInfoFolderTreeDetailsResponse,
        MigrationInfoRecalculateSpaceInformationResponse,
        MigrationInfoSetDriveMapping,
        MigrationInfoStatus,
        PairingVerificationCodeRequest,
        PairingVerificationCodeResponse,
        PairingUICDMPairingConfirmationRequest,
        PairingConfirmation,
        MigrationEstimatedTimeResponse,
        MigrationStatus,
        MigrationCompleteOnTarget,
        MigrationStart,
        MigrationUICancel,
        MigrationUIStop,
        MigrationDetailedReportResponse,
        MigrationInstallApplicationsResponse,
        PreCheckExtendedPreCheckResponse,
        SendNetworkDetails,
        NetworkTrust,
        FireWall,
        CloseApplicationReponse,
        CancelPrecheck,
        ContinuePreCheck,
        MigrationReportResponse
    }

}
