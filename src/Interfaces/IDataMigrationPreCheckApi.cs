/*
 * Contract for sending the pre-check message to CDM and routing pre-check requests by type.
 */
namespace Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces
{
    public interface IDataMigrationPreCheckApi
    {
        public bool SendPrechekMigrationMessageToCdm();

        void RedirectUnProcessedMessage(ERequestType eRequestType);

        void SendPreCheckContinueMessage(ERequestType eRequestType);
    }
}
