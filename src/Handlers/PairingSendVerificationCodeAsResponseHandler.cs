using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using System;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using System.Runtime.Versioning;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
using Torritix.DordeTor.Client.DataMigration.EnumUtilities;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.Handlers
{
	/// <summary>
	/// Handles pairing verification code received from UI
	/// After receiving the code pairing code response is send to CDM
	/// </summary>
	[SupportedOSPlatform("windows")]
	public class PairingSendVerificationCodeAsResponseHandler : BaseHandler
	{
		/// <summary>
		/// Holds the api instance for <see cref="IDataMigrationErrorsUtility"/>
		/// </summary>
		public readonly IDataMigrationErrorsUtility DataMigrationErrorsUtility;

		/// <summary>
		/// Holds the reference for <see cref="ILogger"/> instance
		/// </summary>
		private static readonly ILogger Logger = LogManager.GetLogger(typeof(PairingSendVerificationCodeAsResponseHandler), null);

		/// <summary>
		/// Creates the instance for PairingSendVerificationCodeAsResponseHandler
		/// </summary>
		public PairingSendVerificationCodeAsResponseHandler(IMessageRouterManager messageRouterManager, IDataMigrationErrorsUtility dataMigrationErrorsUtility) : base(messageRouterManager)
		{
			DataMigrationErrorsUtility = dataMigrationErrorsUtility;
		}

		/// <summary>
		/// Acknowledges and sends the verification code response
		/// </summary>
		/// <param name="message">Message from CDM</param>
		public override void Invoke(BaseModel message)
		{
			try
			{
				// The reply starts from the incoming ID and command, then both are overwritten
				// below with the PairingVerificationCodeResponse entry from CdmCommandTable.
				BaseModel response = DataMigrationHelper.FormBaseModelReponseToCdm(message.MessageHeader.MessageID, message.MessageHeader.Command);
				// The session signature is copied from the incoming message so the reply carries
				// the same session.
				response.MetaData.SessionSignature =  message.MetaData.SessionSignature;
				response.MessageHeader.MessageID = CdmCommandTable.PairingVerificationCodeResponse.MessageID;
				response.MessageHeader.Command = CdmCommandTable.PairingVerificationCodeResponse.Command;
				response.MessageHeader.Status = true;
				// Add throws if the helper already put a Component or VerificationCode key in
				// Message, which sends the flow to HandleCDMException.
				response.MessageHeader.Message.Add(ECdmRequestMessage.Component.ToString(), DataMigrationInfo.Component);
				// The code is read with the literal key "VerificationCode", not through the enum,
				// so a message without that key throws and nothing is sent.
				response.MessageHeader.Message.Add(ECdmRequestMessage.VerificationCode.ToString(), message.MessageHeader.Message["VerificationCode"]);
				MessageRouter.SendMessageToExternalClient(response);
				Logger.Info("Sueccessfully send Verification code to CDM");
			}
			catch (Exception e)
			{
				Logger.Error("Exception occurred while executing SendVerificationCodeAsResponse-" + e.Message);
				DataMigrationErrorsUtility.HandleCDMException();
			}
		}
	}
}
