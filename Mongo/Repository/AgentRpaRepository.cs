/*
 * Gathers MongoDB access for RPA agents, monthly operation tallies, schedulers, scheduler history
 * and business events in one class built from seven injected repositories and a logger. Business
 * events enter as NEW and leave that state in one of three ways: a claim, which atomically flips
 * them to NOTIFY; a cancelation; or an explicit status update. Each AddOperation stores the event
 * and folds it into a per-label, per-month tally, which is created on first use. Agents are
 * inserted or overwritten by mask, and their status is refreshed by IP host.
 */
using Microsoft.Extensions.Logging;
using MongoDB.Driver;
using Service.Mongo.Model;
using System;
using System.Threading.Tasks;

namespace Service.Mongo.Repository
{
  public class AgentRpaRepository
  {
    #region Constructor

    readonly IMongoRepository<AgentRpa> _agentRepository;
    readonly IMongoRepository<OperationRpa> _operationRpa;
    IMongoRepository<SchedulerRpa> _scheduleRpa;
    IMongoRepository<SchedulerHistory> _scheduleHistory;
    IMongoRepository<EventRpa> _eventRepository;
    IMongoRepository<EventBusiness> _businessRepository;
    ILogger<AgentRpaRepository> _logger;

    public AgentRpaRepository(IMongoRepository<EventBusiness> businessRepository, IMongoRepository<EventRpa> eventRepository, IMongoRepository<AgentRpa> agentRepository, IMongoRepository<OperationRpa> operationRpa, ILogger<AgentRpaRepository> logger, IMongoRepository<SchedulerHistory> scheduleHistory, IMongoRepository<SchedulerRpa> scheduleRpa)
    {
      _agentRepository = agentRepository;
      _operationRpa = operationRpa;
      _logger = logger;
      _eventRepository = eventRepository;
      _businessRepository = businessRepository;
      _scheduleHistory = scheduleHistory;
      _scheduleRpa = scheduleRpa;
    }
    #endregion

    #region EventBusines

    public async Task<EventBusiness> AddEventBusines(string label, string message, string idoperation, string content)
    {
      // IdUser is fixed at 0, and starting at NEW is what lets GetEvenBusines and
      // GetEvenBusinesBylabel claim the event later.
      var eve = new EventBusiness { IdOperation = idoperation, IdUser = 0, Data = message, Label = label, Content=content, Status = StatusBussines.NEW };
      await _businessRepository.InsertOneAsync(eve);
      return eve;
    }
    #endregion

    #region Scheduler History

    /// <summary>
    /// A null scheduler writes nothing, so a lookup in the string overload that yields null ends
    /// quietly.
    /// </summary>
    public  async Task AddSchedulerHistory(SchedulerRpa scheduler, string novelty)
    {
      if (scheduler != null)
      {
        // Copies mask, type, file and expression as they are now, so later edits to the scheduler
        // leave this history row unchanged; dateHour uses local server time.
        var h = new SchedulerHistory
        {
          idScheduler = scheduler.Id.ToString(),
          mask = scheduler.mask,
          novelty = novelty,
          typeEj = scheduler.typeEj,
          file = scheduler.file,
          expr = scheduler.expr,
          dateHour = DateTime.Now
        };
        await _scheduleHistory.InsertOneAsync(h);
      }
    }

    public async Task AddSchedulerHistory(string taskId, string novelty)
    {

      // Lookup and insert errors are logged by message only and then swallowed, so the caller
      // cannot tell whether a history row was written.
      try
      {
        var tasks = await GetSchedulerById(taskId);
        await AddSchedulerHistory(tasks, novelty);
      }
      catch (Exception ex)
      {
        _logger.LogError(ex.Message);
      }
    }
    #endregion

    #region Scheduler 

    public async Task<SchedulerRpa> GetSchedulerById(string schedulerId)
    {
      return await _scheduleRpa.FindByIdAsync(schedulerId);
    }

