/*
 * Handles the install-applications response from the external side. It acknowledges the message
 * when asked and lets the error utility decide whether processing continues. It then builds an
 * InstallApplicationResponseData from the message fields and sends it to the internal client as a
 * response for the pending MigrationInstallApplicationsResponse request. Any exception is logged
 * and passed to the shared CDM exception handling.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DataMigration;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.Handlers
{
    [SupportedOSPlatform("windows")]
    public class MigrationInstallApplicationsResponseHandler : BaseHandler
    {
        private readonly IDataMigrationErrorsUtility MigrationErrors;
        private readonly ILogger Logger = LogManager.GetLogger(typeof(MigrationInstallApplicationsResponseHandler));
        public MigrationInstallApplicationsResponseHandler(IMessageRouterManager messagerouter, IDataMigrationErrorsUtility dataMigrationErrorsApi) : base(messagerouter)
        {
            MigrationErrors = dataMigrationErrorsApi;
        }
        public override void Invoke(BaseModel message)
        {
            try
            {
                // The acknowledgement goes out before error details are checked, so even a message
                // carrying errors is acknowledged.
                if (message.MetaData.AckRequired)
                {
                    BaseModel ackMessage = DataMigrationHelper.FormAckMessageForExternalClient(message.MessageHeader.MessageID, message.MessageHeader.Command);
                    ackMessage.MessageHeader.Message.Add(ECdmRequestMessage.Component.ToString(), DataMigrationInfo.Component);
                    MessageRouter.SendMessageToExternalClient(ackMessage);
                    Logger.Info("Acknowledge send for Message: " + message.MessageHeader.MessageID + " and command: " + message.MessageHeader.Command);
                }
                // A false result from ProcessErrorDetails ends handling here, and no response
                // reaches the internal client.
                if (!MigrationErrors.ProcessErrorDetails(message, true)) return;
                InstallApplicationResponseData installApplicationResponse = new InstallApplicationResponseData();
                // ApplicationsList is filled only when the key exists with a non-null value. That
                // value's string form is parsed as a JSON array of ApplicationDetails, and
                // malformed JSON throws JsonException into the catch.
                if (message.MessageHeader.Message.ContainsKey(EInstallApplications.InstallApplications.ToString()))
                {
                    if (message.MessageHeader.Message[EInstallApplications.InstallApplications.ToString()] != null)
                    {
                        installApplicationResponse.ApplicationsList = JsonSerializer.Deserialize<List<ApplicationDetails>>(message.MessageHeader.Message[EInstallApplications.InstallApplications.ToString()].ToString());
                    }
                }
                // ApplicationStatus must be present, or the indexer throws KeyNotFoundException.
                // Its text must read true or false in any letter case, so "True" gives true, while
                // any other text throws FormatException.
                installApplicationResponse.Success = Convert.ToBoolean(message.MessageHeader.Message[EInstallApplications.ApplicationStatus.ToString()].ToString().ToLowerInvariant());
                // Finds the pending request registered for this response type. With no match,
                // FirstOrDefault gives a default pair, and its Key is the default of its type.
                var request = DataMigrationHelper.MigrationInProgress.FirstOrDefault(x => x.Value.Contains(ERequestType.MigrationInstallApplicationsResponse)).Key;
                // Whenever this point is reached, the response carries progress 100, no error
                // details, and the parsed install data.
                MessageResponse response = new MessageResponse()
                {
                    ErrorDetails = null,
                    Progress = 100,
                    RequestDetails = new List<RequestDetails>() { request },
                    ResponseData = installApplicationResponse
                };
                MessageRouter.SendMessageToInternalClient(response);
                Logger.Info("Successfully send Migration Install Application response message from Core to UI");
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to process getInstalledBrowsers command " + ex.Message);
                MigrationErrors.HandleCDMException();
            }
        }
    }
}
