/*
 * Receives business events from a queue and either hands each one to ProcessBussines (custom mode)
 * or also routes it onward using a workflow table (auto mode). In auto mode the table comes from
 * WorkFlowOperationMs.GetAll and is cached in servicesActive. This service's own operation id is
 * the id of the first active row whose validating queue equals the consumed queue name. Events
 * with operation id 0 act as a refresh signal that reloads the table. Each Initialize method sets
 * the queue name and mode before dequeuing starts.
 */
using Service.Business.Services;
using Service.Domain.Entities.Queue;
using Service.EventConsumer;
using Service.EventPublished;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

namespace Service.BusinessEvent
{
    public class BusinessEventBase : EventConsumerBase
    {
        private readonly IEventBusinessPublished eventBusinessPublished;

        /// <summary>
        /// Invoked by the Notify and Rpa subclasses' ProcessBussines, so it must be assigned before
        /// consuming starts on them.
        /// </summary>
        public Func<EventBusiness, Task> CallBackEvenBusiness { get; set; }

        /// <summary>
        /// Holds an empty list until the first load; LoadServicesActive replaces the whole instance
        /// rather than mutating it.
        /// </summary>
        private Lazy<List<WorkFlowOperation>> servicesActive = new Lazy<List<WorkFlowOperation>>();

        /// <summary>
        /// Stays 0 when no active workflow row validates on this queue, which also blocks
        /// ProcessBussines in auto mode.
        /// </summary>
        int idOperationCurrent = 0;

        private readonly WorkFlowOperationMs workFlowOperationMs = new WorkFlowOperationMs();

        /// <summary>
        /// True selects workflow routing; false only runs ProcessBussines.
        /// </summary>
        bool InitAuto = false;

        public BusinessEventBase(string uri) : base(uri)
        {
            eventBusinessPublished = new EventBusinessPublished(uri);
        }

        public virtual async Task ProcessBussines(EventBusiness eventBusiness)
        {
            await Task.FromResult(0);
        }

        public async Task EventPublishedAsync(EventBusiness eventBusiness, string queue)
        {
            await eventBusinessPublished.EventPublishedAsync(eventBusiness, queue);
        }


        /// <summary>
        /// Exceptions from ProcessBussines are caught separately so routing still runs after a
        /// failed handler.
        /// </summary>
        protected async override Task ProcessEventConsume(EventBusiness eventBusiness)
        {
            if (InitAuto)
            {
                try
                {
                    try
                    {
                        // Only runs when this service has a workflow id and the event carries a
                        // real operation id.
                        if (idOperationCurrent > 0 && eventBusiness.IdOperation > 0)
                            await ProcessBussines(eventBusiness);
                    }
                    catch (Exception)
                    {
                    }
                    IEnumerable<ServiceOperation> services;
                    // A zero-id event on the broker's queue is first copied to every end queue,
                    // using the table as it was before the reload below.
                    if (eventBusiness.IdOperation == 0 && nameQueue == "eventbusiness")
                    {
                        services = servicesActive.Value.Where(a => a.ServiceOperationEnd.IdServiceOperation != 0)
                                                       .Select(b => new ServiceOperation() { IdServiceOperation = 0, Queue = b.ServiceOperationEnd.Queue })
                                                       .ToList()
                                                       .Distinct();
                        await BroadcastEvent(services, eventBusiness);
                    }

                    // Any zero-id event, on any queue, reloads the table and is not routed
                    // further.
                    if (eventBusiness.IdOperation == 0)
                    {
                        await LoadServicesActive();
                        return;
                    }
                    // Example: with idOperationCurrent 5 and an event whose IdOperation is 3, each
                    // row with start id 3, validating id 5 and an active nonzero end operation
                    // publishes the event to that end operation's queue.
                    services = servicesActive.Value.Where(a => a.ServiceOperationEnd.IdServiceOperation != 0
                                                         && a.ServiceOperationEnd.Activo
                                                         && a.ServiceOperationIni.IdServiceOperation == eventBusiness.IdOperation
                                                         && a.ServiceOperationVal.IdServiceOperation == idOperationCurrent)
                                                    .Select(b => new ServiceOperation() { IdServiceOperation = b.ServiceOperationEnd.IdServiceOperation, Queue = b.ServiceOperationEnd.Queue })
                                                    .ToList()
                                                    .Distinct();


                    await BroadcastEvent(services, eventBusiness);
                }
                catch (Exception) { }
            }
            else
            {
                try
                {
                    await ProcessBussines(eventBusiness);
                }
                catch (Exception)
                {
                }
            }
        }

        async Task BroadcastEvent(IEnumerable<ServiceOperation> servicesActives, EventBusiness eventBusiness)
        {

            foreach (ServiceOperation item in servicesActives)
            {
                 await eventBusinessPublished.EventPublishedAsync(eventBusiness, item.Queue);
            }
        }

        async Task LoadServicesActive()
        {
            var listW = await workFlowOperationMs.GetAll();
            servicesActive = new Lazy<List<WorkFlowOperation>>(() => listW);
            GC.SuppressFinalize(listW);
            idOperationCurrent = 0;
            // Example: if two active rows validate on this queue, the id of the first one returned
            // by GetAll is used.
            var serviceCurrent = servicesActive.Value.Where(a => a.ServiceOperationVal.Queue == nameQueue && a.ServiceOperationVal.Activo).Select(b => new ServiceOperation() { IdServiceOperation = b.ServiceOperationVal.IdServiceOperation, Queue = b.ServiceOperationVal.Queue }).ToList();
            if (serviceCurrent != null)
                idOperationCurrent = serviceCurrent.Count() > 0 ? serviceCurrent[0].IdServiceOperation : 0;
            await Task.FromResult(0);
        }

        /// <summary>
        /// The table is loaded before dequeuing so the first event is routed with a known operation
        /// id.
        /// </summary>
        public async Task InitializeConsumeAuto(string queue)
        {
            nameQueue = queue;
            InitAuto = true;
            await LoadServicesActive();
            await DeQueueAuto(queue);
        }

        public async Task InitializeConsumeCustom(string queue)
        {
            nameQueue = queue;
            InitAuto = false;
            await DeQueueCustom(queue);
        }

        public new void Dispose()
        {
            base.Dispose();
        }
    }
}
