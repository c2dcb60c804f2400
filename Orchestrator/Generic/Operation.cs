/*
 * Base for orchestrated operations. Every instance starts Pending with a retry counter of 1 and
 * may hold a typed parameter. Its virtual Execute does nothing until a subclass overrides it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Service.Orchestrator.Generic
{
    public abstract class Operation<T> : IOperation<T> where T : IParameter
    {
        public T Parameter { get; private set; }
        /// <summary>
        /// True whenever Parameter is null, which includes every instance built with the
        /// parameterless constructor.
        /// </summary>
        public bool GetParameterFromParentOperation => Parameter == null;

        public OperationStatus Status { get; set; }
        public Func<int, string, Task> OnEventError { get; set; }
        public List<Func<Task>> EventsExecute { get; set; }
        public Func<int, Task> OnEventDone { get; set; }
        public Func<int, Task> OnEventStart { get; set; }
        public int IdOperation { get; set; }
        public int maxReverse { get; set; }

        public Operation()
        {
            this.Status = OperationStatus.Pending;
            this.maxReverse = 1;
        }

        public Operation(IParameter parameter)
        {
            this.Status = OperationStatus.Pending;
            this.maxReverse = 1;
            // A parameter whose runtime type is not T throws InvalidCastException here.
            Parameter = (T)parameter;
        }

        public IParameter Execute(IParameter parameter)
        {
            throw new NotImplementedException();
        }
        public virtual async Task Execute()
        {
            await Task.FromResult(0);
        }
    }
}
