using Service.Mongo.Settings;
using System;

namespace Service.Mongo.Model
{
  /// <summary>
  /// Agent registered on the hub, one per mask.
  /// </summary>
  public class AgentRpa : Document, IDisposable
  {
    public string Mask { get; set; }
    public string Host { get; set; }
    public string IpHost { get; set; }
    public string IdConnection { get; set; }
    public string Status { get; set; }

    public void Dispose()
    {
      GC.SuppressFinalize(this);
    }
  }
}
