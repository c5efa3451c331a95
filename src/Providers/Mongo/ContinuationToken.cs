/*
 * Builds and reads paging tokens for MongoDB queries. BuildToken packs the sort value of the last
 * returned document and its id into one Base64 string. Each DecodeToken overload turns such a
 * token back into a filter that selects only documents after that position. The DateTime, double
 * and string overloads split the token with GetSegments, while the single-selector overload pairs
 * with BuildToken(id). The value is written by EncodeValue in a form the matching overload parses
 * back, so the field type used to build and decode a token has to agree.
 */
using MongoDB.Driver;
using System;
using System.Linq.Expressions;

namespace NationalInstruments.Skyline.DataStore.Providers.Mongo
{
    public static class ContinuationToken
    {
        /// <summary>
        /// Used to separate segments of continuation tokens.
        /// </summary>
        public const char Separator = '_';

        /// <summary>
        /// Encodes the id alone, with no separator, for paging sorted on the id itself; decode it
        /// with the DecodeToken overload that takes a single string selector.
        /// </summary>
        public static string BuildToken(string id)
        {
            return Base64(id);
        }

        /// <summary>
        /// Joins the encoded value and the id with the separator before encoding. For example,
        /// value 2.5 and id "abc" give Base64 of "2.5_abc", and a null value gives Base64 of
        /// "_abc".
        /// </summary>
        public static string BuildToken(object value, string id)
        {
            var encodedValue = EncodeValue(value);
            var token = $"{encodedValue}{Separator}{id}";
            return Base64(token);
        }

        /// <summary>
        /// The whole decoded string is compared with the field, so the next page starts strictly
        /// after the last id: below it when descending, above it otherwise.
        /// </summary>
        public static FilterDefinition<T> DecodeToken<T>(string token, Expression<Func<T, string>> fieldSelector, bool descending = false)
        {
            var decodedToken = FromBase64(token);
            if (descending)
            {
                return Builders<T>.Filter.Lt(fieldSelector, decodedToken);
            }
            return Builders<T>.Filter.Gt(fieldSelector, decodedToken);
        }

        /// <summary>
        /// Set the filter definition for DateTime field using the continuation token.
        /// </summary>
        /// <typeparam name="TDoc">The document type the definition belongs to</typeparam>
        /// <param name="token">The continuation token for the query parameters.</param>
        /// <param name="fieldSelector">The expression to select the DateTime field.</param>
        /// <param name="tiebreakerSelector">The expression to select the tiebreaker field to use in case
        /// the field values are same in the document, e.g, id.</param>
        /// <param name="descending">The flag that indicates the query is sorted in the descending order.</param>
        /// <returns></returns>
        public static FilterDefinition<TDoc> DecodeToken<TDoc>(string token, Expression<Func<TDoc, DateTime>> fieldSelector, Expression<Func<TDoc, string>> tiebreakerSelector, bool descending = false)
        {
            var segments = GetSegments(token);
            // An empty value segment means the token was built from a null value, which gives no
            // DateTime to compare against, so the token is rejected.
            if (string.IsNullOrEmpty(segments.Item1))
            {
                throw new ArgumentException("Invalid continuation token.", nameof(token));
            }

            var tiebreakerFilter = Builders<TDoc>.Filter.Gt(tiebreakerSelector, segments.Item2);
            // Parses the round-trip text written by EncodeValue back to a DateTime before
            // comparing.
            var decodedValue = Iso8601StringToDateTime(segments.Item1);
            var beyondValueFilter = descending ? Builders<TDoc>.Filter.Lt(fieldSelector, decodedValue)
                                          : Builders<TDoc>.Filter.Gt(fieldSelector, decodedValue);
            var sameValueFilter = Builders<TDoc>.Filter.Eq(fieldSelector, decodedValue) & tiebreakerFilter;
            return beyondValueFilter | sameValueFilter;
        }

        public static FilterDefinition<TDoc> DecodeToken<TDoc>(string token, Expression<Func<TDoc, double>> fieldSelector, Expression<Func<TDoc, string>> tiebreakerSelector, bool descending = false)
        {
            var segments = GetSegments(token);
            if (string.IsNullOrEmpty(segments.Item1))
            {
                throw new ArgumentException("Invalid continuation token.", nameof(token));
            }

            var tiebreakerFilter = Builders<TDoc>.Filter.Gt(tiebreakerSelector, segments.Item2);
            var decodedValue = double.Parse(segments.Item1);
            var beyondValueFilter = descending ? Builders<TDoc>.Filter.Lt(fieldSelector, decodedValue)
                                          : Builders<TDoc>.Filter.Gt(fieldSelector, decodedValue);
            // Equal field values are told apart by a tiebreaker greater than the token id. For
            // example, an ascending token "2.5_abc" gives field > 2.5 or (field == 2.5 and
            // tiebreaker > "abc").
            var sameValueFilter = Builders<TDoc>.Filter.Eq(fieldSelector, decodedValue) & tiebreakerFilter;
            return beyondValueFilter | sameValueFilter;
        }

