/*
 * Prepares a connection string before use. It removes an Embedded key whose value parses as a
 * boolean and, for MySql only, adds SslMode=Preferred when no SslMode is given. The string is
 * rebuilt only when one of these changes happened, so an untouched input comes back exactly as
 * given.
 */
using MySql.Data.MySqlClient;
using System.Collections.Generic;
using System.Data.Common;

namespace Dravodor.DatabaseConverter
{
    internal class MySQLHelper
    {
        public const string EMBEDDED_MODE = "Embedded";
        public const string SSL_MODE = "SslMode";
        public const string SSL_MODE_PREFERRED = "Preferred";


        public static string GetPreparedConnectionString(string connectionString, DatabaseType dbType)
        {
            DbConnectionStringBuilder csb = new DbConnectionStringBuilder();
            csb.ConnectionString = connectionString;

            bool modifyString = false;
            //Embedded mode
            object val;
            bool embedded;
            // An Embedded value that is not true or false stays in the string; the string cast
            // relies on the builder holding parsed values as strings.
            if (csb.TryGetValue(EMBEDDED_MODE, out val) && bool.TryParse((string)val, out embedded)) {
                csb.Remove(EMBEDDED_MODE);
                modifyString = true;
            }
            //SSL Mode
            if (dbType == DatabaseType.MySql && !csb.ContainsKey(SSL_MODE))
            {
                // Added only for MySql, and never replaces an SslMode the caller already set: the
                // connection is encrypted whenever the server offers it.
                csb.Add(SSL_MODE, SSL_MODE_PREFERRED);
                modifyString = true;
            }

            if (modifyString)
            {
                // Rebuilding through the builder may not reproduce the input text exactly, which
                // is why it is skipped when nothing changed.
                connectionString = csb.ToString();
            }

            return connectionString;
        }
    }
}
