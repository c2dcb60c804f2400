/*
 * Builds Process identical EventOrchestrator workers over the same delegates and runs one of them
 * at a time, chosen by indexproces, either once or in a loop with a delay between passes. When the
 * running worker reports an error, FailChangeThread moves to the next worker and calls Start
 * again, so failover recurses through the error callback rather than looping. Each full pass over
 * all workers increments the pass counter maxReverse. Once that counter exceeds the configured
 * MaxReverse, the handler logs an error and stops restarting.
 */
using System;
using Service.Orchestrator.Class;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using Service.Orchestrator.Generic;

namespace Service.Orchestrator.Impl
{
    /// <summary>Loads an Event to execute.</summary>
    public class OrchestratorProcess : ClassOrBase
    {
        private readonly List<IOperation<IParameter>> OperationsInternal;

        private bool ProcessDoWhile = false;
        /// <summary>
        /// Index of the worker that Run executes; only FailChangeThread advances it.
        /// </summary>
        int indexproces = 0;
        int maxReverse = 0;
        public OrchestratorProcess(IOptions<OrchSettings> taskConfig, ILogger<OrchestratorProcess> logger) : base(taskConfig, logger)
        {
        }
        public OrchestratorProcess(List<Func<Task>> operations, int Process, IOptions<OrchSettings> taskConfig, ILogger<OrchestratorProcess> logger) : base(taskConfig, logger)
        {
            OperationsInternal = new List<IOperation<IParameter>>();

            // This constructor sets no OnEventStart, so workers built from a list log no start
            // message.
            for (int i = 0; i < Process; i++)
                OperationsInternal.Add(new EventOrchestrator()
                {
                    OnEventError = FailChangeThread,
                    OnEventDone = DoneChangeThread,
                    EventsExecute = operations
                });
        }
        public OrchestratorProcess(Func<Task> operations, int Process, IOptions<OrchSettings> taskConfig, ILogger<OrchestratorProcess> logger) : base(taskConfig, logger)
        {
            OperationsInternal = new List<IOperation<IParameter>>();
            // All workers share this one list instance, so they all run the same single delegate.
            List<Func<Task>> ListAction = new List<Func<Task>>() { operations };
            for (int i = 0; i < Process; i++)
                OperationsInternal.Add(new EventOrchestrator()
                {
                    OnEventError = FailChangeThread,
                    OnEventDone = DoneChangeThread,
                    OnEventStart = StartChangeThread,
                    EventsExecute = ListAction
                });
        }
        /// <summary>
        ///  Event change operation thread fail
        /// </summary>
        private async Task FailChangeThread(int IdOperation, string msg)
        {
            createTrace.LogInformation($"Except Failover {indexproces.ToString()} : {this.OperationsInternal[indexproces].EventsExecute[0].Method.Name} : {msg}");
            // Example with 3 workers and MaxReverse 2: failures move the index 0→1→2 and then wrap
            // to 0, which raises maxReverse to 1. After nine failures the third wrap makes
            // maxReverse 3, which is above 2, so retrying stops.
            indexproces++;
            if (indexproces >= this.OperationsInternal.Count())
            {
                indexproces = 0;
                this.maxReverse++;
            }
            if (maxReverse > this.orchSettings.Value.MaxReverse)
            {
                createTrace.LogError($"Maximo de reintentos permitido {orchSettings.Value.MaxReverse.ToString()} : [ {IdOperation.ToString()} : {this.OperationsInternal[indexproces].EventsExecute[0].Method.Name} ]");
                return;
            }
            else
                await Start(ProcessDoWhile);

        }

        /// <summary>
        ///  Event change operation thread done
        /// </summary>
        private async Task DoneChangeThread(int IdOperation)
        {
            await Task.FromResult(0);
        }

        /// <summary>
        ///  Event change operation thread start
        /// </summary>
        private async Task StartChangeThread(int IdOperation)
        {
            createTrace.LogInformation($"Runing  : {IdOperation.ToString()} : {this.OperationsInternal[0].EventsExecute[0].Method.Name}");
            await Task.FromResult(0);
        }
        private async Task Run()
        {
            createTrace.LogInformation($"Runing {indexproces.ToString()} : {this.OperationsInternal[indexproces].EventsExecute[0].Method.Name}");
            this.OperationsInternal[indexproces].Status = OperationStatus.Active;
            await OperationsInternal[indexproces].Execute();
        }
        private async Task DoRun()
        {
            // Only Start changes ProcessDoWhile, so this loop runs until a later Start call passes
            // false.
            while (ProcessDoWhile)
            {
                await Run();
                // MaxDelayTimeThread is in milliseconds, because Task.Delay takes its int argument
                // as milliseconds.
                await Task.Delay(this.orchSettings.Value.MaxDelayTimeThread);
            }
        }
        public async Task Start(bool DoRun = false)
        {
            ProcessDoWhile = DoRun; 
            if (DoRun)
                await this.DoRun();
            else
                await this.Run();

        }
    }
}
