/*
 * Contract for publishing business events to a named queue; implementations own a queue
 * connection, hence IDisposable.
 */
using System;
using System.Threading.Tasks;
using Service.Domain.Entities.Queue;

namespace Service.EventPublished
{
    public interface IEventBusinessPublished : IDisposable
    {
        Task EventPublishedAsync<T>(T model, int idOperation, int idUser, string queue = "");

        Task EventPublishedAsync(EventBusiness model, string queue);
    }
}
