/*
 * Runs Process copies of one delegate in parallel, each wrapped in its own EventOrchestrator and
 * Task, either once or in loops. Initialize must be called before Start, which launches every
 * worker through RunTaskEvent and starts a background watcher, WaitStatusMaxreverse. A worker
 * error lands in FailChangeThread, which retries that worker alone until its own maxReverse
 * counter reaches MaxReverse and then sets Status to Failed. That status ends the loops and makes
 * the watcher throw. Stop clears the loop flag, and WaitStop waits for all worker tasks after a
 * grace delay.
 */
using System;
using Service.Orchestrator.Class;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Service.Orchestrator.Generic;

namespace Service.Orchestrator.Impl
{
    /// <summary>
    /// Contract that RunOrchestrator drives: Initialize with a delegate and a worker count, then
    /// Start, then Stop or WaitStop.
    /// </summary>
    public interface IOrchestratorTask
    {
        Task Initialize(Func<Task> operations, int Process);
        Task Start(bool DoRun = false);
        Task Stop(bool Espera = false);
        Task WaitStop();
        OperationStatus Status { get; }
    }
    /// <summary>
    ///  Create new thread operation.
    /// </summary>
    public class OrchestratorTask : ClassOrBase, IOrchestratorTask
    {
        private List<IOperation<IParameter>> OperationsInternal;
        /// <summary>
        /// Holds one task per worker, indexed by IdOperation; RunTaskEvent replaces an entry on
        /// each restart.
        /// </summary>
        private Task[] OrchTask = null;
        /// <summary>
        /// Shared by all workers: a false value ends every loop after its current pass, and each
        /// loop pass resets it from Status.
        /// </summary>
        private bool ProcessDoWhile = false;
        /// <summary>
        /// Pending while running; Stop sets Reversed, or Done when it waits, and FailChangeThread
        /// sets Failed.
        /// </summary>
        public OperationStatus Status { get; private set; } = OperationStatus.Pending;
        /// <summary>
        /// Lets Stop and WaitStop return early before Initialize, while OrchTask is still null.
        /// </summary>
        private bool initialized = false;
        public readonly string IdGuid =  Guid.NewGuid().ToString();
        
        public OrchestratorTask(IOptions<OrchSettings> taskConfig, ILogger<OrchestratorTask> logger) : base(taskConfig, logger)
        {

        }
        private async Task Initialize(int Process)
        {
            OrchTask = new Task[Process];
            OperationsInternal = new List<IOperation<IParameter>>();
            initialized = true;
            await Task.FromResult(0);
        }

        public async Task Initialize(Func<Task> operations, int Process)
        {
            createTrace.LogInformation($"[{IdGuid}] Creando TasksOrchestrator para [{Process.ToString()}] {operations.Method.Name}");

            await this.Initialize(Process);
            List<Func<Task>> ListAction = new List<Func<Task>>() { operations };
            for (int i = 0; i < Process; i++)
                OperationsInternal.Add(new EventOrchestrator()
                {
                    OnEventError = FailChangeThread,
                    OnEventDone = DoneChangeThread,
                    OnEventStart = StartChangeThread,
                    EventsExecute = ListAction,
                    IdOperation = i,
                });
            await Task.FromResult(0);
        }

        private async Task FailChangeThread(int IdOperation, string msg)
        {
            createTrace.LogError($"[{IdGuid}] Except {IdOperation.ToString()} : {this.OperationsInternal[IdOperation].EventsExecute[0].Method.Name} : {msg}");
            // maxReverse starts at 1 on each worker, so with MaxReverse 3 a worker is restarted
            // twice, reaching 3, and its third failure sets Failed.
            if (this.OperationsInternal[IdOperation].maxReverse == this.orchSettings.Value.MaxReverse)
            {
                createTrace.LogError($"[{IdGuid}] Maximo de reintentos permitido {IdOperation.ToString()} : {this.OperationsInternal[IdOperation].EventsExecute[0].Method.Name}");
                await Task.Delay(5000);
                // Failed ends the loops at their next status check and makes WaitStatusMaxreverse
                // throw.
                Status = OperationStatus.Failed;
            }
            else
            {
                this.OperationsInternal[IdOperation].maxReverse++;
                GC.SuppressFinalize(this.OrchTask[IdOperation]);
                // Restarts only this worker. In loop mode the failed loop goes on and is the retry,
                // so no second loop is started.
                if (!ProcessDoWhile)
                    await this.RunTaskEvent(IdOperation);
            }
        }
        public async Task Stop(bool Espera = false)
        {
            // Changing Status away from Pending is also needed here: each loop pass reassigns the
            // flag from Status, so clearing the flag alone would be undone. Running passes are not
            // cancelled.
            this.ProcessDoWhile = false;
            Status = OperationStatus.Reversed;
            if (!initialized)
                return;

            createTrace.LogInformation($"[{IdGuid}] Deteniendo TasksOrchestrator para [{OrchTask.Count().ToString()}] hilos de : {OperationsInternal[0].EventsExecute[0].Method.Name}");
            if (Espera)
            {
                Status = OperationStatus.Done;
                await Task.WhenAll(OrchTask);
            }
        }

