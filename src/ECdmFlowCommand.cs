/*
 * Enumerates commands for each stage of the CDM flow, from launching the process through
 * pre-check, pairing, compatibility and migration to viewing reports.
 */
namespace Torritix.DordeTor.Client.Plugin.DataMigration
{
    public enum ECdmFlowCommand
    {
        /// <summary>
        /// Being first, this member has the implicit value 0, which is also the enum's default.
        /// </summary>
        LaunchCDMProcess,
        /// <summary>
        /// Values follow declaration order, so inserting a member renumbers every later one.
        /// </summary>
        StartPrecehck,
        StartPairing,
        StartCompatibilty,
        SendCompatibilty,
        StartMigrationInfo,
        StartPreCheckExtended,
        StartMigration,
        SendMigration,
        SendRetryMigration,
        SendMigrationCancel,
        SendMigrationStop,
        StartViewSummary,
        SendMigrationInfo,
        SendFolderDeatils,
        SendRecalculateSpaceInfo,
        SetDriveMapping,
        VerificationCodeRequest,
        ExpandDetailReportTree,
        VerificationCodeResponse,
        SendEstimatedTimeResponse,
        InstallApllication,
        InitiateClosingApplications,
        StartMigrationFlow,
        SendCloseApplicationResponse,
        SendFireWallResponseToCdm,
        CancelPreCheck,
        ContinuePreCheck,
        ViewSummaryReport,
        ViewDetailedReport
    }
}
