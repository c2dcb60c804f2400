using Microsoft.AspNetCore.SignalR.Client;
using Service.Domain.Entities.Socket;
using Service.EventWssocket.Hanlde;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The agents' hub, the board's /ws room and api/Binary of the server role.
    /// </summary>
    [Collection("roles")]
    public class ServerHubTests
    {
        private readonly RolesFixture _roles;
        public ServerHubTests(RolesFixture roles) { _roles = roles; }

        private static string U(string p) => p + "-" + Guid.NewGuid().ToString("N").Substring(0, 10);
        private static string TempOut => Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory), "TempFileOut");

        /// <summary>
        /// Polls every 50 ms for up to 15 s. A null from get means not yet, and a null after the
        /// deadline fails the test.
        /// </summary>
        private static async Task<T> Until<T>(Func<T> get) where T : class
        {
            var end = DateTime.UtcNow.AddSeconds(15);
            T v;
            while ((v = get()) == null && DateTime.UtcNow < end)
                await Task.Delay(50);
            Assert.NotNull(v);
            return v;
        }

        private sealed class Agent : IAsyncDisposable
        {
            public HubConnection C;
            public ConcurrentQueue<(string m, DataSocketMg d)> Got = new ConcurrentQueue<(string, DataSocketMg)>();
            public static async Task<Agent> Start(RolesFixture f)
            {
                var a = new Agent { C = new HubConnectionBuilder().WithUrl(new Uri(f.Http.BaseAddress, "ServerAgentRpaHub")).Build() };
                foreach (var m in new[] { "OnMessageServ", "OnMessageServGetBin" })
                    a.C.On<string>(m, s => a.Got.Enqueue((m, JsonSerializer.Deserialize<DataSocketMg>(s))));
                await a.C.StartAsync();
                return a;
            }
            public Task Call(string method, DataSocketMg d) => C.InvokeAsync(method, JsonSerializer.Serialize(d));
            /// <summary>
            /// Returns the first match and leaves every message in the queue.
            /// </summary>
            public Task<DataSocketMg> Wait(string m, string header) => Until(() => Got.Where(g => g.m == m && g.d.header == header).Select(g => g.d).FirstOrDefault());
            public ValueTask DisposeAsync() => C.DisposeAsync();
        }

        private sealed class Board : IAsyncDisposable
        {
            public ClientWebSocket S = new ClientWebSocket();
            public ConcurrentQueue<string> Got = new ConcurrentQueue<string>();
            public static async Task<Board> Start(RolesFixture f)
            {
                var b = new Board();
                // Replacing "http" also turns https into wss.
                await b.S.ConnectAsync(new Uri(f.Http.BaseAddress.ToString().Replace("http", "ws") + "ws"), CancellationToken.None);
                _ = Task.Run(async () =>
                {
                    var buf = new byte[1 << 16];
                    while (b.S.State == WebSocketState.Open)
                    {
                        // Each receive is decoded as one whole message. Messages must fit in 64
                        // KiB and arrive in a single frame.
                        var r = await b.S.ReceiveAsync(buf, CancellationToken.None);
                        b.Got.Enqueue(Encoding.UTF8.GetString(buf, 0, r.Count));
                    }
                });
                return b;
            }
            public Task Send(DataSocketMg d) => S.SendAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(d)), WebSocketMessageType.Text, true, CancellationToken.None);
            public Task<DataSocketMg> Wait(string header) => Until(() => Got.Select(s => JsonSerializer.Deserialize<DataSocketMg>(s)).FirstOrDefault(d => d.header == header));
            public async ValueTask DisposeAsync() => await S.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }

        private async Task<JsonElement> AgentByMask(string mask)
        {
            var all = await _roles.Http.PostAsJsonAsync("api/Agent/GetAgentsAll", new { });
            return (await all.Content.ReadFromJsonAsync<JsonElement[]>()).Single(a => a.GetProperty("mask").GetString() == mask);
        }

        [Fact]
        public async Task RegisteredAgentIsListed()
        {
            await using var a = await Agent.Start(_roles);
            var mask = U("mask");
            await a.Call("OnRegisterClient", new DataSocketMg { idConn = a.C.ConnectionId, mask = mask, iphost = U("ip"), host = "h4", typ = "pRg", pvl = "Register" });
            var agent = await AgentByMask(mask);
            Assert.Equal(a.C.ConnectionId, agent.GetProperty("idConnection").GetString());
            Assert.Equal("pRg", agent.GetProperty("status").GetString());
        }

        /// <summary>pCn/pNc set the agent's Status; any other typ counts as an operation of its label. All reach the board.</summary>
        [Theory]
        [InlineData("pCn", true)]
        [InlineData("pNc", true)]
        [InlineData("pEj", false)]
        public async Task OnMessageCliRoutesByTyp(string typ, bool isStatus)
        {
            await using var board = await Board.Start(_roles);
            await using var a = await Agent.Start(_roles);
            string mask = U("mask"), ip = U("ip"), label = U("lbl");
            await a.Call("OnRegisterClient", new DataSocketMg { idConn = a.C.ConnectionId, mask = mask, iphost = ip, typ = "pRg" });
            await a.Call("OnMessageCli", new DataSocketMg { idConn = a.C.ConnectionId, mask = mask, iphost = ip, typ = typ, header = label });

            Assert.Equal(typ, (await board.Wait(label)).typ);
            // pCn and pNc replace the status set at registration, and other typs leave pRg.
            Assert.Equal(isStatus ? typ : "pRg", (await AgentByMask(mask)).GetProperty("status").GetString());
            var stats = await _roles.Http.PostAsJsonAsync("api/Agent/GetAgentsByLabel", new { etiqueta = label });
            // Status typs add no statistics row for the label.
            Assert.Equal(isStatus ? 0 : 1, (await stats.Content.ReadFromJsonAsync<JsonElement[]>()).Length);
        }

        /// <summary>cFh goes to every agent; pOp (file) and any other typ only to the agent named by idConn; no idConn, nothing.</summary>
        [Theory]
        [InlineData("cFh", true, "OnMessageServ", true)]
        [InlineData("pEj", true, "OnMessageServ", false)]
        [InlineData("pOp", true, "OnMessageServGetBin", false)]
        [InlineData("cFh", false, null, false)]
        public async Task BoardRoutesByTyp(string typ, bool named, string toA, bool toB)
        {
            await using var board = await Board.Start(_roles);
            await using Agent a = await Agent.Start(_roles), b = await Agent.Start(_roles);
            var label = U("f");
            await board.Send(new DataSocketMg { idConn = named ? a.C.ConnectionId : "", typ = typ, header = label, pvl = "eA==" });
            string markA = U("m"), markB = U("m");
            // Markers sent after the routed message. Once both agents hold their marker, any
            // delivery of the routed message has arrived, given in-order delivery on the board
            // socket.
            await board.Send(new DataSocketMg { idConn = a.C.ConnectionId, typ = "pZz", header = markA });
            await board.Send(new DataSocketMg { idConn = b.C.ConnectionId, typ = "pZz", header = markB });
            await a.Wait("OnMessageServ", markA);
            await b.Wait("OnMessageServ", markB);

            // SingleOrDefault also fails on more than one delivery.
            Assert.Equal(toA, a.Got.Where(g => g.d.header == label).Select(g => g.m).SingleOrDefault());
            Assert.Equal(toB ? toA : null, b.Got.Where(g => g.d.header == label).Select(g => g.m).SingleOrDefault());
        }

        [Fact]
        public async Task BoardFileReachesAgentThroughGetFile()
        {
            await using var board = await Board.Start(_roles);
            await using var a = await Agent.Start(_roles);
            var name = U("flujo") + ".json";
            await board.Send(new DataSocketMg { idConn = a.C.ConnectionId, typ = "pSa", header = name, pvl = Convert.ToBase64String(Encoding.UTF8.GetBytes("hola")) });
            var got = await a.Wait("OnMessageServGetBin", name);
            // pvl names the folder the file was stored in, and the agent hands the message back to
            // GetFile unchanged.
            Assert.Equal("TempFileOut", got.pvl);

            var resp = await _roles.Http.PostAsJsonAsync("api/Binary/GetFile", got);
            Assert.Equal("hola", Encoding.UTF8.GetString(Convert.FromBase64String((await resp.Content.ReadFromJsonAsync<DataSocketMg>()).pvl)));
            // The server leaves the file in TempFileOut.
            File.Delete(Path.Combine(TempOut, name));
        }

        /// <summary>A name that resolves outside TempFileOut (parent, absolute, sibling sharing its prefix) writes nothing.</summary>
        [Theory]
        [InlineData("../{0}")]
        [InlineData("/tmp/{0}")]
        [InlineData("../TempFileOutX/{0}")]
        public async Task TempFileOutRefusesNamesOutside(string header)
        {
            header = string.Format(header, U("u4") + ".txt");
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new DataSocketMg { idConn = "x", typ = "pSa", header = header, pvl = "eA==" }));
            // Calls the room handler directly, with no socket, so the write is over once the await
            // returns and the check below cannot run ahead of it.
            await _roles.Get<MessageHandlerRoom>().ReceiveAsync(null, new WebSocketReceiveResult(bytes.Length, WebSocketMessageType.Text, true), bytes);
            // GetFullPath resolves "..", pointing at the place an escaping write would land.
            Assert.False(File.Exists(Path.GetFullPath(Path.Combine(TempOut, header))));
        }

        /// <summary>An existing file outside the application folder is not served.</summary>
        [Theory]
        [InlineData("..")]
        [InlineData("abs")]
        [InlineData("sibling")]
        public async Task GetFileRefusesPathsOutsideAppFolder(string where)
        {
            var app = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
            var name = U("u4") + ".txt";
            // A sibling named after the app folder plus "X" shares its prefix, so a plain
            // string-prefix check on the path would let it through.
            var dir = where == ".." ? Path.GetDirectoryName(app) : where == "abs" ? Path.GetTempPath() : app + "X";
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, name);
            File.WriteAllText(file, "secreto");
            var pvl = where == ".." ? ".." : where == "abs" ? "TempFileOut" : "../" + Path.GetFileName(app) + "X";
            var resp = await _roles.Http.PostAsJsonAsync("api/Binary/GetFile", new DataSocketMg { pvl = pvl, header = where == "abs" ? file : name });
            // Deleted before asserting, so a failing assert leaves no file behind.
            File.Delete(file);
            Assert.False(resp.IsSuccessStatusCode);
        }

        [Fact]
        public async Task PostBinaryReachesBoardWithSenderAddress()
        {
            await using var board = await Board.Start(_roles);
            var label = U("cap");
            await _roles.Http.PostAsJsonAsync("api/Binary", new DataSocketMg { typ = "pCr", header = label, iphost = "9.9.9.9", pvl = "eA==" });
            // The server replaces the sent iphost with the caller's address, and the test client
            // connects over loopback.
            Assert.Equal("127.0.0.1", (await board.Wait(label)).iphost);
        }

        /// <summary>pFc on a queue never declared answers "" and leaves the channel usable; pMgq then pFc answers the value to the asker, then "".</summary>
        [Fact]
        public async Task QueueThenDequeueAnswersTheAsker()
        {
            await using Agent a = await Agent.Start(_roles), b = await Agent.Start(_roles);
            var q = U("cola");
            var fc = new DataSocketMg { typ = "pFc", header = q, socketId = "s" };
            await b.Call("OnMessageDeque", fc);
            Assert.Equal("", (await b.Wait("OnMessageServ", q)).pvl);
            await a.Call("OnMessageQueue", new DataSocketMg { typ = "pMgq", header = q, pvl = "valor" });
            await b.Call("OnMessageDeque", fc);
            await b.Call("OnMessageDeque", fc);
            // Waits for all three answers before reading them in order.
            await Until(() => b.Got.Count >= 3 ? "" : null);
            Assert.Equal(new[] { "", "valor", "" }, b.Got.Select(g => g.d.pvl));
            // Answers go only to the agent that asked, never to the one that queued.
            Assert.Empty(a.Got);
        }
    }
}
