/*
 * Keeps every message meant for the CDM in ToCdm, whether it comes through ProcessExternalRequest
 * or SendMessageToExternalClient, and every UI response in ToUi. Internal requests and event
 * registration do nothing, and the client session is always "session".
 */
using System.Collections.Generic;
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.MessageRouter;

namespace DataMigration.Tests
{
    /// <summary>Records what the code under test sends, for the rule tests that need no CDM.</summary>
    public class RecordingRouter : IMessageRouterManager
    {
        public List<BaseModel> ToCdm { get; } = new();
        public List<MessageResponse> ToUi { get; } = new();

        public void ProcessInternalRequest(BaseCommand request) { }
        public void ProcessExternalRequest(BaseModel request) => ToCdm.Add(request);
        public void SendMessageToExternalClient(BaseModel message) => ToCdm.Add(message);
        public void SendMessageToInternalClient(MessageResponse response) => ToUi.Add(response);
        public void RegisterForInternalEvent(IDataMigration plugin) { }
        public string GetClientSession(EClientSource source) => "session";
    }
}
