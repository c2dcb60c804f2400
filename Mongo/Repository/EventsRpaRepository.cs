/*
 * Builds MongoDB aggregation pipelines and runs them through GetDataByFilter, inherited from
 * AggregateRepository, which returns a list of JToken results. Four methods read the "event_rpa"
 * collection. They turn dateAut into day, month and year strings, count documents per day, type
 * and mask or label, sort newest first and cap the row count. Two methods read "operation_rpa" and
 * sum operation, continuity, event and error counters for a year, or for a year and month, with
 * mes == 0 meaning the whole year. Each call builds its own pipeline, so calls can run in any
 * order.
 */
using Service.Mongo.Settings;
using System.Collections.Generic;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;

namespace Service.Mongo.Repository
{
    /// <summary>
    /// Read-only query repository. Every method returns the awaited result of GetDataByFilter for
    /// one collection name and one fixed stage array, shaped only by its parameters.
    /// </summary>
    public class EventsRpaRepository : AggregateRepository
    {
        /// <summary>
        /// Only forwards the settings to the base class. All connection handling stays there.
        /// </summary>
        public EventsRpaRepository(IMongoDbSettings settings) : base(settings)
        {

        }

        /// <summary>
        /// Counts event_rpa documents per calendar day, tpy value and mask across the whole
        /// collection. It returns at most the 200 newest groups.
        /// </summary>
        public async Task<List<JToken>> GetEventsMaskAll()
        {
            // totalc is set to 1 on every document so that the later $sum yields a document count.
            // With no timezone given, $dateToString formats dateAut in UTC, so day boundaries are
            // UTC days. A document with no dateAut gets null date fields and lands in a null-date
            // group.
            var pipeline = new BsonDocument[]{
                new BsonDocument("$addFields",
                new BsonDocument()
                    .Add("fecha",
                    new BsonDocument("$dateToString",
                    new BsonDocument()
                        .Add("format", "%Y-%m-%d")
                        .Add("date", "$dateAut")))
                        .Add("totalc", 1.0)
                        .Add("dia",
                    new BsonDocument("$dateToString",
                    new BsonDocument()
                        .Add("format", "%d")
                        .Add("date", "$dateAut")))
                        .Add("mes",
                    new BsonDocument("$dateToString",
                    new BsonDocument()
                        .Add("format", "%m")
                        .Add("date", "$dateAut")))
                        .Add("anio",
                    new BsonDocument("$dateToString",
                    new BsonDocument()
                        .Add("format", "%Y")
                        .Add("date", "$dateAut")))),
                new BsonDocument("$addFields",
                new BsonDocument("fechanum",
                    new BsonDocument("$toInt",
                    new BsonDocument("$concat",
                    new BsonArray()
                        .Add("$anio")
                        .Add("$mes")
                        .Add("$dia"))))),
                new BsonDocument("$sort",
                new BsonDocument()
                    .Add("anio", -1.0)
                    .Add("mes", -1.0)
                    .Add("dia", -1.0)),
                new BsonDocument("$group",
                new BsonDocument("_id",
                    new BsonDocument()
                        .Add("fechan", "$fecha")
                        .Add("fechanumc", "$fechanum")
                        .Add("tipo", "$tpy")
                        .Add("etiqueta", "$mask"))
                .Add("totalCount",
                    new BsonDocument("$sum", "$totalc"))),
                new BsonDocument("$sort",
                new BsonDocument()
                    .Add("_id.fechanumc", -1.0)
                    .Add("_id.etiqueta", 1.0)),
                new BsonDocument("$limit", 200.0)};
            // The collection name and pipeline are passed straight through, and the awaited list
            // is returned unchanged.
            return await GetDataByFilter("event_rpa", pipeline);
        }

