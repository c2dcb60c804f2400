using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Service.EventWssocket.Impl
{
    /// <summary>
    /// Open WebSockets by id.
    /// </summary>
    public class ConnectionManager
    {
        /// <summary>
        /// Keys are fresh GUID strings, so TryAdd in AddSocket never meets a duplicate.
        /// </summary>
        private readonly ConcurrentDictionary<string, WebSocket> _sockets = new ConcurrentDictionary<string, WebSocket>();

        public WebSocket GetSocketById(string id)
        {
            if (id == null)
                return null;
            _sockets.TryGetValue(id, out var socket);
            return socket;
        }

        /// <summary>
        /// Returns the live dictionary. Enumerating it while sockets come and go does not throw,
        /// but it may or may not see those changes.
        /// </summary>
        public ConcurrentDictionary<string, WebSocket> GetAll()
        {
            return _sockets;
        }

        /// <summary>
        /// Linear scan by reference. Returns null when the socket is not registered.
        /// </summary>
        public string GetId(WebSocket socket)
        {
            return _sockets.FirstOrDefault(p => p.Value == socket).Key;
        }

        public void AddSocket(WebSocket socket)
        {
            _sockets.TryAdd(Guid.NewGuid().ToString(), socket);
        }

        /// <summary>
        /// The entry is removed before closing, so only one of two concurrent callers closes the
        /// socket. Close errors are ignored.
        /// </summary>
        public async Task RemoveSocket(string id)
        {
            if (id == null || !_sockets.TryRemove(id, out var socket))
                return;
            try
            {
                if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closed by the ConnectionManager", CancellationToken.None);
            }
            catch (Exception)
            {
            }
        }
    }
}
