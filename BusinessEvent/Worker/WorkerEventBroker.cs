/*
 * Starts two consumers in automatic mode from the stored uri: a broker on "eventbusiness" that
 * routes events to follow-up queues, and a notifier on "notificacion" that prints events to the
 * console. Each method builds a fresh consumer and awaits its start without keeping or disposing
 * it.
 */
using Service.BusinessEvent.Impl;
using System;
using System.Threading.Tasks;

namespace Service.BusinessEvent.Worker
{
    public class WorkerEventBroker
    {
        private readonly string uri;

        public WorkerEventBroker(string uri)
        {
            this.uri = uri;
        }

        public async Task StartEventBroker()
        {
            BusinessEventBroker businessEventBroker = new BusinessEventBroker(uri);
            await businessEventBroker.StartConsumeAuto();
        }

        /// <summary>
        /// Starts a notification consumer in automatic mode on the "notificacion" queue.
        /// </summary>
        public async Task StartEventNotify()
        {
            BusinessEventNotify businessEventNotify = new BusinessEventNotify(uri);
            // Set before starting, because automatic mode calls this for events with a nonzero
            // IdOperation once the queue matches an active operation.
            businessEventNotify.CallBackEvenBusiness = async (eventBusiness) =>
            {
                Console.WriteLine($"Notificacion [{eventBusiness.IdOperation}] {eventBusiness.Data}");
                await Task.FromResult(0);
            };
            await businessEventNotify.StartConsumeAuto();
        }

    }
}
