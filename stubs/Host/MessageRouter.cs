// Stand-in for the host's Torritix.DordeTor.Client.MessageRouter: routes internal requests to the
// "Api" handlers, the CDM's messages to the handler named after them, sends messages to the CDM
// over its WebSocket connection as JSON and hands responses to the registered plug-ins.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.WebSocketServer;

namespace Torritix.DordeTor.Client.MessageRouter.Handler
{
    public interface IBaseHandler
    {
        void Invoke(BaseCommand message);
        void Invoke(BaseModel message);
    }

    /// <summary>Base of every handler; the router picks a handler by its class name.</summary>
    public abstract class BaseHandler(IMessageRouterManager messageRouter) : IBaseHandler
    {
        public IMessageRouterManager MessageRouter { get; } = messageRouter;

        /// <summary>Handles an internal request; does nothing unless overridden.</summary>
        public virtual void Invoke(BaseCommand message)
        {
        }

        /// <summary>Handles a message from the external client; does nothing unless overridden.</summary>
        public virtual void Invoke(BaseModel message)
        {
        }

        /// <summary>Acknowledges a message to the external client that sent it.</summary>
        public void SendAckMessageToExternalClient(BaseModel message)
        {
            MessageRouter.SendMessageToExternalClient(new BaseModel
            {
                MetaData = new MetaData { Source = message.MetaData.Target, Target = message.MetaData.Source, Version = message.MetaData.Version, MessageType = EMessageType.Acknowledgement },
                MessageHeader = new MessageHeader { MessageID = message.MessageHeader.MessageID, Command = message.MessageHeader.Command, Status = true, Message = new Dictionary<string, object>() }
            });
        }
    }
}

namespace Torritix.DordeTor.Client.MessageRouter
{
    public interface IMessageRouterManager
    {
        void ProcessInternalRequest(BaseCommand request);
        void ProcessExternalRequest(BaseModel request);
        void SendMessageToExternalClient(BaseModel message);
        void SendMessageToInternalClient(MessageResponse response);
        void RegisterForInternalEvent(IDataMigration plugin);
        string GetClientSession(EClientSource source);
    }

    public static class MessageRouterContainer
    {
        /// <summary>Registers the router for the given external client sources.</summary>
        public static void InitializeMessageRouter(IServiceCollection services, List<EClientSource> clientSources)
        {
            services.AddSingleton<IMessageRouterManager>(provider => new MessageRouterManager(provider));
        }
    }

    public class MessageRouterManager : IMessageRouterManager
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(MessageRouterManager));
        private readonly IServiceProvider provider;
        private readonly IWebSocketServerManager server;
        private readonly List<IDataMigration> plugins = new();
        private readonly ConcurrentDictionary<EClientSource, string> sessions = new();

        public MessageRouterManager(IServiceProvider serviceProvider)
        {
            provider = serviceProvider;
            server = provider.GetService<IWebSocketServerManager>();
            server.MessageReceived += OnExternalMessage;
        }

        /// <summary>Options every message to or from the external client is (de)serialized with.</summary>
        public static JsonSerializerOptions JsonOptions { get; } = new();

        public void ProcessInternalRequest(BaseCommand request)
        {
            var handler = FindHandler(request.MessageId + "Api");
            if (handler == null)
            {
                Logger.Error($"No handler for internal request {request.MessageId}->{request.Command}");
                return;
            }
            handler.Invoke(request);
        }

        public void ProcessExternalRequest(BaseModel request) => SendMessageToExternalClient(request);

        public void SendMessageToExternalClient(BaseModel message)
        {
            Logger.Debug($"Sending {message.MessageHeader.MessageID}->{message.MessageHeader.Command} to the external client");
            server.Send(JsonSerializer.Serialize(message, JsonOptions));
        }

        public void SendMessageToInternalClient(MessageResponse response)
        {
            IDataMigration[] registered;
            lock (plugins)
            {
                registered = plugins.ToArray();
            }
            foreach (var plugin in registered)
            {
                plugin.NotifyAsync(response).GetAwaiter().GetResult();
            }
        }

        public void RegisterForInternalEvent(IDataMigration plugin)
        {
            lock (plugins)
            {
                if (!plugins.Contains(plugin))
                {
                    plugins.Add(plugin);
                }
            }
        }

        public string GetClientSession(EClientSource source) => sessions.GetOrAdd(source, _ => Guid.NewGuid().ToString("N"));

        private void OnExternalMessage(object sender, string text)
        {
            try
            {
                var message = JsonSerializer.Deserialize<BaseModel>(text, JsonOptions);
                string name = message.MessageHeader.MessageID + message.MessageHeader.Command + "Handler";
                var handler = FindHandler(name);
                if (handler == null)
                {
                    Logger.Error($"No handler {name} for the external message; dropped");
                    return;
                }
                handler.Invoke(message);
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to route external message: " + ex.Message);
            }
        }

        private IBaseHandler FindHandler(string name) => provider.GetServices<IBaseHandler>().FirstOrDefault(h => h.GetType().Name == name);
    }
}
