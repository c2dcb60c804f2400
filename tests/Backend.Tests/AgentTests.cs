using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Service.common.Utils;
using Service.Domain.Entities.Socket;
using Service.EventWssocket.Hanlde;
using Service.EventWssocket.Impl;
using Service.EventWssocket.SockHub;
using Service.Mongo.Model;
using Service.Mongo.Repository;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Backend.Tests
{
    /// <summary>The agent between the server, a runtime on the agent's /ws and a board on the server's /ws.</summary>
    [Collection("roles")]
    public class AgentTests : IAsyncLifetime
    {
        private readonly RolesFixture _roles;
        /// <summary>
        /// The agent registers under this machine's MAC address, so AgentRow finds the row of the
        /// agent these tests start.
        /// </summary>
        private static readonly string Mask = HostInfo.GetLocalMacAddress();
        private readonly List<ClientWebSocket> _sockets = new List<ClientWebSocket>();
        public AgentTests(RolesFixture roles) { _roles = roles; }

        public Task InitializeAsync() => Task.CompletedTask;

        /// <summary>A failed test leaves no runtime open for the next.</summary>
        public async Task DisposeAsync()
        {
            // Only open sockets are closed. Each close has 5 s, and its errors are ignored so one
            // stuck socket does not fail the disposal.
            foreach (var ws in _sockets.Where(w => w.State == WebSocketState.Open))
                using (var cts = new CancellationTokenSource(5000))
                    try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", cts.Token); } catch (Exception) { }
        }

        private async Task<JsonNode> AgentRow()
        {
            var rows = JsonNode.Parse(await _roles.Post("api/Agent/GetAgentsAll", new { })).AsArray();
            // Null until this machine's agent has registered.
            return rows.FirstOrDefault(r => (string)r["mask"] == Mask);
        }

        private static async Task Until(Func<Task<bool>> cond)
        {
            // Polls every 100 ms for up to 15 s.
            for (var end = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < end; await Task.Delay(100))
                if (await cond()) return;
            Assert.Fail("tiempo agotado");
        }

        /// <summary>Starts the agent once and waits until it has registered with this server.</summary>
        private async Task StartAgent()
        {
            // The agent starts once per fixture, and later tests reuse it.
            if (_roles.Agent != null) return;
            // The previous idConnection, or null without a row, is read first so the wait ends on
            // a fresh registration, not one left by an earlier run.
            var old = (string)(await AgentRow())?["idConnection"];
            await _roles.StartAgent();
            await Until(async () => (string)(await AgentRow())?["idConnection"] is string c && c != old);
        }

        private async Task<ClientWebSocket> Open(string url)
        {
            var ws = new ClientWebSocket();
            _sockets.Add(ws);
            await ws.ConnectAsync(new Uri(url.Replace("http", "ws").TrimEnd('/') + "/ws"), CancellationToken.None);
            return ws;
        }

        private static Task Send(ClientWebSocket ws, object msg) =>
            ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(msg))), WebSocketMessageType.Text, true, CancellationToken.None);

        /// <summary>Reads messages until one matches.</summary>
        private static async Task<JsonNode> Receive(ClientWebSocket ws, Func<JsonNode, bool> match)
        {
            // One 15 s limit covers every read, including the skipped messages.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
            {
                // Messages longer than 64 KiB arrive in several reads, which are joined until
                // EndOfMessage.
                var buffer = new byte[1 << 16];
                while (true)
                {
                    var text = new StringBuilder();
                    WebSocketReceiveResult r;
                    do { r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token); text.Append(Encoding.UTF8.GetString(buffer, 0, r.Count)); } while (!r.EndOfMessage);
                    var node = JsonNode.Parse(text.ToString());
                    // Messages that do not match are dropped, so a later Receive cannot see them.
                    if (match(node)) return node;
                }
            }
        }

        private static Func<JsonNode, bool> Is(string typ, string header = null) =>
            n => (string)n["typ"] == typ && (header == null || (string)n["header"] == header);

        /// <summary>A board and a runtime; the board's pCn gives the runtime's socketId and the agent's idConn.</summary>
        private async Task<(ClientWebSocket board, ClientWebSocket runtime, string socketId, string idConn)> Connect()
        {
            await StartAgent();
            var board = await Open(_roles.Server.Configuration["AppCoreSettings:UrlServerHost"]);
            // Both urls come from the server's configuration, so both roles must read the same
            // settings.
            var runtime = await Open(_roles.Server.Configuration["AppCoreSettings:UrlAgentHost"]);
            // A refresh also sends pCn with an empty socketId, so only one carrying an id is
            // taken.
            var pCn = await Receive(board, n => Is("pCn")(n) && !string.IsNullOrEmpty((string)n["socketId"]));
            return (board, runtime, (string)pCn["socketId"], (string)pCn["idConn"]);
        }

        [Fact]
        public async Task AgentRegistersUnderItsLiveConnection()
        {
            var (_, _, _, idConn) = await Connect();
            var row = await AgentRow();
            Assert.Equal(idConn, (string)row["idConnection"]);
            Assert.Equal(HostInfo.GetLocalHostAddress(), (string)row["host"]);
        }

        [Fact]
        public async Task RuntimeConnectAndDisconnectSetAgentStatus()
        {
            var (board, runtime, _, _) = await Connect();
            // The agent's row shows pCn while a runtime is connected and pNc after it closes.
            await Until(async () => (string)(await AgentRow())["status"] == "pCn");
            await runtime.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            await Receive(board, Is("pNc"));
            await Until(async () => (string)(await AgentRow())["status"] == "pNc");
        }

        [Fact]
        public async Task QueuedMessageIsDequeuedBackToTheRuntime()
        {
            var (_, runtime, socketId, _) = await Connect();
            // A unique queue name keeps runs from reading each other's messages.
            var queue = "agentq" + Guid.NewGuid().ToString("N");
            await Send(runtime, new { typ = "pMgq", header = queue, pvl = "carga", Prt = "0" });
            JsonNode answer = null;
            // pFc is repeated because the message may not be queued yet on the first ask.
            await Until(async () =>
            {
                await Send(runtime, new { typ = "pFc", header = queue, pvl = "", Prt = "0" });
                answer = await Receive(runtime, Is("pFc", queue));
                return (string)answer["pvl"] == "carga";
            });
            Assert.Equal(socketId, (string)answer["socketId"]);
        }

        /// <summary>pCr and pPn go over HTTP to api/Binary (not stored); any other typ goes to OnMessageCli (stored).</summary>
        [Theory]
        [InlineData("pCr", false)]
        [InlineData("pPn", false)]
        [InlineData("pZz", true)]
        public async Task RuntimeMessageReachesTheBoard(string typ, bool stored)
        {
            var (board, runtime, _, _) = await Connect();
            var label = "agentlbl" + Guid.NewGuid().ToString("N");
            // The payload must reach the board unchanged.
            await Send(runtime, new { typ, header = label, pvl = "aGVsbG8=", Prt = "0" });
            var seen = await Receive(board, Is(typ, label));
            Assert.Equal("aGVsbG8=", (string)seen["pvl"]);
            Assert.Equal(stored, _roles.Get<IMongoRepository<EventRpa>>().FilterBy(e => e.Lbl == label).Any());
        }

        [Theory]
        [InlineData("{\"a\":1,\"b\":[\"x\",true],\"c\":{\"d\":null}}", "{\"a\":1,\"b\":[\"x\",true],\"c\":{\"d\":null}}")]
        [InlineData("{}", "null")]
        public async Task HookVariableComesBackAsPwe(string pvl, string datos)
        {
            var (_, runtime, _, _) = await Connect();
            var variable = "v" + Guid.NewGuid().ToString("N");
            // The header is "hook1." plus the variable, and the pWe reply carries only the
            // variable as its header.
            await Send(runtime, new { typ = "pWs", header = "hook1." + variable, pvl, Prt = "0" });
            var pWe = await Receive(runtime, Is("pWe", variable));
            Assert.Equal(datos, (string)pWe["pvl"]);
        }

        [Fact]
        public async Task BoardRefreshAnnouncesAgentAndTellsRuntime()
        {
            var (board, runtime, socketId, _) = await Connect();
            // A board refresh makes the agent send pRc with its socketId to the runtime and an
            // empty-socketId pCn to the board.
            await Send(board, new { typ = "cFh", idConn = "x", header = "", pvl = "", Prt = "0" });
            var pRc = await Receive(runtime, Is("pRc"));
            Assert.Equal(socketId, (string)pRc["socketId"]);
            await Receive(board, n => Is("pCn")(n) && (string)n["socketId"] == "");
        }

        /// <summary>OnMessageServ: pOp writes the file under TempFlow, pNb with a runtime open asks it (pRe) whatever socket it names, others pass on.</summary>
        [Theory]
        [InlineData("pOp", "pOp", null)]
        [InlineData("pNb", "pRe", null)]
        [InlineData("pNb", "pRe", "cerrado")]
        [InlineData("pXy", "pXy", null)]
        public async Task ServerMessageRoutedToRuntime(string typ, string expected, string target)
        {
            var (_, runtime, socketId, idConn) = await Connect();
            var file = "serv" + Guid.NewGuid().ToString("N") + ".txt";
            var msg = new DataSocketMg { typ = typ, socketId = target ?? socketId, idConn = idConn, header = file, pvl = Convert.ToBase64String(Encoding.UTF8.GetBytes("abc")), Prt = "0" };
            await _roles.Get<IHubContext<ServerAgentRpaHub>>().Clients.Client(idConn).SendAsync("OnMessageServ", JsonSerializer.Serialize(msg));
            var got = await Receive(runtime, Is(expected, file));
            // For pOp, pvl is the path of the written file, so its content is checked instead.
            if (typ == "pOp")
                Assert.Equal("abc", File.ReadAllText((string)got["pvl"]));
            else
                Assert.Equal(msg.pvl, (string)got["pvl"]);
        }

        [Fact]
        public async Task BoardFileIsFetchedByTheAgentAndGivenToTheRuntime()
        {
            var (board, runtime, socketId, idConn) = await Connect();
            var file = "getbin" + Guid.NewGuid().ToString("N") + ".txt";
            await Send(board, new { typ = "pOp", socketId, idConn, header = file, pvl = Convert.ToBase64String(Encoding.UTF8.GetBytes("flujo")), Prt = "0" });
            var pOp = await Receive(runtime, Is("pOp", file));
            // The file lands under TempFlow in the base directory.
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TempFlow", file), (string)pOp["pvl"]);
            Assert.Equal("flujo", File.ReadAllText((string)pOp["pvl"]));
        }

        /// <summary>pSh: file from TempFileOutSh; pOp, pSh, PVs (param) and pSt (F9), or pOp, pSh, pSf (second task, given straight to the hub client).</summary>
        [Fact]
        public async Task ScheduledTaskRunsOnTheRuntime()
        {
            var (_, runtime, _, idConn) = await Connect();
            var files = new[] { "sh" + Guid.NewGuid().ToString("N") + ".txt", "sh" + Guid.NewGuid().ToString("N") + ".txt" };
            // Scheduled tasks read their file from TempFileOutSh, so the files must exist before
            // the tasks are sent.
            Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "TempFileOutSh"));
            foreach (var f in files)
                File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "TempFileOutSh", f), "tarea " + f);
            DataSocketMg Sh(string file, string param, string func) => new DataSocketMg { typ = "pSh", idConn = idConn, socketId = "", Prt = "0", pvl = "orig", header = JsonSerializer.Serialize(new { file, param, func }) };
            await _roles.Get<MessageHandlerRoom>().SendToHubClientIdGetBin(Sh(files[0], "p=1", "F9"));
            // The second task runs on another thread, so both tasks' messages interleave on the
            // runtime.
            var direct = Task.Run(() => _roles.Agent.Services.GetRequiredService<EventConsumeHub>().ProcessMessageSrGetBin(Sh(files[1], "", "F1")));

            var seen = files.ToDictionary(f => f, f => new List<string>());
            // Messages are collected per file until the first has 4 and the second 3.
            while (seen[files[0]].Count < 4 || seen[files[1]].Count < 3)
            {
                var n = await Receive(runtime, m => files.Contains((string)m["header"]));
                // pOp is recorded without its pvl, a path that differs each run.
                seen[(string)n["header"]].Add((string)n["typ"] + (n["typ"].ToString() == "pOp" ? "" : ":" + n["pvl"]));
                if ((string)n["typ"] == "pOp")
                    Assert.Equal("tarea " + n["header"], File.ReadAllText((string)n["pvl"]));
            }
            await direct;
            Assert.Equal(new[] { "pOp", "pSh:orig", "PVs:p=1", "pSt:p=1" }, seen[files[0]]);
            Assert.Equal(new[] { "pOp", "pSh:orig", "pSf:orig" }, seen[files[1]]);
        }

        /// <summary>pNb (no runtime open) and pSa need Windows paths: they end in the handler's catch, not in the caller.</summary>
        [Theory]
        [InlineData("pNb", false)]
        [InlineData("pSa", false)]
        [InlineData("pSa", true)]
        public async Task WindowsOnlyMessagesEndInTheCatch(string typ, bool getBin)
        {
            await StartAgent();
            var handler = _roles.Agent.Services.GetRequiredService<MessageHandler>();
            // pNb takes its Windows-only path only when no runtime is connected, so the test waits
            // for that.
            await Until(async () => await handler.CountConnect() == 0);
            var hub = _roles.Agent.Services.GetRequiredService<EventConsumeHub>();
            var msg = new DataSocketMg { typ = typ, socketId = "", header = "cap.txt", pvl = "QUJD", Prt = "0" };
            // A null result means the handler swallowed the failure rather than passing it to the
            // caller.
            Assert.Null(await Record.ExceptionAsync(() => getBin ? hub.ProcessMessageSrGetBin(msg) : hub.ProcessMessageSr(msg)));
        }
    }

    /// <summary>ListenerWs reads the hook server's url from the settings of the current folder.</summary>
    [Collection("current folder")]
    public class ListenerWsTests
    {
        [Fact]
        public void ConnectsWithOnlyTheHookUrlSet()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lw" + Guid.NewGuid().ToString("N"))).FullName;
            // The hook url is copied from the test's own settings file.
            var url = JsonNode.Parse(File.ReadAllText("appsettings.json"))["AppCoreSettings"]["UrlServerWs"].ToString();
            File.WriteAllText(Path.Combine(dir, "appsettings.json"), JsonSerializer.Serialize(new { AppCoreSettings = new { UrlServerWs = url } }));
            var old = Directory.GetCurrentDirectory();
            // ListenerWs reads appsettings.json from the current folder, which is restored in the
            // finally block.
            Directory.SetCurrentDirectory(dir);
            try
            {
                using (var listener = new ListenerWs())
                    Assert.True(listener.StateConected());
            }
            finally
            {
                Directory.SetCurrentDirectory(old);
                Directory.Delete(dir, true);
            }
        }
    }

    /// <summary>
    /// The current folder is process-wide, so this collection runs alone.
    /// </summary>
    [CollectionDefinition("current folder", DisableParallelization = true)]
    public class CurrentFolderCollection
    {
    }
}
