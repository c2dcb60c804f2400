using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RabbitMQ.Client;
using Service.Business.Services;
using Service.BusinessEvent.Impl;
using Service.Domain.Entities.Queue;
using Service.EventConsumer.Provider;
using Service.EventPublished;
using Service.Model.ModelPartial;
using Service.Rabbit.BaseHelper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The broker role as Program builds it, with its console output kept, and a plain channel on the
    /// broker's queues ("eventbusiness", "notificacion", "seguridad", "datos"), purged at start.
    /// </summary>
    public class BrokerFixture : IAsyncLifetime
    {
        public IHost Host { get; private set; }
        public string Uri { get; private set; }
        public BusinessEventRpa Reader { get; private set; }
        private readonly StringBuilder output = new StringBuilder();
        private TextWriter console;
        private IConnection connection;
        private IModel channel;

        public async Task InitializeAsync()
        {
            console = Console.Out;
            Console.SetOut(new Tee(console, output));
            Host = Service.Program.BuildBroker(new string[0]);
            Uri = Host.Services.GetRequiredService<IConfiguration>()["connectionsQueue:uri"];
            connection = new MQBaseHelper().GetConnection(Uri);
            channel = connection.CreateModel();
            foreach (var queue in new[] { "eventbusiness", "notificacion", "seguridad", "datos" })
            {
                channel.QueueDeclare(queue, true, false, false);
                channel.QueuePurge(queue);
            }
            Reader = new BusinessEventRpa(Uri);
            await Host.StartAsync();
        }

        public string Output { get { lock (output) return output.ToString(); } }
        public uint Count(string queue) => channel.MessageCount(queue);
        public void PublishRaw(string queue, string text) => channel.BasicPublish("", queue, null, Encoding.UTF8.GetBytes(text));

        public async Task DisposeAsync()
        {
            Console.SetOut(console);
            Reader.Dispose();
            channel.Dispose();
            connection.Dispose();
            Host.Dispose();
            await Task.FromResult(0);
        }

        private class Tee : TextWriter
        {
            private readonly TextWriter inner;
            private readonly StringBuilder kept;
            public Tee(TextWriter inner, StringBuilder kept) { this.inner = inner; this.kept = kept; }
            public override Encoding Encoding => inner.Encoding;
            public override void Write(char value) { lock (kept) kept.Append(value); inner.Write(value); }
            public override void Write(string value) { lock (kept) kept.Append(value); inner.Write(value); }
        }
    }

    [CollectionDefinition("broker", DisableParallelization = true)]
    public class BrokerCollection : ICollectionFixture<BrokerFixture>
    {
    }

    [Collection("broker")]
    public class BrokerTests
    {
        private readonly BrokerFixture _broker;
        public BrokerTests(BrokerFixture broker) { _broker = broker; }

        private static string Unique(string name) => $"{name}-{Guid.NewGuid():N}";

        private static async Task<bool> Until(Func<bool> condition)
        {
            for (var end = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < end; await Task.Delay(100))
                if (condition())
                    return true;
            return condition();
        }

        private async Task Publish(string queue, int idOperation, string data)
        {
            using (var published = new EventBusinessPublished(_broker.Uri))
                await published.EventPublishedAsync(new EventBusiness { IdOperation = idOperation, IdUser = 1, Data = data }, queue);
        }

        /// <summary>
        /// The Data of the events read from the queue until one contains the given text (bounded wait).
        /// </summary>
        private async Task<List<string>> ReadUntil(string queue, string data)
        {
            var seen = new List<string>();
            for (var end = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < end && !seen.Exists(value => value.Contains(data));)
            {
                var value = await _broker.Reader.GetConsumeCustomEvent(queue);
                if (value == "")
                    await Task.Delay(100);
                else
                    seen.Add(value);
            }
            return seen;
        }

        [Fact]
        public async Task EventBusinessBrokerPublishesToEventBusinessAndFiftyIsNotified()
        {
            var data = Unique("cincuenta");
            using (var published = new EventBusinessBroker())
                await published.EventPublishedAsync(new EventBusiness { IdOperation = 50, IdUser = 1, Data = data }, "datos");
            Assert.True(await Until(() => _broker.Output.Contains($"Notificacion [50] {data}")));
        }

        [Fact]
        public async Task EventBusinessPublishedPublishesToTheQueueGiven()
        {
            var tabla = Unique("datos");
            using (var published = new EventBusinessPublished(_broker.Uri))
                await published.EventPublishedAsync(new Catalogotabla { Tabla = tabla }, 7, 1, "datos");
            Assert.Contains(await ReadUntil("datos", tabla), value => value.Contains(tabla));
        }

        [Fact]
        public async Task ZeroOnEventBusinessGoesToEveryEndQueueAndReloadsTheConsumers()
        {
            var zero = Unique("cero");
            await Publish("eventbusiness", 0, zero);
            Assert.Contains(zero, await ReadUntil("seguridad", zero));
            // The copy on "notificacion" is a reload signal for the notify consumer, not a notification;
            // once it is queued, the consumer must still route its operation after reloading.
            var one = Unique("uno");
            await Publish("notificacion", 1, one);
            Assert.Contains(one, await ReadUntil("seguridad", one));
            Assert.True(await Until(() => _broker.Output.Contains($"Notificacion [1] {one}")));
            Assert.DoesNotContain(zero, _broker.Output);
        }

        /// <summary>
        /// Forwarded only where the event's operation is a route's Ini and the queue's operation its
        /// Val; written out only by the notify consumer, for operations above 0. A sentinel sent after
        /// it on the same queue marks when the event has been handled.
        /// </summary>
        [Theory]
        [InlineData("notificacion", 1, true, true)]
        [InlineData("notificacion", 50, false, true)]
        [InlineData("notificacion", 0, false, false)]
        [InlineData("eventbusiness", 1, false, false)]
        public async Task RoutesOnIniAndVal(string queue, int idOperation, bool forwarded, bool written)
        {
            var data = Unique("ruta");
            var sentinel = Unique("centinela");
            await Publish(queue, idOperation, data);
            await Publish(queue, queue == "eventbusiness" ? 0 : 1, sentinel);
            var seen = await ReadUntil("seguridad", sentinel);
            Assert.Contains(sentinel, seen);
            Assert.Equal(forwarded, seen.Contains(data));
            if (written)
                Assert.True(await Until(() => _broker.Output.Contains($"Notificacion [{idOperation}] {data}")));
            else
                Assert.DoesNotContain(data, _broker.Output);
        }

        [Fact]
        public async Task RpaReadsBackWhatItPublishedThenEmpty()
        {
            var value = Unique("rpa");
            await _broker.Reader.EventPublishedAsync(value, "datos");
            Assert.Equal(new List<string> { value }, await ReadUntil("datos", value));
            Assert.Equal("", await _broker.Reader.GetConsumeCustomEvent("datos"));
        }

        [Theory]
        [InlineData("amqp://guest:guest@127.0.0.1:5672/", true)]
        [InlineData("amqp://guest:guest@127.0.0.1:1/", false)]
        public void RpaTellsWhetherTheBrokerWasReached(string uri, bool connected)
        {
            using (var rpa = new BusinessEventRpa(uri))
                Assert.Equal(connected, rpa.Connected());
        }

        [Fact]
        public async Task StartConsumeCustomHandsOneWaitingEvent()
        {
            string first = Unique("primero"), second = Unique("segundo");
            var handed = new List<string>();
            using (var rpa = new BusinessEventRpa(_broker.Uri))
            {
                rpa.CallBackEvenBusiness = async eventBusiness => { handed.Add(eventBusiness.Data); await Task.FromResult(0); };
                await rpa.EventPublishedAsync(first, "datos");
                await rpa.EventPublishedAsync(second, "datos");
                Assert.True(await Until(() => _broker.Count("datos") == 2));
                await rpa.StartConsumeCustom("datos");
            }
            Assert.Equal(new List<string> { first }, handed);
            Assert.Equal(new List<string> { second }, await ReadUntil("datos", second));
        }

        [Fact]
        public async Task CatalogotablaMsStoresRowsAndPublishesItsEvents()
        {
            var row = new Catalogotabla { Tabla = Unique("tabla"), Descripcion = "uno" };
            using (var ms = new CatalogotablaMs(new EventBusinessBroker()))
            {
                var id = await ms.Add(row);
                Assert.Equal(row.Tabla, (await ms.GetById(new Catalogotabla { Id = MongoDB.Bson.ObjectId.Parse(id) })).Tabla);
                Assert.Equal(id, Assert.Single(await ms.GetByFilter(new Catalogotabla { Tabla = row.Tabla })).Id.ToString());
                Assert.Contains(await ms.GetAll(), stored => stored.Id.ToString() == id);
                Assert.True(await Until(() => _broker.Output.Contains("Notificacion [50] {}")));
                Assert.True(await ms.Delete(row));
                Assert.Null(await ms.GetById(row));
            }
        }

        [Fact]
        public async Task HandlerMissingDropsTheEventWithoutThrowing()
        {
            using (var rpa = new BusinessEventRpa(_broker.Uri))
            {
                await rpa.EventPublishedAsync(Unique("sin-manejador"), "datos");
                Assert.True(await Until(() => _broker.Count("datos") == 1));
                await rpa.StartConsumeCustom("datos");
            }
            Assert.Equal(0u, _broker.Count("datos"));
        }

        /// <summary>Initialize and DeQueueAuto: a message whose handler fails is delivered once more.</summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task ConsumerRetriesAMessageWhoseHandlerFails(bool initialize)
        {
            var queue = Unique("reintento");
            var tries = 0;
            using (var consume = new RabbitMqConsume(_broker.Uri))
            {
                consume.EvenBusiness = async eventBusiness => { if (Interlocked.Increment(ref tries) == 1) throw new InvalidOperationException("falla"); await Task.FromResult(0); };
                await (initialize ? consume.Initialize(queue) : consume.DeQueueAuto(queue));
                await Publish(queue, 1, "dato");
                Assert.True(await Until(() => tries == 2));
            }
        }

        [Fact]
        public async Task CustomFetchKeepsTheMessageAndTellsTheCallerWhenHandlingFails()
        {
            var data = Unique("custom");
            await Publish("datos", 1, data);
            Assert.True(await Until(() => _broker.Count("datos") == 1));
            using (var consume = new RabbitMqConsume(_broker.Uri))
            {
                consume.EvenBusiness = async eventBusiness => { await Task.FromResult(0); throw new InvalidOperationException("falla"); };
                await Assert.ThrowsAsync<InvalidOperationException>(() => consume.DeQueueCustom("datos"));
            }
            Assert.Equal(new List<string> { data }, await ReadUntil("datos", data));
        }

        [Fact]
        public async Task MessageThatDoesNotParseIsDroppedAndConsumingGoesOn()
        {
            _broker.PublishRaw("datos", "no es json");
            Assert.True(await Until(() => _broker.Count("datos") == 1));
            Assert.Equal("", await _broker.Reader.GetConsumeCustomEvent("datos"));
            Assert.Equal(0u, _broker.Count("datos"));

            var sentinel = Unique("centinela");
            _broker.PublishRaw("eventbusiness", "no es json");
            await Publish("eventbusiness", 0, sentinel);
            // Only once the bad message is acked does the broker's consumer get the sentinel.
            Assert.Contains(sentinel, await ReadUntil("seguridad", sentinel));
        }
    }
}
