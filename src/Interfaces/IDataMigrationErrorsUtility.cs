/*
 * Contract for sending errors and timeouts to the UI and producing stop responses.
 */
using Torritix.DordeTor.Client.DomainModel;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces
{
    public interface IDataMigrationErrorsUtility
    {
        public void SendErrorDetailsToUI(FailureCodeDetails failureCodeDetails);

        /// <summary>
        /// Callers that omit the flag get the failure-code check turned on.
        /// </summary>
        public bool ProcessErrorDetails(BaseModel request, bool checkForFailureCode = true);

        public BaseModel GenerateStopResponeToCdm();

        public void HandleCDMException();

        public void SendTimeoutMessageToUI();
    }
}
