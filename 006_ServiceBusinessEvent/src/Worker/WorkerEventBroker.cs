using Service.BusinessEvent.Impl;
using System.Threading.Tasks;

namespace Service.BusinessEvent.Worker
{
    public class WorkerEventBroker
    {
        public async Task StartEventBroker()
        {
            // An empty URI is passed through to the base consumer and publisher.
            BusinessEventBroker businessEventBroker = new BusinessEventBroker("");
            await businessEventBroker.StartConsumeAuto();
        }

        /// <summary>
        /// Starts a notification consumer in automatic mode on the "notificacion" queue.
        /// </summary>
        public async Task StartEventNotify()
        {
            BusinessEventNotify businessEventNotify = new BusinessEventNotify("");
            await businessEventNotify.StartConsumeAuto();
        }

    }
}
