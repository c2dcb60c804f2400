/*
 * Wraps create, delete and read calls for Catalogotabla records around a repository. Each method
 * opens a new CatalogotablaRepository, awaits one call on it and disposes it on return. Add and
 * GetAll also raise an event through the inherited publisher: Add publishes the entity after the
 * insert, and GetAll publishes the repository itself before the read. Any exception thrown inside
 * a method is rethrown wrapped in a plain Exception whose message names the operation. Because
 * Dispose disposes the shared publisher, an instance should not be used after it is disposed.
 */
using System.Collections.Generic;
using Service.Domain.Entities;

namespace Service.Business.Services
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    using Service.Domain.Entities;
    using Service.DataAccess.DALMapper;
    using Service.EventPublished;

    public class CatalogotablaMs : BusinessBase
    {

        public CatalogotablaMs(IEventBusinessPublished eventPublished) : base(eventPublished)
        {
        }
        
		
		#region CatalogotablaMs
		// INSERT
        public async Task<string> Add(Service.Model.ModelPartial.Catalogotabla entity)
        {
            try
            {
                string id;
                using (var repository = new CatalogotablaRepository())
                {
                    id = await repository.Add(entity);
                    
                 
                    // The event is raised only after repository.Add has returned, so a failed
                    // insert publishes nothing. If publishing fails, the insert has already run,
                    // but the caller gets the wrapped exception and no id.
                    await _eventPsh.EventPublishedAsync(entity, 26, 1);
                   
                }

                return id;
            }
            catch (Exception ex)
            {
                throw new Exception("BusinessLogic:CatalogotablaBusiness::InsertCatalogotabla::Error occured.", ex);
            }
        }
				
        
		// DELETE
		public async Task<bool> Delete(Service.Model.ModelPartial.Catalogotabla entity)
        {
            try
            {
                using (var repository = new CatalogotablaRepository())
                {
                    // The delete is awaited inside the using block, so the repository is disposed
                    // only after the delete completes.
                    return await repository.Delete(entity);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("BusinessLogic:CatalogotablaBusiness::DeleteCatalogotablaById::Error occured.", ex);
            }
        }

		// GET BY ID
		public async Task<Service.Model.ModelPartial.Catalogotabla> GetById(Service.Model.ModelPartial.Catalogotabla entity)
        {
            try
            {
                using (var repository = new CatalogotablaRepository())
                {
                    return await repository.GetById(entity);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("BusinessLogic:CatalogotablaBusiness::SelectCatalogotablaById::Error occured.", ex);
            }
        }


        // GET ALL
		public async Task<List<Service.Model.ModelPartial.Catalogotabla>> GetAll()
        {
            try
            {
                using (var repository = new CatalogotablaRepository())
                {
					// The repository object is the event payload, and the event is sent before the
					// read. The event therefore fires even when GetAll then fails.
					await _eventPsh.EventPublishedAsync(repository, 50, 1);
                    return await repository.GetAll();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("BusinessLogic:CatalogotablaBusiness::GetAllCatalogotabla::Error occured.", ex);
            }
        }

        // GET BY FILTER
		public async Task<List<Service.Model.ModelPartial.Catalogotabla>> GetByFilter(Service.Model.ModelPartial.Catalogotabla entityObj)
        {
            try
            {
                using (var repository = new CatalogotablaRepository())
                {
                    return await repository.GetByFilter(entityObj);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("BusinessLogic:CatalogotablaBusiness::GetByFilterCatalogotabla::Error occured.", ex);
            }
        }
        
		#endregion
    }
}
