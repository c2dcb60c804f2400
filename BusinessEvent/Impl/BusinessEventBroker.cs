/*
 * Acts as a pure router: its ProcessBussines does nothing, so in auto mode on the "eventbusiness"
 * queue its only effect comes from the base class broadcasting zero-id events to every end queue
 * and forwarding other events along the workflow table.
 */
using Service.Business.Services;
using Service.Domain.Entities;
using Service.Domain.Entities.Queue;
using Service.EventConsumer;
using System;
using System.Threading.Tasks;

namespace Service.BusinessEvent.Impl
{
    public class BusinessEventBroker : BusinessEventBase, IEventConsumerBase, IDisposable
    {
        public BusinessEventBroker(string uri) : base(uri) { }

        public async override Task ProcessBussines(EventBusiness eventBusiness)
        {
         
            await Task.FromResult(0);
        }

        public async Task StartConsumeAuto()
        {
            await InitializeConsumeAuto("eventbusiness");
        }
               
        public new void Dispose()
        {
            base.Dispose();
        }

        public async Task StartConsumeCustom(string queue)
        {
             await InitializeConsumeCustom(queue);
        }
    }
}
