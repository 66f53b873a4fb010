/*
 * Forwards the verification code request from CDM to the UI: after an optional acknowledgement it
 * copies the expected code length and validation pattern into a response for the request waiting
 * on PairingVerificationCodeRequest. A null payload is reported through HandleCDMException
 * instead. When no exception occurs, IgnoreBatteryNetworkEvents is then cleared, whichever branch
 * ran.
 */
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using System;
using System.Collections.Generic;
using System.Linq;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DataMigration;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using System.Runtime.Versioning;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
using Torritix.DordeTor.Client.DataMigration.EnumUtilities;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.Handlers
{
	/// <summary>
	/// Handles pairing verification code recived from CDM
	/// </summary>
	[SupportedOSPlatform("windows")]
	public class PairingVerificationCodeRequestHandler : BaseHandler
	{
		/// <summary>
		/// Holds the api instance for <see cref="IDataMigrationErrorsUtility"/>
		/// </summary>
		public readonly IDataMigrationErrorsUtility DataMigrationErrorsUtility;

		/// <summary>
		/// Holds the reference for <see cref="ILogger"/> instance
		/// </summary>
		private static readonly ILogger Logger = LogManager.GetLogger(typeof(PairingVerificationCodeRequestHandler), null);

		/// <summary>
		/// Creates the instance for PairingVerificationCodeRequestHandler
		/// </summary>
		public PairingVerificationCodeRequestHandler(IMessageRouterManager messageRouterManager, IDataMigrationErrorsUtility dataMigrationErrorsUtility) : base(messageRouterManager)
		{
			DataMigrationErrorsUtility = dataMigrationErrorsUtility;
		}

		/// <summary>
		/// Acknowledges and sends the verification code request to UI
		/// </summary>
		/// <param name="message">Message from CDM</param>
		public override void Invoke(BaseModel message)
		{
			try
			{
				// The acknowledgement is sent before the payload is checked, so CDM gets it even
				// when the payload is null.
				if (message.MetaData.AckRequired)
				{
					BaseModel ackmessage = DataMigrationHelper.FormAckMessageForExternalClient(message.MessageHeader.MessageID, message.MessageHeader.Command);
					MessageRouter.SendMessageToExternalClient(ackmessage);
					Logger.Debug($"Acknowledge send for Message: {message.MessageHeader.MessageID} and Command: {message.MessageHeader.Command}");
				}

				if (!(((message.MessageHeader.Message) is null)))
				{
					PairingVerificationCodeRequestData data = new PairingVerificationCodeRequestData();
					// Both values are passed to the UI as text without being checked here.
					data.VerificationCodeLength = (message.MessageHeader.Message)[ECdmRequestMessage.VerificationCodeLength.ToString()].ToString();
					data.ValidationRegEx = (message.MessageHeader.Message)[ECdmRequestMessage.ValidationRegEx.ToString()].ToString();
					// If no in-progress entry contains PairingVerificationCodeRequest,
					// FirstOrDefault gives a default pair and req is its default Key.
					RequestDetails req = DataMigrationHelper.MigrationInProgress.FirstOrDefault(x => x.Value.Contains(ERequestType.PairingVerificationCodeRequest)).Key;
					MessageResponse messageResponse = new MessageResponse();
					messageResponse.ErrorDetails = null;
					messageResponse.ResponseData = data;
					messageResponse.Progress = 100;
					messageResponse.RequestDetails = new List<RequestDetails>() { req };
					MessageRouter.SendMessageToInternalClient(messageResponse);
				}
				else
				{
					DataMigrationErrorsUtility.HandleCDMException();
				}
				// This runs after either branch but is skipped when an exception is thrown,
				// leaving the flag as it was.
				DataMigrationInfo.IgnoreBatteryNetworkEvents = false;
			}
			catch (Exception e)
			{
				Logger.Error("Exception occurred while executing VerificationCodeRequest - " + e.Message);
				// Any exception is logged and then reported the same way as a null payload.
				DataMigrationErrorsUtility.HandleCDMException();
			}
		}
	}
}
