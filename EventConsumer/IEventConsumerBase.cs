/*
 * Contract for a consumer that handles one event and starts automatic or queue-specific
 * consumption.
 */
using Service.Domain.Entities.Queue;
using System;
using System.Threading.Tasks;

namespace Service.EventConsumer
{
    public interface IEventConsumerBase : IDisposable
    {        
        Task ProcessBussines(EventBusiness eventBusiness);
        Task StartConsumeAuto();
        Task StartConsumeCustom(string queue);
    }
}