        /// <summary>
        /// Same pipeline as GetEventsMaskAll except that the group key uses lbl instead of mask.
        /// Results therefore count documents per day, tpy and label, still under the field name
        /// "etiqueta", capped at 200 groups.
        /// </summary>
        public async Task<List<JToken>> GetEventsLabelAll()
        {
            var pipeline = new BsonDocument[]{
                new BsonDocument("$addFields",
                new BsonDocument()
                    .Add("fecha",
                    new BsonDocument("$dateToString",
                    new BsonDocument()
                        .Add("format", "%Y-%m-%d")
                        .Add("date", "$dateAut")))
                        .Add("totalc", 1.0)
                        .Add("dia",
                    new BsonDocument("$dateToString",
                    new BsonDocument()
                        .Add("format", "%d")
                        .Add("date", "$dateAut")))
                        .Add("mes",
                    new BsonDocument("$dateToString",
                    new BsonDocument()
                        .Add("format", "%m")
                        .Add("date", "$dateAut")))
                        .Add("anio",
                    new BsonDocument("$dateToString",
                    new BsonDocument()
                        .Add("format", "%Y")
                        .Add("date", "$dateAut")))),
                new BsonDocument("$addFields",
                new BsonDocument("fechanum",
                    new BsonDocument("$toInt",
                    new BsonDocument("$concat",
                    new BsonArray()
                        .Add("$anio")
                        .Add("$mes")
                        .Add("$dia"))))),
                new BsonDocument("$sort",
                new BsonDocument()
                    .Add("anio", -1.0)
                    .Add("mes", -1.0)
                    .Add("dia", -1.0)),
                new BsonDocument("$group",
                new BsonDocument("_id",
                    new BsonDocument()
                        .Add("fechan", "$fecha")
                        .Add("fechanumc", "$fechanum")
                        .Add("tipo", "$tpy")
                        .Add("etiqueta", "$lbl"))
                .Add("totalCount",
                    new BsonDocument("$sum", "$totalc"))),
                new BsonDocument("$sort",
                new BsonDocument()
                    .Add("_id.fechanumc", -1.0)
                    .Add("_id.etiqueta", 1.0)),
                new BsonDocument("$limit", 200.0)};
            // Runs against the same event_rpa collection as the other event queries.
            return await GetDataByFilter("event_rpa", pipeline);
        }
        /// <summary>
        /// Restricts the daily counts to one label before any other stage. Grouping and sorting
        /// then run only on matching documents. The result is at most the 20 newest day and tpy
        /// groups for that label. A null argument makes $match select documents whose lbl is null
        /// or missing.
        /// </summary>
        public async Task<List<JToken>> GetEventsAllByLabel(string etiqueta)
        {
            // $match comes first so the date fields are computed only for documents with that
            // label. Everything after it mirrors GetEventsLabelAll apart from the smaller limit of
            // 20.
            var pipeline = new BsonDocument[]{
               new BsonDocument("$match",
            new BsonDocument("lbl", etiqueta)),
                new BsonDocument("$addFields",
                new BsonDocument()
                    .Add("fecha",
                    new BsonDocument("$dateToString",
                    new BsonDocument()
                        .Add("format", "%Y-%m-%d")
                        .Add("date", "$dateAut")))
                        .Add("totalc", 1.0)
                        .Add("dia",
                    new BsonDocument("$dateToString",
                    new BsonDocument()
                        .Add("format", "%d")
                        .Add("date", "$dateAut")))
                        .Add("mes",
                    new BsonDocument("$dateToString",
                    new BsonDocument()
                        .Add("format", "%m")
                        .Add("date", "$dateAut")))
                        .Add("anio",
                    new BsonDocument("$dateToString",
                    new BsonDocument()
                        .Add("format", "%Y")
                        .Add("date", "$dateAut")))),
                new BsonDocument("$addFields",
                new BsonDocument("fechanum",
                    new BsonDocument("$toInt",
                    new BsonDocument("$concat",
                    new BsonArray()
                        .Add("$anio")
                        .Add("$mes")
                        .Add("$dia"))))),
                new BsonDocument("$sort",
                new BsonDocument()
                    .Add("anio", -1.0)
                    .Add("mes", -1.0)
                    .Add("dia", -1.0)),
                new BsonDocument("$group",
                new BsonDocument("_id",
                    new BsonDocument()
                        .Add("fechan", "$fecha")
                        .Add("fechanumc", "$fechanum")
                        .Add("tipo", "$tpy")
                        .Add("etiqueta", "$lbl"))
                .Add("totalCount",
                    new BsonDocument("$sum", "$totalc"))),
                new BsonDocument("$sort",
                new BsonDocument()
                    .Add("_id.fechanumc", -1.0)
                    .Add("_id.etiqueta", 1.0)),
                new BsonDocument("$limit", 20.0)};
            // Same collection and call as the unfiltered queries. Only the pipeline differs.
            return await GetDataByFilter("event_rpa", pipeline);
        }

