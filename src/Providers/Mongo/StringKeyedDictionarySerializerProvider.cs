using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;

namespace NationalInstruments.Skyline.DataStore.Providers.Mongo
{
   /// <summary>
   /// Provides serializer for Dictionary with HandleDollarsAndDotsStringSerializer as
   /// a key serializer thus ensuring that keys with $ as first char and keys containing $
   /// are correctly serialized an deserialized.
   /// </summary>
   public class StringKeyedDictionarySerializerProvider : IBsonSerializationProvider
    {
        /// <inheritdoc />
        public IBsonSerializer GetSerializer(Type type)
        {
            // Any type implementing a generic IDictionary with string keys gets this serializer;
            // other key types are left to the next provider.
            var dictionaryInterface = type.GetInterfaces()
                .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>) && i.GetGenericArguments()[0] == typeof(string))
                .FirstOrDefault();
            if (dictionaryInterface != null)
            {
                var serializerTypeDefinition = typeof(DictionaryInterfaceImplementerSerializer<,,>);
                // The serializer is closed over the concrete type plus its key and value types so
                // deserialization rebuilds the same dictionary class.
                var serializerType = serializerTypeDefinition.MakeGenericType(new[]
                    { type, dictionaryInterface.GetGenericArguments()[0], dictionaryInterface.GetGenericArguments()[1] });
                // dynamic is needed because WithKeySerializer is only reachable on the closed
                // generic type chosen at run time.
                dynamic serializer = Activator.CreateInstance(serializerType);
                return serializer.WithKeySerializer(new HandleDollarsAndDotsStringSerializer());
            }

            // Returning null lets the next registered provider supply a serializer for
            // non-dictionary types.
            return null;
        }
    }
}
