using Microsoft.Extensions.Logging;
using Service.common.Utils;
using Service.Domain.Entities.Socket;
using Service.EventWssocket.Hanlde;
using Service.Mongo.Repository;
using System.Text.Json;
using System.Threading.Tasks;

namespace Service.EventScheduler.Impl
{
    /// <summary>
    /// The job that Hangfire runs for a task: it sends the task to the agent connected for its mask.
    /// </summary>
    public class EventSchedulerRpa
    {
        private readonly AgentRpaRepository _agentRpaRepository;
        private readonly MessageHandlerRoom _messageHandlerRoom;
        private readonly ILogger<EventSchedulerRpa> _logger;

        public EventSchedulerRpa(AgentRpaRepository agentRpaRepository, MessageHandlerRoom messageHandlerRoom, ILogger<EventSchedulerRpa> logger)
        {
            _agentRpaRepository = agentRpaRepository;
            _messageHandlerRoom = messageHandlerRoom;
            _logger = logger;
        }

        /// <summary>
        /// Sends the task as "pSh" to its agent, or counts one more attempt when none is connected;
        /// either way one history line is written.
        /// </summary>
        public async Task RunLabelClient(string taskId, bool retry)
        {
            var task = await _agentRpaRepository.GetSchedulerById(taskId);
            if (task == null)
            {
                _logger.LogError("Tarea no encontrada " + taskId);
                return;
            }
            var agent = await _agentRpaRepository.GetAgentConectByMask(task.mask);
            if (agent != null)
            {
                Scheduler taskDes = new Scheduler();
                ObjetUtils.PropertyCopier<Mongo.Model.SchedulerRpa, Scheduler>.Copy(task, taskDes);
                taskDes.id = taskId;
                await _messageHandlerRoom.SendToHubClientIdGetBin(new DataSocketMg { typ = "pSh", idConn = agent.IdConnection, mask = agent.Mask, header = JsonSerializer.Serialize(taskDes), pvl = "", Prt = "0", socketId = "" });
                await _agentRpaRepository.AddSchedulerHistory(task, "Tarea enviada al agente " + agent.Mask);
                _logger.LogInformation("Tarea enviada " + taskId + " al agente " + agent.Mask);
            }
            else
            {
                task.intentos++;
                await _agentRpaRepository.SetSchedulerRpa(task);
                await _agentRpaRepository.AddSchedulerHistory(task, "Sin agente conectado");
                _logger.LogInformation("Sin agente conectado para la tarea " + taskId);
            }
        }
    }
}
