using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DataMigration;
using Torritix.DordeTor.Client.DomainModel.MigrationReportSummary;
using System.Collections.Generic;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.Utilities
{
    /// <summary>
    /// This class has properties for DataMigration information.
    /// </summary>
    public static class DataMigrationInfo
    {
        /// <summary>
        /// Gets or sets the Migration ID.
        /// </summary>
        public static string MigrationId { get; set; }

        /// <summary>
        /// This value is sent as the Component field of the stop request to the engine.
        /// </summary>
        public static string Component { get; set; } = "Migration";
        /// <summary>
        /// Gets or sets the certificate file path.
        /// </summary>
        public static string CertificatePath { get; set; } = string.Empty;

        public static LoggedUserInfoResult LoggedUserInfoResults { get; set; }

        /// <summary>
        /// Starts at 0 until a transfer speed has been measured.
        /// </summary>
        public static long AverageTransferSpeed { get; set; } = 0;

        /// <summary>
        /// Stays null until a migration report has been produced; readers must check for null.
        /// </summary>
        public static MigrationReport MigrationReport { get; set; } = null; 

        public static ECdmReqMsg CurrentMigrationState { get; set; }

        /// <summary>
        /// Null, not empty, until user settings have been received.
        /// </summary>
        public static List<UserSettings> UserSettings { get; set; } = null;

        public static bool IsPairingStarted { get; set; }

        public static string NetworkName { get; set; }

        public static string SourcePCModel {  get; set; }

        public static string CdmJobID { get; set; }

        //The below section is added for migration 
        /// <summary>
        /// Gets or sets the Details.
        /// </summary>
        public static List<string> Details { get; set; } = new List<string>();

        public static string SourcePC { get; set; }

        /// <summary>
        /// Gets or sets the Migration Summary.
        /// </summary>
        public static UserSettings ReportUserSettingsSummary { get; set; } = null;

        /// <summary>
        /// Gets or sets the Common Folder Summary.
        /// </summary>
        public static CommonFolder ReportCommonFolderSummary { get; set; }

        /// <summary>
        /// Gets or sets the migration In Progress value.
        /// </summary>
        public static bool IsMigrationStarted { get; set; } = false;

        /// <summary>
        /// Gets or sets the current category for migration.
        /// </summary>
        public static int CurrentCategoryForMigration { get; set; }

        /// <summary>
        /// Gets or sets the Common Folder data received from CDM.
        /// </summary>
        public static CdmMigrationCommonFolder CdmMigrationCommonFolder { get; set; }

        /// <summary>
        /// To know if we need to re scan drives .
        /// </summary>
        public static bool ReScanDrives { get; set; } = false;

        /// <summary>
        /// The Drive Spaceinfo details for the given list of migratable paths
        /// </summary>
        public static DriveSpaceInfo DriveSpaceInfo { get; set; } = null;

        /// <summary>
        /// The below section is added for Drive Mapping
        /// </summary>
        public static List<DriveMapping> DriveMapping { get; set; } = null;

        /// <summary>
        /// Defaults to true, so this machine counts as the new PC unless it is set otherwise. The
        /// value is sent as IsNewPC in the stop request.
        /// </summary>
        public static bool IsNewPCForDataMigration { get; set; } = true;

        public static bool Retry { get; set; } = false;

        /// <summary>
        /// Null until root directories are known.
        /// </summary>
        public static string[] RootDirectory { get; set; } = null;

        /// <summary>
        /// Selections start as null rather than empty lists, so consumers must handle null.
        /// </summary>
        public static List<SelectedCommonFiles> SelectedCommonFiles { get; set; } = null;

        public static List<DeselectedCommonFiles> DeselectedCommonFiles { get; set; } = null;

        /// <summary>
        /// Null until folder tree details have been reported to the engine.
        /// </summary>
        public static ReportFolderTreeDetailsToCdm ReportFolderTreeDetails { get; set; } = null;

        /// <summary>
        /// To maintain migration stop initiation
        /// </summary>
        public static EClientSource MigrationStopInitiatedBy { get; set; } = default;

        /// <summary>
        /// To know Anything wrong with PreCheck
        /// </summary>
        public static List<ECdmErrorCategory> WarningList { get; set; } = new List<ECdmErrorCategory>() { ECdmErrorCategory.Success };

        /// <summary>
        /// To know the IgnoreBatteryNetworkEvents
        /// </summary>
        public static bool IgnoreBatteryNetworkEvents { get; set; } = true;

        /// <summary>
        /// To know the CompatibilityStatusDetails
        /// </summary>
        public static CompatibilityStatusDetails CompatibilityStatusDetails { get; set; } = new CompatibilityStatusDetails()
        {
            IsCompatabiltyStageCompleted = ECdmCompatibilityStatus.Uncompleted,
        };

        /// <summary>
        /// To know the PrecheckDetails
        /// </summary>
        public static PreCheckDetails PreCheckDetails { get; set; } = new PreCheckDetails();

        /// <summary>
        /// To know the IsViewSummaryStage
        /// </summary>
        public static bool IsViewSummaryStage { get; set; } = false;

        /// <summary>
        /// To know the IsPreCheckCancelledInUI
        /// </summary>
        public static bool IsPreCheckCancelledInUI { get; set; } = false;

        /// <summary>
        /// To know the IsPreCheckFlow
        /// </summary>
        public static bool IsPreCheckFlow { get; set; } = false;

        /// <summary>
        /// To get Network And Battery Status Details
        /// </summary>
        public static NetworkBatteryStatusDetails NetworkBatteryStatusDetails { get; set; } = new NetworkBatteryStatusDetails();

        /// <summary>
        /// To get Restart Pairing in Compatiblity CDM stage
        /// </summary>
        public static bool RestartPairingInit { get;set; } = false;

        /// <summary>
        /// To get Error Catagory for CDM
        /// </summary>
        public static string ErrorCatagory { get;set; }
    }
}
