using Torritix.DordeTor.Client.DomainModel;

namespace Torritix.DordeTor.Client.DataMigration.EnumUtilities
{
    /// <summary>
    /// Each entry pairs a message ID with a command; only the pair is unique, since the same ID and
    /// the same command each appear in several entries.
    /// </summary>
    public static class CdmCommandTable
    {
        /// <summary>
        /// defines the CompatibilityMigrationHandler
        /// </summary>
        public static CommandMapping CompatibilityMigrationHandler { get; set; } = new CommandMapping
        {
            MessageID = "Compatibility",
            Command = "Migration"
        };

        /// <summary>
        /// defines the PreCheckMigrationHandler
        /// </summary>
        public static CommandMapping PreCheckMigrationHandler { get; set; } = new CommandMapping
        {
            MessageID = "PreCheck",
            Command = "Migration"
        };

        /// <summary>
        /// defines the PreCheckCloseApplicationsHandler
        /// </summary>
        public static CommandMapping PreCheckCloseApplicationsHandler { get; set; } = new CommandMapping
        {
            MessageID = "PreCheck",
            Command = "CloseApplications"
        };

        /// <summary>
        /// defines the NetworkTrust CDM command for processing the message
        /// </summary>
        public static CommandMapping NetworkTrust { get; set; } = new CommandMapping
        {
            MessageID = "Network",
            Command = "Trust"
        };

        /// <summary>
        /// defines the PreCheckFireWallApplications CDM command for processing the message
        /// </summary>
        public static CommandMapping PreCheckFireWallApplications { get; set; } = new CommandMapping
        {
            MessageID = "PreCheck",
            Command = "FirewallApplications"
        };

        /// <summary>
        /// defines the MigrationInfoInitHandler CDM command for processing the message
        /// </summary>
        public static CommandMapping MigrationInfoInitHandler { get; set; } = new CommandMapping
        {
            MessageID = "MigrationInfo",
            Command = "Init"
        };

        /// <summary>
        /// defines the SetDriveMapping CDM command for processing the message
        /// </summary>
        public static CommandMapping MigrationInfoSetDriveMapping { get; set; } = new CommandMapping
        {
            MessageID = "MigrationInfo",
            Command = "SetDriveMapping"
        };

        /// <summary>
        /// defines the RecalculateSpaceInformation CDM command for processing the message
        /// </summary>
        public static CommandMapping MigrationInfoRecalculateSpaceInformation { get; set; } = new CommandMapping
        {
            MessageID = "MigrationInfo",
            Command = "RecalculateSpaceInformation"
        };

        /// <summary>
        /// defines the PreCheckUIContinuePreCheckHandler CDM command for processing the message
        /// </summary>
        public static CommandMapping PreCheckUIContinuePreCheckHandler { get; set; } = new CommandMapping
        {
            MessageID = "PreCheckUI",
            Command = "ContinuePreCheck"
        };

        /// <summary>
        /// defines the MigrationStartHandler CDM command for processing the message
        /// </summary>
        public static CommandMapping MigrationStartHandler { get; set; } = new CommandMapping
        {
            MessageID = "Migration",
            Command = "Start"
        };

        /// <summary>
        /// defines the PairingInitHanlder CDM command for processing the message
        /// </summary>
        public static CommandMapping PairingInitHanlder { get; set; } = new CommandMapping
        {
            MessageID = "Pairing",
            Command = "Init"
        };

        /// <summary>
        /// defines the CommandMapping for pairing command verification code response
        /// </summary>
        public static CommandMapping PairingVerificationCodeResponse { get; set; } = new CommandMapping
        {
            MessageID = "Pairing",
            Command = "VerificationCodeResponse"
        };

        /// <summary>
        /// defines the CommandMapping for command for CDM terminate
        /// </summary>
        /// <value>Command</value>
        public static CommandMapping CDMTerminateHanlder { get; set; } = new CommandMapping
        {
            MessageID = "Terminate",
            Command = "CDM"
        };

        /// <summary>
        /// defines the command for job status get 
        /// </summary>
        public static CommandMapping JobStatusGetHandler { get; set; } = new CommandMapping
        {
            MessageID = "JobStatus",
            Command = "Get"
        };

        /// <summary>
        /// defines the CommandMapping for command to get Migration Detailed Report
        /// </summary>
        public static CommandMapping MigrationDetailedReport { get; set; } = new CommandMapping
        {
            MessageID = "Migration",
            Command = "DetailedReport"
        };

        /// <summary>
        /// Defines the command mapping for the command to get the migration report
        /// </summary>
        public static CommandMapping MigrationReport { get; set; } = new CommandMapping
        {
            MessageID = "Migration",
            Command = "Report"
        };

        /// <summary>
        /// Defines the command mapping for the command to get the Migration Estimated time
        /// </summary>
        public static CommandMapping MigrationEstimatedTime { get; set; } = new CommandMapping
        {
            MessageID = "Migration",
            Command = "EstimatedTime"
        };

        /// <summary>
        /// Defines the command mapping for the command to get the Status
        /// </summary>
        public static CommandMapping MigrationStatus { get; set; } = new CommandMapping
        {
            MessageID = "Migration",
            Command = "Status"
        };

        /// <summary>
        /// Defines the command mapping for the command to get Migration Stop
        /// </summary>
        public static CommandMapping MigrationStop { get; set; } = new CommandMapping
        {
            MessageID = "Migration",
            Command = "Stop"
        };

        /// <summary>
        /// defines the CommandMapping for compatibility UI status details
        /// </summary>
        public static CommandMapping CompatibilityUIStatusDetails { get; set; } = new CommandMapping
        {
            MessageID = "CompatibilityUI",
            Command = "CompatibilityStatusDetails"
        };

        /// <summary>
        /// defines the CommandMapping for migration info get folder tree details
        /// </summary>
        public static CommandMapping MigrationInfoFolderTreeDetails { get; set; } = new CommandMapping
        {
            MessageID = "MigrationInfo",
            Command = "FolderTreeDetails"
        };

        /// <summary>
        /// defines the CommandMapping InstallApplications
        /// </summary>
        public static CommandMapping InstallApplications { get; set; } = new CommandMapping
        {
            MessageID = "Migration",
            Command = "InstallApplications"
        };

        /// <summary>
        /// Defines the CommandMapping to get Migration Complete On Target information
        /// </summary>
        public static CommandMapping MigrationCompleteOnTarget { get; set; } = new CommandMapping
        {
            MessageID = "Migration",
            Command = "CompleteOnTarget"
        };

        /// <summary>
        /// defines the extended precheck command
        /// </summary>
        public static CommandMapping ExtendedPrecheckHandler { get; set; } = new CommandMapping
        {
            MessageID = "PreCheck",
            Command = "ExtendedPreCheck"
        };

        /// <summary>
        /// Command to cancel the migration
        /// </summary>
        public static CommandMapping MigrationCancel { get; set; } = new CommandMapping
        {
            MessageID = "Migration",
            Command = "Cancel"
        };
    }
}
