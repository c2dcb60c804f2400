/*
 * Runs aggregation pipelines against one database opened from settings and converts each result
 * document into a JObject. Subclasses call the protected GetDataByFilter with a collection name
 * and pipeline, and it hands each element to SetValueBson. SetValueBson recurses into nested
 * documents and keeps Int32, Int64 and Double as numbers.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using Service.Mongo.Settings;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Service.Mongo.Repository
{
  public class AggregateRepository : IDisposable
  {
    #region Constructor
    /// <summary>
    /// Set once in the constructor and shared by every GetDataByFilter call.
    /// </summary>
    IMongoDatabase database = null;

    #region IDisposable Support
    private bool disposedValue = false;
    public AggregateRepository(IMongoDbSettings settings)
    {
      var mongoClient = new MongoClient(settings.ConnectionString);
      database = mongoClient.GetDatabase(settings.DatabaseName);
    }
    #endregion
    #endregion

    #region private
    /// <summary>
    /// AllowDiskUse lets large stages spill to disk instead of failing on the server memory limit.
    /// Errors are printed to the console and rethrown, so an empty list always means no match.
    /// </summary>
    protected async Task<List<JToken>> GetDataByFilter(string colectionName, PipelineDefinition<BsonDocument, BsonDocument> pipeline)
    {
      List<JToken> results = new List<JToken>();
      try
      {
        var collection = database.GetCollection<BsonDocument>(colectionName);
        var options = new AggregateOptions() { AllowDiskUse = true };

        // The using block disposes the cursor, and results are read batch by batch, with each
        // top-level document becoming one JObject.
        using (var cursor = await collection.AggregateAsync(pipeline, options))
        {
          while (await cursor.MoveNextAsync())
          {
            var batch = cursor.Current;
            foreach (BsonDocument document in batch)
            {
              var jObj = new JObject();
              foreach (BsonElement element in document)
              {
                SetValueBson(jObj, element);
              }
              results.Add(jObj);
            }
          }
        }
      }
      catch (Exception ex)
      {
        Console.WriteLine(ex.Message);
        throw;
      }

      return results;
    }

    /// <summary>
    /// Arrays, booleans, dates, ObjectIds and nulls fall into the default branch and become
    /// strings, so documents inside arrays are not turned into JSON objects. JObject.Add throws if
    /// a document repeats a field name.
    /// </summary>
    private void SetValueBson(JObject jToken, BsonElement bsonElement)
    {
      switch (bsonElement.Value.BsonType)
      {
        case BsonType.Document:
          JObject c = new JObject();
          foreach (BsonElement m in bsonElement.Value.AsBsonDocument)
          {
            SetValueBson(c, m);
          }
          jToken.Add(bsonElement.Name, c);
          break;
        case BsonType.Int32:
          jToken.Add(bsonElement.Name, bsonElement.Value.AsInt32);
          break;
        case BsonType.Int64:
          jToken.Add(bsonElement.Name, bsonElement.Value.AsInt64);
          break;
        case BsonType.Double:
          jToken.Add(bsonElement.Name, bsonElement.Value.AsDouble);
          break;
        default:
          jToken.Add(bsonElement.Name, bsonElement.Value.ToString());
          break;
      }
    }
    #endregion

    #region Dispose
    /// <summary>
    /// Nothing is released here; the method only sets a flag that no other member reads.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!disposedValue)
      {
        if (disposing)
        {
        }
        disposedValue = true;
      }
    }
    public void Dispose()
    {
      Dispose(true);
    }
    #endregion
  }
}
