/*
 * Builds the message envelopes sent from SA to CDM and records the application's busy state; it
 * also holds a shared map of in-progress migration requests. FormBaseModelReponseToCdm and
 * FormAckMessageForExternalClient differ only in message type and whether an acknowledgement is
 * requested. Both return an empty Message dictionary for callers to fill.
 */
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DataMigration.EnumUtilities;
using Torritix.DordeTor.Client.DomainModel;
using System.Collections.Generic;
using System.Runtime.Versioning;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.Utilities
{
    /// <summary>
    /// Data migration related utilities function
    /// </summary>
    [SupportedOSPlatform("Windows")]
    public static class DataMigrationHelper
    {
        /// <summary>
        /// To form the BaseModel response message for CDM.
        /// </summary>
        /// <param name="MessageId">Message ID</param>
        /// <param name="Command">Command</param>
        /// <returns>Return BaseModel value</returns>
        public static BaseModel FormBaseModelReponseToCdm(string MessageId, string Command)
        {
            // This is a response envelope with AckRequired true, Status true and version "1.0.0".
            // Callers such as GenerateStopResponeToCdm add their own keys to Message.
            return new DomainModel.BaseModel()
            {
                MetaData = new DomainModel.MetaData()
                {
                    Source = DomainModel.EClientSource.SA,
                    Target = DomainModel.EClientSource.CDM,
                    Version = "1.0.0",
                    MessageType = DomainModel.EMessageType.Response,
                    AckRequired = true,
                },
                MessageHeader = new DomainModel.MessageHeader
                {
                    MessageID = MessageId,
                    Command = Command,
                    Status = true,
                    Message = new System.Collections.Generic.Dictionary<string, object>()
                },
            };
        }

        /// <summary>
        /// This maps each request to its list of request types. volatile applies only to the field
        /// reference; it gives no synchronization to reads and writes of the dictionary's contents.
        /// </summary>
        internal static volatile Dictionary<RequestDetails, List<ERequestType>> MigrationInProgress = new Dictionary<RequestDetails, List<ERequestType>>();

        /// <summary>
        /// To form Acknowledgement for External Client.
        /// </summary>
        /// <param name="MessageId">Message ID</param>
        /// <param name="Command">Command</param>
        /// <returns>Return BaseModel value</returns>
        public static BaseModel FormAckMessageForExternalClient(string MessageId, string Command)
        {
            // This is an acknowledgement envelope with AckRequired false, so the acknowledgement
            // itself expects none back.
            return new DomainModel.BaseModel()
            {
                MetaData = new DomainModel.MetaData()
                {
                    Source = DomainModel.EClientSource.SA,
                    Target = DomainModel.EClientSource.CDM,
                    Version = "1.0.0",
                    MessageType = DomainModel.EMessageType.Acknowledgement,
                    AckRequired = false,
                },
                MessageHeader = new DomainModel.MessageHeader
                {
                    MessageID = MessageId,
                    Command = Command,
                    Status = true,
                    Message = new System.Collections.Generic.Dictionary<string, object>()
                },
            };
        }

        /// <summary>
        /// A single flag sets both service-busy and UI-busy, with owner Direct and context
        /// AutoLaunch.
        /// </summary>
        internal static void SavecurrentStateInfo(DomainModel.EOperationType eOperationType, ICentralDataStore centralDataStore, bool isbusy)
        {
            StateInfo stateInfo = new StateInfo
            {
                CurrentOwner = DomainModel.EScanSource.Direct,
                Context = DomainModel.ELaunchContext.AutoLaunch,
                IsServiceBusy = isbusy,
                IsUIBusy = isbusy,
                OperationType = eOperationType,
            };
            // The returned task is not awaited, so the save may still be running when this method
            // returns, and any failure in it is not seen here.
            centralDataStore.SaveCurrentAppStateAsync(stateInfo);

        }
    }
}
