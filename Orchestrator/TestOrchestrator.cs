/*
 * Options read by the orchestrators: MaxReverse limits retries, MaxDelayTimeThread is the pause in
 * milliseconds between passes and polls, and MaxThread is the worker count that RunOrchestrator
 * requests.
 */
using System;
using System.Threading.Tasks;

namespace Service.Orchestrator
{
    public class OrchSettings
    {
        public int MaxReverse { get; set; }
        public int MaxDelayTimeThread { get; set; }
        public int MaxOrchestrator { get; set; }
        public int MaxThread { get; set; }
        public bool OrchestratorProcess { get; set; }
        public bool OrchestratorTask { get; set; }
    }
    public interface IRunOrchestrator
    {
        Task LoadEvent(Func<Task> func, bool doRun);
        Task StartAsync(System.Threading.CancellationToken cancellationToken);
        Task StopAsync(System.Threading.CancellationToken cancellationToken);
        Task WaitHostWorker();
    }
    public delegate void MetodoDinamico();
}
