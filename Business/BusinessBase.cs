/*
 * Base for business services: holds the event publisher passed in for subclasses to call, and
 * disposes that publisher when the service itself is disposed.
 */
using System;


using Service.EventPublished;


namespace Service.Business
{
    public abstract class BusinessBase : IDisposable
    {

        #region EventPublished

        protected readonly IEventBusinessPublished _eventPsh = null;

        #endregion


        public BusinessBase(IEventBusinessPublished eventPublished)
        {
            _eventPsh = eventPublished;
        }

        public void Dispose()
        {
            _eventPsh.Dispose();
        }
    }
}