        public static FilterDefinition<TDoc> DecodeToken<TDoc>(string token, Expression<Func<TDoc, string>> fieldSelector, Expression<Func<TDoc, string>> tiebreakerSelector, bool descending = false)
        {
            var segments = GetSegments(token);
            var tiebreakerFilter = Builders<TDoc>.Filter.Gt(tiebreakerSelector, segments.Item2);
            FilterDefinition<TDoc>? beyondValueFilter = null;
            // An empty value segment means the last document had a null field, and MongoDB sorts
            // null below every string. Descending pages therefore continue only among nulls with
            // larger tiebreakers, while ascending pages take every non-null value plus the
            // remaining nulls.
            if (string.IsNullOrEmpty(segments.Item1))
            {
                return descending ? Builders<TDoc>.Filter.Eq(fieldSelector, default(string)) & tiebreakerFilter
                                  : Builders<TDoc>.Filter.Ne(fieldSelector, default(string)) | Builders<TDoc>.Filter.Eq(fieldSelector, default(string)) & tiebreakerFilter;
            }
            else
            {
                var decodedValue = segments.Item1;
                // Descending order places nulls last, so they follow every non-null value.
                beyondValueFilter = descending ? Builders<TDoc>.Filter.Lt(fieldSelector, decodedValue) | Builders<TDoc>.Filter.Eq(fieldSelector, default(string))
                                          : Builders<TDoc>.Filter.Gt(fieldSelector, decodedValue);
                var sameValueFilter = Builders<TDoc>.Filter.Eq(fieldSelector, decodedValue) & tiebreakerFilter;
                return beyondValueFilter | sameValueFilter;
            }
        }

        private static Tuple<string, string> GetSegments(string token)
        {
            var decodedToken = FromBase64(token);
            // Splitting at the last separator lets the value segment contain '_', and the id is
            // whatever follows it. A decoded token with no separator at all throws.
            var index = decodedToken.LastIndexOf(Separator);
            if (index < 0)
            {
                throw new ArgumentException("Invalid continuation token.", nameof(token));
            }
            return new Tuple<string, string>(decodedToken.Substring(0, index), decodedToken.Substring(index + 1));
        }

        private static string EncodeValue(object? value)
        {
            // Null becomes an empty value segment, which the decoders read as a null field value.
            if (value == null)
            {
                return string.Empty;
            }

            // Lookup uses the exact runtime type, so only double, string and DateTime values have
            // an entry; any other type makes the indexer throw KeyNotFoundException. DateTime uses
            // the "o" round-trip format so Iso8601StringToDateTime can restore its ticks and Kind.
            var encodings = new System.Collections.Generic.Dictionary<Type, Func<string?>>
            {
                [typeof(double)] = () => value.ToString(),
                [typeof(string)] = () => value as string,
                [typeof(DateTime)] = () => ((DateTime?)value)?.ToString("o"),
            };

            return encodings[value.GetType()]();
        }

        private static bool IsNullable(Type type) => Nullable.GetUnderlyingType(type) != null;

        private static string Base64(string text)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(text);
            return Convert.ToBase64String(bytes);
        }

        private static string FromBase64(string base64)
        {
            // Convert.FromBase64String throws FormatException for a token that is not valid
            // Base64, before any segment check runs.
            var bytes = Convert.FromBase64String(base64);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        private static string? Truncate(string str, int maxLength)
        {
            if (string.IsNullOrEmpty(str))
            {
                return str;
            }

            return str.Substring(0, Math.Min(str.Length, maxLength));
        }

        private static DateTime Iso8601StringToDateTime(string dateTimeString)
        {
            // RoundtripKind keeps the Kind stated in the string, so a "Z" suffix yields a Utc
            // value rather than local time.
            if (DateTime.TryParse(dateTimeString, null, System.Globalization.DateTimeStyles.RoundtripKind, out var date))
            {
                return date;
            }
            throw new ArgumentException("DateTime was not a valid ISO8601 string.", nameof(dateTimeString));
        }
    }
}
