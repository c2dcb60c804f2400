/*
 * OrchestratorT calls Reverse on these operations after any operation throws.
 */
namespace Service.Orchestrator.Generic
{
    public interface IReversible
    {
        void Reverse();
    }
}
