using Service.Mongo.Settings;

namespace Service.Mongo.Model
{
  public enum StatusBussines
  {
    NEW,
    NOTIFY,
    CANCELED
  }

  /// <summary>
  /// Business event stored by api/Event.
  /// </summary>
  public class EventBusiness : Document
  {
    public string IdOperation { get; set; }
    public int IdUser { get; set; }
    public string Data { get; set; }
    public string Label { get; set; }
    public string Content { get; set; }
    /// <summary>
    /// geteventbylabel and geteventbyoperation match their content field to this enum ignoring
    /// case, so "notify" selects NOTIFY.
    /// </summary>
    public StatusBussines Status { get; set; }
  }
}
