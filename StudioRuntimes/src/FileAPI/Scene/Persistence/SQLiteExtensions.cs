/*
 * Adds a parameter setter that stores a null string as DBNull.Value, which ADO.NET uses to mean
 * SQL NULL.
 */
using System;
using Microsoft.Data.Sqlite;

namespace StudioRuntimes.FileAPI.Scene.Persistence
{
    static class SQLiteExtensions
    {
        public static SqliteParameterCollection SafeSetValue(this SqliteParameterCollection @this, string key, string value)
        {
            // Looks up an existing parameter by name rather than adding one, and returns the
            // collection so calls can be chained.
            @this[key].Value = value as Object ?? DBNull.Value;
            return @this;
        }
    }
}
