/*
 * WebSocket handler that does not route messages itself. Connect and disconnect notices and
 * decoded incoming frames are handed to the CallBackEvenSend and CallBackEvenReceived delegates
 * set by the owner. The socket id travels in idConn rather than socketId, and when a delegate is
 * unset the message is discarded.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Service.Domain.Entities.Socket;
using Service.EventWssocket.Handle;
using Service.EventWssocket.Impl;
using Service.common.Utils;
using System;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Service.EventWssocket.Hanlde
{
    public class MessageHandlerBrowser : WebSocketHandler
    {
        public MessageHandlerBrowser(ConnectionManager webSocketConnectionManager) : base(webSocketConnectionManager)
        {
        }

        public override async Task OnConnected(WebSocket socket)
        {
            await base.OnConnected(socket);
            var socketId = WebSocketConnectionManager.GetId(socket);
            // The notice is built after base registration, so GetId can resolve the new socket.
            await this.SendMessage("pCn", "Servidor Conectado", socketId);
        }
        public override async Task OnDisconnected(WebSocket socket)
        {
            await base.OnDisconnected(socket);
            var socketId = WebSocketConnectionManager.GetId(socket);
            await this.SendMessage("pNc", "Servidor Desconectado", socketId);
        }
        private async Task SendMessage(string strType, string strMessage, string socketId)
        {
            // mask and header are not set here, unlike the messages built by MessageHandler.
            DataSocketMg datamessage = new DataSocketMg { host = HostInfo.GetLocalHostAddress(), iphost = HostInfo.GetLocalIPAddress(), idConn = socketId, Prt = "0", pvl = strMessage, typ = strType };
            if (CallBackEvenSend != null)
            {
                await CallBackEvenSend(datamessage);
            }
        }

        /// <summary>
        /// There is no try/catch, so invalid JSON or a null deserialization result throws to
        /// whoever calls ReceiveAsync.
        /// </summary>
        public override async Task ReceiveAsync(WebSocket socket, WebSocketReceiveResult result, byte[] buffer)
        {
            var socketId = WebSocketConnectionManager.GetId(socket);
            string msg = Encoding.UTF8.GetString(buffer, 0, result.Count);
            DataSocketMg datamessage = JsonSerializer.Deserialize<DataSocketMg>(msg);
            // The sender's id replaces any idConn supplied in the payload.
            datamessage.idConn = socketId;
            if (CallBackEvenReceived != null)
            {
                await CallBackEvenReceived(datamessage);
            }
        }

    }
}