        public async Task WaitStop()
        {
            if (!initialized)
                return;

            createTrace.LogInformation($"[{IdGuid}] Esperando TasksOrchestrator para [{OrchTask.Count().ToString()}] hilos de : {OperationsInternal[0].EventsExecute[0].Method.Name}");
            // Waits ten delay periods first, for example 1000 ms when MaxDelayTimeThread is 100.
            // It does not clear the loop flag, so looping workers keep running until Status leaves
            // Pending.
            await Task.Delay(this.orchSettings.Value.MaxDelayTimeThread * 10);
            await Task.WhenAll(OrchTask);
            createTrace.LogInformation($"[{IdGuid}] Finaliza Espera TasksOrchestrator para [{OrchTask.Count().ToString()}] hilos de : {OperationsInternal[0].EventsExecute[0].Method.Name}");

            await Task.FromResult(0);
        }
        /// <summary>
        /// Polls every MaxDelayTimeThread ms until Status leaves Pending or every worker has ended,
        /// then throws only if the status is Failed.
        /// </summary>
        private async Task WaitStatusMaxreverse()
        {
            while (Status == OperationStatus.Pending && OrchTask.Any(t => !t.IsCompleted))
            {
                await Task.Delay(this.orchSettings.Value.MaxDelayTimeThread);
            }
            createTrace.LogInformation($"[{IdGuid}] Esperando finalizar hilos para : {OperationsInternal[0].EventsExecute[0].Method.Name}");
            await Task.WhenAll(OrchTask);
            createTrace.LogInformation($"[{IdGuid}] Hilos finalizados : {OperationsInternal[0].EventsExecute[0].Method.Name}");
            if (Status == OperationStatus.Failed)
            {
                Console.WriteLine($"[{IdGuid}] Falla en la ejecucion de {OperationsInternal[0].EventsExecute[0].Method.Name}");
                createTrace.LogError($"[{IdGuid}] Falla en la ejecucion de {OperationsInternal[0].EventsExecute[0].Method.Name}");
                throw new InvalidOperationException($"[{IdGuid}] Falla en la ejecucion de {OperationsInternal[0].EventsExecute[0].Method.Name} Execute Failover  ");
            }
        }

        private async Task DoneChangeThread(int IdOperation)
        {
            await Task.FromResult(0);
        }

        private async Task StartChangeThread(int IdOperation)
        {
            createTrace.LogInformation($"Runing  : {IdOperation.ToString()} : {this.OperationsInternal[0].EventsExecute[0].Method.Name}");
            await Task.FromResult(0);
        }
        private async Task RunTaskEvent(int idTask)
        {
            // The task is created cold, so OrchTask holds it before any work runs. Unwrap yields a
            // task that completes when the async body finishes, not when the body reaches its
            // first await.
            var runTask = new Task<Task>(async () =>
            {
                if (ProcessDoWhile)
                {
                    while (ProcessDoWhile)
                    {
                        await OperationsInternal[idTask].Execute();
                        await Task.Delay(orchSettings.Value.MaxDelayTimeThread);
                        ProcessDoWhile = Status == OperationStatus.Pending;
                    }
                }
                else
                    await OperationsInternal[idTask].Execute();
            });
            OrchTask[idTask] = runTask.Unwrap();
            if (OperationsInternal[idTask].maxReverse <= orchSettings.Value.MaxReverse)
                runTask.Start();

            await Task.FromResult(0);
        }
        private async Task Run()
        {
            int index = 0;
            foreach (var operation in OperationsInternal)
            {
                if (OrchTask[index] != null)
                    GC.SuppressFinalize(OrchTask[index]);

                await RunTaskEvent(index);
                index++;
            }
            // Runs without await, so Start returns while the workers run. The exception that
            // WaitStatusMaxreverse throws on failure stays in this discarded task and does not
            // reach Start's caller.
            _ = Task.Run(async () =>
             {
                 await WaitStatusMaxreverse();
             });
        }
        public async Task Start(bool DoRun = false)
        {
            ProcessDoWhile = DoRun;
            // Must be Pending before Run, because the loops and the watcher treat any other value
            // as a stop.
            Status = OperationStatus.Pending;
            await this.Run();
            // Start needs Initialize first; without it, Run fails on the null worker list.
            createTrace.LogInformation($"[{IdGuid}] Iniciando TasksOrchestrator para [{OrchTask.Count().ToString()}] hilos de : {OperationsInternal[0].EventsExecute[0].Method.Name}");

        }
    }
}
