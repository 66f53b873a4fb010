using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DataMigration;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
using Torritix.DordeTor.Client.Plugin.DataMigration.Utilities;
using System;
using System.Runtime.Versioning;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.Handlers
{
	/// <summary>
	/// Handles pairing verification code response received from CDM
	/// </summary>
	[SupportedOSPlatform("Windows")]
	public class PairingVerificationCodeResponseHandler : BaseHandler
	{
		/// <summary>
		/// Holds the api instance for <see cref="IDataMigrationErrorsUtility"/>
		/// </summary>
		public readonly IDataMigrationErrorsUtility DataMigrationErrorsUtility;

		/// <summary>
		/// Holds the reference for <see cref="ILogger"/> instance
		/// </summary>
		private static readonly ILogger Logger = LogManager.GetLogger(typeof(PairingVerificationCodeResponseHandler), null);

		/// <summary>
		/// Creates the instance for PairingVerificationCodeResponseHandler
		/// </summary>
		public PairingVerificationCodeResponseHandler(IMessageRouterManager messageRouterManager, IDataMigrationErrorsUtility dataMigrationErrorsUtility) : base(messageRouterManager)
		{
			DataMigrationErrorsUtility = dataMigrationErrorsUtility;
		}

		/// <summary>
		/// Acknowledges the response received
		/// </summary>
		/// <param name="message">Message from UI</param>
		public override void Invoke(BaseModel message)
		{
			try
			{
				Logger.Debug("Verification CodeResponse Recieved: " + message.MessageHeader.MessageID + " " + message.MessageHeader.Command);
				// When AckRequired is false nothing is sent back.
				if (message.MetaData.AckRequired)
				{
					var ackmessage = DataMigrationHelper.FormAckMessageForExternalClient(message.MessageHeader.MessageID, message.MessageHeader.Command);
					MessageRouter.SendMessageToExternalClient(ackmessage);
					Logger.Debug($"Acknowledge send for Message: {message.MessageHeader.MessageID} and Command: {message.MessageHeader.Command}");
				}
			}
			catch (Exception e)
			{
				Logger.Error("VerificationCodeResponse FROM CDM failed." + e.Message + " ");
                DataMigrationErrorsUtility.HandleCDMException();
			}
		}
	}
}
