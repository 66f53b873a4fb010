// Stand-in for the host's Torritix.DordeTor.Client.WebSocketServer: a Kestrel WebSocket server on
// 127.0.0.1, on a free port, with TLS over the certificate the plug-in hands it.
using System;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Torritix.DordeTor.Client.DomainModel;
using ILogger = Torritix.DordeTor.Client.Logger.ILogger;
using LogManager = Torritix.DordeTor.Client.Logger.LogManager;

namespace Torritix.DordeTor.Client.WebSocketServer
{
    /// <summary>
    /// Runs a TLS WebSocket endpoint on the loopback address, on a port the system picks and then
    /// reports through WSSPort. StartServer first stops any earlier server, builds a slim Kestrel
    /// host with logging removed, and blocks until it listens. A request that is not a WebSocket
    /// upgrade gets 400. Received frames are joined into one text message before MessageReceived
    /// fires, and Send lets only one write run at a time.
    /// </summary>
    public interface IWebSocketServerManager
    {
        /// <summary>Raised with the text of each message a client sends, one at a time per connection.</summary>
        event EventHandler<string> MessageReceived;
        int WSSPort { get; }
        bool StartServer(X509Certificate2 certificate, EClientSource clientSource);
        void StopServer();
        /// <summary>Sends a text message to the client connected last.</summary>
        void Send(string text);
    }

    public class WebSocketServerManager : IWebSocketServerManager
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(WebSocketServerManager));
        private readonly SemaphoreSlim sendLock = new(1, 1);
        private WebApplication app;
        private WebSocket client;

        public event EventHandler<string> MessageReceived;

        public int WSSPort { get; private set; }

        public bool StartServer(X509Certificate2 certificate, EClientSource clientSource)
        {
            StopServer();
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(certificate)));
            app = builder.Build();
            app.UseWebSockets();
            app.Run(ServeAsync);
            app.StartAsync().GetAwaiter().GetResult();
            var address = app.Services.GetService(typeof(IServer)) is IServer server ? server.Features.Get<IServerAddressesFeature>().Addresses.First() : null;
            WSSPort = new Uri(address).Port;
            Logger.Info($"WebSocket server for {clientSource} listening on 127.0.0.1:{WSSPort}");
            return true;
        }

        public void StopServer()
        {
            if (app == null)
            {
                return;
            }
            // An open connection would hold a graceful stop until its time-out.
            client?.Abort();
            app.StopAsync().GetAwaiter().GetResult();
            app.DisposeAsync().AsTask().GetAwaiter().GetResult();
            app = null;
            client = null;
        }

        public void Send(string text)
        {
            var socket = client ?? throw new InvalidOperationException("No client is connected");
            sendLock.Wait();
            try
            {
                socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
            }
            finally
            {
                sendLock.Release();
            }
        }

        private async Task ServeAsync(HttpContext context)
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            client = socket;
            Logger.Info("Client connected");
            var buffer = new byte[64 * 1024];
            var text = new StringBuilder();
            while (socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult result;
                try
                {
                    result = await socket.ReceiveAsync(buffer, context.RequestAborted);
                }
                catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
                {
                    break;
                }
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }
                text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                if (result.EndOfMessage)
                {
                    string message = text.ToString();
                    text.Clear();
                    MessageReceived?.Invoke(this, message);
                }
            }
            if (client == socket)
            {
                client = null;
            }
            Logger.Info("Client disconnected");
        }
    }
}
