using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Service.BusinessEvent.Impl;
using Service.Domain.Entities.Socket;
using Service.EventWssocket.Hanlde;
using Service.Mongo.Model;
using Service.Mongo.Repository;
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace Service.EventWssocket.SockHub
{
    /// <summary>
    /// Hub that the agents call. Its messages are passed on to the board's /ws clients.
    /// </summary>
    public class ServerAgentRpaHub : Hub
    {
        private readonly AgentRpaRepository _agentRpaRepository;
        private readonly MessageHandlerRoom _messageHandlerRoom;
        private readonly IBusinessEventRpa _businessEventRpa;
        private readonly ILogger<ServerAgentRpaHub> _logger;

        public ServerAgentRpaHub(AgentRpaRepository agentRpaRepository, MessageHandlerRoom messageHandlerRoom, IBusinessEventRpa businessEventRpa, ILogger<ServerAgentRpaHub> logger)
        {
            _agentRpaRepository = agentRpaRepository;
            _messageHandlerRoom = messageHandlerRoom;
            _businessEventRpa = businessEventRpa;
            _logger = logger;
        }

        /// <summary>
        /// The agent's typ is stored as its initial Status.
        /// </summary>
        public async Task OnRegisterClient(string message)
        {
            try
            {
                var datamessage = JsonSerializer.Deserialize<DataSocketMg>(message);
                await _agentRpaRepository.AddAgent(new AgentRpa { Mask = datamessage.mask, IdConnection = datamessage.idConn, IpHost = datamessage.iphost, Host = datamessage.host, Status = datamessage.typ });
                _logger.LogInformation("Agente registrado " + datamessage.mask);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
            }
        }

        public async Task OnMessageCli(string message)
        {
            try
            {
                var datamessage = JsonSerializer.Deserialize<DataSocketMg>(message);
                // pCn and pNc update the status by iphost. Every other typ is recorded as an
                // operation stamped with local time.
                if (datamessage.typ == "pCn" || datamessage.typ == "pNc")
                    await _agentRpaRepository.UpdateStatusAgent(new AgentRpa { IpHost = datamessage.iphost, Status = datamessage.typ });
                else
                    await _agentRpaRepository.AddOperation(new EventRpa { Mask = datamessage.mask, Lbl = datamessage.header, Tpy = datamessage.typ, DateAut = DateTime.Now });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
            }
            // The raw message is forwarded even when parsing or storing failed above.
            await _messageHandlerRoom.SendMessageToAllAsync(message);
        }

        public async Task OnMessageQueue(string message)
        {
            try
            {
                var datamessage = JsonSerializer.Deserialize<DataSocketMg>(message);
                await _businessEventRpa.EventPublishedAsync(datamessage.pvl, datamessage.header);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
            }
        }

        /// <summary>
        /// The reply goes only to the calling agent, with pvl replaced by the consumed event for
        /// header.
        /// </summary>
        public async Task OnMessageDeque(string message)
        {
            var caller = Context.ConnectionId;
            try
            {
                var datamessage = JsonSerializer.Deserialize<DataSocketMg>(message);
                datamessage.pvl = await _businessEventRpa.GetConsumeCustomEvent(datamessage.header);
                await Clients.Client(caller).SendAsync("OnMessageServ", JsonSerializer.Serialize(datamessage));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
            }
        }

        /// <summary>
        /// The image itself is not forwarded. Only the message text reaches the /ws clients.
        /// </summary>
        public async Task BinaryMessage(ImageMessage imageMessage, string message)
        {
            await _messageHandlerRoom.SendMessageToAllAsync(message);
            imageMessage?.Dispose();
        }
    }

    /// <summary>
    /// Hub of the board; it has no methods of its own.
    /// </summary>
    public class ServerBoardRpaHub : Hub
    {
    }
}
