using MongoDB.Bson.Serialization.Attributes;
using Service.Mongo.Settings;
using System;

namespace Service.Mongo.Model
{
  /// <summary>
  /// Monthly counters of one label, stored in operation_rpa.
  /// </summary>
  public class OperationRpa : Document, IDisposable
  {
    /// <summary>
    /// Documents store these Spanish element names, not the property names, so filters on the raw
    /// collection must use "etiqueta", "anio" and the rest.
    /// </summary>
    [BsonElement("etiqueta")]
    public string Etiqueta { get; set; }
    [BsonElement("anio")]
    public long Anio { get; set; }
    [BsonElement("mes")]
    public long Mes { get; set; }
    [BsonElement("operaciones")]
    public int Operaciones { get; set; }
    [BsonElement("continuidad")]
    public int Continuidad { get; set; }
    [BsonElement("eventos")]
    public int Eventos { get; set; }
    [BsonElement("errores")]
    public int Errores { get; set; }

    public void Dispose()
    {
      // This only suppresses finalization and releases nothing.
      GC.SuppressFinalize(this);
    }
  }
}