        /// <summary>
        /// Filters on mask but still groups by lbl. Documents sharing one mask but carrying
        /// different lbl values therefore produce separate rows for the same day and tpy. At most
        /// 20 groups are returned.
        /// </summary>
        public async Task<List<JToken>> GetEventsAllBymask(string mask)
        {
            // Apart from the leading $match on mask, these stages match those of
            // GetEventsAllByLabel.
            var pipeline = new BsonDocument[]{
               new BsonDocument("$match",
            new BsonDocument("mask", mask)),
                new BsonDocument("$addFields",
                new BsonDocument()
                    .Add("fecha",
                    new BsonDocument("$dateToString",
                    new BsonDocument()
                        .Add("format", "%Y-%m-%d")
                        .Add("date", "$dateAut")))
                        .Add("totalc", 1.0)
                        .Add("dia",
                    new BsonDocument("$dateToString",
                    new BsonDocument()
                        .Add("format", "%d")
                        .Add("date", "$dateAut")))
                        .Add("mes",
                    new BsonDocument("$dateToString",
                    new BsonDocument()
                        .Add("format", "%m")
                        .Add("date", "$dateAut")))
                        .Add("anio",
                    new BsonDocument("$dateToString",
                    new BsonDocument()
                        .Add("format", "%Y")
                        .Add("date", "$dateAut")))),
                new BsonDocument("$addFields",
                new BsonDocument("fechanum",
                    new BsonDocument("$toInt",
                    new BsonDocument("$concat",
                    new BsonArray()
                        .Add("$anio")
                        .Add("$mes")
                        .Add("$dia"))))),
                new BsonDocument("$sort",
                new BsonDocument()
                    .Add("anio", -1.0)
                    .Add("mes", -1.0)
                    .Add("dia", -1.0)),
                new BsonDocument("$group",
                new BsonDocument("_id",
                    new BsonDocument()
                        .Add("fechan", "$fecha")
                        .Add("fechanumc", "$fechanum")
                        .Add("tipo", "$tpy")
                        .Add("etiqueta", "$lbl"))
                .Add("totalCount",
                    new BsonDocument("$sum", "$totalc"))),
                new BsonDocument("$sort",
                new BsonDocument()
                    .Add("_id.fechanumc", -1.0)
                    .Add("_id.etiqueta", 1.0)),
                new BsonDocument("$limit", 20.0)};
            // The result rows have the same shape as those of the other three event methods.
            return await GetDataByFilter("event_rpa", pipeline);
        }
        /// <summary>
        /// Returns one document holding the summed operaciones, continuidad, eventos and errores
        /// from operation_rpa. It covers the whole of year anio when mes is 0, or only month mes of
        /// that year otherwise.
        /// </summary>
        public async Task<List<JToken>> GetEventsAllByMonth(int anio, int mes)
        {
                // A mes of 0 drops the month condition instead of matching mes == 0. Any other
                // value, including an out-of-range month, is matched literally and may simply find
                // nothing.
                if (mes == 0)
                {
                    // anio is sent as a 64-bit integer. MongoDB compares numbers by value across
                    // numeric types, so stored int32 or double years equal to it still match.
                    // Grouping on an empty _id folds every matched document into one group. When
                    // nothing matches, $group emits no document and the list is empty. $sum skips
                    // missing or non-numeric fields, treating them as adding 0.
                    var pipeline = new BsonDocument[]{
                    new BsonDocument("$match",
                        new BsonDocument()
                            .Add("anio", new BsonInt64(anio))),
                    new BsonDocument("$group",
                                new BsonDocument("_id",
                            new BsonDocument())
                        .Add("SUM(operaciones)",
                            new BsonDocument("$sum", "$operaciones"))
                        .Add("SUM(continuidad)",
                            new BsonDocument("$sum", "$continuidad"))
                        .Add("SUM(eventos)",
                            new BsonDocument("$sum", "$eventos"))
                        .Add("SUM(errores)",
                            new BsonDocument("$sum", "$errores"))),
                    new BsonDocument("$project",
                    new BsonDocument()
                        .Add("operaciones", "$SUM(operaciones)")
                        .Add("continuidad", "$SUM(continuidad)")
                        .Add("eventos", "$SUM(eventos)")
                        .Add("errores", "$SUM(errores)")
                        .Add("_id", 0))};
                    // The $project stage renames the "SUM(...)" accumulator fields to the plain
                    // counter names and removes _id. Callers therefore receive exactly four
                    // numeric fields.
                    return await GetDataByFilter("operation_rpa", pipeline);
                }
                else
                {
                // Same totals as the year branch, with the match narrowed to one month by adding
                // mes, also compared by numeric value.
                var pipeline = new BsonDocument[]{
                    new BsonDocument("$match",
                        new BsonDocument()
                            .Add("anio", new BsonInt64(anio))
                            .Add("mes", new BsonInt64(mes))),
                    new BsonDocument("$group",
                                new BsonDocument("_id",
                            new BsonDocument())
                        .Add("SUM(operaciones)",
                            new BsonDocument("$sum", "$operaciones"))
                        .Add("SUM(continuidad)",
                            new BsonDocument("$sum", "$continuidad"))
                        .Add("SUM(eventos)",
                            new BsonDocument("$sum", "$eventos"))
                        .Add("SUM(errores)",
                            new BsonDocument("$sum", "$errores"))),
                    new BsonDocument("$project",
                    new BsonDocument()
                        .Add("operaciones", "$SUM(operaciones)")
                        .Add("continuidad", "$SUM(continuidad)")
                        .Add("eventos", "$SUM(eventos)")
                        .Add("errores", "$SUM(errores)")
                        .Add("_id", 0))};
                        // At most one document comes back, because all matches share a single
                        // empty group key.
                        return await GetDataByFilter("operation_rpa", pipeline);
                }
        }
        /// <summary>
        /// Breaks the operation_rpa counter sums down per month and per etiqueta, instead of
        /// producing one grand total. mes == 0 again selects the whole year anio.
        /// </summary>
        public async Task<List<JToken>> GetEventsByAnioMonth(int anio, int mes)
        {
            // The branches differ only in the $match stage. The grouping, projection and sort are
            // identical.
            if (mes == 0)
            {
                // The group key is month plus etiqueta, so a whole-year query yields one row per
                // month for each label present. $project lifts mes and etiqueta out of _id next to
                // the four sums. The final sort orders rows by etiqueta ascending only, so the
                // order of months within one label is not set by this pipeline.
                var pipeline = new BsonDocument[]{
                    new BsonDocument("$match",
                        new BsonDocument()
                            .Add("anio", new BsonInt64(anio))),
                    new BsonDocument("$group",
                    new BsonDocument("_id",
                        new BsonDocument()
                            .Add("mes", "$mes")
                            .Add("etiqueta", "$etiqueta"))
                        .Add("SUM(operaciones)",
                            new BsonDocument("$sum", "$operaciones"))
                        .Add("SUM(continuidad)",
                            new BsonDocument("$sum", "$continuidad"))
                        .Add("SUM(eventos)",
                            new BsonDocument("$sum", "$eventos"))
                        .Add("SUM(errores)",
                            new BsonDocument("$sum", "$errores"))),
                    new BsonDocument("$project",
                    new BsonDocument()
                        .Add("etiqueta", "$_id.etiqueta")
                        .Add("mes", "$_id.mes")
                        .Add("operaciones", "$SUM(operaciones)")
                        .Add("continuidad", "$SUM(continuidad)")
                        .Add("eventos", "$SUM(eventos)")
                        .Add("errores", "$SUM(errores)")
                        .Add("_id", 0)),
                new BsonDocument("$sort",
                new BsonDocument()
                    .Add("etiqueta", 1))};
                // The returned rows carry etiqueta, mes, operaciones, continuidad, eventos and
                // errores, with no _id.
                return await GetDataByFilter("operation_rpa", pipeline);
            }
            else{
                // With one month matched, every row shares the same mes, so the output is
                // effectively one row per etiqueta holding that month's summed counters, sorted by
                // etiqueta.
                var pipeline = new BsonDocument[]{
                    new BsonDocument("$match",
                        new BsonDocument()
                            .Add("anio", new BsonInt64(anio))
                            .Add("mes", new BsonInt64(mes))),
                    new BsonDocument("$group",
                    new BsonDocument("_id",
                        new BsonDocument()
                            .Add("mes", "$mes")
                            .Add("etiqueta", "$etiqueta"))
                        .Add("SUM(operaciones)",
                            new BsonDocument("$sum", "$operaciones"))
                        .Add("SUM(continuidad)",
                            new BsonDocument("$sum", "$continuidad"))
                        .Add("SUM(eventos)",
                            new BsonDocument("$sum", "$eventos"))
                        .Add("SUM(errores)",
                            new BsonDocument("$sum", "$errores"))),
                    new BsonDocument("$project",
                    new BsonDocument()
                        .Add("etiqueta", "$_id.etiqueta")
                        .Add("mes", "$_id.mes")
                        .Add("operaciones", "$SUM(operaciones)")
                        .Add("continuidad", "$SUM(continuidad)")
                        .Add("eventos", "$SUM(eventos)")
                        .Add("errores", "$SUM(errores)")
                        .Add("_id", 0)),
                new BsonDocument("$sort",
                new BsonDocument()
                    .Add("etiqueta", 1))};
                // An empty list comes back when no operation_rpa documents exist for that year and
                // month.
                return await GetDataByFilter("operation_rpa", pipeline);
            }
        }
    }
}
