/*
 * Publishes business events the same way as the config-driven broker, but the queue provider comes
 * from a caller-supplied connection URI and the caller's queue name is passed through to the
 * provider. The generic overload builds an EventBusiness from the two ids and the model's JSON,
 * then delegates to the record overload.
 */
using System;
using System.Threading.Tasks;
using Service.Domain.Entities.Queue;
using Service.EventPublished.Factory;
using Service.Provider.EventPublished;
using System.Text.Json;

namespace Service.EventPublished
{
    public class EventBusinessPublished : IEventBusinessPublished
    {
        private readonly IProviderQueue providerQueue;

        public EventBusinessPublished(string uri)
        {
            // The provider is null unless the URI contains "amqp:".
            providerQueue = new FactoryProviderQueue().BuildProviderQueue(uri);
        }

        public void Dispose()
        {
            providerQueue?.Dispose();
        }

        public async Task EventPublishedAsync<T>(T model, int idOperation, int idUser, string queue)
        {
            await EventPublishedAsync(new EventBusiness
            {
                IdUser = idUser,
                IdOperation = idOperation,
                Data = JsonSerializer.Serialize(model)
            }, queue);
        }

        public async Task EventPublishedAsync(EventBusiness model, string queue)
        {
            try
            {
                await providerQueue.QueueMessageAsync(model, queue);
            }
            catch (Exception e)
            {
            }
        }
    }
}
