/*
 * A string serializer that stores every '.' and '$' as the full-width '．' and '＄', and turns those
 * back into '.' and '$' when reading, so such values round-trip through MongoDB.
 */
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using System;

namespace NationalInstruments.Skyline.DataStore.Providers.Mongo
{
    public class HandleDollarsAndDotsStringSerializer : StringSerializer
    {
        protected override string DeserializeValue(BsonDeserializationContext context, BsonDeserializationArgs args)
        {
            // Reverses the substitution made in SerializeValue; ordinal comparison means only
            // these exact characters are swapped.
            return (base.DeserializeValue(context, args))
                .Replace("．", ".", StringComparison.Ordinal)
                .Replace("＄", "$", StringComparison.Ordinal); 
        }

        protected override void SerializeValue(BsonSerializationContext context, BsonSerializationArgs args, string value)
        {
            value = value.Replace(".", "．", StringComparison.Ordinal)
                            .Replace("$", "＄", StringComparison.Ordinal); //full-width dot and dollar are stored in place of '.' and '$', which MongoDB reserves.
            base.SerializeValue(context, args, value);
        }
    }
}
