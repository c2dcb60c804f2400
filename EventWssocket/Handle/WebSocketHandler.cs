/*
 * Base class that WebSocket handlers derive from. It keeps open sockets in a shared
 * ConnectionManager keyed by string id, and sends text to one socket, to all sockets, or to the
 * first or last open socket that GetAll yields. Subclasses supply ReceiveAsync for incoming frames
 * and may override the connect and disconnect hooks, calling the base versions so that
 * registration and removal still happen. The two callback properties are hooks that subclasses can
 * invoke to pass messages outward.
 */
using Microsoft.AspNetCore.Http;
using Service.Domain.Entities.Socket;
using Service.EventWssocket.Impl;
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Service.EventWssocket.Handle
{
    public abstract class WebSocketHandler
    {
        protected ConnectionManager WebSocketConnectionManager { get; set; }
        public Func<DataSocketMg, Task> CallBackEvenReceived { get; set; }
        public Func<DataSocketMg, Task> CallBackEvenSend { get; set; }

        public WebSocketHandler(ConnectionManager webSocketConnectionManager)
        {
            WebSocketConnectionManager = webSocketConnectionManager;
        }

        /// <summary>
        /// The socket is registered before any subclass code runs, so GetId can find it in an
        /// override.
        /// </summary>
        public virtual async Task OnConnected(WebSocket socket)
        {
            WebSocketConnectionManager.AddSocket(socket);
            await Task.FromResult(0);
        }
        public virtual async Task OnDisconnected(WebSocket socket)
        {
            // The id is looked up from the socket and then used to remove the entry.
            await WebSocketConnectionManager.RemoveSocket(WebSocketConnectionManager.GetId(socket));
        }

        public async Task SendMessageAsync(WebSocket socket, string message)
        {
            // A null socket or a socket that is not Open is skipped without error, which also
            // covers ids that GetSocketById cannot resolve.
            if (socket == null) return;
            if (socket.State != WebSocketState.Open) return;
            // ASCII yields one byte per character, so message.Length is also the byte count;
            // characters outside ASCII are encoded as '?'.
            await socket.SendAsync(new ArraySegment<byte>(Encoding.ASCII.GetBytes(message), 0, message.Length), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        public async Task SendMessageAsync(string socketId, string message)
        {
            await SendMessageAsync(WebSocketConnectionManager.GetSocketById(socketId), message);
        }

        public async Task SendMessageToAllAsync(string message)
        {
            foreach (var pair in WebSocketConnectionManager.GetAll())
            {
                if (pair.Value.State == WebSocketState.Open)
                    await SendMessageAsync(pair.Value, message);
            }
        }
        /// <summary>
        /// Only sockets in the Open state are counted; the result is computed synchronously and
        /// wrapped in a completed task.
        /// </summary>
        public async Task<int> CountConnect()
        {
            int intcantsoc = 0;
            foreach (var pair in WebSocketConnectionManager.GetAll())
            {
                if (pair.Value.State == WebSocketState.Open)
                    intcantsoc++;
            }
            return await Task.FromResult(intcantsoc);
        }

        public async Task SendMessageToFirstAsync(string message)
        {
            string KeySock = string.Empty;
            // The loop stops at the first Open socket, and the message is then sent by id, which
            // means a second lookup in the manager.
            foreach (var pair in WebSocketConnectionManager.GetAll())
            {
                if (pair.Value.State == WebSocketState.Open)
                {
                    KeySock = pair.Key;
                    break;
                }
            }
            if (!string.IsNullOrEmpty(KeySock))
                await SendMessageAsync(KeySock, message);
        }

        public async Task SendMessageToLastAsync(string message)
        {
            string KeySock = string.Empty;
            // There is no break, so the key left at the end is the last Open socket in enumeration
            // order.
            foreach (var pair in WebSocketConnectionManager.GetAll())
            {
                if (pair.Value.State == WebSocketState.Open)
                    KeySock = pair.Key;
            }
            if (!string.IsNullOrEmpty(KeySock))
                await SendMessageAsync(KeySock, message);
        }
        public abstract Task ReceiveAsync(WebSocket socket, WebSocketReceiveResult result, byte[] buffer);

    }
}
