/*
 * Executes its operations in order and marks each one Done when it succeeds. On the first
 * exception it walks the whole list from the start and reverses every IReversible operation,
 * marking each Reversed, including operations not yet run. It rethrows the original exception at
 * the first operation that cannot be reversed. If every operation is reversible, it stops without
 * rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Service.Orchestrator.Generic;

namespace Service.Orchestrator.Impl
{
    /// <summary>  Load Operation to Execute.</summary>
    public class OrchestratorT
    {
        public List<IOperation<IParameter>> Operations { get; private set; }

        public OrchestratorT(params IOperation<IParameter>[] operations)
        {
            Operations = new List<IOperation<IParameter>>();
            foreach (var item in operations)
                Operations.Add(item);
        }

        public async Task Run()
        {
            foreach (var operation in Operations)
            {
                try
                {
                    await operation.Execute();
                    operation.Status = OperationStatus.Done;
                }
                catch (Exception)
                {
                    foreach (var o in Operations)
                        if (o is IReversible i)
                        {
                            i.Reverse();
                            o.Status = OperationStatus.Reversed;
                        }
                        else
                            throw;
                    break;
                }
            }
        }
    }
}
