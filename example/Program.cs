/*
 * Drives one provider over a "sensors" collection end to end: it builds a unique index on Name,
 * inserts four sensors and reports the ones the index refuses, then reads, marks and counts the
 * sensors reading above 20. On an empty collection the second "oven" is the only duplicate, the
 * read prints oven 180 and desk 21, and the run ends with "updated: 2" and "warm: 2 of 3".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using NationalInstruments.Skyline.DataStore;
using NationalInstruments.Skyline.DataStore.Core;
using NationalInstruments.Skyline.DataStore.Providers.Mongo;

// A caller's part: the connection string comes in as the first argument and reaches the library as a setting.
var settings = new ServiceSettings();
settings.AddSetting(SettingsConstants.MongoCustomConnectionString, args[0]);
var connectionSettings = new DataStoreConnectionProviderFactory()
    .CreateMongoDataStoreConnectionProvider(settings)
    .GetDataStoreConnectionSettings();
var context = new MongoDataContext(connectionSettings);
var sensors = new MongoDataProvider<Sensor>(context, "sensors", new ModelRegistrar());

// The index is created before the insert so that the second "oven" breaks it; if the collection
// already holds these names, every sensor comes back as a duplicate.
await sensors.CreateOrUpdateIndexes(new[]
{
    new IndexSpecification<Sensor>.Builder()
        .AddKeySelector(new IndexKeySelector<Sensor>(x => x.Name))
        .WithName("name")
        .WithUnique(true)
        .Build(),
});

try
{
    await sensors.Insert(new[]
    {
        new Sensor { Name = "oven", Reading = 180, Labels = new Dictionary<string, string> { ["room.number"] = "1.04" } },
        new Sensor { Name = "fridge", Reading = 4, Labels = new Dictionary<string, string> { ["room.number"] = "0.12" } },
        new Sensor { Name = "oven", Reading = 175, Labels = new Dictionary<string, string>() },
        new Sensor { Name = "desk", Reading = 21, Labels = new Dictionary<string, string> { ["$owner"] = "ana" } },
    });
}
catch (ProviderDuplicateKeyException<Sensor> e)
{
    // ProcessedItems lists the sensors stored despite the failure, oven, fridge and desk on a
    // first run, because the insert carries on past the duplicate.
    Console.WriteLine($"inserted: {string.Join(", ", e.ProcessedItems.Select(s => s.Name))}");
    Console.WriteLine($"duplicates: {string.Join(", ", e.DuplicateItems.Select(s => $"{s.Name} ({s.Reading})"))}");
}

var warm = new FilterParser<Sensor>().Parse("Reading > 20");
// Descending by Reading, skip 0, take 2: of the stored readings 180, 4 and 21 this returns oven
// 180, then desk 21.
var found = await sensors.Get(warm, new OrderByQuery<Sensor>(x => x.Reading, true), new PaginationQuery(0, 2));
foreach (var sensor in found)
{
    Console.WriteLine($"found: {sensor.Name} {sensor.Reading} {string.Join(" ", sensor.Labels.Select(l => $"{l.Key}={l.Value}"))}");
}

var updated = await sensors.Update(warm, new Changes<Sensor>().Add(x => x.Status, "warm"));
Console.WriteLine($"updated: {updated}");
Console.WriteLine($"warm: {await sensors.Count(x => x.Status == "warm")} of {await sensors.CountAll()}");

public class Sensor
{
    public ObjectId Id { get; set; }
    public string Name { get; set; }
    public double Reading { get; set; }
    public string Status { get; set; }
    public Dictionary<string, string> Labels { get; set; }
}

/// <summary>
/// Lets dictionary keys hold '.' and '$', which MongoDB reserves.
/// </summary>
public class ModelRegistrar : IBsonDataModelRegistrar
{
    public void RegisterModel()
    {
        // BsonSerializer registration is process-wide, so it applies to every later serialization
        // in the process, not only to this provider's.
        BsonSerializer.RegisterSerializationProvider(new StringKeyedDictionarySerializerProvider());
    }
}
