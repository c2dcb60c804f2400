using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Service.Domain.Entities.Socket;
using Service.EventWssocket.Hanlde;
using Service.EventWssocket.Impl;
using Service.Orchestrator;
using Service.Orchestrator.Generic;
using Service.Orchestrator.Impl;
using Service.common.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Backend.Tests
{
    public class OrchestratorUtilsTests
    {
        static IOptions<OrchSettings> Opt(int threads, int reverse, int delay) =>
            Options.Create(new OrchSettings { MaxThread = threads, MaxReverse = reverse, MaxDelayTimeThread = delay });

        static async Task<bool> Until(Func<bool> cond, int ms = 12000)
        {
            for (var end = DateTime.UtcNow.AddMilliseconds(ms); !cond() && DateTime.UtcNow < end;)
                await Task.Delay(20);
            return cond();
        }

        static (RunOrchestrator, OrchestratorTask) Orch(int threads, int reverse, int delay)
        {
            var task = new OrchestratorTask(Opt(threads, reverse, delay), NullLogger<OrchestratorTask>.Instance);
            return (new RunOrchestrator(Opt(threads, reverse, delay), NullLogger<RunOrchestrator>.Instance, task), task);
        }

        [Fact]
        public async Task DoRunRepeatsUntilStopReverses()
        {
            var (run, task) = Orch(1, 3, 20);
            int runs = 0;
            await run.LoadEvent(async () => { Interlocked.Increment(ref runs); await Task.FromResult(0); }, true);
            await run.StartAsync(default);
            Assert.True(await Until(() => runs >= 3));
            await task.Stop();
            Assert.Equal(OperationStatus.Reversed, task.Status);
            await task.WaitStop();
            int after = runs;
            await Task.Delay(100);
            Assert.Equal(after, runs);
        }

        // Every worker runs the func once; Stop(true) and StopAsync (through WaitStop) wait for them.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task RunOrchestratorRunsFuncOnEveryWorkerAndStopWaits(bool stop)
        {
            var (run, task) = Orch(3, 3, 10);
            int ended = 0;
            await run.LoadEvent(async () => { await Task.Delay(600); Interlocked.Increment(ref ended); }, false);
            await run.StartAsync(default);
            await (stop ? task.Stop(true) : run.StopAsync(default));
            Assert.Equal(3, ended);
            Assert.Equal(stop ? OperationStatus.Done : OperationStatus.Pending, task.Status);
        }

        // MaxReverse 3: a func that keeps failing runs three times, then the whole instance is Failed.
        [Theory]
        [InlineData(9, 3, OperationStatus.Failed)]
        [InlineData(2, 3, OperationStatus.Pending)]
        public async Task OrchestratorTaskRetriesUpToMaxReverse(int failures, int expectedRuns, OperationStatus expected)
        {
            var (run, task) = Orch(1, 3, 10);
            int runs = 0;
            await run.LoadEvent(async () => { if (Interlocked.Increment(ref runs) <= failures) throw new InvalidOperationException("x"); await Task.FromResult(0); }, false);
            await run.StartAsync(default);
            Assert.True(await Until(() => runs == expectedRuns && task.Status == expected));
            await run.StopAsync(default);
            Assert.Equal(expectedRuns, runs);
        }

        // In loop mode a failed run is retried by the same loop: runs never overlap.
        [Fact]
        public async Task LoopFailureIsRetriedInTheSameLoop()
        {
            var (run, task) = Orch(1, 3, 10);
            int runs = 0, inside = 0, most = 0;
            await run.LoadEvent(async () =>
            {
                most = Math.Max(most, Interlocked.Increment(ref inside));
                await Task.Delay(30);
                Interlocked.Decrement(ref inside);
                if (Interlocked.Increment(ref runs) == 1) throw new InvalidOperationException("x");
            }, true);
            await run.StartAsync(default);
            Assert.True(await Until(() => runs >= 8));
            await task.Stop(true);
            Assert.Equal(1, most);
        }

        // 3 slots and MaxReverse 2: the failover stops after the third wrap, after 9 failed runs.
        [Theory]
        [InlineData(100, 9)]
        [InlineData(4, 5)]
        [InlineData(0, 1)]
        public async Task OrchestratorProcessFailsOverThroughTheSlots(int failures, int expectedRuns)
        {
            int runs = 0;
            var proc = new OrchestratorProcess(async () => { if (++runs <= failures) throw new Exception("x"); await Task.FromResult(0); }, 3, Opt(1, 2, 10), NullLogger<OrchestratorProcess>.Instance);
            await proc.Start();
            Assert.Equal(expectedRuns, runs);
        }

        [Fact]
        public async Task OrchestratorProcessStartTrueLoops()
        {
            int runs = 0;
            var proc = new OrchestratorProcess(async () => { Interlocked.Increment(ref runs); await Task.FromResult(0); }, 2, Opt(1, 2, 10), NullLogger<OrchestratorProcess>.Instance);
            var loop = Task.Run(() => proc.Start(true));
            Assert.True(await Until(() => runs >= 3));
            await proc.Start(false);
            Assert.Same(loop, await Task.WhenAny(loop, Task.Delay(5000)));
        }

        class Op : Operation<IParameter>
        {
            public List<string> Log; public string Name; public bool Fail;
            public override async Task Execute() { Log.Add(Name); if (Fail) throw new InvalidOperationException(Name); await Task.FromResult(0); }
        }
        class RevOp : Op, IReversible { public void Reverse() => Log.Add("r" + Name); }

        [Fact]
        public async Task OrchestratorTRunsInOrderAndMarksDone()
        {
            var log = new List<string>();
            var ops = new[] { "1", "2", "3" }.Select(n => new Op { Log = log, Name = n }).ToArray();
            await new OrchestratorT(ops).Run();
            Assert.Equal(new[] { "1", "2", "3" }, log);
            Assert.All(ops, o => Assert.Equal(OperationStatus.Done, o.Status));
        }

        [Fact]
        public async Task OrchestratorTReversesOnFailureAndRethrowsAtFirstNotReversible()
        {
            var log = new List<string>();
            var ops = new Op[] { new RevOp { Log = log, Name = "1" }, new RevOp { Log = log, Name = "2", Fail = true }, new RevOp { Log = log, Name = "3" } };
            await new OrchestratorT(ops).Run();
            Assert.Equal(new[] { "1", "2", "r1", "r2", "r3" }, log);
            Assert.All(ops, o => Assert.Equal(OperationStatus.Reversed, o.Status));

            log.Clear();
            ops[2] = new Op { Log = log, Name = "3" };
            ops[0].Status = ops[1].Status = OperationStatus.Pending;
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => new OrchestratorT(ops).Run());
            Assert.Equal("2", ex.Message);
            Assert.Equal(new[] { "1", "2", "r1", "r2" }, log);
            Assert.Equal(OperationStatus.Pending, ops[2].Status);
        }

        [Serializable] public class Kid { public string Tag { get; set; } }
        [Serializable] public class Parent { public string Name { get; set; } public int Age { get; set; } public Kid Child { get; set; } public List<string> Tags { get; set; } }
        public class Other { public object Name { get; set; } public long Age { get; set; } public string Child => "ro"; }

        [Fact]
        public void CopyClassCopiesChildrenOnlyWhenAsked()
        {
            Parent from = new() { Name = "a", Age = 3, Child = new Kid { Tag = "k" } }, to = new();
            ObjetUtils.CopyClass(from, to, false);
            Assert.Equal(("a", 3), (to.Name, to.Age));
            Assert.Null(to.Child);
            ObjetUtils.CopyClass(from, to, true);
            Assert.Equal((false, "k"), (from.Child == to.Child, to.Child.Tag));
            from.Child = null;
            from.Tags = new List<string> { "t" };
            ObjetUtils.CopyClass(from, to, true);
            Assert.Null(to.Child);
            Assert.Equal(new[] { "t" }, to.Tags);
            Assert.Throws<Exception>(() => ObjetUtils.CopyClass<Parent>(null, to, false));
        }

        [Fact]
        public void DeepCopyClonesTheWholeGraph()
        {
            var from = new Parent { Name = "a", Child = new Kid { Tag = "k" } };
            var copy = ObjetUtils.DeepCopy(from);
            Assert.NotSame(from.Child, copy.Child);
            Assert.Equal(("a", "k"), (copy.Name, copy.Child.Tag));
        }

        public class Audit { public DateTime FechaAudit { get; set; } }

        [Fact]
        public void PropertyCopiersFollowTheirTypeRules()
        {
            var from = new Parent { Name = "a", Age = 3 };
            var other = new Other();
            ObjetUtils.CopyProperties(from, other);
            Assert.Equal(("a", 0L), (other.Name, other.Age));
            var to = new Parent { Age = 7 };
            ObjetUtils.PropertyCopier<Other, Parent>.Copy(other, to);
            Assert.Equal((null, 7), (to.Name, to.Age));
            ObjetUtils.PropertyCopier<Parent, Parent>.Copy(from, to);
            Assert.Equal(("a", 3), (to.Name, to.Age));
            var audit = new Audit { FechaAudit = new DateTime(2020, 1, 2) };
            ObjetUtils.PropertyAudit<Audit>.Assign(audit);
            Assert.InRange(audit.FechaAudit, DateTime.Now.AddMinutes(-1), DateTime.Now);
        }

        [Fact]
        public async Task FileUtilsWriteIntoNewFolders()
        {
            var dir = Path.Combine(Path.GetTempPath(), "ou" + Guid.NewGuid().ToString("N"));
            var file = Path.Combine(dir, "a", "f.bin");
            await FileUtils.Base64ToFile(Convert.ToBase64String(new byte[] { 1, 2, 3 }), file);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(file));
            await FileUtils.Base64ToFile("", file);
            Assert.True(File.Exists(file));
            await Assert.ThrowsAsync<FormatException>(() => FileUtils.Base64ToFile("no es base64!", file));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(file));
            var bytes = Path.Combine(dir, "b", "g.bin");
            await FileUtils.ArrByteToFile(new byte[] { 9 }, bytes);
            Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(bytes));
            await Assert.ThrowsAsync<ArgumentNullException>(() => FileUtils.ArrByteToFile(null, bytes));
            Directory.Delete(dir, true);
            // A name without a folder part is written in the current folder.
            var bare = "ou" + Guid.NewGuid().ToString("N") + ".bin";
            await FileUtils.Base64ToFile(Convert.ToBase64String(new byte[] { 4 }), bare);
            await FileUtils.ArrByteToFile(new byte[] { 5 }, bare + "5");
            Assert.Equal(new byte[] { 4 }, File.ReadAllBytes(bare));
            Assert.Equal(new byte[] { 5 }, File.ReadAllBytes(bare + "5"));
            File.Delete(bare);
            File.Delete(bare + "5");
        }

        [Fact]
        public void HostInfoAnswersOnThisMachine()
        {
            Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", HostInfo.GetLocalIPAddress());
            Assert.EndsWith(Dns.GetHostName(), HostInfo.GetLocalHostAddress());
            Assert.Matches("^(:[0-9A-F]{10}|Home:.+)$", HostInfo.GetLocalMacAddress());
        }

        [Fact]
        public async Task BrowserHandlerAnnouncesConnectMessagesAndDisconnect()
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:5186");
            builder.Services.AddWebSocketManagerBrowser();
            var app = builder.Build();
            ConcurrentQueue<DataSocketMg> sent = new(), received = new();
            var handler = app.Services.GetRequiredService<MessageHandlerBrowser>();
            handler.CallBackEvenSend = async m => sent.Enqueue(m);
            handler.CallBackEvenReceived = async m => received.Enqueue(m);
            app.UseWebSockets();
            app.MapWebSocketManagerRpa("/ws", handler);
            await app.StartAsync();
            try
            {
                using (var ws = new ClientWebSocket())
                {
                    await ws.ConnectAsync(new Uri("ws://127.0.0.1:5186/ws"), default);
                    Assert.True(await Until(() => sent.Any(m => m.typ == "pCn")));
                    var id = sent.First(m => m.typ == "pCn").idConn;
                    Assert.False(string.IsNullOrEmpty(id));
                    await ws.SendAsync(Encoding.UTF8.GetBytes("{\"typ\":\"pXy\",\"pvl\":\"hola\"}"), WebSocketMessageType.Text, true, default);
                    Assert.True(await Until(() => received.Count == 1));
                    var m = received.First();
                    Assert.Equal(("pXy", "hola", id), (m.typ, m.pvl, m.idConn));
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "fin", default);
                    Assert.True(await Until(() => sent.Any(m => m.typ == "pNc")));
                }
            }
            finally
            {
                await app.StopAsync();
            }
        }

        [Fact]
        public void EscribirVentanaPrintsLocalTime()
        {
            var (old, sw) = (Console.Out, new StringWriter());
            Console.SetOut(sw);
            try { new TetstOrchestratorP().EscribirVentana(); }
            finally { Console.SetOut(old); }
            var line = sw.ToString().Split(Environment.NewLine).First(l => l.Length == 23);
            // hh: a 12-hour clock, so the hour may be 12 off.
            var diff = (DateTime.Now - DateTime.ParseExact(line, "MM/dd/yyyy hh:mm:ss.fff", CultureInfo.InvariantCulture)).TotalSeconds;
            Assert.Contains(new[] { 0, 43200 }, h => Math.Abs(Math.Abs(diff) - h) < 5);
        }
    }
}
