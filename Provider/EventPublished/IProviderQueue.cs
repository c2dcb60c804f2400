/*
 * Publishes a model to a named queue and reports connection state.
 */
using System;
using System.Threading.Tasks;

namespace Service.Provider.EventPublished
{
    public interface IProviderQueue : IDisposable
    {
        Task QueueMessageAsync<T>(T model, string queue);
        bool Connected();
    }
}
