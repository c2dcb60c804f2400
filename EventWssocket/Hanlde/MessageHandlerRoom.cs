/*
 * Relays JSON frames from WebSocket clients to SignalR clients of ServerAgentRpaHub. The target is
 * chosen by the frame's own idConn and typ. "cFh" is broadcast to every hub client. "pSa" and
 * "pOp" carry base64 file content that is written under TempFileOut before the recipient is
 * notified. Every other type goes to the one hub connection named by idConn. Each send resolves
 * the hub from the service provider, logs only the exception message on failure, and disposes the
 * message after sending.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Service.Domain.Entities.Socket;
using Service.EventWssocket.Handle;
using Service.EventWssocket.Impl;
using Service.EventWssocket.SockHub;
using Service.common.Utils;
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Service.EventWssocket.Hanlde
{
    public class MessageHandlerRoom : WebSocketHandler
    {
        private readonly ILogger<MessageHandlerRoom> _logger;

        private IServiceProvider _serviceProvider;
        public MessageHandlerRoom(ILogger<MessageHandlerRoom> logger, ConnectionManager webSocketConnectionManager, IServiceProvider serviceProvider) : base(webSocketConnectionManager)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        public async Task SendToHubClient(DataSocketMg datamessage)
        {
            try
            {
                // The hub is resolved per call instead of being held in a field.
                var _serverAgentRpaHub = _serviceProvider.GetRequiredService<ServerAgentRpaHub>();
                await _serverAgentRpaHub.Clients.All.SendAsync("OnMessageServ", JsonSerializer.Serialize<DataSocketMg>(datamessage));
                datamessage?.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
            }
        }
        public async Task SendToHubClientId(DataSocketMg datamessage)
        {
            try
            {
                var _serverAgentRpaHub = _serviceProvider.GetRequiredService<ServerAgentRpaHub>();
                await _serverAgentRpaHub.Clients.Client(datamessage.idConn).SendAsync("OnMessageServ", JsonSerializer.Serialize<DataSocketMg>(datamessage));
                datamessage?.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
            }
        }
        public async Task SendToHubClientIdBin(DataSocketMg datamessage,ImageMessage imageMessage)
        {
            try
            {
                var _serverAgentRpaHub = _serviceProvider.GetRequiredService<ServerAgentRpaHub>();
                // The binary payload is passed as a separate argument ahead of the JSON text,
                // under "OnMessageServBin".
                await _serverAgentRpaHub.Clients.Client(datamessage.idConn).SendAsync("OnMessageServBin", imageMessage, JsonSerializer.Serialize<DataSocketMg>(datamessage));
                datamessage?.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
            }
        }
        public async Task SendToHubClientIdGetBin(DataSocketMg datamessage)
        {
            try
            {
                var _serverAgentRpaHub = _serviceProvider.GetRequiredService<ServerAgentRpaHub>();
                await _serverAgentRpaHub.Clients.Client(datamessage.idConn).SendAsync("OnMessageServGetBin", JsonSerializer.Serialize<DataSocketMg>(datamessage));
                datamessage?.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
            }
        }
        public override async Task ReceiveAsync(WebSocket socket, WebSocketReceiveResult result, byte[] buffer)
        {
            try
            {
                DataSocketMg datamessage = JsonSerializer.Deserialize<DataSocketMg>(Encoding.UTF8.GetString(buffer, 0, result.Count));
                // Frames without an idConn are ignored; here idConn comes from the payload and is
                // not stamped from the socket.
                if (!string.IsNullOrEmpty(datamessage.idConn))
                {
                    switch (datamessage.typ)
                    {
                        case "cFh":
                            await this.SendToHubClient(datamessage);
                            break;
                        case "pSa":
                        case "pOp":
                            // AppDomain BaseDirectory usually ends with a separator, so
                            // GetDirectoryName gives the application directory itself.
                            var tfolder = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
                            var tbase = Path.GetFullPath(Path.Combine(tfolder, "TempFileOut"));
                            // GetFullPath resolves ".." and rooted paths: header "a/b.txt" stays
                            // under TempFileOut, while "../x" resolves outside it.
                            tfolder = Path.GetFullPath(Path.Combine(tbase, datamessage.header));
                            // The prefix check requires a separator after the base, so an empty
                            // header (resolving to TempFileOut itself) and sibling folders such as
                            // TempFileOutX are rejected.
                            if (!tfolder.StartsWith(Path.TrimEndingDirectorySeparator(tbase) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                            {
                                _logger.LogError("Ruta de archivo fuera de TempFileOut");
                                break;
                            }
                            await FileUtils.Base64ToFile(datamessage.pvl, tfolder);
                            // Once the file is written, pvl is replaced with the folder name so
                            // the base64 content is not forwarded to the hub client.
                            datamessage.pvl = "TempFileOut";
                            await this.SendToHubClientIdGetBin(datamessage);
                            datamessage?.Dispose();
                            break;
                        default:
                            await this.SendToHubClientId(datamessage);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
            }

        }

    }
}
