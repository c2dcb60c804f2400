/*
 * Exposes one consumer through IBusinessEventRpa: it forwards processed events to
 * CallBackEvenBusiness, publishes strings as zero-id events, pulls single messages on demand and
 * reports the inherited connection flag. Auto mode consumes "notificacion", like
 * BusinessEventNotify.
 */
using Service.Business.Services;
using Service.Domain.Entities;
using Service.Domain.Entities.Queue;
using Service.EventConsumer;
using System;
using System.Threading.Tasks;

namespace Service.BusinessEvent.Impl
{
    public class BusinessEventRpa : BusinessEventBase, IEventConsumerBase, IDisposable, IBusinessEventRpa
    {
        public BusinessEventRpa(string uri) : base(uri) { }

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
            // Zero ids make an auto-mode receiver reload its workflow table instead of routing the
            // message.
            await base.EventPublishedAsync(new EventBusiness() { IdOperation=0, IdUser=0, Data=value }, queue);
        }


        public async Task<string> GetConsumeCustomEvent(string queue)
        {
            // A null result from the dequeue is turned into an empty string, so callers cannot
            // tell an empty payload from no message.
            EventBusiness messageDequeue = await DeQueueCustomEvent(queue); return await Task.FromResult(messageDequeue != null ? messageDequeue.Data : "");
        }

        public async Task StartConsumeAuto()
        {
            await InitializeConsumeAuto("notificacion");
        }

        public async Task StartConsumeCustom(string queue)
        {
            await InitializeConsumeCustom(queue);
        }

        /// <summary>
        /// Returns the connected flag kept by the consumer base.
        /// </summary>
        public bool Connected() { return connected; }
    }
}
