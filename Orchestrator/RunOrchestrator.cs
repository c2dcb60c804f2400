/*
 * Hosted service that drives one IOrchestratorTask. LoadEvent must run before the host calls
 * StartAsync, because it records the loop flag and initializes MaxThread workers with the
 * delegate. StartAsync starts the workers. StopAsync waits for them through WaitHostWorker, which
 * logs any error instead of propagating it. Neither method uses its cancellation token.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Service.Orchestrator.Generic;
using Service.Orchestrator.Impl;
using System;
using Service.Orchestrator.Class;
using System.Threading.Tasks;

namespace Service.Orchestrator
{
    public class RunOrchestrator : IDisposable, IRunOrchestrator, Microsoft.Extensions.Hosting.IHostedService
    {
        protected ILogger<RunOrchestrator> _logger = null;
        private readonly IOrchestratorTask _objRunning = null;
        protected IOptions<OrchSettings> _orchSettings = null;

        private bool doRunOrchestrator = false;

        public RunOrchestrator(IOptions<OrchSettings> taskConfig, ILogger<RunOrchestrator> logger, IOrchestratorTask objRunning)
        {
            _orchSettings = taskConfig;
            _logger = logger;
            _objRunning = objRunning;
        }

        public async Task LoadEvent(Func<Task> func, bool doRun)
        {
            // Stored here and read only when StartAsync passes it to Start.
            doRunOrchestrator = doRun;
            await _objRunning.Initialize(func, _orchSettings.Value.MaxThread);
        }
        public async Task WaitHostWorker()
        {
            try
            {
                // With a null _objRunning, ?. yields a null task, and awaiting it throws
                // NullReferenceException, which the catch logs.
                await _objRunning?.WaitStop();
            }
            catch (Exception e)
            {
                _logger.LogError(e.Message);
            }
        }
        public async Task StartAsync(System.Threading.CancellationToken cancellationToken)
        {
            await _objRunning.Start(doRunOrchestrator);
        }
        public async Task StopAsync(System.Threading.CancellationToken cancellationToken)
        {
            await WaitHostWorker();
        }


        #region IDisposable Support
        private bool disposedValue = false; 
        /// <summary>
        /// Releases nothing and only sets the flag, so repeated calls do nothing further.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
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
