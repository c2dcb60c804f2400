/*
 * Exposes HTTP POST endpoints that read RPA events and agents from MongoDB by year and month, by
 * label or by mask. Most actions pull fields out of a raw JObject body and pass them to
 * EventsRpaRepository, returning its JToken lists unchanged. The agent list and the paged
 * mask/label search use the generic repositories directly. Nothing is kept between requests except
 * the three injected repositories.
 */
using Microsoft.AspNetCore.Mvc;
using Service.Mongo.Entities;
using Service.Mongo.Repository;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using System.Collections;
using Service.Domain.Entities.Socket;
using Service.Mongo.Model;
using EventRpa = Service.Mongo.Model.EventRpa;
using AgentRpa = Service.Mongo.Model.AgentRpa;
using SchedulerHistory = Service.Mongo.Model.SchedulerHistory;

namespace Service.SmartSrvWeb.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class AgentController:ControllerBase
    {
       

        /// <summary>
        /// Repository with the custom event queries (by year/month, label, mask); the two generic
        /// repositories below only serve plain collection reads.
        /// </summary>
        private EventsRpaRepository _eventsRpaRepository;
        private IMongoRepository<AgentRpa> _agentrpa;
        private IMongoRepository<EventRpa> _events;
        public AgentController(EventsRpaRepository eventsRpaRepository, IMongoRepository<AgentRpa> agentrpa, IMongoRepository<EventRpa> events)
        {

            _eventsRpaRepository = eventsRpaRepository;
            _agentrpa = agentrpa;
            _events = events;
        }

        // GET: api/<AgentController>
        [HttpGet]
        public IEnumerable<string> Get()
        {
            // Fixed placeholder response that reads no repository.
            return new string[] { "value1", "value2" };
        }
        [HttpPost()]
        [Route("GetEventsAnio")]
        public async Task<List<JToken>> GetEventsAnio([FromBody] JObject data)
        {
            // Both "anio" and "mes" must be present and fit a short (-32768 to 32767). A missing
            // key makes GetValue return null and ToString throw, and non-numeric text throws
            // FormatException; none of these errors is caught here.
            return await _eventsRpaRepository.GetEventsByAnioMonth(short.Parse(data.GetValue("anio").ToString()), short.Parse(data.GetValue("mes").ToString()));
        }
        [HttpPost()]
        [Route("GetEventsAll")]
        public async Task<List<JToken>> GetEventsAll([FromBody] JObject data)
        {
            return await _eventsRpaRepository.GetEventsAllByMonth(short.Parse(data.GetValue("anio").ToString()), short.Parse(data.GetValue("mes").ToString()));
        }
        [HttpPost()]
        [Route("GetAgentsAll")]
        public async Task<List<AgentRpa>> PostGetAllAgents([FromBody] JObject data)
        {
            // The body is ignored; the whole agent collection is loaded synchronously and wrapped
            // in a completed task.
            return await Task.FromResult(_agentrpa.AsQueryable().ToList());
        }
        [HttpPost()]
        [Route("GetEventAgentsBy")]
        public async Task<Object> PostGetAgentRpaByMask([FromBody]DataSocketMg datamessage)
        {
            try
            {
                // pvl carries the page number. Empty or null keeps page 1, while pvl "3" requests
                // page 3.
                int page = 1;
                if (!string.IsNullOrEmpty(datamessage.pvl))
                    page = int.Parse(datamessage.pvl);


                // A non-empty mask takes precedence; the label (header) is used as the filter only
                // when mask is empty.
                if (!string.IsNullOrEmpty(datamessage.mask))
                {
                    var (totalDevices, repositories) = await _events.AggregateByPage(filter => filter.Mask == datamessage.mask, null, page, 20);

                    return new
                    {
                        totalDevices,
                        repositories
                    };
                }
                else
                {
                    // Matches events whose Lbl equals header, with the same page and fixed 20 as
                    // the mask branch.
                    var (totalDevices, repositories) = await _events.AggregateByPage(filter => filter.Lbl == datamessage.header, null, page, 20);

                    return new
                    {
                        totalDevices,
                        repositories
                    };
                }

               

            }
            catch (Exception)
            {
                // Any failure, including a non-numeric pvl or a repository error, becomes a zero
                // total and an empty list, so an error looks the same as no matches.
                return new
                {
                    totalDevices=0,
                    repositories=new List<SchedulerHistory>()
                };
            }

        }
        [HttpPost()]
        [Route("GetAgentsByLabel")]
        public async Task<List<JToken>> GetAgentsByLabel([FromBody] JObject data)
        {
            // The "etiqueta" key must exist, otherwise ToString on the null token throws.
            return await _eventsRpaRepository.GetEventsAllByLabel(data.GetValue("etiqueta").ToString());
        }
        [HttpPost()]
        [Route("GetEventsLabelAll")]
        public async Task<List<JToken>> GetEventsLabelAll([FromBody] JObject data)
        {
            // The body is not read here or in GetEventsMaskAll; the result depends only on the
            // repository call.
            return await _eventsRpaRepository.GetEventsLabelAll();
        }
        [HttpPost()]
        [Route("GetEventsmaskAll")]
        public async Task<List<JToken>> GetEventsMaskAll([FromBody] JObject data)
        {
            return await _eventsRpaRepository.GetEventsMaskAll();
        }
        [HttpPost()]
        [Route("GetEventsAllBymask")]
        public async Task<List<JToken>> GetEventsAllBymask([FromBody] JObject data)
        {
            // Requires a "mask" key; its string form is passed unchanged to the repository.
            return await _eventsRpaRepository.GetEventsAllBymask(data.GetValue("mask").ToString());
        }
    }
}
