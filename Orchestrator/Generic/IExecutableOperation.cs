/*
 * Contract for anything the orchestrators can await through a parameterless Execute.
 */
using System.Threading.Tasks;

namespace Service.Orchestrator.Generic
{
    public interface IExecutableOperation<out T>
    {
        public Task Execute();
    }
}
