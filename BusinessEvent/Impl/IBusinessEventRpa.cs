/*
 * Lets callers publish strings, pull a message, start consuming and check the connection without
 * depending on BusinessEventRpa itself.
 */
using Service.Domain.Entities.Queue;
using System.Threading.Tasks;


namespace Service.BusinessEvent.Impl
{
  public interface IBusinessEventRpa
  {

    Task EventPublishedAsync(string value, string queue);
    Task<string> GetConsumeCustomEvent(string queue);
    Task ProcessBussines(EventBusiness eventBusiness);
    Task StartConsumeAuto();
    Task StartConsumeCustom(string queue);
    bool Connected();

    }
}
