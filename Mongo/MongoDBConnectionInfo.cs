/*
 * Holds a MongoDB connection string, database id and contract collection name.
 */
namespace Service.Mongo
{
  public class MongoDBConnectionInfo
  {
    public string ConnectionString { get; set; }

    public string DatabaseId { get; set; }

    public string ContractCollection { get; set; }
  }
}
