// Stand-in for the host's Torritix.DordeTor.Client.DomainModel.MigrationReportSummary: what is
// selected for a migration and what the CDM reports about it.
using System.Collections.Generic;

namespace Torritix.DordeTor.Client.DomainModel.MigrationReportSummary
{
    public class SubSetting
    {
        public string Name { get; set; }
        public bool Selected { get; set; }
    }

    public class SettingGroup
    {
        public string Name { get; set; }
        public bool Selected { get; set; }
        public List<SubSetting> SubSettings { get; set; } = new();
    }

    /// <summary>Settings of one user, selected for migration or reported as migrated.</summary>
    public class UserSettings
    {
        public List<SettingGroup> Settings { get; set; } = new();
        public int SuccessSettingsCount { get; set; }
        public int SkippedSettingsCount { get; set; }
        public long DataTransferredInBytes { get; set; }
    }

    /// <summary>The common files a migration copied.</summary>
    public class CommonFolder
    {
        public int SuccessFileCount { get; set; }
        public int SkippedFileCount { get; set; }
        public long DataTransferredInBytes { get; set; }
        public int FileBackedUpOrReplacedCount { get; set; }
        public long AlreadyExistingDataInBytes { get; set; }
    }

    public class MigrationReport
    {
        public string Path { get; set; }
    }

    /// <summary>The folders selected for migration.</summary>
    public class CdmMigrationCommonFolder
    {
        public List<string> SelectedPath { get; set; }
    }

    public class SelectedCommonFiles
    {
        public string Path { get; set; }
    }

    public class DeselectedCommonFiles
    {
        public string Path { get; set; }
    }

    public class FolderInfo
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public long SizeInBytes { get; set; }
    }

    public class DriveMapping
    {
        public FolderInfo Source { get; set; }
        public FolderInfo Target { get; set; }
        public bool IsChecked { get; set; }
    }

    public class DriveSpace
    {
        public string DriveName { get; set; }
        public string DriveSizeBytes { get; set; }
        public string FreeSpaceBytes { get; set; }
        public string UsedSpaceBytes { get; set; }
    }

    public class DriveSpaceInfo
    {
        public List<DriveSpace> DriveSpace { get; set; } = new();
    }

    public class ReportFolderTreeDetailsToCdm
    {
        public string Path { get; set; }
    }

    public class CommonFileProgress
    {
        public long AverageTransferSpeed { get; set; }
    }

    public class CommonFileProgressForMigrationStatus
    {
        public int TotalFiles { get; set; }
        public int CopiedFiles { get; set; }
    }

    public class SettingMigrationProgress
    {
        public string Name { get; set; }
        public int Progress { get; set; }
    }

    /// <summary>The survey summary written after a migration.</summary>
    public class ViewSummaryInfoDetails
    {
        public string Version { get; set; }
        public string ServiceTag { get; set; }
        public string OsLocale { get; set; }
        public string Date_UTC { get; set; }
        public double AverageTransferSpeedInKbps { get; set; }
        public int TotalFilesCopied { get; set; }
        public double TotalDataTransferredInMB { get; set; }
        public int FilesSettingsNotMigrated { get; set; }
        public int SettingsCopied { get; set; }
        public string ElapsedTime { get; set; }
        public double DataAlreadyOnThisPCInMB { get; set; }
        public string SessionId { get; set; }
        public string Rating { get; set; }
        public string Feedback { get; set; }
        public string SurveyType { get; set; }
        public string SurveySource { get; set; }
    }
}
