/*
 * Runs a shared list of delegates in order and fires optional start and done callbacks around
 * them. Any exception goes to OnEventError; when no handler is set, it is rethrown as a new
 * Exception that keeps only the message. Status becomes Failed only after the error handler
 * returns.
 */
using System;
using System.Threading.Tasks;
using Service.Orchestrator.Generic;

namespace Service.Orchestrator.Impl
{
    public class EventOrchestrator : Operation<IParameter>
    {
        public override async Task Execute()
        {
            try
            {
                if (OnEventStart != null)
                    await OnEventStart(IdOperation);

                foreach (var async_task in EventsExecute)
                    await async_task();

                if (OnEventDone != null)
                    await OnEventDone(IdOperation);

            }
            catch (System.Exception ex)
            {
                if (OnEventError != null)
                    await OnEventError(IdOperation, ex.Message);
                else
                    throw new System.Exception(ex.Message);

                Status = OperationStatus.Failed;
            }
        }

    }
}
