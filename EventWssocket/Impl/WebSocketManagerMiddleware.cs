using Microsoft.AspNetCore.Http;
using Service.EventWssocket.Handle;
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Service.EventWssocket.Impl
{
    /// <summary>
    /// Accepts the WebSocket of a request and hands each whole text message to the handler.
    /// </summary>
    public class WebSocketManagerMiddleware
    {
        private readonly RequestDelegate _next;
        private WebSocketHandler _webSocketHandler { get; set; }

        public WebSocketManagerMiddleware(RequestDelegate next, WebSocketHandler webSocketHandler)
        {
            _next = next;
            _webSocketHandler = webSocketHandler;
        }

        public async Task Invoke(HttpContext context)
        {
            // Plain HTTP requests get 400, and the rest of the pipeline is not run.
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            var socket = await context.WebSockets.AcceptWebSocketAsync();
            await _webSocketHandler.OnConnected(socket);

            // Frames of up to 4 KB are collected until EndOfMessage. A 10240-byte text arrives as
            // 4096 + 4096 + 2048 bytes and reaches the handler once.
            var buffer = new byte[1024 * 4];
            using (var message = new MemoryStream())
            {
                try
                {
                    while (socket.State == WebSocketState.Open)
                    {
                        var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        // The loop ends on a close frame. OnDisconnected then completes the close,
                        // because the socket is in CloseReceived.
                        if (result.MessageType == WebSocketMessageType.Close)
                            break;
                        message.Write(buffer, 0, result.Count);
                        if (!result.EndOfMessage)
                            continue;
                        // Binary messages are assembled in full but never passed to the handler.
                        if (result.MessageType == WebSocketMessageType.Text)
                        {
                            var whole = message.ToArray();
                            await _webSocketHandler.ReceiveAsync(socket, new WebSocketReceiveResult(whole.Length, WebSocketMessageType.Text, true), whole);
                        }
                        // The buffer is cleared after every complete message, so the next one
                        // starts empty.
                        message.SetLength(0);
                    }
                }
                catch (WebSocketException)
                {
                }
            }
            // This also runs after a WebSocketException, so the socket is always unregistered.
            await _webSocketHandler.OnDisconnected(socket);
        }
    }
}
