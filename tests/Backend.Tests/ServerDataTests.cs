using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using Service.Mongo.Model;
using Service.Mongo.Repository;
using Service.Mongo.Settings;
using System;
using System.Data;
using System.Linq;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Welvaza.Magic.MongoAccess.Impl;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Business events (api/Event) and agent statistics (api/Agent) of the running server on MongoDB.
    /// </summary>
    [Collection("roles")]
    public class ServerDataTests
    {
        private readonly RolesFixture _roles;
        public ServerDataTests(RolesFixture roles) { _roles = roles; }

        // The "All" pipelines keep 200 rows sorted by day, then etiqueta ascending: a name that sorts
        // before those of earlier runs keeps this run's rows in the window.
        private static string Uniq(string p) => "0" + (long.MaxValue - DateTime.UtcNow.Ticks).ToString("D19") + p + Guid.NewGuid().ToString("N").Substring(0, 6);

        private async Task<JToken> Post(string path, object body) => JToken.Parse(await _roles.Post(path, body));

        /// <summary>
        /// Seeds data straight through the repository, skipping the HTTP routes.
        /// </summary>
        private AgentRpaRepository Repo => _roles.Get<AgentRpaRepository>();

        private async Task Operations(string mask, string label, params string[] types)
        {
            foreach (var t in types)
                await Repo.AddOperation(new EventRpa { Mask = mask, Lbl = label, Tpy = t, DateAut = DateTime.Now });
        }

        [Fact]
        public async Task AddEventStoresANewLabelledEventThatGetEventReturns()
        {
            var added = await Post("api/Event/addevent", new { label = "ev3", pvl = "datos", idoperation = "7", content = "c" });
            // addevent prefixes the label with "SigRpa.MCI." and stores the event as NEW.
            Assert.Equal("SigRpa.MCI.ev3", (string)added["label"]);
            Assert.Equal((int)StatusBussines.NEW, (int)added["status"]);

            var got = await Post("api/Event/getevent", new { pvl = (string)added["id"] });
            Assert.Equal((string)added["id"], (string)got["id"]);
            Assert.Equal("datos", (string)got["data"]);
            Assert.Equal("7", (string)got["idOperation"]);
        }

        [Theory]
        [InlineData("", "datos")]
        [InlineData("ev3", "")]
        public async Task AddEventRefusesAnEmptyLabelOrPvl(string label, string pvl)
        {
            // A missing label or pvl is answered with a non-success status.
            using (var response = await _roles.Http.PostAsJsonAsync("api/Event/addevent", new { label, pvl }))
                Assert.False(response.IsSuccessStatusCode);
        }

        [Fact]
        public async Task GetEventByLabelPagesFiftyEventsOfTheStatus()
        {
            var label = Uniq("pg");
            for (var i = 0; i < 51; i++)
                await Repo.AddEventBusines("SigRpa.MCI." + label, "d" + i, "op", "c");
            // 51 NEW minus the one claimed leaves exactly 50, a single full page.
            await Repo.GetEvenBusines("SigRpa.MCI." + label); // one of them NOTIFY: 50 NEW left

            // content names the status, and "new" and "NEW" both match.
            var page1 = await Post("api/Event/geteventbylabel", new { label, content = "new", pvl = "1" });
            Assert.Equal(1, (int)page1["totalPages"]);
            Assert.Equal(50, page1["records"].Count());
            Assert.All(page1["records"], r => Assert.Equal((int)StatusBussines.NEW, (int)r["status"]));

            await Repo.AddEventBusines("SigRpa.MCI." + label, "d51", "op", "c");
            var page2 = await Post("api/Event/geteventbylabel", new { label, content = "NEW", pvl = "2" });
            Assert.Equal(2, (int)page2["totalPages"]);
            // Pages follow insertion order, so the 51st NEW event sits alone on page 2.
            Assert.Equal("d51", (string)page2["records"].Single()["data"]);
        }

        [Fact]
        public async Task GetEventByOperationReturnsTheOperationsEventsInTheStatus()
        {
            var op = Uniq("op");
            var a = await Post("api/Event/addevent", new { label = "opl", pvl = "a", idoperation = op, content = "c" });
            await Post("api/Event/addevent", new { label = "opl", pvl = "b", idoperation = op, content = "c" });
            // Only a leaves NEW, so b stays NEW and each status query finds one record.
            await Post("api/Event/cancelevent", new { pvl = (string)a["id"], content = "x" });

            var canceled = await Post("api/Event/geteventbyoperation", new { idoperation = op, content = "CANCELED" });
            Assert.Equal(1, (int)canceled["totalPages"]);
            Assert.Equal("a", (string)canceled["records"].Single()["data"]);
            var news = await Post("api/Event/geteventbyoperation", new { idoperation = op, content = "NEW" });
            Assert.Equal("b", (string)news["records"].Single()["data"]);
        }

        [Fact]
        public async Task CancelEventCancelsOnlyANewEvent()
        {
            var label = Uniq("cn");
            var a = await Post("api/Event/addevent", new { label, pvl = "a", idoperation = "1", content = "c" });
            var canceled = await Post("api/Event/cancelevent", new { pvl = (string)a["id"], content = "motivo" });
            Assert.Equal((int)StatusBussines.CANCELED, (int)canceled["status"]);
            Assert.Equal("motivo", (string)(await Post("api/Event/getevent", new { pvl = (string)a["id"] }))["content"]);
            // A second cancel keeps the first reason, because only a NEW event can be cancelled.
            var again = await Post("api/Event/cancelevent", new { pvl = (string)a["id"], content = "otro" });
            Assert.Equal("motivo", (string)again["content"]);

            var b = await Post("api/Event/addevent", new { label, pvl = "b", idoperation = "1", content = "c" });
            // Claiming b moves it to NOTIFY, so the cancel below returns it unchanged.
            Assert.Equal("b", await Repo.GetEvenBusines("SigRpa.MCI." + label));
            var notified = await Post("api/Event/cancelevent", new { pvl = (string)b["id"], content = "otro" });
            Assert.Equal((int)StatusBussines.NOTIFY, (int)notified["status"]);
            Assert.Equal("c", (string)(await Post("api/Event/getevent", new { pvl = (string)b["id"] }))["content"]);
        }

        [Fact]
        public async Task GetEvenBusinesTakesTheFirstNewEventAndMarksItNotify()
        {
            var label = "SigRpa.MCI." + Uniq("gb");
            var first = await Repo.AddEventBusines(label, "uno", "1", "c");
            await Repo.AddEventBusines(label, "dos", "1", "c");

            Assert.Equal("uno", await Repo.GetEvenBusines(label));
            Assert.Equal(StatusBussines.NOTIFY, (await Repo.GetEvenBusinesByid(first.Id.ToString())).Status);
            Assert.Equal("dos", await Repo.GetEvenBusines(label));
            // With no NEW event left the answer is "" and not null.
            Assert.Equal("", await Repo.GetEvenBusines(label));
        }

        [Fact]
        public async Task ConcurrentCallersClaimANewEventOnlyOnce()
        {
            var label = "SigRpa.MCI." + Uniq("cc");
            // Later rounds find a connection open for each caller, so the calls really overlap.
            for (var round = 0; round < 5; round++)
            {
                await Repo.AddEventBusines(label, "e" + round, "1", "c");
                // Two claim methods compete for the same single event: string callers get "" on a
                // miss, event callers get null.
                var strings = Enumerable.Range(0, 4).Select(i => Task.Run(() => Repo.GetEvenBusines(label))).ToList();
                var events = Enumerable.Range(0, 4).Select(i => Task.Run(() => Repo.GetEvenBusinesBylabel(label))).ToList();
                var taken = (await Task.WhenAll(events)).Where(e => e != null).ToList();
                Assert.All(taken, e => Assert.Equal(StatusBussines.NOTIFY, e.Status));
                // Across all eight callers exactly one gets this round's event.
                Assert.Equal("e" + round, Assert.Single((await Task.WhenAll(strings)).Where(d => d != "").Concat(taken.Select(e => e.Data))));
            }
        }

        [Fact]
        public async Task StatisticsFailWhenTheDatabaseCannotBeReached()
        {
            // Nothing listens on port 1. serverSelectionTimeoutMS=500 makes the driver give up
            // within half a second and throw TimeoutException.
            var repo = new EventsRpaRepository(new MongoDbSettings { ConnectionString = "mongodb://127.0.0.1:1/?serverSelectionTimeoutMS=500", DatabaseName = "backend" });
            await Assert.ThrowsAsync<TimeoutException>(() => repo.GetEventsLabelAll());
        }

        [Fact]
        public async Task GetAgentsAllListsEachStoredAgentOnce()
        {
            var mask = Uniq("ag");
            await Repo.AddAgent(new AgentRpa { Mask = mask, Host = "h", IpHost = "10.0.0.1", Status = "pCn" });
            // Adding the same mask again keeps one agent that holds the later values.
            await Repo.AddAgent(new AgentRpa { Mask = mask, Host = "h2", IpHost = "10.0.0.2", Status = "pNc" });

            var agent = (await Post("api/Agent/GetAgentsAll", new { })).Single(a => (string)a["mask"] == mask);
            Assert.Equal("h2", (string)agent["host"]);
            Assert.Equal("pNc", (string)agent["status"]);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task GetEventAgentsByPagesTheEventsByMaskOrElseByLabel(bool byMask)
        {
            string mask = Uniq("m"), label = Uniq("l");
            // 22 rows match either filter: the 21 here plus one from the next two lines. Page 1
            // holds 20 and page 2 holds 2.
            await Operations(mask, label, Enumerable.Repeat("pOk", 21).ToArray());
            await Operations(Uniq("m"), label, "pOk");
            await Operations(mask, Uniq("l"), "pOk");

            object body(string page) => byMask ? new { mask, pvl = page } : (object)new { header = label, pvl = page };
            var page1 = await Post("api/Agent/GetEventAgentsBy", body("1"));
            Assert.Equal(2, (int)page1["totalDevices"]);
            Assert.Equal(20, page1["repositories"].Count());
            var page2 = await Post("api/Agent/GetEventAgentsBy", body("2"));
            Assert.Equal(2, page2["repositories"].Count());
            Assert.All(page1["repositories"].Concat(page2["repositories"]), r => Assert.Equal(byMask ? mask : label, (string)r[byMask ? "mask" : "lbl"]));
        }

        [Theory]
        [InlineData("GetEventsmaskAll", true)]
        [InlineData("GetEventsLabelAll", false)]
        [InlineData("GetAgentsByLabel", false)]
        [InlineData("GetEventsAllBymask", false)]
        public async Task DailyCountsPerTypeMatchTheStoredEvents(string route, bool keyIsMask)
        {
            string mask = Uniq("m"), label = Uniq("l");
            // Grouped by day and type, this gives two rows: pOk with 2 and pFe with 1.
            await Operations(mask, label, "pOk", "pFe", "pOk");
            var rows = await Post("api/Agent/" + route, new { etiqueta = label, mask });

            // GetEventsmaskAll puts the mask in the etiqueta key, and the other routes put the
            // label there.
            var mine = rows.Where(r => (string)r["_id"]["etiqueta"] == (keyIsMask ? mask : label)).ToList();
            Assert.Equal(2, mine.Count);
            // Days are grouped by UTC date.
            Assert.All(mine, r => Assert.Equal(DateTime.UtcNow.ToString("yyyy-MM-dd"), (string)r["_id"]["fechan"]));
            Assert.Equal(2, (int)mine.Single(r => (string)r["_id"]["tipo"] == "pOk")["totalCount"]);
            Assert.Equal(1, (int)mine.Single(r => (string)r["_id"]["tipo"] == "pFe")["totalCount"]);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task OperationTotalsOfTheMonthOrTheYearMatchTheStoredEvents(bool wholeYear)
        {
            var now = DateTime.Now;
            var query = new { anio = now.Year, mes = wholeYear ? 0 : now.Month };
            // Totals are shared with every other test, so only the change across this test's
            // events is checked. mes 0 asks for the whole year.
            var before = (await Post("api/Agent/GetEventsAll", query)).SingleOrDefault();
            var label = Uniq("t");
            await Operations(Uniq("m"), label, "pOk", "pFe", "pErr");

            var row = (await Post("api/Agent/GetEventsAnio", query)).Single(r => (string)r["etiqueta"] == label);
            // pOk and pErr make operaciones 2, and pFe makes continuidad 1.
            Assert.Equal(2, (int)row["operaciones"]);
            Assert.Equal(1, (int)row["continuidad"]);
            Assert.Equal(now.Month, (int)row["mes"]);
            var after = (await Post("api/Agent/GetEventsAll", query)).Single();
            Assert.Equal(2, (int)after["operaciones"] - (int)(before?["operaciones"] ?? 0));
            Assert.Equal(1, (int)after["continuidad"] - (int)(before?["continuidad"] ?? 0));
            Assert.Empty(await Post("api/Agent/GetEventsAll", new { anio = now.Year - 50, mes = 0 }));
        }

        [Fact]
        public async Task AddOperationCountsPFeAsContinuityInTheMonthsSingleRow()
        {
            var label = Uniq("op");
            await Operations("m", label, "pOk", "pFe", "pFe", "pOk", "pOk");

            // One row per label and month accumulates counts. With 3 pOk and 2 pFe it holds
            // operaciones 3 and continuidad 2.
            var row = _roles.Get<IMongoRepository<OperationRpa>>().FilterBy(o => o.Etiqueta == label).Single();
            Assert.Equal((3, 2, 0, 0), (row.Operaciones, row.Continuidad, row.Eventos, row.Errores));
            Assert.Equal((DateTime.Now.Year, DateTime.Now.Month), ((int)row.Anio, (int)row.Mes));
        }

        [Fact]
        public async Task SaveDataTableToCollectionStoresEachRowAsADocument()
        {
            var settings = _roles.Get<IMongoDbSettings>();
            var name = Uniq("dt");
            var dt = new DataTable();
            dt.Columns.Add("nombre", typeof(string));
            dt.Columns.Add("edad", typeof(int));
            dt.Rows.Add("ana", 30);
            dt.Rows.Add("luis", DBNull.Value);
            using (var adapter = new AdapterBsonDocument { connectionString = settings.ConnectionString, databasename = settings.DatabaseName })
            {
                await adapter.SaveDataTableToCollection(dt, name);
                // An empty table must not throw.
                await adapter.SaveDataTableToCollection(dt.Clone(), name); // no rows: nothing to write
            }

            var docs = await new MongoClient(settings.ConnectionString).GetDatabase(settings.DatabaseName)
                .GetCollection<BsonDocument>(name).Find(new BsonDocument()).ToListAsync();
            Assert.Equal(2, docs.Count);
            Assert.Equal(30, docs.Single(d => d["nombre"] == "ana")["edad"].AsInt32);
            // DBNull is stored as BSON null.
            Assert.Equal(BsonNull.Value, docs.Single(d => d["nombre"] == "luis")["edad"]);
        }
    }
}
