using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Welvaza.Magic.MongoAccess.Impl
{
  public class AdapterBsonDocument : IDisposable
  {
    private bool disposedValue;
    public string connectionString = string.Empty;
    public string databasename = string.Empty;

   
    /// <summary>
    /// Inserts every row of dt as one document in collectionname, keyed by column name, with DBNull
    /// cells stored as BSON null; a table without rows writes nothing. Each call builds its own
    /// client from connectionString and databasename, so both must be set first.
    /// </summary>
    public async Task SaveDataTableToCollection(DataTable dt, string collectionname)
    {
      try
      {
        var mongoClient = new MongoClient(connectionString);
        var mongoDatabase = mongoClient.GetDatabase(databasename);
        var mongoCollection = mongoDatabase.GetCollection<BsonDocument>(collectionname);
        var batch = new List<BsonDocument>();
        foreach (DataRow dr in dt.Rows)
        {
          var dictionary = dr.Table.Columns.Cast<DataColumn>().ToDictionary(col => col.ColumnName, col => dr[col.ColumnName] != DBNull.Value ? dr[col.ColumnName] : BsonNull.Value);
          batch.Add(new BsonDocument(dictionary));
        }
        if (batch.Count > 0)
          await mongoCollection.InsertManyAsync(batch.AsEnumerable());
        GC.SuppressFinalize(batch);
        GC.SuppressFinalize(mongoDatabase);
        GC.SuppressFinalize(mongoCollection);
      }
      catch (Exception ex)
      {
        // Callers only get a plain Exception carrying the message, so they cannot catch
        // driver-specific exception types.
        throw new Exception(ex.Message);
      }
    }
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
      GC.SuppressFinalize(this);
    }
  }
}
