/*
 * Adds status, a retry counter and callback hooks to the executable contract, and
 * EventOrchestrator invokes the hooks around its work. The start and done hooks take the operation
 * id; the error hook also takes the exception message.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Service.Orchestrator.Generic
{
    public interface IInternalOperation<out T> : IExecutableOperation<T>
    {
        public bool GetParameterFromParentOperation { get; }
        public OperationStatus Status { get; set; }

        public IParameter Execute(IParameter parameter);
        public Func<int, string, Task> OnEventError { get; set; }
        public List<Func<Task>> EventsExecute { get; set; }
        public Func<int, Task> OnEventDone { get; set; }
        public Func<int, Task> OnEventStart { get; set; }
        public int IdOperation { get; set; }
        public int maxReverse { get; set; }
    }
}
