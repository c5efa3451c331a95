/*
 * Holds a connection string and the database name parsed from it, and compares two settings by
 * both strings using ordinal comparison. Equals, GetHashCode and the two operators all agree, so
 * instances can serve as dictionary keys.
 */
using System;
using MongoDB.Driver.Core.Configuration;

namespace NationalInstruments.Skyline.DataStore.Core
{
    public class ConnectionSettings : IEquatable<ConnectionSettings>
    {
        public ConnectionSettings(string connectionString)
        {
            ConnectionString = connectionString;
            Database = !string.IsNullOrEmpty(connectionString) ? new ConnectionString(connectionString).DatabaseName :
                           string.Empty;
        }

        public string ConnectionString { get; }
        public string Database { get; }

        public bool Equals(ConnectionSettings other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return String.Equals(ConnectionString, other.ConnectionString, StringComparison.Ordinal) &&
                   String.Equals(Database, other.Database, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Requires the exact same runtime type, so a subclass instance never equals a base
            // instance here.
            return obj.GetType() == GetType() && Equals((ConnectionSettings)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = ConnectionString != null ? ConnectionString.GetHashCode(StringComparison.Ordinal) : 0;
                // Combines the two hashes with the multiply-by-397-and-XOR pattern. Inside
                // unchecked, overflow wraps around instead of throwing. A null string contributes
                // 0.
                hashCode = (hashCode * 397) ^
                           (Database != null ? Database.GetHashCode(StringComparison.Ordinal) : 0);
                return hashCode;
            }
        }

        public static bool operator ==(ConnectionSettings left, ConnectionSettings right)
        {
            // The static object.Equals handles nulls, so two nulls are equal, and otherwise it
            // calls the Equals(object) override.
            return Equals(left, right);
        }

        public static bool operator !=(ConnectionSettings left, ConnectionSettings right)
        {
            return !Equals(left, right);
        }
    }
}
