/*
 * Wraps a broker provider built by the factory, either from appsettings.json or from a URI, and
 * routes every event the provider hands back into the overridable ProcessEventConsume. Subclasses
 * call one of the protected methods to start push consumption or to pull a single message, and
 * each of those records the queue name before delegating. Dispose releases the provider and its
 * broker resources.
 */
using Service.Domain.Entities.Queue;
using Service.EventConsumer.Factory;
using Service.EventConsumer.Provider;
using System;
using System.Threading.Tasks;

namespace Service.EventConsumer {
    public class EventConsumerBase : IDisposable {
        /// <summary>
        /// Holds the queue name from the most recent Initialize or DeQueue call, set before the
        /// provider is invoked.
        /// </summary>
        protected string nameQueue;
        readonly IProviderConsume providerConsume;
        public bool connected = false;

        public EventConsumerBase()
        {
            providerConsume = new FactoryProviderConsume().BuildProviderConsume();
            // Subscribes the virtual handler so that each event the provider deserializes reaches
            // the subclass override. When the factory returns null, nothing is subscribed.
            providerConsume?.EvenBusiness += ProcessEventConsume;
            // False when the broker connection could not be opened; the consume methods then
            // return without doing anything. Also false when an unknown driver gives no provider.
            connected = providerConsume?.Connected() ?? false;
        }

        public EventConsumerBase(string uri)
        {
            providerConsume = new FactoryProviderConsume().BuildProviderConsume(uri);
            providerConsume?.EvenBusiness += ProcessEventConsume;
            connected = providerConsume?.Connected() ?? false;
        }

        /// <summary>
        /// The default does nothing and completes at once. An exception thrown by an override
        /// propagates into the provider's message handler, which nacks the message.
        /// </summary>
        protected virtual async Task ProcessEventConsume(EventBusiness eventBusiness)
        {            
            await Task.FromResult<int>(0);
        }

        protected async Task Initialize(string queue)
        {
            nameQueue = queue;
            await providerConsume.Initialize(queue);
        }

        protected async Task DeQueueAuto(string queue)
        {
            nameQueue = queue;
            await providerConsume.DeQueueAuto(queue);
        }

        protected async Task DeQueueCustom(string queue)
        {
            nameQueue = queue;
            await providerConsume.DeQueueCustom(queue);
        }

        protected async Task<EventBusiness> DeQueueCustomEvent(string queue)
        {
            nameQueue = queue;
            return await providerConsume.DeQueueCustomEvent(queue);
        }
        
        public void Dispose()
        {
            providerConsume?.Dispose();
        }

    }
}
