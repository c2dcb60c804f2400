/*
 * Holds the database name and connection string behind IMongoDbSettings.
 */
namespace Service.Mongo.Settings
{
  public class MongoDbSettings : IMongoDbSettings
  {
    public string DatabaseName { get; set; }
    public string ConnectionString { get; set; }
  }
}