    public async Task SetSchedulerRpa(SchedulerRpa schedulerRpa)
    {
      await _scheduleRpa.CreateReplaceOneAsync(schedulerRpa);
    }

    #endregion
    #region AgentRpa
    public async Task<AgentRpa> GetAgentConectByMask(string mask)
    {
      // Matches only agents whose Status is the literal "pCn"; an agent stored under the same mask
      // with any other status is not returned.
      return await _agentRepository.FindOneAsync(filter =>
          filter.Mask == mask
          && filter.Status == "pCn"
      );
    }
    #endregion

    #region EventBusiness

    /// <summary>
    /// Takes the first NEW event with this label and switches it to NOTIFY in one atomic step, so
    /// the next call, even a concurrent one, gets a different one. Returns an empty string when
    /// none is left.
    /// </summary>
    public async Task<string> GetEvenBusines(string label)
    {
      var resp = string.Empty;
      var message = await _businessRepository.FindOneAndUpdateAsync(filter =>
          filter.Label == label
          && filter.Status == StatusBussines.NEW
      , Builders<EventBusiness>.Update.Set(filter => filter.Status, StatusBussines.NOTIFY));
      // The method returns an empty string in two cases that callers cannot tell apart: no NEW
      // event exists for the label, or the claimed event's Data is empty.
      if (message != null)
      {
        resp = message.Data;
      }
      return resp;
    }

    /// <summary>
    /// Makes the same NEW-to-NOTIFY claim as GetEvenBusines, but returns the whole event, so
    /// callers also see its Id and Content.
    /// </summary>
    public async Task<EventBusiness> GetEvenBusinesBylabel(string label)
    {
      return await _businessRepository.FindOneAndUpdateAsync(filter =>
          filter.Label == label
          && filter.Status == StatusBussines.NEW
      , Builders<EventBusiness>.Update.Set(filter => filter.Status, StatusBussines.NOTIFY));
    }

    /// <summary>
    /// A plain read by id that leaves the status untouched, unlike the label-based claims.
    /// </summary>
    public async Task<EventBusiness> GetEvenBusinesByid(string id)
    {
      return await _businessRepository.FindByIdAsync(id);

    }

    public async Task<object> GetEvenBusinesByLabel(string label, StatusBussines content, int page)
    {
      // Page size is fixed at 50, AggregateByPage decides page numbering and the TotalPages count,
      // and callers receive an anonymous object with TotalPages and Records.
      var (totalPages, readOnlyList) = await _businessRepository.AggregateByPage(filter =>
          filter.Label == label
          && filter.Status == content
      , null, page, 50);
      return new { TotalPages = totalPages, Records = readOnlyList };
    }

    public async Task<object> GetEvenBusinesByOperation(string operation, StatusBussines content, int page)
    {
      // Same paging as GetEvenBusinesByLabel, filtered by operation id instead of label.
      var (totalPages, readOnlyList) = await _businessRepository.AggregateByPage(filter =>
          filter.IdOperation == operation
          && filter.Status == content
      , null, page, 50);
      return new { TotalPages = totalPages, Records = readOnlyList };
    }

    public async Task<EventBusiness> CancelEvenBusinesByid(string id, string content)
    {
      var message = await _businessRepository.FindByIdAsync(id);
      if (message != null)
      {
        // Only NEW events can be canceled; a claimed or already canceled event comes back
        // unchanged and the content is dropped, so callers compare Status to see what happened.
        if (message.Status == StatusBussines.NEW)
        {
          message.Status = StatusBussines.CANCELED;
          message.Content = content;
          await _businessRepository.ReplaceOneAsync(message);
        }

      }
      return message;
    }

    public async Task<EventBusiness> UpdateStatusEvenBusines(string id, string statusin)
    {
      var message = await _businessRepository.FindByIdAsync(id);
      if (message != null)
      {
        // Parsing ignores case, so "notify" sets NOTIFY, and an unknown name throws before
        // anything is saved. No transition rule applies, so any event can be moved to any status,
        // including back to NEW.
        var status = System.Enum.Parse<StatusBussines>(statusin, true);
        message.Status = status;
        await _businessRepository.ReplaceOneAsync(message);
        _logger.LogInformation("Job Actualizado " + id + " [" + statusin + "]");
      }
      return message;
    }
    #endregion

