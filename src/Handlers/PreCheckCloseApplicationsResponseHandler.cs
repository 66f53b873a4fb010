/*
 * Handles the close-applications result from CDM and decides where it goes. After
 * ProcessErrorDetails approves the message, the AppClosed flag and the shared
 * DataMigrationInfo.IsPreCheckFlow pick one of three paths: tell the pre-check API to continue,
 * send a pre-check failure with the open applications to the UI, or send an extended pre-check
 * result to the UI. The first two paths clear IsPreCheckFlow, so a later response takes the
 * extended path. Exceptions are only logged here, without HandleCDMException.
 */
using Torritix.DordeTor.Client.DataMigration.EnumUtilities;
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
	/// <summary>
	/// Handles applications that need to close from UI
	/// </summary>
	[SupportedOSPlatform("windows")]
    public class PreCheckCloseApplicationsResponseHandler : BaseHandler
	{
		#region Fields

		/// <summary>
		/// Holds the reference for <see cref="ILogger"/> instance
		/// </summary>
		private readonly ILogger Logger = LogManager.GetLogger(typeof(PreCheckCloseApplicationsResponseHandler), null);

		/// <summary>
		/// Holds the reference for <see cref="IDataMigrationErrorsUtility"/> instance
		/// </summary>
		private readonly IDataMigrationErrorsUtility DataMigrationErrorsUtility;

		/// <summary>
		/// Holds the reference for <see cref="IDataMigrationPreCheckApi"/>
		/// </summary>
		private readonly IDataMigrationPreCheckApi PreCheckHandlerApi;

		#endregion Fields

		#region Constructor

		/// <summary>
		/// Constructor to initialize references of <see cref="PreCheckCloseApplicationsResponseHandler"/>
		/// </summary>
		/// <param name="dataMigrationErrorsApi"></param>
		public PreCheckCloseApplicationsResponseHandler(IDataMigrationErrorsUtility dataMigrationErrorsApi, IDataMigrationPreCheckApi dataMigrationPreCheckApi, IMessageRouterManager messageRouter) : base(messageRouter)
		{
			DataMigrationErrorsUtility = dataMigrationErrorsApi;
			PreCheckHandlerApi = dataMigrationPreCheckApi;
		}

		#endregion Constructor

		#region Public Methods

		/// <summary>
		/// It handles the messages from CDM
		/// </summary>
		/// <param name="message">Message received from plugin</param>
		public override void Invoke(BaseModel message)
		{
			try
			{
				Logger.Info("CloseApplicationsResponse from CDM: " + message.MessageHeader.MessageID + " " + message.MessageHeader.Command);
				// The list starts empty so the count check below is false when ApplicationsList is
				// absent; if the JSON text is "null", Deserialize returns null, which the ?. below
				// handles.
				var ApplicationsJsonString = new List<string>();
				if (message.MessageHeader.Message.ContainsKey(ECdmErrorCategory.ApplicationsList.ToString()))
				{
					ApplicationsJsonString = JsonSerializer.Deserialize<List<string>>(message.MessageHeader.Message[ECdmErrorCategory.ApplicationsList.ToString()].ToString());
				}
				// Only when ProcessErrorDetails returns true is the result acted on; otherwise
				// nothing further is sent.
				if (DataMigrationErrorsUtility.ProcessErrorDetails(message, true))
				{
					
					bool closeApplicationsStatus = true;
					// A missing AppClosed entry counts as closed. For example, with no AppClosed
					// and IsPreCheckFlow true, the first branch sends the continue message.
					if (message.MessageHeader.Message.ContainsKey(ECdmReqMsg.AppClosed.ToString()))
					{
						closeApplicationsStatus = Convert.ToBoolean(message.MessageHeader.Message[ECdmReqMsg.AppClosed.ToString()].ToString().ToLowerInvariant());
					}		
					bool isPreCheckFlow = DataMigrationInfo.IsPreCheckFlow;
					if (closeApplicationsStatus && isPreCheckFlow)
					{
						PreCheckHandlerApi.SendPreCheckContinueMessage(ERequestType.CloseApplicationReponse);
						DataMigrationInfo.IsPreCheckFlow = false;
						Logger.Info("Sucessfully send Pre Check Continue Message to CDM.");
					}	
					else if(isPreCheckFlow && ApplicationsJsonString?.Count > 0)
					{
						SendCloseApplicationResponseToUI(message, closeApplicationsStatus);
						DataMigrationInfo.IsPreCheckFlow = false;
					}
					else
					{
						// Used outside the pre-check flow, and also in it when closing failed but
						// no applications were listed.
						SendPrecheckExtendedCloseApplicationREsponseToUI(message, closeApplicationsStatus);
						Logger.Info("Sucessfully send ExtenededPrecehck Message response to UI.");
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Error("Exception occurred while executing the Close application response " + ex.Message);
			}
		}

		void SendPrecheckExtendedCloseApplicationREsponseToUI(BaseModel request, bool isCloseApplicationsSuccess)
		{
			try
			{
				var responseData = new ExtendedMigrationPrecheckResponse();
				// On failure the application list is parsed again from the message rather than
				// reused from Invoke.
				if (!isCloseApplicationsSuccess)
				{
					responseData.ErrorCategory = ECdmErrorCategory.ClosingApplications.ToString();
					responseData.ApplicationsList = JsonSerializer.Deserialize<List<string>>(request.MessageHeader.Message[ECdmErrorCategory.ApplicationsList.ToString()].ToString());
					responseData.Success = false;
				}
				else
				{
					responseData.Success = true;
				}
				// The response goes to the request waiting on CloseApplicationReponse; with no
				// match the default Key is used.
				RequestDetails reqDetails = DataMigrationHelper.MigrationInProgress.FirstOrDefault(x => x.Value.Contains(ERequestType.CloseApplicationReponse)).Key;
				var messageResponse = new MessageResponse();
				messageResponse.ErrorDetails = null;
				messageResponse.Progress = 100;
				messageResponse.RequestDetails = new List<RequestDetails>() { reqDetails };
				messageResponse.ResponseData = responseData;
				MessageRouter.SendMessageToInternalClient(messageResponse);
			}
			catch (Exception e)
			{
				Logger.Error($"Error occurred while sending ExtendedPrecheck closeapplication response to UI:" + e.Message);
			}
		}

		void SendCloseApplicationResponseToUI(BaseModel request, bool isSuccess)
		{
			try
			{
				// From the shown caller isSuccess is always false here, because the successful
				// pre-check case is handled before this method is called; a true value sends
				// nothing.
				if (!isSuccess)
				{
					var responseData = new PrecheckMigrationResponseData();
					// Unlike the extended response, this one uses PrecheckMigrationResponseData
					// and the PrecheckClosingApplications category.
					responseData.ErrorCategory = ECdmErrorCategory.PrecheckClosingApplications;
					responseData.ApplicationsList = JsonSerializer.Deserialize<List<string>>(request.MessageHeader.Message[ECdmErrorCategory.ApplicationsList.ToString()].ToString());
					RequestDetails reqDetails = DataMigrationHelper.MigrationInProgress.FirstOrDefault(x => x.Value.Contains(ERequestType.CloseApplicationReponse)).Key;
					var messageResponse = new MessageResponse();
					messageResponse.ErrorDetails = null;
					messageResponse.Progress = 100;
					messageResponse.RequestDetails = new List<RequestDetails>() { reqDetails };
					messageResponse.ResponseData = responseData;
					MessageRouter.SendMessageToInternalClient(messageResponse);
				}
			}
			catch (Exception e)
			{
				Logger.Error($"Error occurred while sending closeapplication response to UI:" + e.Message);
			}
		}
		#endregion Public Methods

	}
}
