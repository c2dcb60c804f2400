using MongoDB.Bson;
using MongoDB.Driver;
using Service.Mongo.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Service.Mongo.Repository
{
  /// <summary>
  /// Collection of one document type; its name is the type name in snake case (EventRpa: event_rpa).
  /// </summary>
  public class MongoRepository<TDocument> : IMongoRepository<TDocument> where TDocument : IDocument
  {
    private readonly IMongoCollection<TDocument> _collection;

    public MongoRepository(IMongoDbSettings settings)
    {
      // Each repository opens its own MongoClient. Program registers them as singletons, so there
      // is one per document type.
      var database = new MongoClient(settings.ConnectionString).GetDatabase(settings.DatabaseName);
      // The regex puts an underscore before every capital but the first, then lowercases:
      // OperationRpa gives operation_rpa and SchedulerHistory gives scheduler_history. Renaming
      // the type points it at another collection.
      _collection = database.GetCollection<TDocument>(Regex.Replace(typeof(TDocument).Name, "(?<!^)([A-Z])", "_$1").ToLower());
    }

    public IQueryable<TDocument> AsQueryable()
    {
      return _collection.AsQueryable();
    }

    public IEnumerable<TDocument> FilterBy(Expression<Func<TDocument, bool>> filterExpression)
    {
      return _collection.Find(filterExpression).ToEnumerable();
    }

    public async Task<TDocument> FindOneAsync(Expression<Func<TDocument, bool>> filterExpression)
    {
      return await _collection.Find(filterExpression).FirstOrDefaultAsync();
    }

    public async Task<TDocument> FindByIdAsync(string id)
    {
      // Text that is not a valid ObjectId throws here, before any query is sent.
      var objectId = new ObjectId(id);
      return await _collection.Find(doc => doc.Id == objectId).FirstOrDefaultAsync();
    }

    public async Task InsertOneAsync(TDocument document)
    {
      await _collection.InsertOneAsync(document);
    }

    public async Task ReplaceOneAsync(TDocument document)
    {
      // There is no upsert, so an Id with no stored document writes nothing and raises no error.
      await _collection.ReplaceOneAsync(doc => doc.Id == document.Id, document);
    }

    public async Task<TDocument> FindOneAndUpdateAsync(Expression<Func<TDocument, bool>> filterExpression, UpdateDefinition<TDocument> update)
    {
      // Returns the document as it is after the update, or null when the filter matches nothing.
      return await _collection.FindOneAndUpdateAsync(filterExpression, update, new FindOneAndUpdateOptions<TDocument> { ReturnDocument = ReturnDocument.After });
    }

    public async Task CreateReplaceOneAsync(TDocument document)
    {
      // An empty Id gets a fresh one first. The upsert then inserts under a real id, and the
      // caller sees that id on the document.
      if (document.Id == ObjectId.Empty)
        document.Id = ObjectId.GenerateNewId();
      await _collection.ReplaceOneAsync(doc => doc.Id == document.Id, document, new ReplaceOptions { IsUpsert = true });
    }

    public async Task<bool> DeleteByIdAsync(string id)
    {
      var objectId = new ObjectId(id);
      var result = await _collection.DeleteOneAsync(doc => doc.Id == objectId);
      return result.DeletedCount > 0;
    }

    public async Task<(int totalPages, IReadOnlyList<TDocument> readOnlyList)> AggregateByPage(Expression<Func<TDocument, bool>> filterExpression, SortDefinition<TDocument> sortDefinition = null, int pageNumber = 1, int pageSize = 20)
    {
      // Count and page are computed in one $facet, so both come from the same match and a single
      // round trip.
      var countFacet = AggregateFacet.Create("count",
          PipelineDefinition<TDocument, AggregateCountResult>.Create(new[] { PipelineStageDefinitionBuilder.Count<TDocument>() }));

      var dataStages = new List<IPipelineStageDefinition>();
      // Without a sort the order is not defined, so consecutive pages may overlap or skip
      // documents.
      if (sortDefinition != null)
        dataStages.Add(PipelineStageDefinitionBuilder.Sort(sortDefinition));
      // pageNumber starts at 1 and pageSize must be positive. With 20 per page, page 1 skips 0 and
      // page 3 skips 40.
      dataStages.Add(PipelineStageDefinitionBuilder.Skip<TDocument>((pageNumber - 1) * pageSize));
      dataStages.Add(PipelineStageDefinitionBuilder.Limit<TDocument>(pageSize));
      var dataFacet = AggregateFacet.Create("data", PipelineDefinition<TDocument, TDocument>.Create(dataStages));

      var aggregation = await _collection.Aggregate().Match(filterExpression).Facet(countFacet, dataFacet).ToListAsync();

      // The count facet is empty when nothing matches, hence the fallback to 0.
      var count = aggregation.First().Facets.First(x => x.Name == "count").Output<AggregateCountResult>().FirstOrDefault()?.Count ?? 0;
      // For example, 41 matches at 20 per page give 3 pages.
      var totalPages = (int)Math.Ceiling((double)count / pageSize);
      var data = aggregation.First().Facets.First(x => x.Name == "data").Output<TDocument>();
      return (totalPages, data);
    }
  }
}
