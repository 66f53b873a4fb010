// Stand-in for the CDM (TorritixDataManager), the engine that pairs two PCs and moves their data.
// It is not rebuilt here: this program connects to the plug-in's WebSocket, answers each request
// with the reply its handler reads, computed from the request and from this machine, and sends the
// notifications the plug-in handles. The "old PC" it pairs with is described by cdmsettings.json.
//
// Started as: TorritixDataManager locale certPath 127.0.0.1:port session isCopyFile
// Lines on standard input: a pairing code, "network <code>", "battery <code>", "error <code>".
using System;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Torritix.DordeTor.Client.DomainModel;

namespace TorritixDataManager
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: TorritixDataManager locale certPath host:port session [isCopyFile]");
                return 2;
            }
            var certificate = X509CertificateLoader.LoadPkcs12FromFile(args[1], null);
            using var socket = new ClientWebSocket();
            // Only the plug-in's own certificate is trusted.
            socket.Options.RemoteCertificateValidationCallback = (sender, remote, chain, errors) => remote != null && remote.GetCertHashString() == certificate.GetCertHashString();
            await socket.ConnectAsync(new Uri($"wss://{args[2]}/"), CancellationToken.None);
            var engine = new Engine(args[0], args[3], CdmSettings.Load(), new Connection(socket));
            engine.Log($"Connected to {args[2]} with locale {args[0]}");
            _ = Task.Run(() => engine.ReadConsoleAsync(Console.In));
            await engine.StartAsync();
            var buffer = new byte[64 * 1024];
            var text = new StringBuilder();
            while (socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult result;
                try
                {
                    result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                }
                catch (WebSocketException)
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
                    var message = JsonSerializer.Deserialize<BaseModel>(text.ToString());
                    text.Clear();
                    if (!await engine.HandleAsync(message))
                    {
                        break;
                    }
                }
            }
            engine.Log("Exiting");
            return 0;
        }
    }

    /// <summary>Sends messages to the plug-in, one at a time.</summary>
    public class Connection(WebSocket socket)
    {
        private readonly SemaphoreSlim sendLock = new(1, 1);

        public async Task SendAsync(BaseModel message)
        {
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(message);
            await sendLock.WaitAsync();
            try
            {
                await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                sendLock.Release();
            }
        }
    }
}
