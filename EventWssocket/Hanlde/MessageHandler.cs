/*
 * Bridges local WebSocket clients and a remote Socket.IO server reached through ListenerWs. Frames
 * arriving from clients are decoded into DataSocketMg and routed by ProcessMessageCl. Type "pWs"
 * is re-emitted upstream over Socket.IO, and every other type goes to EventConsumeHub. In the
 * other direction, "clientmessage" events are broadcast to every open socket as "pWm", and
 * "clientevent" events go to one socket id as "pWe". Connect and disconnect notices also travel
 * through ProcessMessageCl, so EventConsumeHub hears about them.
 */
using Microsoft.Extensions.DependencyInjection;
using Service.Domain.Entities.Socket;
using Service.EventWssocket.Handle;
using Service.EventWssocket.Impl;
using Service.common.Utils;
using System;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Service.EventWssocket.Hanlde
{
    public class MessageHandler : WebSocketHandler
    {
        private IServiceProvider _serviceProvider;
        private ListenerWs _listenerWs;

        public MessageHandler(ListenerWs listenerWs, ConnectionManager webSocketConnectionManager, IServiceProvider serviceProvider) : base(webSocketConnectionManager)
        {
            _serviceProvider = serviceProvider;
            _listenerWs = listenerWs;

            // Handlers are registered before the connect call below; each blocks the Socket.IO
            // callback with Wait until the WebSocket send finishes.
            _listenerWs.conectionws.On("clientmessage", res =>
            {
                this.SendmsWsClients(res.GetValue<string>(0)).Wait();
            });

            _listenerWs.conectionws.On("clientevent", res =>
            {
                this.SendevnWsClient(res.GetValue<string>(0)).Wait();
            });

            this._listenerWs.ConectSocket().Wait();
        }
        public override async Task OnConnected(WebSocket socket)
        {
            await base.OnConnected(socket);
            var socketId = WebSocketConnectionManager.GetId(socket);
            await this.SendMessage("pCn", "Cliente Conectado", socketId);
        }
        public override async Task OnDisconnected(WebSocket socket)
        {
            await base.OnDisconnected(socket);
            var socketId = WebSocketConnectionManager.GetId(socket);
            await this.SendMessage("pNc", "Cliente Desconectado", socketId);
        }
        public async Task SendevnWsClient(String message)
        {
            DataSocketMg datamessage = new DataSocketMg { host = HostInfo.GetLocalHostAddress(), iphost = HostInfo.GetLocalIPAddress(), mask = HostInfo.GetLocalMacAddress(), socketId = "", Prt = "0", pvl = message, typ = "pWe", header = "" };
            // The payload must be a JSON array; only element 0 is used, so an empty array throws
            // IndexOutOfRangeException.
            var objmsg = JsonSerializer.Deserialize<EvenWs[]>(message);
            datamessage.header = objmsg[0].Variable;
            // pvl first holds the raw message and is then replaced by the serialized Datos of
            // element 0, while header carries its Variable.
            datamessage.pvl = JsonSerializer.Serialize<object>(objmsg[0].Datos);
            await this.SendMessageAsync(objmsg[0].IdSocket, JsonSerializer.Serialize<DataSocketMg>(datamessage));
            datamessage?.Dispose();
        }
        public async Task SendmsWsClients(String message)
        {
            DataSocketMg datamessage = new DataSocketMg { host = HostInfo.GetLocalHostAddress(), iphost = HostInfo.GetLocalIPAddress(), mask = HostInfo.GetLocalMacAddress(), socketId = "", Prt = "0", pvl = message, typ = "pWm", header = "" };
            foreach (var sock in WebSocketConnectionManager.GetAll())
            {
                if (sock.Value.State == WebSocketState.Open)
                {
                    await SendMessageAsync(sock.Value, JsonSerializer.Serialize<DataSocketMg>(datamessage));
                }
            }
        }
        /// <summary>
        /// Sends to the first Open socket only and returns true if one was found. The caller's
        /// object is changed in place to type "pRe".
        /// </summary>
        public async Task<bool> ExecuteRuntime(DataSocketMg dataSocketMg)
        {
            bool blres = false;
            foreach (var sock in WebSocketConnectionManager.GetAll())
            {
                if (sock.Value.State == WebSocketState.Open)
                {
                    dataSocketMg.typ = "pRe";
                    await SendMessageAsync(sock.Value, JsonSerializer.Serialize<DataSocketMg>(dataSocketMg));
                    blres = true;
                    break;
                }
            };
            return blres;
        }
        public async Task RefreshAgents()
        {
            // An empty socketId marks this "pCn" notice as not tied to one client. It goes through
            // ProcessMessageCl to EventConsumeHub, while each open socket then gets its own "pRc"
            // directly.
            await this.SendMessage("pCn", "Cliente Conectado", "");
            foreach (var sock in WebSocketConnectionManager.GetAll())
            {
                if (sock.Value.State == WebSocketState.Open)
                {
                    await this.SendMessageSockClient("pRc", "Cliente Conectado", sock.Key);
                }
            }
        }
        /// <summary>
        /// Unlike SendMessageSockClient, this does not write to a socket: it routes through
        /// ProcessMessageCl, so these types reach EventConsumeHub.
        /// </summary>
        private async Task SendMessage(string strType, string strMessage, string socketId)
        {
            DataSocketMg datamessage = new DataSocketMg { host = HostInfo.GetLocalHostAddress(), iphost = HostInfo.GetLocalIPAddress(), mask = HostInfo.GetLocalMacAddress(), socketId = socketId, Prt = "0", pvl = strMessage, typ = strType, header = "" };
            await this.ProcessMessageCl(datamessage);
        }
        private async Task SendMessageSockClient(string strType, string strMessage, string socketId)
        {
            DataSocketMg datamessage = new DataSocketMg { host = HostInfo.GetLocalHostAddress(), iphost = HostInfo.GetLocalIPAddress(), mask = HostInfo.GetLocalMacAddress(), socketId = socketId, Prt = "0", pvl = strMessage, typ = strType, header = "" };
            await SendMessageAsync(datamessage.socketId, JsonSerializer.Serialize<DataSocketMg>(datamessage));
        }
        public async Task ProcessMessageCl(DataSocketMg dataSocketMg)
        {
            // Resolved on every call, including "pWs" messages that never use it.
            var service = _serviceProvider.GetRequiredService<EventConsumeHub>();
            switch (dataSocketMg.typ)
            {
                case "pWs":
                    var objsend = new
                    {
                        HookId = dataSocketMg.header.Split('.')[0],
                        Variable = dataSocketMg.header.Split('.')[1],
                        Datos = dataSocketMg.pvl == "{}" ? null : System.Text.Json.Nodes.JsonNode.Parse(dataSocketMg.pvl),
                        IdSocket = dataSocketMg.socketId
                    };
                    if (_listenerWs.StateConected())
                    {
                        await _listenerWs.EmiterEvent(objsend);
                    }
                    else
                    {
                        // A single reconnect attempt is made; if it fails, the message is dropped.
                        if (await _listenerWs.ConectSocket())
                        {
                            await _listenerWs.EmiterEvent(objsend);
                        }
                    }
                    break;
                default:
                    await service.SendMessageServ(dataSocketMg);
                    break;
            }
        }

        public override async Task ReceiveAsync(WebSocket socket, WebSocketReceiveResult result, byte[] buffer)
        {
            try
            {
                var socketId = WebSocketConnectionManager.GetId(socket);
                // Only result.Count bytes of this one frame are decoded as UTF-8; a message split
                // across frames is not reassembled here.
                string msg = Encoding.UTF8.GetString(buffer, 0, result.Count);
                DataSocketMg datamessage = JsonSerializer.Deserialize<DataSocketMg>(msg);
                // Any socketId in the payload is overwritten with the id of the socket that
                // actually sent it.
                datamessage.socketId = socketId;
                await ProcessMessageCl(datamessage);
            }
            catch (Exception) { }
        }

    }
}
