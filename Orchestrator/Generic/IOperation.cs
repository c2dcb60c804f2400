namespace Service.Orchestrator.Generic
{
    /// <summary>
    /// The operation as the orchestrators hold it: run, status, delegates and retry counter.
    /// </summary>
    public interface IOperation<out T> : IInternalOperation<T>
    {
    }
}
