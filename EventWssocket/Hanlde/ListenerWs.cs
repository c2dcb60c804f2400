/*
 * Holds one Socket.IO client connection, built from the AppCoreSettings:UrlServerWs value in
 * appsettings.json in the current directory. The constructor blocks until the first connection
 * attempt finishes. Callers check StateConected, reconnect with ConectSocket and emit objects on
 * the fixed "callhookws" event.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Service.EventWssocket.Impl;
using SocketIOClient;
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;

namespace Service.EventWssocket.Hanlde
{
    public class ListenerWs : IDisposable
    {
        /// <summary>
        /// Public, so other classes can register Socket.IO event handlers on this connection.
        /// </summary>
        public SocketIO conectionws;
        private readonly string urlbase;
        public ListenerWs()
        {
            IConfigurationRoot configuration = new ConfigurationBuilder()
              .SetBasePath(Directory.GetCurrentDirectory())
              .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
              .Build();
            // When the setting is missing or empty, urlbase stays null and the client is
            // constructed with it.
            if (!string.IsNullOrEmpty(configuration.GetSection("AppCoreSettings:UrlServerWs").Value))
            {
                urlbase = configuration.GetSection("AppCoreSettings:UrlServerWs").Value;
            }
            conectionws = new SocketIO(urlbase);
            // Blocks the constructor with Wait; a failed attempt is reported as false and is not
            // thrown.
            this.ConectSocket().Wait();
        }
        public async Task<bool> ConectSocket()
        {
            try
            {
                // The connect call is skipped when the client is already connected, so repeated
                // calls are harmless.
                if (!conectionws.Connected)
                {
                    await conectionws.ConnectAsync();
                }
                return true;
            }
            catch (Exception) { return false; }
        }
        public bool StateConected()
        {
            return conectionws.Connected;
        }
        /// <summary>
        /// Both branches return true, so the result does not show whether the event was emitted;
        /// callers check StateConected first.
        /// </summary>
        public async Task<bool> EmiterEvent(Object varevent)
        {
            if (conectionws.Connected)
            {
                await conectionws?.EmitAsync("callhookws", varevent);
                return true;
            }
            return true;
        }
        #region IDisposable Support
        private bool disposedValue = false; // Para detectar llamadas redundantes

        /// <summary>
        /// Standard dispose pattern: the disposedValue flag makes repeated Dispose calls do nothing
        /// after the first.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    conectionws?.Dispose();
                }

                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
