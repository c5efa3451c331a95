/*
 * Runs the MongoDB helper code against the shared test server. It covers paging with continuation
 * tokens over several sort fields, building sorts and id filters, storing dictionary keys that
 * hold '.' or '$', and bulk single-record updates. xUnit builds a new instance per test, so each
 * test gets its own randomly named collection in the shared "tests" database and sees only its own
 * records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson.Serialization.Options;
using MongoDB.Driver;
using NationalInstruments.Skyline.DataStore.Core;
using NationalInstruments.Skyline.DataStore.Providers.Mongo;
using Xunit;

namespace NationalInstruments.Skyline.DataStore.Tests
{
    [Collection(MongoServerCollection.Name)]
    public class MongoHelperTests
    {
        private static readonly DateTime Day = new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly MongoServerFixture _server;
        private readonly string _collection = Guid.NewGuid().ToString("N");

        public MongoHelperTests(MongoServerFixture server)
        {
            _server = server;
        }

        private async Task<IMongoCollection<Record>> Seeded()
        {
            // Ids 1 to 6 get names b, null, a, b, null, c, scores 2.5, 1.0, 2.5, 0.5, 2.5, 3.5 and
            // day offsets 2, 1, 2, 0, 2, 3, so each sort field has ties that only the id can
            // break.
            var names = new[] { "b", null, "a", "b", null, "c" };
            var scores = new[] { 2.5, 1.0, 2.5, 0.5, 2.5, 3.5 };
            var days = new[] { 2, 1, 2, 0, 2, 3 };
            await _server.CreateProvider<Record>(_collection).Insert(Enumerable.Range(0, 6).Select(i => new Record
            {
                Id = (i + 1).ToString(), Name = names[i], Score = scores[i], Time = Day.AddDays(days[i]),
            }));
            return _server.Collection<Record>(_collection);
        }

        /// <summary>
        /// Reads the whole collection two records at a time, each page after the first selected by
        /// the token built from the last record of the page before.
        /// </summary>
        private static async Task<string> PageThrough(IMongoCollection<Record> collection, string field, bool descending,
            Func<Record, object> value, Func<string, bool, FilterDefinition<Record>> decode)
        {
            var sort = MongoHelper.BuildMongoDbSortDefinition<Record>(field, descending);
            // An ascending _id sort is added after any other field, even when that field sorts
            // descending. Tied records therefore have one fixed order that the token's id can
            // resume from.
            sort = field == "_id" ? sort : Builders<Record>.Sort.Combine(sort, Builders<Record>.Sort.Ascending("_id"));
            var ids = new List<string>();
            string token = null;
            while (true)
            {
                // Example with Name ascending: page one is 2 and 5 (both null), whose token
                // carries null and id 5. The next filter yields 3 then 1, and the token ("b", "1")
                // leads to 4 and 6.
                var filter = token == null ? FilterDefinition<Record>.Empty : decode(token, descending);
                var page = await collection.Find(filter).Sort(sort).Limit(2).ToListAsync();
                // With six records the loop makes three full pages and stops on an empty fourth.
                if (page.Count == 0)
                {
                    return string.Join(",", ids);
                }

                ids.AddRange(page.Select(r => r.Id));
                // page[^1] is the last record of the page. An _id sort needs only its id; other
                // sorts need the field value plus the id for ties.
                token = field == "_id" ? ContinuationToken.BuildToken(page[^1].Id) : ContinuationToken.BuildToken(value(page[^1]), page[^1].Id);
            }
        }

        [Fact]
        public async Task IdTokenSelectsTheNextPage()
        {
            var collection = await Seeded();

            Assert.Equal("1,2,3,4,5,6", await PageThrough(collection, "_id", false, null, (t, d) => ContinuationToken.DecodeToken<Record>(t, x => x.Id, d)));
            Assert.Equal("6,5,4,3,2,1", await PageThrough(collection, "_id", true, null, (t, d) => ContinuationToken.DecodeToken<Record>(t, x => x.Id, d)));
        }

        [Fact]
        public async Task StringTokensPageThroughNullsInBothDirections()
        {
            var collection = await Seeded();

            // MongoDB sorts null below every string, so the null-named records 2 and 5 come first
            // ascending and last descending.
            Assert.Equal("2,5,3,1,4,6", await PageThrough(collection, "Name", false, r => r.Name, (t, d) => ContinuationToken.DecodeToken<Record>(t, x => x.Name, x => x.Id, d)));
            Assert.Equal("6,1,4,3,2,5", await PageThrough(collection, "Name", true, r => r.Name, (t, d) => ContinuationToken.DecodeToken<Record>(t, x => x.Name, x => x.Id, d)));
        }

        [Fact]
        public async Task DoubleAndDateTimeTokensBreakTiesById()
        {
            var collection = await Seeded();

            // Score ties at 2.5 (records 1, 3 and 5) and Time ties at day 2 (the same records) are
            // both broken by ascending id, even in the descending Time order.
            Assert.Equal("4,2,1,3,5,6", await PageThrough(collection, "Score", false, r => r.Score, (t, d) => ContinuationToken.DecodeToken<Record>(t, x => x.Score, x => x.Id, d)));
            Assert.Equal("6,1,3,5,2,4", await PageThrough(collection, "Time", true, r => r.Time, (t, d) => ContinuationToken.DecodeToken<Record>(t, x => x.Time, x => x.Id, d)));
        }

        [Fact]
        public void BadTokensThrow()
        {
            // Each token is refused with ArgumentException. The cases are a token carrying a
            // single value where a value and an id are expected, a null value for the double
            // Score, and text that cannot be read as a DateTime.
            Assert.Throws<ArgumentException>(() => ContinuationToken.DecodeToken<Record>(ContinuationToken.BuildToken("noseparator"), x => x.Name, x => x.Id));
            Assert.Throws<ArgumentException>(() => ContinuationToken.DecodeToken<Record>(ContinuationToken.BuildToken(null, "1"), x => x.Score, x => x.Id));
            Assert.Throws<ArgumentException>(() => ContinuationToken.DecodeToken<Record>(ContinuationToken.BuildToken("May", "1"), x => x.Time, x => x.Id));
        }

        [Fact]
        public async Task HelpersBuildSortsAndIdFilters()
        {
            var collection = _server.Collection<BsonDocument>(_collection);
            var ids = Enumerable.Range(0, 3).Select(_ => ObjectId.GenerateNewId()).ToList();
            await collection.InsertManyAsync(ids.Select((id, i) => new BsonDocument { ["_id"] = id, ["n"] = i }));

            var sort = MongoHelper.BuildMongoDbSortDefinition<BsonDocument>("n", true);
            // Of ids[0] and ids[2], sorted by n descending, n 2 comes before n 0; the middle
            // document is left out by the filter.
            var found = await collection.Find(MongoHelper.BuildMongoDbIdsFilter<BsonDocument>(new List<string> { ids[0].ToString(), ids[2].ToString() })).Sort(sort).ToListAsync();

            Assert.Equal(new[] { 2, 0 }, found.Select(d => d["n"].AsInt32));
            Assert.Null(MongoHelper.BuildMongoDbSortDefinition<BsonDocument>(null, true));
            // An empty id list gives a filter that matches all three documents, not none.
            Assert.Equal(3, await collection.CountDocumentsAsync(MongoHelper.BuildMongoDbIdsFilter<BsonDocument>(new List<string>())));
            // One bad entry fails the whole call, and the exception names the string it could not
            // read.
            var invalid = Assert.Throws<InvalidObjectIdException>(() => MongoHelper.BuildMongoDbIdsFilter<BsonDocument>(new List<string> { ids[0].ToString(), "bad" }));
            Assert.Equal("bad", invalid.ObjectId);
        }

        public class KeyedRecord
        {
            public string Id { get; set; }
            public Dictionary<string, int> Counts { get; set; }
            [BsonDictionaryOptions(DictionaryRepresentation.ArrayOfArrays)]
            public Dictionary<int, string> Labels { get; set; }
        }

        private class DictionaryKeysRegistrar : IBsonDataModelRegistrar
        {
            public void RegisterModel()
            {
                BsonSerializer.RegisterSerializationProvider(new StringKeyedDictionarySerializerProvider());
            }
        }

        [Fact]
        public async Task DollarsAndDotsInDictionaryKeysRoundTrip()
        {
            var provider = _server.CreateProvider<KeyedRecord>(_collection, new DictionaryKeysRegistrar());
            var counts = new Dictionary<string, int> { ["a.b"] = 1, ["$c"] = 2, ["d"] = 3 };

            // A dictionary with keys of another type keeps the driver's own serializer.
            await provider.Insert(new KeyedRecord { Id = "1", Counts = counts, Labels = new Dictionary<int, string> { [4] = "e" } });

            var stored = await _server.Collection<BsonDocument>(_collection).Find(FilterDefinition<BsonDocument>.Empty).SingleAsync();
            // The serializer stores '.' and '$' as the full-width characters shown and leaves "d"
            // as it is; the next line shows that reading restores the original keys.
            Assert.Equal(new[] { "a．b", "＄c", "d" }, stored["Counts"].AsBsonDocument.Names);
            Assert.Equal(counts, (await provider.GetAll()).Single().Counts);
            Assert.Equal("e", (await provider.GetAll()).Single().Labels[4]);
        }

        [Fact]
        public async Task UpdateOperationsUpdateOneRecordEachAndUpsert()
        {
            var collection = await Seeded();
            var operations = new[]
            {
                new MongoUpdateOperation<Record>(Builders<Record>.Filter.Eq(x => x.Name, "b"), new Changes<Record>().Add(x => x.Value, 7).AsMongoUpdateDefinition()),
                new MongoUpdateOperation<Record>(Builders<Record>.Filter.Eq(x => x.Id, "9"), Builders<Record>.Update.Set(x => x.Name, "new"), true),
            };

            // Each operation becomes an UpdateOne model, so only one of the two records named "b"
            // (ids 1 and 4) is changed. The second operation, on the missing id 9 with upsert set,
            // inserts a record instead.
            var result = await collection.BulkWriteAsync(operations.Select(o => o.ToUpdateOneModel()));

            // The upsert is counted under Upserts, not ModifiedCount.
            Assert.Equal((1, 1), (result.ModifiedCount, result.Upserts.Count));
            Assert.Equal(new[] { "1" }, (await collection.Find(x => x.Value == 7).ToListAsync()).Select(r => r.Id));
            Assert.Equal("new", (await collection.Find(x => x.Id == "9").SingleAsync()).Name);
        }
    }
}
