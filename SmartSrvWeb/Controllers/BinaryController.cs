/*
 * Receives socket-style messages over HTTP and broadcasts them as JSON to every connection held by
 * MessageHandlerRoom. It also returns files from beneath the application folder, encoded as
 * Base64.
 */
using Microsoft.AspNetCore.Mvc;
using Service.Domain.Entities.Socket;
using Service.EventWssocket.Hanlde;
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace Service.SmartSrvWeb.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class BinaryController : ControllerBase
    {
        private MessageHandlerRoom _messageHandlerRoom;
        public BinaryController(MessageHandlerRoom messageHandlerRoom)
        {


            _messageHandlerRoom = messageHandlerRoom;

        }
        [HttpPost()]
        public async Task<IActionResult> Post([FromBody]DataSocketMg datamessage)
        {
            // When the remote address is known, it is stamped into iphost before broadcasting so
            // receivers see the sender's IP. Otherwise the message is forwarded as received.
            string ipRemote = Request.HttpContext.Connection.RemoteIpAddress?.ToString();

            if (string.IsNullOrEmpty(ipRemote))
            {             
                await _messageHandlerRoom.SendMessageToAllAsync(JsonSerializer.Serialize(datamessage));

            }
            else
            {
                datamessage.iphost = ipRemote;
                await _messageHandlerRoom.SendMessageToAllAsync(JsonSerializer.Serialize(datamessage));
                datamessage?.Dispose();
            }

            return await Task.FromResult(Ok("ok"));
        }
        [HttpPost()]
        [Route("GetFile")]
        public async Task<DataSocketMg> PostGetFile([FromBody]DataSocketMg datamessage)
        {
            // GetDirectoryName strips the trailing separator of BaseDirectory, so "/app/" becomes
            // "/app". The prefix below adds it back, which stops "/appdata/x" from matching
            // "/app".
            var baseFolder = Path.GetFullPath(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory));
            var folderDest = Path.GetFullPath(Path.Combine(baseFolder, datamessage.pvl, datamessage.header));
            var basePrefix = baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseFolder : baseFolder + Path.DirectorySeparatorChar;
            // pvl and header are joined as folder and file name under the base. After GetFullPath
            // resolves any "..", the result must still start with the base prefix or the request
            // is refused.
            if (!folderDest.StartsWith(basePrefix, StringComparison.Ordinal))
                throw new UnauthorizedAccessException("Requested file is outside the application folder");
            string fileout = Convert.ToBase64String(System.IO.File.ReadAllBytes(folderDest));
            // The same object is returned, with pvl replaced by the Base64 file contents.
            datamessage.pvl = fileout;
            return await Task.FromResult(datamessage);
        }
    }
}
