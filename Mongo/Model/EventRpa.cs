using MongoDB.Bson.Serialization.Attributes;
using Service.Mongo.Settings;
using System;

namespace Service.Mongo.Model
{
  /// <summary>
  /// One agent event, stored in event_rpa under the names EventsRpaRepository reads.
  /// </summary>
  public class EventRpa : Document
  {
    [BsonElement("mask")]
    public string Mask { get; set; }
    [BsonElement("lbl")]
    public string Lbl { get; set; }
    [BsonElement("tpy")]
    public string Tpy { get; set; }
    [BsonElement("dateAut")]
    public DateTime DateAut { get; set; }
  }
}
