/*
 * Lifecycle states that the orchestrators assign to operations and to OrchestratorTask itself.
 */
namespace Service.Orchestrator.Generic
{
    public enum OperationStatus
    {
        Done,
        Pending,
        Reversed,
        Active,
        Failed
    }
}
