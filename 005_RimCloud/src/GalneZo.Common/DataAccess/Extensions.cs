/*
 * Adds an AddWithValue call to the general DbParameterCollection, which lacks one, by forwarding
 * to the provider-specific collections for SQL Server, Npgsql and VistaDB. The data-access classes
 * call it on command.Parameters whatever provider is configured.
 */
using System;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Npgsql;
using VistaDB.Provider;

namespace GalneZo.Common.DataAccess
{
    public static class Extensions
    {
        /// <summary>
        /// The concrete collection type decides which provider's AddWithValue is used, because the
        /// base class has no such method to call.
        /// </summary>
        public static void AddWithValue(this DbParameterCollection parameters, string parameterName, object value)
        {
            if (parameters is SqlParameterCollection)
            {
                var sqlCollection = parameters as SqlParameterCollection;
                sqlCollection.AddWithValue(parameterName, value);
            }
            else if (parameters is NpgsqlParameterCollection)
            {
                var pgCollection = parameters as NpgsqlParameterCollection;
                pgCollection.AddWithValue(parameterName, value);
            }
            else if (parameters is VistaDBParameterCollection)
            {
                var vdbCollection = parameters as VistaDBParameterCollection;
                vdbCollection.AddWithValue(parameterName, value);
            }
            else
            {
                // Any other provider's collection throws, so a parameter is never silently left
                // out.
                throw new Exception("Type not supported.");
            }
        }
    }
}
