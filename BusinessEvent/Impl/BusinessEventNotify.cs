/*
 * Passes each processed event to CallBackEvenBusiness and publishes plain strings wrapped in
 * events with zero operation and user ids. In auto mode it consumes the "notificacion" queue,
 * where zero-id events reload the workflow table instead of reaching the callback.
 */
using Service.Business.Services;
using Service.Domain.Entities;
using Service.Domain.Entities.Queue;
using Service.EventConsumer;
using System;
using System.Threading.Tasks;

namespace Service.BusinessEvent.Impl
{
    public class BusinessEventNotify : BusinessEventBase, IEventConsumerBase, IDisposable
    {
        public BusinessEventNotify(string uri) : base(uri) { }

        public async override Task ProcessBussines(EventBusiness eventBusiness)
        {
            await CallBackEvenBusiness(eventBusiness).ConfigureAwait(false);
            await Task.FromResult(0);
        }

        public new void Dispose()
        {
            base.Dispose();
        }

        public async Task EventPublishedAsync(string value, string queue)
        {
            // Operation id 0 means an auto-mode consumer treats this message as a refresh signal
            // rather than a routed event.
            await base.EventPublishedAsync(new EventBusiness() { IdOperation = 0, IdUser = 0, Data =value },queue );
        }

        public async Task StartConsumeAuto()
        {
            await InitializeConsumeAuto("notificacion");
        }

        public async Task StartConsumeCustom(string queue)
        {
            await InitializeConsumeCustom(queue);
        }
    }
}
