/*
 * Adds nothing to the base class; it only hands its event publisher to BusinessBase.
 */
using Service.Domain.Entities.Queue;
using Service.EventPublished;

namespace Service.Business.Impl
{
    public class ProcessContact : BusinessBase
    {
        public ProcessContact(IEventBusinessPublished eventPublished) : base(eventPublished)
        {
        }

    
    }
}
