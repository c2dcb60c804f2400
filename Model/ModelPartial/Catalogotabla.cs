using Service.Mongo.Settings;

namespace Service.Model.ModelPartial
{
    /// <summary>
    /// One row of a catalogue table.
    /// </summary>
    public class Catalogotabla : Document
    {
        public string Tabla { get; set; }
        public string Descripcion { get; set; }
    }
}
