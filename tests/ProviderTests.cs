/*
 * Exercises MongoDataProvider end to end against the shared test server. It covers connection
 * settings, inserts and duplicate handling, filtered, sorted, paged and projected reads, counted
 * writes, index creation, and the expression rewrites whose output must run on the server. Most
 * tests start from Seeded, whose four records have ids 1 to 4, names b, a, c, d and values 2, 3,
 * 1, 4, so the expected id lists below can be checked by hand; unsorted results come back in
 * insertion order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using NationalInstruments.Skyline.DataStore.Core;
using NationalInstruments.Skyline.DataStore.Expressions;
using NationalInstruments.Skyline.DataStore.Providers.Mongo;
using Xunit;

namespace NationalInstruments.Skyline.DataStore.Tests
{
    [Collection(MongoServerCollection.Name)]
    public class ProviderTests
    {
        private readonly MongoServerFixture _server;
        private readonly string _collection = Guid.NewGuid().ToString("N");

        public ProviderTests(MongoServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Tags is set to an empty dictionary rather than null, while Score and Extra keep their
        /// defaults, which the index and write tests rely on.
        /// </summary>
        private static Record New(string id, string name, int value) =>
            new Record { Id = id, Name = name, Value = value, Tags = new Dictionary<string, string>() };

        private async Task<MongoDataProvider<Record>> Seeded()
        {
            var provider = _server.CreateProvider<Record>(_collection);
            await provider.Insert(new[] { New("1", "b", 2), New("2", "a", 3), New("3", "c", 1), New("4", "d", 4) });
            return provider;
        }

        private static IEnumerable<string> Ids(IEnumerable<Record> records) => records.Select(r => r.Id);

        [Fact]
        public async Task ConnectsToTheDatabaseNamedInTheSettings()
        {
            var connectionString = $"mongodb://127.0.0.1:{_server.Port}/jobone";
            var settings = new ServiceSettings(new Dictionary<string, string> { [SettingsConstants.MongoCustomConnectionString] = connectionString });
            var factory = new DataStoreConnectionProviderFactory();
            var connectionSettings = factory.CreateMongoDataStoreConnectionProvider(settings).GetDataStoreConnectionSettings();

            await new MongoDataProvider<Record>(new MongoDataContext(connectionSettings), "records").Insert(New("1", "a", 1));

            // The database is taken from the path of the connection string.
            Assert.Equal("jobone", connectionSettings.Database);
            var stored = new MongoClient(connectionString).GetDatabase("jobone").GetCollection<BsonDocument>("records");
            Assert.Equal(1, await stored.CountDocumentsAsync(FilterDefinition<BsonDocument>.Empty));
            // ConnectionSettings compares by value with ==, and two strings differing only in the
            // case of the database name are not equal.
            Assert.True(connectionSettings == new ConnectionSettings(connectionString));
            Assert.NotEqual(connectionSettings, new ConnectionSettings(connectionString.Replace("jobone", "JobOne")));
            var empty = factory.CreateMongoDataStoreConnectionProvider(new ServiceSettings()).GetDataStoreConnectionSettings();
            // With no connection string setting, both values come back as empty strings rather
            // than null.
            Assert.Equal((string.Empty, string.Empty), (empty.ConnectionString, empty.Database));
        }

        [Fact]
        public async Task InsertStoresItems()
        {
            var provider = _server.CreateProvider<Record>(_collection);

            await provider.Insert(New("1", "a", 1));
            await provider.Insert(new[] { New("2", "b", 2), New("3", "c", 3) });

            Assert.Equal(new[] { "1", "2", "3" }, Ids(await provider.GetAll()));
            // A single-item insert of an existing id also throws the duplicate exception, listing
            // that item.
            var duplicate = await Assert.ThrowsAsync<ProviderDuplicateKeyException<Record>>(() => provider.Insert(New("2", "x", 9)));
            Assert.Equal("2", duplicate.DuplicateItems.Single().Id);
        }

        [Fact]
        public async Task InsertReportsDuplicatesAndStoresTheItemsAfterThem()
        {
            var provider = await Seeded();

            // Id 1 (already stored) and the second 6 (repeating one in the same batch) are
            // duplicates. The insert carries on past each, so 5, 6 and 7 are stored and reported
            // as processed.
            var exception = await Assert.ThrowsAsync<ProviderDuplicateKeyException<Record>>(() =>
                provider.Insert(new[] { New("5", "e", 5), New("1", "x", 0), New("6", "f", 6), New("6", "y", 0), New("7", "g", 7) }));

            Assert.Equal(new[] { "5", "6", "7" }, Ids(exception.ProcessedItems));
            Assert.Equal(new[] { "x", "y" }, exception.DuplicateItems.Select(r => r.Name));
            // The stored order is the four seeded names, then the three new records in batch
            // order.
            Assert.Equal(new[] { "b", "a", "c", "d", "e", "f", "g" }, (await provider.GetAll()).Select(r => r.Name));
        }

        [Fact]
        public async Task InsertWrapsOtherWriteErrors()
        {
            // The server refuses an array as _id, which is no duplicate key.
            var provider = _server.CreateProvider<ArrayKeyed>(_collection);

            // Both the single-item and the batch overload turn such a failure into
            // InvalidOperationException rather than the duplicate exception.
            await Assert.ThrowsAsync<InvalidOperationException>(() => provider.Insert(new ArrayKeyed { Id = new[] { 1 } }));
            await Assert.ThrowsAsync<InvalidOperationException>(() => provider.Insert(new[] { new ArrayKeyed { Id = new[] { 2 } } }));
        }

        public class ArrayKeyed
        {
            public int[] Id { get; set; }
        }

        [Fact]
        public async Task ReadsFiltersSortsPagesAndCounts()
        {
            var provider = await Seeded();

            // Value > 1 keeps ids 1, 2 and 4 (values 2, 3 and 4). Sorting by Name gives a, b, d,
            // that is 2, 1, 4, and skipping one and taking two of the unsorted list gives 2 and 4.
            Assert.Equal(new[] { "1", "2", "4" }, Ids(await provider.Get(x => x.Value > 1)));
            Assert.Equal(new[] { "2", "1", "4" }, Ids(await provider.Get(x => x.Value > 1, new OrderByQuery<Record>(x => x.Name))));
            Assert.Equal(new[] { "2", "4" }, Ids(await provider.Get(x => x.Value > 1, new PaginationQuery(1, 2))));
            // Descending by Value the order is 4, 2, 1, 3; skip 1, take 2 leaves 2 and 1.
            Assert.Equal(new[] { "2", "1" }, Ids(await provider.Get(x => true, new OrderByQuery<Record>(x => x.Value, true), new PaginationQuery(1, 2))));
            Assert.Equal(4, (await provider.GetAll()).Count());
            Assert.Equal(3, await provider.Count(x => x.Value > 1));
            Assert.Equal(4, await provider.CountAll());
        }

        [Fact]
        public async Task PaginationTakeMinusOneIsUnlimitedAndZeroIsKept()
        {
            var provider = await Seeded();
            var byId = new OrderByQuery<Record>(x => x.Id);

            // Skip 1 with take -1 returns every record after the first, and negative skip and
            // take, as in -5 and -9, return all four.
            Assert.Equal(new[] { "2", "3", "4" }, Ids(await provider.Get(x => true, byId, new PaginationQuery(1, -1))));
            Assert.Equal(new[] { "1", "2", "3", "4" }, Ids(await provider.Get(x => true, byId, new PaginationQuery(-5, -9))));
            // Take 0 is kept as a limit, not read as "no limit", and the driver refuses a limit of 0.
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => provider.Get(x => true, byId, new PaginationQuery(1, 0)));
        }

        [Fact]
        public async Task ReadsRejectNullArguments()
        {
            var provider = _server.CreateProvider<Record>(_collection);
            var orderBy = new OrderByQuery<Record>(x => x.Id);

            // Each overload refuses a null filter, order, pagination or replacement with
            // ArgumentNullException.
            await Assert.ThrowsAsync<ArgumentNullException>(() => provider.Get(null));
            await Assert.ThrowsAsync<ArgumentNullException>(() => provider.Get(x => true, (OrderByQuery<Record>)null));
            await Assert.ThrowsAsync<ArgumentNullException>(() => provider.Get(x => true, (PaginationQuery)null));
            await Assert.ThrowsAsync<ArgumentNullException>(() => provider.Get(x => true, orderBy, null));
            await Assert.ThrowsAsync<ArgumentNullException>(() => provider.Update(null, new Changes<Record>()));
            await Assert.ThrowsAsync<ArgumentNullException>(() => provider.Replace(x => true, null));
        }

        [Fact]
        public async Task ReadsReturnOnlyTheSelectedValues()
        {
            var provider = await Seeded();
            var byName = new OrderByQuery<Record>(x => x.Name, true);

            Assert.Equal(new[] { "b", "a", "d" }, await provider.Get(x => x.Value > 1, x => x.Name));
            // Descending by name the matches run d, b, a, so their values read 4, 2, 3.
            Assert.Equal(new[] { 4, 2, 3 }, await provider.Get(x => x.Value > 1, byName, x => x.Value));
            Assert.Equal(new[] { "a" }, await provider.Get(x => x.Value > 1, new PaginationQuery(1, 1), x => x.Name));
            // Descending by name the full order is d, c, b, a. Skipping one and taking two gives c
            // (id 3, value 1) and b (id 1, value 2), whose values double to 2 and 4.
            var pairs = await provider.Get(x => true, byName, new PaginationQuery(1, 2), x => new { x.Id, Double = x.Value * 2 });
            Assert.Equal(new[] { ("3", 2), ("1", 4) }, pairs.Select(p => (p.Id, p.Double)));
            Assert.Equal(new[] { 2, 3, 1, 4 }, await provider.GetAll(x => x.Value));
        }

        [Fact]
        public async Task UntypedGetReturnsProjectedObjects()
        {
            var provider = await Seeded();
            var projection = FilterExpressionParser.Parse(typeof(Record), null, "new (Name, Value)");

            // The order comes as text, "Name desc". Value > 1 matches b, a, d, which sorted
            // descending is d, b, a, and skip 1 leaves b and a.
            var result = (await provider.Get(x => x.Value > 1, "Name desc", new PaginationQuery(1, 5), projection)).ToList();

            // Each result is an instance of the runtime class that the parsed projection returns.
            Assert.Equal(projection.ReturnType, result[0].GetType());
            Assert.Equal(new[] { "b", "a" }, result.Select(o => o.GetType().GetProperty("Name").GetValue(o)));
            Assert.Equal(new object[] { 2, 3 }, result.Select(o => o.GetType().GetProperty("Value").GetValue(o)));
        }

        [Fact]
        public async Task UntypedGetTakesEachArgumentAsOptional()
        {
            var provider = await Seeded();

            // All four arguments may be null: no filter, no order, no paging and no projection
            // return the four whole records.
            Assert.Equal(4, (await provider.Get(null, null, null, null)).Count());
            // Ordered by Value ascending, ids 3 (value 1) and 1 (value 2) come first; without a
            // projection the objects are Records.
            Assert.Equal(new[] { "3", "1" }, (await provider.Get(null, "Value", new PaginationQuery(0, 2), null)).Cast<Record>().Select(r => r.Id));
        }

        [Fact]
        public async Task WritesChangeStoredRecordsAndCountThem()
        {
            var provider = await Seeded();

            // Value < 3 matches ids 1 and 3, and Value > 2 matches ids 2 and 4, which get Extra
            // "e". The replacement of id 4 has no Extra, so its "e" is lost, and the delete then
            // removes the two records renamed "z".
            Assert.Equal(2, await provider.Update(x => x.Value < 3, new Changes<Record>().Add(x => x.Name, "z").Add(x => x.Score, 1.5)));
            Assert.Equal(2, await provider.AddField(x => x.Value > 2, nameof(Record.Extra), "e"));
            Assert.Equal(1, await provider.Replace(x => x.Id == "4", New("4", "r", 40)));
            Assert.Equal(2, await provider.Delete(x => x.Name == "z"));

            var remaining = (await provider.GetAll()).ToList();
            Assert.Equal(new[] { ("2", "a", 3, "e"), ("4", "r", 40, null) }, remaining.Select(r => (r.Id, r.Name, r.Value, r.Extra)));
            // An update with no changes is refused with ArgumentNullException.
            await Assert.ThrowsAsync<ArgumentNullException>(() => provider.Update(x => true, new Changes<Record>()));
        }

        [Fact]
        public async Task UpdateCountsOnlyChangedRecords()
        {
            var provider = await Seeded();

            // Value <= 2 matches ids 1 (already named b) and 3, so only one record changes and 1
            // is returned. A replace that matches nothing returns 0.
            Assert.Equal(1, await provider.Update(x => x.Value <= 2, new Changes<Record>().Add(x => x.Name, "b")));
            Assert.Equal(0, await provider.Replace(x => x.Id == "9", New("9", "n", 0)));
        }

        [Fact]
        public async Task IndexesAreCreatedAndEnforced()
        {
            var provider = await Seeded();
            var unique = new IndexSpecification<Record>.Builder()
                .AddKeySelector(new IndexKeySelector<Record>(x => x.Name))
                .WithName("name")
                .WithUnique(true)
                .Build();

            await provider.CreateOrUpdateIndexes(new[] { unique });

            var indexes = await ListIndexes();
            Assert.Equal(new BsonDocument("Name", 1), indexes["name"]["key"]);
            Assert.True(indexes["name"]["unique"].AsBoolean);
            // The unique index, not the _id, makes this insert a duplicate: the name "a" is held
            // by record 2.
            await Assert.ThrowsAsync<ProviderDuplicateKeyException<Record>>(() => provider.Insert(New("5", "a", 5)));
            // A unique index that the stored records already break is refused, not passed over.
            var uniqueValue = new IndexSpecification<Record>.Builder().AddKeySelector(new IndexKeySelector<Record>(x => x.Score)).WithName("score").WithUnique(true).Build();
            // All four seeded records share the Score that New leaves unset, so the server's error
            // surfaces as MongoCommandException.
            await Assert.ThrowsAsync<MongoCommandException>(() => provider.CreateOrUpdateIndexes(new[] { uniqueValue }));
            Assert.False((await ListIndexes()).ContainsKey("score"));
            // A builder with no key selector cannot build.
            Assert.Throws<ArgumentException>(() => new IndexSpecification<Record>.Builder().Build());
        }

        [Fact]
        public async Task ConflictingIndexOfTheSameNameIsReplaced()
        {
            var provider = await Seeded();
            var builder = new IndexSpecification<Record>.Builder().WithName("value");
            await provider.CreateOrUpdateIndexes(new[] { builder.AddKeySelector(new IndexKeySelector<Record>(x => x.Value)).Build() });

            // Same name, other options; then same name, other keys.
            await provider.CreateOrUpdateIndexes(new[] { builder.WithUnique(true).Build() });
            Assert.True((await ListIndexes())["value"]["unique"].AsBoolean);
            var descending = new IndexKeySelector<Record>(x => x.Score, new IndexKeySelectorProperties(IndexKeyOrderBy.Descending));
            // Neither change is refused. Each call leaves a single index named "value", first with
            // the new unique option and finally with the descending Score key.
            await provider.CreateOrUpdateIndexes(new[] { new IndexSpecification<Record>.Builder().WithName("value").AddKeySelector(descending).Build() });

            Assert.Equal(new BsonDocument("Score", -1), (await ListIndexes())["value"]["key"]);
        }

        [Fact]
        public async Task PolicyCheckedFilterSelectsOnlyReadableRecords()
        {
            var provider = await Seeded();
            var rights = new ResourcesByMemberAccessRights<Record>();
            rights.SetResourcesThatCanAccessMember(x => x.Value, new[] { "1", "2", "3" });
            rights.SetResourcesThatCanAccessNotConfiguredMembers(new[] { "2", "4" });
            Expression<Func<Record, bool>> filter = x => x.Value > 1 && x.Name != "q";

            // Value > 1 keeps 1, 2 and 4. Value is readable by 1, 2 and 3, and Name, with no
            // policy of its own, only by 2 and 4, which leaves record 2.
            var checkedFilter = QueryFilterPolicyChecksInserter.InsertPolicyChecksInFilter(filter, rights, x => x.Id);

            Assert.Equal(new[] { "2" }, Ids(await provider.Get((Expression<Func<Record, bool>>)checkedFilter)));
        }

        [Fact]
        public async Task KeysContainsFilterSelectsRecordsWithTheKey()
        {
            var provider = await Seeded();
            // Seeded records have empty Tags, so record 5 is the only one with the key "k".
            await provider.Insert(new Record { Id = "5", Tags = new Dictionary<string, string> { ["k"] = "v" } });

            var filter = new DictionaryKeysContainsExpressionReplacer<string, string>().Modify((Expression<Func<Record, bool>>)(x => x.Tags.Keys.Contains("k")));

            // The rewritten filter runs on the server and selects record 5 alone.
            Assert.Equal(new[] { "5" }, Ids(await provider.Get((Expression<Func<Record, bool>>)filter)));
        }

        private async Task<Dictionary<string, BsonDocument>> ListIndexes()
        {
            var indexes = await (await _server.Collection<BsonDocument>(_collection).Indexes.ListAsync()).ToListAsync();
            // Indexes are keyed by name, as the tests look them up by the names they gave.
            return indexes.ToDictionary(i => i["name"].AsString);
        }
    }
}