    #region Operation
    /// <summary>
    /// The event is stored first, then turned into a one-event delta for the current local year and
    /// month.
    /// </summary>
    public async Task AddOperation(EventRpa eventRpa)
    {
      await _eventRepository.InsertOneAsync(eventRpa);
      var oper = new OperationRpa();
      var now = DateTime.Now;
      oper.Etiqueta = eventRpa.Lbl;
      oper.Anio = now.Year;
      oper.Mes = now.Month;
      oper.Errores = 0;
      oper.Eventos = 0;
      // A "pFe" event adds 1 to Continuidad and any other type adds 1 to Operaciones, while the
      // Errores and Eventos deltas stay 0. For example, a "pFe" event on a month holding
      // Operaciones 3 and Continuidad 2 leaves 3 and 3.
      oper.Operaciones = eventRpa.Tpy == "pFe" ? 0 : 1;
      oper.Continuidad = eventRpa.Tpy == "pFe" ? 1 : 0;
      await UpdateOperation(oper);
    }

    /// <summary>
    /// A failed lookup is logged and treated as a missing tally, so the delta is inserted as a new
    /// tally row.
    /// </summary>
    private async Task UpdateOperation(OperationRpa operationRpa)
    {
      OperationRpa operation = null;
      try
      {
        operation = await _operationRpa.FindOneAsync(filter =>
         filter.Etiqueta == operationRpa.Etiqueta
         && filter.Anio == operationRpa.Anio
         && filter.Mes == operationRpa.Mes);
      }
      catch (Exception ex)
      {
        _logger.LogError(ex.Message);
      }

      if (operation == null)
      {
        await _operationRpa.InsertOneAsync(operationRpa);
      }
      else
      {
        // Adds the delta to the stored counts and replaces the whole document.
        operation.Continuidad += operationRpa.Continuidad;
        operation.Errores += operationRpa.Errores;
        operation.Eventos += operationRpa.Eventos;
        operation.Operaciones += operationRpa.Operaciones;

        await _operationRpa.ReplaceOneAsync(operation);
      }
      // The delta object is disposed in both branches, including when it was itself the inserted
      // document.
      operationRpa?.Dispose();
    }
    #endregion

    #region Agent
    public async Task UpdateStatusAgent(AgentRpa agentRpa)
    {
      // Matches by IpHost, not by mask; when no agent has that IP nothing is saved, but agentRpa
      // is still disposed.
      var agent = await _agentRepository.FindOneAsync(filter => filter.IpHost == agentRpa.IpHost);
      if (agent != null)
      {
        agent.Status = agentRpa.Status;
        await _agentRepository.ReplaceOneAsync(agent);
      }

      agentRpa?.Dispose();
    }

    public async Task AddAgent(AgentRpa agentRpa)
    {
      AgentRpa agent = null;
      try
      {
        // As in UpdateOperation, a failed lookup counts as not found and leads to an insert.
        agent = await _agentRepository.FindOneAsync(filter => filter.Mask == agentRpa.Mask);
      }
      catch (Exception ex)
      {
        _logger.LogError(ex.Message);
      }


      if (agent == null)
        await _agentRepository.InsertOneAsync(agentRpa);
      else
      {
        // The stored agent keeps its Id and Mask; only connection id, IP, host name and status are
        // overwritten.
        agent.IdConnection = agentRpa.IdConnection;
        agent.IpHost = agentRpa.IpHost;
        agent.Host = agentRpa.Host;
        agent.Status = agentRpa.Status;
        await _agentRepository.ReplaceOneAsync(agent);
      }
      agentRpa?.Dispose();
    }

    #endregion
  }
}
