/*
 * Stores scheduled tasks in MongoDB, registers them with Hangfire and sends them back to clients
 * as DataSocketMg messages. PostAsync reads a Scheduler from the header JSON and builds a cron
 * expression from typeEj, dateHour and value. It then writes any Base64 payload into
 * TempFileOutSh, saves the record and replaces its Hangfire job. The other endpoints read the same
 * repositories to run a stored task now, return one task with its file, list tasks by mask or page
 * run history. Both file paths go through ResolveInFolder.
 */
using Hangfire;
using MongoDB.Driver.Linq;
using Service.Domain.Entities.Socket;
using Service.EventScheduler.Impl;
using Service.Mongo.Settings;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using MongoDB.Bson;
using Service.common.Utils;
using Service.Domain;
using Service.Mongo.Repository;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Service.Mongo.Model;
using MongoDB.Driver;

namespace Service.SmartSrvWeb.Controllers
{

    
    /// <summary>
    /// Controlador de programación de tareas
    /// </summary>
    /// <param name="backgroundJobs"></param>
    /// <param name="eventSchedulerRpa"></param>
    /// <param name="scheduleRpa"></param>
    /// <param name="scheduleHistory"></param>
    /// <param name="logger"></param>
    /// <param name="recurringJobs"></param>

    [Route("api/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class SchedulerController : ControllerBase
    {
        private IMongoRepository<SchedulerRpa> _scheduleRpa;
        private IMongoRepository<SchedulerHistory> _scheduleHistory;
        private readonly ILogger<SchedulerController> _logger;
        private EventSchedulerRpa _eventSchedulerRpa;
        private readonly IRecurringJobManager _recurringJobs;
        private readonly IBackgroundJobClient _backgroundJobs;
        /// <summary>
        /// GetDirectoryName on a base directory ending in a separator returns that directory
        /// without the separator, so TempFileOutSh sits directly inside the application folder.
        /// </summary>
        private string folderDest = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="eventSchedulerRpa"></param>
        /// <param name="scheduleRpa"></param>
        /// <param name="scheduleHistory"></param>
        /// <param name="logger"></param>
        public SchedulerController([NotNull] IBackgroundJobClient backgroundJobs, EventSchedulerRpa eventSchedulerRpa, IMongoRepository<SchedulerRpa> scheduleRpa, IMongoRepository<SchedulerHistory> scheduleHistory, ILogger<SchedulerController> logger, [NotNull] IRecurringJobManager recurringJobs)
        {
            _backgroundJobs = backgroundJobs;
            _eventSchedulerRpa = eventSchedulerRpa;
            _scheduleRpa = scheduleRpa;
            _logger = logger;
            _recurringJobs = recurringJobs ?? throw new ArgumentNullException(nameof(recurringJobs));
            _scheduleHistory = scheduleHistory;
        }

        /// <summary>
        /// Returns the record id string on success; any failure is logged and still answered with
        /// 200 and "{}", so callers must check the body, not the status.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> PostAsync([FromBody] DataSocketMg datamessage)
        {
            string expresion = String.Empty;
            try
            {

                Scheduler scheduler = JsonSerializer.Deserialize<Scheduler>(datamessage.header);
                SchedulerRpa schedulerRpa = new SchedulerRpa();
                ObjetUtils.PropertyCopier<Scheduler, SchedulerRpa>.Copy(scheduler, schedulerRpa);
                // A non-empty id must be a valid ObjectId string, otherwise the constructor throws
                // and the outer catch answers "{}" before anything is saved.
                if (!string.IsNullOrEmpty(scheduler.id)) schedulerRpa.Id = new ObjectId(scheduler.id);
                // Parsed with the server culture; an unparsable dateHour throws here, before the
                // file, record or job is touched.
                DateTime dateTime = DateTime.Parse(schedulerRpa.dateHour);
                try
                {
                    switch (schedulerRpa.typeEj)
                    {
                        case "1"://---mins;
                            schedulerRpa.expr = string.Format("*/{0} * * * *", schedulerRpa.value);
                            break;
                        case "2"://--hours
                            schedulerRpa.expr = string.Format("{0} */{1} * * *", dateTime.Minute.ToString(), schedulerRpa.value);
                            break;
                        case "3"://--diario
                            schedulerRpa.expr = string.Format("{0} {1} */1 * *", dateTime.Minute.ToString(), dateTime.Hour.ToString());
                            break;
                        case "4"://--week
                            schedulerRpa.expr = string.Format("{0} {1} * * {2}", dateTime.Minute.ToString(), dateTime.Hour.ToString(), schedulerRpa.value);
                            break;
                        case "5"://--month
                            schedulerRpa.expr = string.Format("{0} {1} {2} {3} *", dateTime.Minute.ToString(), dateTime.Hour.ToString(), dateTime.Day.ToString(), schedulerRpa.value);
                            break;
                        // For these codes, and for "0" or any unlisted code, the switch leaves
                        // expr as it was.
                        case "6":
                            break;
                        case "7":
                            break;
                    }

                }
                catch (Exception ex)
                {
                    // The request carries on after this and saves the task with whatever expr it
                    // already had.
                    _logger.LogError(ex.Message + " : " + schedulerRpa.expr);
                }

                // pvl carries the task file as Base64. A scheduler.file that resolves outside
                // TempFileOutSh throws, and the outer catch answers before the record is saved.
                if (datamessage.pvl != "")
                {
                     string targetFile = ResolveInFolder(Path.Combine(folderDest, "TempFileOutSh"), scheduler.file) ?? throw new ArgumentException("Invalid file name: " + scheduler.file);
                     await FileUtils.Base64ToFile(datamessage.pvl, targetFile);
                }

                // Saved only once its file is written, so a failed write leaves the stored task and
                // its job as they were. Retry counter restarts at zero on every save.
                schedulerRpa.intentos = 0;
                await _scheduleRpa.CreateReplaceOneAsync(schedulerRpa);
                
                expresion = schedulerRpa.expr;
                // Removing first means a task whose enable is not 1 ends with no recurring job,
                // and an enabled one is re-registered with its new expression.
                _recurringJobs.RemoveIfExists(schedulerRpa.Id.ToString());
                if (schedulerRpa.enable == 1)
                {
                    // typeEj "0" is a one-off run at dateHour. If that time has passed, control
                    // falls to the recurring branch, which registers nothing unless expr is
                    // non-empty.
                    if (schedulerRpa.typeEj == "0" && dateTime > DateTime.Now)  //unico
                    {
                        // Hangfire stores the call as an expression, so the job later runs
                        // RunLabelClient on an EventSchedulerRpa obtained at run time, with the id
                        // string as its argument.
                        _backgroundJobs.Schedule(() => _eventSchedulerRpa.RunLabelClient(schedulerRpa.Id.ToString(), false), dateTime);
                    }
                    else
                    {
                        // The recurring job is keyed by the record id, so RemoveIfExists finds it
                        // on the next save. The cron is read in the server's local time zone.
                        if (schedulerRpa.expr != "") _recurringJobs.AddOrUpdate(schedulerRpa.Id.ToString(), () => _eventSchedulerRpa.RunLabelClient(schedulerRpa.Id.ToString(), false), schedulerRpa.expr, TimeZoneInfo.Local); //*/5 * * * * -->each 5 min --> * 2 4 4 * -->minutes:-2 hours:4  day-namth:4 -->2%59 4%23 1%7(lun) 
                    }

                }

                return await Task.FromResult(Ok(schedulerRpa.Id.ToString()));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message + " : " + expresion);
                return await Task.FromResult(Ok("{}"));
            }
        }


        /// <summary>
        /// ejecuta scheduler por id
        /// </summary>
        /// <param name="datamessage">python task</param>
        /// <returns>ddata socket</returns>
        [HttpPost]
        [Route("StartIdtaskshedulet")]
        public async Task<DataSocketMg> PostStartGetIdData([FromBody] DataSocketMg datamessage)
        {
            SchedulerRpa? tasks = null;
            // A lookup error is logged and handled like a missing task; pvl carries the record id.
            try
            {
                tasks = await _scheduleRpa.FindByIdAsync(datamessage.pvl); //search python task;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
            }

            if (tasks != null)
            {
                // Scheduling at DateTime.Now lets Hangfire run the task as soon as a worker takes
                // it. The returned job id goes back in both header and pvl.
                string resp = _backgroundJobs.Schedule(() => _eventSchedulerRpa.RunLabelClient(tasks.Id.ToString(), false), DateTime.Now);

                return await Task.FromResult(new DataSocketMg { header = resp, pvl = resp });

            }

            // On a miss, header is "faild" and the requested id is echoed in pvl.
            return await Task.FromResult(new DataSocketMg { header = "faild", pvl = datamessage.pvl });
        }


        /// <summary>
        /// consulta scheduler por id
        /// </summary>
        /// <param name="datamessage">python task</param>
        /// <returns>ddata socket</returns>
        [HttpPost]
        [Route("GetIddata")]
        public async Task<DataSocketMg> PostGetIdData([FromBody] DataSocketMg datamessage)
        {
            SchedulerRpa? tasks = null;
            try
            {
                tasks = await _scheduleRpa.FindByIdAsync(datamessage.pvl); //search python task;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
            }

            if (tasks != null)
            {
                string FilefolderDest = Path.Combine(folderDest, "TempFileOutSh");

                Scheduler taskDes = new Scheduler();
                // Copying back into Scheduler with id as a string gives the client the same shape
                // that PostAsync accepts in its header.
                ObjetUtils.PropertyCopier<SchedulerRpa, Scheduler>.Copy(tasks, taskDes);
                taskDes.id = tasks.Id.ToString();
                // A stored name that resolves outside the folder, or a file that does not exist,
                // yields an empty pvl rather than an error.
                string? taskFilePath = ResolveInFolder(FilefolderDest, tasks.file);
                DataSocketMg objscheduler = new DataSocketMg
                {
                    mask = datamessage.mask,
                    pvl = taskFilePath != null && System.IO.File.Exists(taskFilePath) ? Convert.ToBase64String(System.IO.File.ReadAllBytes(taskFilePath)) : "",
                    header = JsonSerializer.Serialize(taskDes)
                };
                return await Task.FromResult(objscheduler);

            }

            return await Task.FromResult(new DataSocketMg());
        }


        /// <summary>
        /// consulta scheduler
        /// </summary>
        /// <param name="datamessage">python task</param>
        /// <returns>ddata socket</returns>
        [HttpPost]
        [Route("Getdata")]
        public async Task<List<DataSocketMg>> PostGetData([FromBody] DataSocketMg datamessage)
        {
            IEnumerable<SchedulerRpa>? tasks = null;
            try
            {
                // An empty mask lists every task whose mask is not the empty string; otherwise
                // only tasks with exactly that mask are listed.
                if (!String.IsNullOrEmpty(datamessage.mask))
                    tasks = _scheduleRpa.FilterBy(filter => filter.mask == datamessage.mask); //search python task;
                else
                    tasks = _scheduleRpa.FilterBy(filter => filter.mask != "");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
            }

            if (tasks != null)
            {


                // Each message echoes the request mask and has an empty pvl, so listing never
                // reads task files. The header carries the task's own fields, including its own
                // mask.
                var listscheduler = tasks.Select(a => new DataSocketMg
                {
                    mask = datamessage.mask,
                    pvl = "",
                    header = JsonSerializer.Serialize(new Scheduler
                    {
                        id = a.Id.ToString(),
                        labelDes = a.labelDes,
                        mask = a.mask,
                        dervice = a.dervice,
                        param = a.param,
                        file = a.file,
                        func = a.func,
                        typeEj = a.typeEj,
                        expr = a.expr,
                        rept = a.rept,
                        enable = a.enable,
                        dateHour = a.dateHour,
                        value = a.value,
                        intentos = a.intentos,
                        timerepeat = a.timerepeat
                    })
                }).ToList();

                return await Task.FromResult(listscheduler);

            }

            return await Task.FromResult(new List<DataSocketMg>());
        }


        /// <summary>
        /// consulta history de task
        /// </summary>
        /// <param name="datamessage">python task</param>
        /// <returns>object</returns>
        [HttpPost]
        [Route("GetHistorryByTask")]
        public async Task<object> PostGetHistoryByTask([FromBody] DataSocketMg datamessage)
        {

            try
            {
                // pvl is the page number and defaults to 1. A non-numeric value makes int.Parse
                // throw, and the catch returns count 0 with an empty list.
                int page = 1;
                if (!string.IsNullOrEmpty(datamessage.pvl))
                {
                    page = int.Parse(datamessage.pvl);
                }

                // mask is matched against idScheduler, so it selects one task's history. Without
                // it, all entries with a non-empty idScheduler are paged, 20 per page.
                if (!string.IsNullOrEmpty(datamessage.mask))
                {
                    var taskHistory = await _scheduleHistory.AggregateByPage(filter => filter.idScheduler == datamessage.mask, pageNumber: page, pageSize: 20); //search python task;
                    return new
                    {
                        count = taskHistory.Item1,
                        items = taskHistory.Item2
                    };
                }
                else
                {
                    var taskHistory = await _scheduleHistory.AggregateByPage(filter => filter.idScheduler != "", pageNumber: page, pageSize: 20); //search python task;
                    return new
                    {
                        count = taskHistory.Item1,
                        items = taskHistory.Item2
                    };

                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
                return new
                {
                    count = 0,
                    items = new List<SchedulerHistory>()
                };
            }
        }

        /// <summary>
        /// Returns the full path of fileName inside baseFolder, or null when it resolves elsewhere.
        /// For example, "../x.py" climbs out and gives null. A rooted name replaces the base in
        /// Path.Combine and also gives null. An empty name resolves to the folder itself, which
        /// lacks the trailing separator, so it gives null too.
        /// </summary>
        private static string? ResolveInFolder(string baseFolder, string fileName)
        {
            string root = Path.GetFullPath(baseFolder);
            // The trailing separator stops a sibling folder whose name merely starts with the same
            // text, such as TempFileOutShX, from passing the prefix test.
            string prefix = root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, fileName));
            return full.StartsWith(prefix, StringComparison.Ordinal) ? full : null;
        }

     

    }
}
