namespace Service.Mongo.Settings
{
  /// <summary>
  /// Bound from the MongoDbSettings section. Every repository uses this one database.
  /// </summary>
  public interface IMongoDbSettings
  {
    string DatabaseName { get; set; }
    string ConnectionString { get; set; }
  }
}
