/*
 * Holds the options and logger that the derived orchestrators read, and supplies the standard
 * dispose pattern. Dispose(bool) releases nothing; it only records that disposal happened.
 */
using System;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;

namespace Service.Orchestrator.Class
{
    public class ClassOrBase : IDisposable
    {
        protected IOptions<Orchestrator.OrchSettings> orchSettings = null;
        protected ILogger<ClassOrBase> createTrace = null;

        public ClassOrBase(IOptions<Orchestrator.OrchSettings> taskConfig, ILogger<ClassOrBase> logger)
        {
            // Derived classes read limits such as MaxReverse and MaxDelayTimeThread through
            // orchSettings.Value each time they need them.
            orchSettings = taskConfig;
            createTrace = logger;
        }

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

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
