using Microsoft.Extensions.Configuration;
using Service.Model.ModelPartial;
using Service.Mongo.Repository;
using Service.Mongo.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Service.DataAccess.DALMapper
{
    /// <summary>
    /// Catalogue rows in MongoDB, with the MongoDbSettings section of appsettings.json.
    /// </summary>
    public class CatalogotablaRepository : IDisposable
    {
        private readonly IMongoRepository<Catalogotabla> _repository;

        /// <summary>
        /// Each instance reads appsettings.json from the current working directory. The file is
        /// optional, so if it is missing, both the connection string and the database name are
        /// null.
        /// </summary>
        public CatalogotablaRepository()
        {
            var config = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("appsettings.json", true, false)
                .Build();
            var settings = new MongoDbSettings
            {
                ConnectionString = config.GetSection("MongoDbSettings:ConnectionString").Value,
                DatabaseName = config.GetSection("MongoDbSettings:DatabaseName").Value
            };
            _repository = new MongoRepository<Catalogotabla>(settings);
        }

        /// <summary>
        /// Create-or-replace keyed on the entity's Id. The same Id is returned as text once the
        /// write has finished.
        /// </summary>
        public async Task<string> Add(Catalogotabla entity)
        {
            await _repository.CreateReplaceOneAsync(entity);
            return entity.Id.ToString();
        }

        public async Task<bool> Delete(Catalogotabla entity)
        {
            return await _repository.DeleteByIdAsync(entity.Id.ToString());
        }

        /// <summary>
        /// Only entity.Id is used for the lookup. The other fields of the argument are ignored.
        /// </summary>
        public async Task<Catalogotabla> GetById(Catalogotabla entity)
        {
            return await _repository.FindByIdAsync(entity.Id.ToString());
        }

        public async Task<List<Catalogotabla>> GetAll()
        {
            // The whole collection is loaded synchronously. Task.FromResult only wraps the list to
            // match the async signature.
            return await Task.FromResult(_repository.AsQueryable().ToList());
        }

        /// <summary>
        /// Rows of the entity's table.
        /// </summary>
        public async Task<List<Catalogotabla>> GetByFilter(Catalogotabla entity)
        {
            // Only Tabla takes part in the filter. An entity whose Tabla is null matches rows
            // whose Tabla is null.
            return await Task.FromResult(_repository.FilterBy(filter => filter.Tabla == entity.Tabla).ToList());
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
