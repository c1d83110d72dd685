using System;
using System.Data.Common;

using Microsoft.Data.SqlClient;
using Npgsql;
using VistaDB.Provider;

namespace GalneZo.Common.DataAccess
{
    public static class Extensions
    {
        public static void AddWithValue(this DbParameterCollection parameters, string parameterName, object value)
        {
            switch (parameters)
            {
                case SqlParameterCollection sqlParameterCollection:
                    sqlParameterCollection.AddWithValue(parameterName, value);
                    return;
                case NpgsqlParameterCollection npgsqlParameterCollection:
                    npgsqlParameterCollection.AddWithValue(parameterName, value);
                    return;
                case VistaDBParameterCollection vistaDbParameterCollection:
                    vistaDbParameterCollection.AddWithValue(parameterName, value);
                    return;
                default:
                    throw new Exception("Type not supported.");
            }
        }
    }
}
