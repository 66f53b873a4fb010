// Stand-in for the host's plug-in framework (Torritix.Client.Framework.*): the plug-in contract,
// its annotations and the published IDataMigration interface that the host calls.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DataMigration;
using Torritix.DordeTor.Client.DomainModel.MigrationReportSummary;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces.DataContracts.EnumContracts;

namespace Torritix.Client.Framework.Interfaces.DataContracts.EnumContracts
{
    public enum EPluginExecutionState { Starting, Started, Stopped }
}

namespace Torritix.Client.Framework.Common
{
    /// <summary>Describes a plug-in to the host.</summary>
    public class AgentPluginInfo
    {
        public string PluginName { get; set; }
        public Guid PluginGuid { get; set; }
        public string PluginVersion { get; set; }
        public string PluginDescription { get; set; }
        public string PluginApiVersion { get; set; }
        public bool PluginEnabled { get; set; }
    }

    /// <summary>Arguments of an event raised through the agent.</summary>
    public class EventManagerArgs : EventArgs
    {
        public EventManagerArgs(object data)
        {
            Data = data;
        }

        public object Data { get; }
        public string EventName { get; set; }
        public string Tag { get; set; }
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute(string id, string name) : Attribute
    {
        public string Id { get; } = id;
        public string Name { get; } = name;
        public string Version { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DescriptorAttribute : Attribute
    {
        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PublisherAttribute : Attribute
    {
        public string Name { get; set; }
        public string Website { get; set; }
        public string Support { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PublishedInterfaceAttribute(Type type) : Attribute
    {
        public Type Type { get; } = type;
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>What the host calls on every plug-in.</summary>
    public interface IFrameworkPlugin
    {
        EPluginExecutionState PluginExecutionState { get; set; }
        void OnStartPlugin();
        void OnStopPlugin();
        AgentPluginInfo GetAgentPluginInfo();
        Task<EServiceType> GetServiceTypeAsync();
        Task NotifyAsync(BaseCommand eventMessage);
    }

    /// <summary>The data-migration interface the host publishes to its UI.</summary>
    public interface IDataMigration : IFrameworkPlugin
    {
        event EventHandler<MessageResponse> ResponseEvent;
        Task NotifyAsync(MessageResponse eventMessage);
        Task InitializeMigrationAsync(RequestDetails requestDetails);
        Task ContinuePreCheckAsync(RequestDetails requestDetails, string errorCategory);
        Task CancelPreCheckAsync(RequestDetails requestArgs);
        Task InitiateClosingApplicationsAsync(RequestDetails requestArgs);
        Task SetFirewallRuleRequestToCDMAsync(RequestDetails requestArgs);
        Task InitiateTrustNetworkAsync(RequestDetails requestArgs);
        Task VerificationCodeResponseAsync(RequestDetails requestDetails, string verificationCode);
        Task CDMVerificationCodeRequestAsync(RequestDetails requestDetails);
        Task ExtendedInitiateClosingApplicationsAsync(RequestDetails requestArgs, List<UserSettings> userSettings, string[] applicationList);
        Task SetNetworkBatteryStatusDetailsAsync();
        Task<CompatibilityStatusDetails> FetchCompatibilityStatusDetailsAsync();
        Task SendMigrationInfoAsync(RequestDetails requestArgs);
        Task SendFolderTreeDetailsAsync(RequestDetails requestArgs, string[] rootDirectory);
        Task SetDriveMappingMessageAsync(RequestDetails requestArgs, List<DriveMapping> driveMapping);
        Task SendEstimatedTimeResponseAsync(RequestDetails requestArgs);
        Task SendRecalculateSpaceInfoMessageAsync(RequestDetails requestArgs, bool ReScanDrives, List<SelectedCommonFiles> selectedCommonFiles, List<DeselectedCommonFiles> deselectedCommonFiles, List<DriveMapping> drivemapping, DriveSpaceInfo driveSpaceInfo);
        Task InitializeCompatibilityMigrationAsync(RequestDetails requestArgs);
        Task InstallApplicationsAsync(RequestDetails requestArgs, List<UserSettings> userSettings);
        Task SendMigrationStartMessageAsync(List<UserSettings> userSettings, CdmMigrationCommonFolder cdmMigrationCommonFolder, List<DriveMapping> drivemapping, DriveSpaceInfo driveSpaceInfo, bool retry, RequestDetails requestArgs, string sessionId);
        Task SendMigrationStopMessageAsync(RequestDetails requestArgs);
        Task ViewSummaryAsync(RequestDetails requestArgs, string migrationID);
        Task ViewDetailReportAsync(RequestDetails requestDetails, string migrationID, List<string> details, ReportFolderTreeDetailsToCdm reportFolderDetails);
        Task ExpandDetailReportTreeAsync(RequestDetails requestDetails, string migrationID, List<string> details, ReportFolderTreeDetailsToCdm reportFolderTreeDetails);
        Task CancelMigrationAsync(RequestDetails requestArgs);
        Task TerminateDataMigrationAsync();
    }
}
