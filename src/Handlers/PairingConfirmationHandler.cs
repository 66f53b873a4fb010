/*
 * Processes the pairing confirmation that arrives from CDM: it acknowledges the message when
 * asked, then checks the pairing status and failure code to pick one outcome. A failed pairing
 * with a nonzero failure code is handled in Invoke and ends there, in one of three ways: a
 * response to the request waiting on PairingVerificationCodeRequest, a restart flag in
 * DataMigrationInfo, or an error sent through DataMigrationErrorsUtility. Every other case goes to
 * SendPairingConfirmationToUI, which on success also records the paired device's name and model in
 * DataMigrationInfo. Exceptions in either method are logged and passed to HandleCDMException.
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

namespace Torritix.DordeTor.Client.Plugin.DataMigration.Handlers
{
	/// <summary>
	/// Handles pairing confirmation event
	/// </summary>
	[SupportedOSPlatform("Windows")]
	public class PairingConfirmationHandler : BaseHandler
	{
		/// <summary>
		/// Holds the api instance for <see cref="IDataMigrationErrorsUtility"/>
		/// </summary>
		public readonly IDataMigrationErrorsUtility DataMigrationErrorsUtility;

		/// <summary>
		/// Holds the reference for <see cref="ILogger"/> instance
		/// </summary>
		private static readonly ILogger Logger = LogManager.GetLogger(typeof(PairingConfirmationHandler), null);

		/// <summary>
		/// Creates the instance for PairingConfirmationHandler
		/// </summary>
		public PairingConfirmationHandler(IMessageRouterManager messageRouterManager, IDataMigrationErrorsUtility dataMigrationErrorsUtility) : base(messageRouterManager)
		{
			DataMigrationErrorsUtility = dataMigrationErrorsUtility;
		}


		/// <summary>
		/// Acknowledges the request received from CDM and sends pairing confirmation to UI
		/// </summary>
		/// <param name="message">Message from CDM</param>
		public override void Invoke(BaseModel message)
		{
			try
			{
				Logger.Info($"PairingConfirmationHandlerRecieved: {message.MessageHeader.MessageID} {message.MessageHeader.Command}");
				// The acknowledgement goes back to the external client before the payload is read,
				// so it is sent even if parsing below fails.
				if (message.MetaData.AckRequired)
				{
					BaseModel ackmessage = DataMigrationHelper.FormAckMessageForExternalClient(message.MessageHeader.MessageID, message.MessageHeader.Command);
					Logger.Info($"Acknowledge send for Message: {message.MessageHeader.MessageID} and Command: {message.MessageHeader.Command}");
					MessageRouter.SendMessageToExternalClient(ackmessage);
				}
				// PairingStatus is read as text and parsed; Convert.ToBoolean accepts only "true"
				// or "false" and throws FormatException otherwise, which the catch below turns
				// into HandleCDMException. A true status skips straight to
				// SendPairingConfirmationToUI.
				if (Convert.ToBoolean((message.MessageHeader.Message)[ECdmRequestMessage.PairingStatus.ToString()].ToString().ToLowerInvariant()) is false)
				{
					if ((message.MessageHeader.Message).ContainsKey(ECdmRequestMessage.FailureCode.ToString()))
					{
						// A missing FailureCode or a code of "0" falls through, so PairingStatus
						// "false" with FailureCode "0" still reaches SendPairingConfirmationToUI,
						// and the UI receives PairingStatus false.
						if (!(message.MessageHeader.Message)[ECdmRequestMessage.FailureCode.ToString()].ToString().Equals("0"))
						{
							string failurecode = (message.MessageHeader.Message)[ECdmRequestMessage.FailureCode.ToString()].ToString();
							// The code is compared as a string, so "2500" matches but a padded
							// form such as "02500" goes to the final else branch.
							if (failurecode == 2500.ToString())
							{
								Logger.Debug("No device found");
								PairingConfirmationData pairingConfirmationData = new PairingConfirmationData();
								pairingConfirmationData.FailureCode = Convert.ToInt32((message.MessageHeader.Message)[ECdmRequestMessage.FailureCode.ToString()].ToString());
								pairingConfirmationData.Component = DataMigrationInfo.Component.ToString();
								pairingConfirmationData.Details = (message.MessageHeader.Message)[ECdmRequestMessage.ErrorDetails.ToString()].ToString();
								pairingConfirmationData.ErrorCategory = ECdmRequestMessage.PairingErrorCategory.ToString();
								MessageResponse messageResponse = new MessageResponse();
								messageResponse.ResponseData = pairingConfirmationData;
								messageResponse.ErrorDetails = null;
								// The response is tied to the request whose value contains
								// PairingVerificationCodeRequest; if no entry matches,
								// FirstOrDefault yields a default pair and the list holds its
								// default Key.
								messageResponse.RequestDetails = new List<RequestDetails>() { DataMigrationHelper.MigrationInProgress.FirstOrDefault(x => x.Value.Contains(ERequestType.PairingVerificationCodeRequest)).Key };
								MessageRouter.SendMessageToInternalClient(messageResponse);
							}
							else if (failurecode == 2497.ToString())
							{
								Logger.Debug("Error code 2497 found.Will restart pairing once Network is back");
								// No UI message is sent for this code; only the flag is set for
								// other code to act on.
								DataMigrationInfo.RestartPairingInit = true;
							}
							else
							{
								Logger.Debug("Error happened while trying to pair the device, FailureCode : " + failurecode);
								DataMigrationErrorsUtility.SendErrorDetailsToUI(new FailureCodeDetails
								{
									ErrorDetails = "Pairing failed due to unexpected issues",
									FailureCode = int.Parse(failurecode),
									Status = false,
									DisplayErrorCode = failurecode
								});
							}

							// Returning here keeps a handled failure from also being reported as a
							// pairing confirmation.
							return;
						}
					}
				}
				SendPairingConfirmationToUI(message);
			}
			catch (Exception e)
			{
				Logger.Error("Exception occurred while executing Confirmation from CDM-" + e.Message);
				DataMigrationErrorsUtility.HandleCDMException();
			}
		}

		/// <summary>
		/// Forms and sends the pairing confirmation event to UI
		/// </summary>
		/// <param name="request">BaseModel</param>
		void SendPairingConfirmationToUI(BaseModel request)
		{
			try
			{
				PairingConfirmationData pairingConfirmationData = new PairingConfirmationData();
				// Only a successful pairing carries the device name and model; they are copied
				// into the response and into DataMigrationInfo, where SourcePC and SourcePCModel
				// stay for later steps.
				if(Convert.ToBoolean(request.MessageHeader.Message[ECdmRequestMessage.PairingStatus.ToString()].ToString().ToLowerInvariant()))
				{
					pairingConfirmationData.HostnameOfPairedPC = request.MessageHeader.Message[ECdmRequestMessage.NameOfDevicePaired.ToString()].ToString();
					pairingConfirmationData.ModelOfPairedPC = request.MessageHeader.Message[ECdmRequestMessage.ModelOfDevicePaired.ToString()].ToString();
					DataMigrationInfo.SourcePCModel = request.MessageHeader.Message[ECdmRequestMessage.ModelOfDevicePaired.ToString()].ToString();
					DataMigrationInfo.SourcePC = request.MessageHeader.Message[ECdmRequestMessage.NameOfDevicePaired.ToString()].ToString();
					pairingConfirmationData.NewPC = DataMigrationInfo.IsNewPCForDataMigration;
				}
				pairingConfirmationData.PairingStatus = Convert.ToBoolean(request.MessageHeader.Message[ECdmRequestMessage.PairingStatus.ToString()].ToString().ToLowerInvariant());
				// RetryDelayTime is read for success and failure alike and passed on as text.
				pairingConfirmationData.RetryDelayInSeconds = request.MessageHeader.Message[ECdmRequestMessage.RetryDelayTime.ToString()].ToString();
				MessageResponse messageResponse = new MessageResponse();
				messageResponse.ErrorDetails = null;
				messageResponse.Progress = 100;
				messageResponse.RequestDetails = new List<RequestDetails>() { DataMigrationHelper.MigrationInProgress.FirstOrDefault(x => x.Value.Contains(ERequestType.PairingConfirmation)).Key };
				messageResponse.ResponseData = pairingConfirmationData;
				MessageRouter.SendMessageToInternalClient(messageResponse);
				Logger.Debug("Sucessfully send Pairing confirmation to UI");
			}
			catch (Exception e)
			{
				Logger.Error("Exception occurred while executing pairing CDMVerificationCodeRequest-" + e.Message);
				DataMigrationErrorsUtility.HandleCDMException();
			}
		}
	}
}
