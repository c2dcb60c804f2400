/*
 * Wraps a model as an EventBusiness record, with the model serialized to JSON in Data, and passes
 * it to a queue provider created from appsettings.json when the broker is constructed; Dispose
 * releases that provider.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Service.Domain.Entities.Queue;
using Service.EventPublished.Factory;
using Service.Provider.EventPublished;

namespace Service.EventPublished
{
    public class EventBusinessBroker : IEventBusinessPublished
    {
        /// <summary>
        /// Runs once per instance, so each broker reads configuration and may open its own
        /// connection; the value is null when the configured driver is not rabbitmq.
        /// </summary>
        private readonly IProviderQueue providerQueue = new FactoryProviderQueue().BuildProviderQueue();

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
            }, "eventbusiness");
        }

        public async Task EventPublishedAsync(EventBusiness model, string queue)
        {
            try
            {
                await providerQueue.QueueMessageAsync(model, "eventbusiness");
            }
            catch (Exception e)
            {
            }
        }
    }
}
