/*
 * Returns a fixed in-memory list of two workflow operations instead of reading them from a store.
 * Each operation pairs an initial, a validation and an end service operation, and each of those
 * names a queue. The method is async only for its signature: the list is built before the await,
 * and awaiting an already completed task changes nothing.
 */
using System.Collections.Generic;
using Service.Domain.Entities.Queue;
using System.Threading.Tasks;
using System;

namespace Service.Business.Services
{

    public class WorkFlowOperationMs
    {
         // GET ALL
		public async Task<List<WorkFlowOperation>> GetAll()
        {
              // The first entry starts with operation 50 on "datos", which is the code
              // CatalogotablaMs.GetAll publishes with. It validates with operation 0 on
              // "eventbusiness" and ends with operation 2 on "notificacion". The second entry runs
              // operation 1 on "datos", then 2 on "notificacion", then 3 on "seguridad". Both
              // entries have IdWorkFlowOperation 0.
              var returnedEntities = new List<WorkFlowOperation>(){

            new WorkFlowOperation(){
                IdWorkFlowOperation = 0,
                ServiceOperationIni= new ServiceOperation{
                                IdServiceOperation= 50,
                                Activo  = true,
                                Queue= "datos"
                },
                ServiceOperationVal= new ServiceOperation{
                                IdServiceOperation = 0,
                                Activo  = true,
                                Queue= "eventbusiness"
                },
                ServiceOperationEnd= new ServiceOperation{
                                IdServiceOperation = 2,
                                Activo  = true,
                                Queue= "notificacion"
                },

            },
            new WorkFlowOperation(){
                IdWorkFlowOperation = 0,
                ServiceOperationIni= new ServiceOperation{
                                IdServiceOperation= 1,
                                Activo  = true,
                                Queue= "datos"
                },
                ServiceOperationVal= new ServiceOperation{
                                IdServiceOperation = 2,
                                Activo  = true,
                                Queue= "notificacion"
                },
                ServiceOperationEnd= new ServiceOperation{
                                IdServiceOperation = 3,
                                Activo  = true,
                                Queue= "seguridad"
                },

            }

               };
		    await Task.FromResult(0);
            try
            {
                // Each call builds new objects, so a caller that changes the returned list or its
                // operations does not affect later calls.
                return returnedEntities;
            }
            catch (Exception ex)
            {
                throw new Exception("BusinessLogic:WorkFlowOperation::GetAllWorkFlowOperation::Error occured.", ex);
            }
        }

    }
}
