/*
 * Starts event consumption by loading the hub asynchronously, and ties the hub's lifetime to this
 * runner so that disposing the runner disposes the hub.
 */
using Service.EventWssocket.Hanlde;
using Service.EventWssocket.Impl;
using System;
using System.Threading.Tasks;

namespace Service.BusinessRunner.Impl
{
    public class WorkerEventRunner : IDisposable
    {
        private MessageHandler _messageHandler;
        private EventConsumeHub _eventConsumeHub;
        public WorkerEventRunner(MessageHandler messageHandler, EventConsumeHub eventConsumeHub)
        {
            _messageHandler = messageHandler;
            _eventConsumeHub = eventConsumeHub;
        }
        public async Task StartEventRunner()
        {
            // Completes only once the hub's asynchronous load finishes, and any exception from it
            // reaches the awaiting caller.
            await _eventConsumeHub.LoadAsyncHub();
           await Task.FromResult(0);
        }

        /// <summary>
        /// Guards Dispose so that repeated calls dispose the hub only once.
        /// </summary>
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {

                }
                _eventConsumeHub.Dispose();
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
