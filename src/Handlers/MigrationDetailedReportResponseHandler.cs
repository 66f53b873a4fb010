/*
 * Turns CDM's detailed report answer into a folder list for the UI. It acknowledges the message
 * when asked, lets ProcessErrorDetails check it, and stops when that returns false. Otherwise it
 * reads the folder list out of the message and sends it with progress 100 to the request the
 * in-progress table marks as waiting for this report. A missing key or unreadable JSON is logged
 * and passed to HandleCDMException, and then no report is sent.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using Torritix.DordeTor.Client.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.Handlers
{
    /// <summary>
    /// Handles the detailed migration report from CDM and sends its folder tree to the UI request
    /// that asked for the report or for one of its folders.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class MigrationDetailedReportResponseHandler : BaseHandler
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(MigrationDetailedReportResponseHandler));
        public readonly IDataMigrationErrorsUtility DataMigrationErrorsUtility;

        public MigrationDetailedReportResponseHandler(IMessageRouterManager messageRouterManager, IDataMigrationErrorsUtility dataMigrationErrorsUtility) : base(messageRouterManager)
        {
            DataMigrationErrorsUtility = dataMigrationErrorsUtility;
        }

        public override void Invoke(BaseModel message)
        {
            try
            {
                if (message.MetaData.AckRequired)
                {
                    BaseModel ackMessage = DataMigrationHelper.FormAckMessageForExternalClient(message.MessageHeader.MessageID, message.MessageHeader.Command);
                    ackMessage.MessageHeader.Message.Add(ECdmRequestMessage.Component.ToString(), DataMigrationInfo.Component);
                    MessageRouter.SendMessageToExternalClient(ackMessage);
                    Logger.Info($"Acknowledge send for Message: {message.MessageHeader.MessageID} and Command: {message.MessageHeader.Command}");
                }
                // A false result ends here with no answer to the UI request; ProcessErrorDetails
                // is left to handle the error.
                if (!DataMigrationErrorsUtility.ProcessErrorDetails(message, true))
                {
                    return;
                }
                JsonSerializerOptions options = new JsonSerializerOptions();
                options.Converters.Add(new StringConverter());
                options.Converters.Add(new BooleanConverter());
                FolderTreeDetailsList detailedReport = new FolderTreeDetailsList();
                // The message value is turned back into text with ToString and parsed again; when
                // it is a JsonElement, that text is its raw JSON. A missing key throws
                // KeyNotFoundException, and a JSON null leaves FolderTreeDetails null.
                detailedReport.FolderTreeDetails = JsonSerializer.Deserialize<List<FolderTreeDetailsData>>(message.MessageHeader.Message[ECdmRequestMessage.ReportFolderTreeDetails.ToString()].ToString(), options);
                // The first in-progress entry marked MigrationDetailedReportResponse gives the
                // request to answer. With none, the list holds a single null. The entry stays in
                // the table.
                RequestDetails requestDetails = DataMigrationHelper.MigrationInProgress.FirstOrDefault(x => x.Value.Contains(ERequestType.MigrationDetailedReportResponse)).Key;
                MessageResponse messageResponse = new MessageResponse()
                {
                    ErrorDetails = null,
                    Progress = 100,
                    RequestDetails = new List<RequestDetails>() { requestDetails },
                    ResponseData = detailedReport
                };
                MessageRouter.SendMessageToInternalClient(messageResponse);
                Logger.Info("Successfully send Migration DetailedReportResponse message from Core to UI");
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to process Migration -> DetailedReportResponse command " + ex.Message);
                DataMigrationErrorsUtility.HandleCDMException();
            }
        }
    }
}
