/*
 * Records and queries business events of RPA agents through AgentRpaRepository. Each action takes
 * a DataEventRpa body whose fields are reused per endpoint: label for the tag, pvl for an id or
 * page, content for a status or cancellation text, and idoperation for the operation. Required
 * fields are checked before the try block, so a missing one throws ArgumentException out of the
 * action instead of returning 400. Repository or parsing failures inside the try are logged by
 * message only and answered with an empty BadRequest.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Service.Domain.Entities.Socket;
using Service.Mongo.Model;
using Service.Mongo.Repository;
using System;
using System.Threading.Tasks;

namespace Service.SmartSrvWeb.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class EventController : ControllerBase
    {
        private AgentRpaRepository _agentRpaRepository;
        private ILogger<EventController> _logger;

        public EventController(AgentRpaRepository agentRpaRepository, ILogger<EventController> logger)
        {

            _agentRpaRepository = agentRpaRepository;
            _logger = logger;
        }
        [HttpPost()]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(EventBusiness))]
        [Route("addevent")]
        public async Task<IActionResult> AddBussinesEvent([FromBody] DataEventRpa datamessage)
        {
            // label and pvl are both required; idoperation and content are passed on even when
            // empty.
            if (string.IsNullOrEmpty(datamessage.label))
                throw new ArgumentException("Tag header is invalid");
            if (string.IsNullOrEmpty(datamessage.pvl))
                throw new ArgumentException("Tag pvl is invalid");
            try
            {

                // Labels are stored with the "SigRpa.MCI." prefix, so label "Pay" becomes
                // "SigRpa.MCI.Pay". The by-label query adds the same prefix, so callers send the
                // bare label.
                var events = await _agentRpaRepository.AddEventBusines("SigRpa.MCI." + datamessage.label, datamessage.pvl, datamessage.idoperation, datamessage.content);
                return await Task.FromResult(Ok(events));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
            }
            return BadRequest();
        }


        [HttpPost()]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(EventBusiness))]
        [Route("getevent")]
        public async Task<IActionResult> GetBussinesEvent([FromBody] DataEventRpa datamessage)
        {
            if (string.IsNullOrEmpty(datamessage.pvl))
                throw new ArgumentException("Tag pvl is invalid");
            try
            {
                // pvl holds the event id here, not a page number.
                var eventbs = await _agentRpaRepository.GetEvenBusinesByid(datamessage.pvl);

                return await Task.FromResult(Ok(eventbs));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
            }
            return BadRequest();
        }

        [HttpPost()]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(System.Collections.Generic.List<EventBusiness>))]
        [Route("geteventbylabel")]
        public async Task<IActionResult> GetBussinesEventByLabel([FromBody] DataEventRpa datamessage)
        {
            if (string.IsNullOrEmpty(datamessage.label))
                throw new ArgumentException("Tag label is invalid");
            if (string.IsNullOrEmpty(datamessage.content))
                throw new ArgumentException("Tag label is content");
            // Page defaults to 1. A non-numeric pvl throws inside the try and becomes a 400.
            var page = 1;

            try
            {
                if (!string.IsNullOrEmpty(datamessage.pvl))
                    page = int.Parse(datamessage.pvl);
                // content is matched against StatusBussines member names in any casing, and
                // Enum.Parse also accepts numeric text. An unknown name throws ArgumentException,
                // which is caught below as a 400.
                StatusBussines status = Enum.Parse<StatusBussines>(datamessage.content, true);
                var eventbs = await _agentRpaRepository.GetEvenBusinesByLabel("SigRpa.MCI." + datamessage.label, status, page);

                return await Task.FromResult(Ok(eventbs));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
            }
            return BadRequest();
        }
        [HttpPost()]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(System.Collections.Generic.List<EventBusiness>))]
        [Route("geteventbyoperation")]
        public async Task<IActionResult> GetBussinesEventByOperation([FromBody] DataEventRpa datamessage)
        {
            if (string.IsNullOrEmpty(datamessage.idoperation))
                throw new ArgumentException("Tag idoperation is invalid");
            if (string.IsNullOrEmpty(datamessage.content))
                throw new ArgumentException("Tag label is content");
            // Uses the same paging and status parsing as the by-label query, but idoperation is
            // passed without a prefix.
            var page = 1;

            try
            {
                if (!string.IsNullOrEmpty(datamessage.pvl))
                    page = int.Parse(datamessage.pvl);
                StatusBussines status = Enum.Parse<StatusBussines>(datamessage.content, true);
                var eventbs = await _agentRpaRepository.GetEvenBusinesByOperation(datamessage.idoperation, status, page);

                return await Task.FromResult(Ok(eventbs));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
            }
            return BadRequest();
        }


        [HttpPost()]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(EventBusiness))]
        [Route("cancelevent")]
        public async Task<IActionResult> CancelBussinesEvent([FromBody] DataEventRpa datamessage)
        {
            if (string.IsNullOrEmpty(datamessage.pvl))
                throw new ArgumentException("Tag pvl is invalid");
            if (string.IsNullOrEmpty(datamessage.content))
                throw new ArgumentException("Tag content is invalid");
            try
            {
                // pvl is the event id, and content is forwarded unchanged as the cancel call's
                // second argument; both are required.
                var eventbs = await _agentRpaRepository.CancelEvenBusinesByid(datamessage.pvl, datamessage.content);
                return await Task.FromResult(Ok(eventbs));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
            }
            return BadRequest();
        }
    }
}
