using MongoDB.Driver;
using Service.Mongo.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Service.Mongo.Repository
{
  public interface IMongoRepository<TDocument> where TDocument : IDocument
  {
    IQueryable<TDocument> AsQueryable();
    IEnumerable<TDocument> FilterBy(Expression<Func<TDocument, bool>> filterExpression);
    Task<TDocument> FindOneAsync(Expression<Func<TDocument, bool>> filterExpression);
    Task<TDocument> FindByIdAsync(string id);
    Task InsertOneAsync(TDocument document);
    Task ReplaceOneAsync(TDocument document);
    /// <summary>
    /// Applies update to the first match in one atomic step and returns it as updated, or null.
    /// </summary>
    Task<TDocument> FindOneAndUpdateAsync(Expression<Func<TDocument, bool>> filterExpression, UpdateDefinition<TDocument> update);
    /// <summary>
    /// Inserts a document without id (giving it one) or replaces the stored one of its id.
    /// </summary>
    Task CreateReplaceOneAsync(TDocument document);
    Task<bool> DeleteByIdAsync(string id);
    /// <summary>
    /// Returns the number of pages of pageSize and the records of page pageNumber (from 1).
    /// </summary>
    Task<(int totalPages, IReadOnlyList<TDocument> readOnlyList)> AggregateByPage(Expression<Func<TDocument, bool>> filterExpression, SortDefinition<TDocument> sortDefinition = null, int pageNumber = 1, int pageSize = 20);
  }
}
