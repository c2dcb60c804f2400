using System;

namespace Service.Domain.Entities.Socket
{
    /// <summary>
    /// Message exchanged with the runtime, the agents and the board.
    /// </summary>
    public class DataSocketMg : IDisposable
    {
        /// <summary>
        /// These property names are the JSON member names on the wire, because System.Text.Json
        /// matches names case-sensitively by default. Renaming one breaks the other end.
        /// </summary>
        public string host { get; set; }
        public string iphost { get; set; }
        public string mask { get; set; }
        public string socketId { get; set; }
        public string Prt { get; set; }
        public string pvl { get; set; }
        public string typ { get; set; }
        public string header { get; set; }
        public string idConn { get; set; }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }

    public class DataEventRpa
    {
        public string label { get; set; }
        public string pvl { get; set; }
        public string idoperation { get; set; }
        public string content { get; set; }
    }

    public class ImageMessage : IDisposable
    {
        public byte[] ImageBinary { get; set; }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// One entry of the hook server's "clientevent" answer.
    /// </summary>
    public class EvenWs
    {
        /// <summary>
        /// Datos is kept as an untyped object so that any JSON value passes through. MessageHandler
        /// serializes it again into the outgoing pvl.
        /// </summary>
        public string IdSocket { get; set; }
        public string Variable { get; set; }
        public object Datos { get; set; }
    }
}
