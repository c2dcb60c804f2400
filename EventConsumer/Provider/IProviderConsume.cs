/*
 * Broker abstraction. The EvenBusiness callback receives each deserialized event from the push and
 * single-pull methods, while DeQueueCustomEvent returns the event instead.
 */
using Service.Domain.Entities.Queue;
using System;
using System.Threading.Tasks;

namespace Service.EventConsumer.Provider
{
    public interface IProviderConsume : IDisposable
    {
        public Func<EventBusiness, Task> EvenBusiness { get; set; }
        Task Initialize(string queue);
        Task DeQueueAuto(string queue);
        Task DeQueueCustom(string queue);
        Task<EventBusiness> DeQueueCustomEvent(string queue);
        bool Connected();
    }
}
