using Hangfire;
using Hangfire.Storage;
using Microsoft.AspNetCore.SignalR.Client;
using Service.Domain.Entities.Socket;
using Service.EventScheduler.Impl;
using Service.Mongo.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace Backend.Tests
{
    [Collection("roles")]
    public class SchedulerTests
    {
        private readonly RolesFixture _roles;
        public SchedulerTests(RolesFixture roles) { _roles = roles; }

        private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 10);

        private static string TaskJson(string mask, string typeEj, string file, string dateHour = "2030-01-04 10:15:00", int value = 3) =>
            JsonSerializer.Serialize(new Scheduler { labelDes = "t", mask = mask, dervice = "d", param = "p1", file = file, func = "F9", typeEj = typeEj, expr = "", enable = 1, dateHour = dateHour, value = value, intentos = 3 });

        private Task<string> PostTask(string header, string pvl = "") => _roles.Post("api/Scheduler", new { header, pvl });

        private async Task<Scheduler> GetTask(string id)
        {
            // GetIddata returns the task as a JSON string inside "header", so it is parsed twice.
            var body = JsonDocument.Parse(await _roles.Post("api/Scheduler/GetIddata", new { pvl = id }));
            return JsonSerializer.Deserialize<Scheduler>(body.RootElement.GetProperty("header").GetString());
        }

        private async Task<List<string>> History(string id)
        {
            // mask carries the task id on this route.
            var body = JsonDocument.Parse(await _roles.Post("api/Scheduler/GetHistorryByTask", new { mask = id, pvl = "1" }));
            return body.RootElement.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("novelty").GetString()).ToList();
        }

        /// <summary>
        /// BaseDirectory ends with a separator, so GetDirectoryName returns the base directory
        /// itself, not its parent. The server writes task files under TempFileOutSh there.
        /// </summary>
        private static string TaskFolder => Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory), "TempFileOutSh");

        private IStorageConnection Connection() => _roles.Get<JobStorage>().GetConnection();

        /// <summary>An agent on the hub: registered with the mask, then its status set by OnMessageCli.</summary>
        private async Task<HubConnection> Agent(string mask, string status, Action<string> onGetBin = null)
        {
            var hub = new HubConnectionBuilder().WithUrl(new Uri(_roles.Http.BaseAddress, "ServerAgentRpaHub")).Build();
            if (onGetBin != null) hub.On<string>("OnMessageServGetBin", onGetBin);
            await hub.StartAsync();
            var iphost = Unique("ip");
            var msg = new DataSocketMg { mask = mask, idConn = hub.ConnectionId, iphost = iphost, host = "h", typ = "pNc", header = "", pvl = "" };
            await hub.InvokeAsync("OnRegisterClient", JsonSerializer.Serialize(msg));
            msg.typ = status;
            await hub.InvokeAsync("OnMessageCli", JsonSerializer.Serialize(msg));
            return hub;
        }

        [Fact]
        public async Task PostSavesTaskWritesFileAndSchedulesOneOff()
        {
            var file = Unique("f") + ".json";
            var id = await PostTask(TaskJson(Unique("m"), "0", file), Convert.ToBase64String(Encoding.UTF8.GetBytes("flujo")));

            // 24 characters is the hex form of a MongoDB ObjectId.
            Assert.Equal(24, id.Length);
            Assert.Equal("flujo", File.ReadAllText(Path.Combine(TaskFolder, file)));
            // TaskJson sends intentos = 3, but a saved task starts with no attempts.
            Assert.Equal(0, (await GetTask(id)).intentos);
            var scheduled = _roles.Get<JobStorage>().GetMonitoringApi().ScheduledJobs(0, int.MaxValue);
            // typeEj "0" is a one-off: a scheduled RunLabelClient job with the task id as its
            // first argument, and no recurring job under that id.
            Assert.Contains(scheduled, j => j.Value.Job.Method.Name == "RunLabelClient" && (string)j.Value.Job.Args[0] == id);
            Assert.DoesNotContain(Connection().GetRecurringJobs(), r => r.Id == id);
        }

        /// <summary>
        /// Expected expressions with the TaskJson defaults: minute 15, hour 10 and day 4 come from
        /// dateHour, and 3 comes from value. typeEj 1 and 2 repeat every 3 minutes or hours, and 4
        /// and 5 put 3 in the weekday and month fields.
        /// </summary>
        [Theory]
        [InlineData("1", "*/3 * * * *")]
        [InlineData("2", "15 */3 * * *")]
        [InlineData("3", "15 10 */1 * *")]
        [InlineData("4", "15 10 * * 3")]
        [InlineData("5", "15 10 4 3 *")]
        public async Task PostBuildsExprAndRegistersRecurringJob(string typeEj, string expr)
        {
            var id = await PostTask(TaskJson(Unique("m"), typeEj, "x.json"));

            Assert.Equal(expr, (await GetTask(id)).expr);
            Assert.Equal(expr, Connection().GetRecurringJobs().Single(r => r.Id == id).Cron);
            // Removed so the job never fires on the shared server during later tests.
            _roles.Get<IRecurringJobManager>().RemoveIfExists(id);
        }

        [Theory]
        [InlineData("../fuera5.json", "2030-01-04 10:15:00")]
        [InlineData("ok5.json", "no es fecha")]
        public async Task PostAnswersEmptyObjectOnBadFileOrDate(string file, string dateHour)
        {
            var mask = Unique("m");
            var body = await PostTask(TaskJson(mask, "1", file, dateHour), Convert.ToBase64String(Encoding.UTF8.GetBytes("x")));

            // A file name that leaves the folder, or a date that doesn't parse, answers "{}" and
            // stores no task and no file.
            Assert.Equal("{}", body);
            Assert.False(File.Exists(Path.Combine(TaskFolder, file)));
            Assert.Empty(JsonDocument.Parse(await _roles.Post("api/Scheduler/Getdata", new { mask })).RootElement.EnumerateArray());
        }

        [Fact]
        public async Task GetdataListsByMaskAndGetIddataReturnsFile()
        {
            var mask = Unique("m");
            var file = Unique("f") + ".json";
            var id1 = await PostTask(TaskJson(mask, "0", file), Convert.ToBase64String(Encoding.UTF8.GetBytes("uno")));
            var id2 = await PostTask(TaskJson(mask, "0", "x.json"));
            await PostTask(TaskJson(Unique("m"), "0", "x.json"));

            Func<string, Task<List<string>>> ids = async m => JsonDocument.Parse(await _roles.Post("api/Scheduler/Getdata", new { mask = m })).RootElement.EnumerateArray()
                .Select(e => JsonSerializer.Deserialize<Scheduler>(e.GetProperty("header").GetString()).id).ToList();
            // Getdata's order is not part of the contract. OrderBy puts id1 first because false
            // sorts before true.
            Assert.Equal(new[] { id1, id2 }, (await ids(mask)).OrderBy(i => i == id2));
            // An empty mask lists the tasks of every mask.
            Assert.Contains(id2, await ids(""));
            var one = JsonDocument.Parse(await _roles.Post("api/Scheduler/GetIddata", new { pvl = id1 })).RootElement;
            Assert.Equal("uno", Encoding.UTF8.GetString(Convert.FromBase64String(one.GetProperty("pvl").GetString())));
            Assert.Equal(file, JsonSerializer.Deserialize<Scheduler>(one.GetProperty("header").GetString()).file);
        }

        [Fact]
        public async Task StartIdtaskscheduletSendsTaskToConnectedAgent()
        {
            var mask = Unique("m");
            var id = await PostTask(TaskJson(mask, "0", "x.json"));
            var got = new TaskCompletionSource<string>();
            // Only an agent whose status is pCn counts as connected. The task reaches it on
            // OnMessageServGetBin.
            await using var hub = await Agent(mask, "pCn", m => got.TrySetResult(m));

            var start = JsonDocument.Parse(await _roles.Post("api/Scheduler/StartIdtaskshedulet", new { pvl = id })).RootElement;
            Assert.NotEqual("faild", start.GetProperty("header").GetString());
            // Bounded wait, so a message that never arrives fails the test instead of hanging it.
            var done = await Task.WhenAny(got.Task, Task.Delay(15000));
            Assert.Same(got.Task, done);

            var msg = JsonSerializer.Deserialize<DataSocketMg>(await got.Task);
            Assert.Equal("pSh", msg.typ);
            Assert.Equal(hub.ConnectionId, msg.idConn);
            // What the agent's "pSh" case reads.
            var task = JsonSerializer.Deserialize<SchedulerRpa>(msg.header);
            Assert.Equal(("x.json", "p1", "F9"), (task.file, task.param, task.func));
            Assert.Equal(new[] { "Tarea enviada al agente " + mask }, await History(id));
            // A task handed to an agent does not count as a failed attempt.
            Assert.Equal(0, (await GetTask(id)).intentos);

            // A well-formed ObjectId with no task behind it answers "faild".
            var unknown = JsonDocument.Parse(await _roles.Post("api/Scheduler/StartIdtaskshedulet", new { pvl = "0123456789abcdef01234567" })).RootElement;
            Assert.Equal("faild", unknown.GetProperty("header").GetString());
        }

        [Theory]
        [InlineData(null)]
        [InlineData("pNc")]
        public async Task RunLabelClientWithoutConnectedAgentCountsAttempt(string agentStatus)
        {
            var mask = Unique("m");
            var id = await PostTask(TaskJson(mask, "0", "x.json"));
            // null means no agent is registered for the mask; pNc means one is registered but
            // disconnected. Both are treated as no agent.
            await using var hub = agentStatus == null ? null : await Agent(mask, agentStatus);
            var job = _roles.Get<EventSchedulerRpa>();

            await job.RunLabelClient(id, false);
            await job.RunLabelClient(id, false);

            // Each run without an agent adds one attempt and one history row.
            Assert.Equal(2, (await GetTask(id)).intentos);
            Assert.Equal(new[] { "Sin agente conectado", "Sin agente conectado" }, await History(id));
        }
    }
}
