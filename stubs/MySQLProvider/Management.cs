// Small working replacement for the JalmeZo MySQL provider's Schema.Management: creates the JalmeZo
// tables and their indexes in the connection's MySQL database. Column order is the order of the
// converter's text files, which its importer loads without column lists.
using System;

using MySql.Data.MySqlClient;

namespace Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.MySQL.Schema
{
    public class Management : IDisposable
    {
        private static readonly string[] _ValueTables =
        {
            "BOOL_DATA TINYINT", "INT_DATA INT", "FLOAT_DATA FLOAT", "CURRENCY_DATA BIGINT", "SHORT_DATA SMALLINT",
            "INT64_DATA BIGINT", "FILETIME_DATA BIGINT", "DOUBLE_DATA DOUBLE", "STRING_DATA VARCHAR(2000)", "BLOB_DATA LONGBLOB"
        };

        private readonly MySqlConnection _Connection;

        public Management(string connectionString)
        {
            _Connection = new MySqlConnection(connectionString);
            _Connection.Open();
        }

        public CreateOperations Create
        {
            get { return new CreateOperations(this); }
        }

        private void _Execute(string sql)
        {
            using (var command = new MySqlCommand(sql, _Connection))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Adds the (OBJECTS_ID, TAGID) index of each value table and of RELATION_DATA where it is
        /// missing.
        /// </summary>
        public void CreateOrUpdateIndexes()
        {
            foreach (var table in _ValueTables)
                _CreateIndexIfMissing(table.Split(' ')[0]);
            _CreateIndexIfMissing("RELATION_DATA");
        }

        private void _CreateIndexIfMissing(string table)
        {
            var index = "IX_" + table + "_OBJECTS_TAG";
            using (var command = new MySqlCommand("SELECT COUNT(*) FROM information_schema.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @table AND INDEX_NAME = @index", _Connection))
            {
                command.Parameters.AddWithValue("@table", table);
                command.Parameters.AddWithValue("@index", index);
                if (Convert.ToInt32(command.ExecuteScalar()) != 0)
                    return;
            }
            _Execute(string.Format("CREATE INDEX {0} ON {1} (OBJECTS_ID, TAGID)", index, table));
        }

        public void Dispose()
        {
            _Connection.Dispose();
        }

        public class CreateOperations
        {
            private readonly Management _Management;

            internal CreateOperations(Management management)
            {
                _Management = management;
            }

            /// <summary>
            /// Creates every table that does not exist yet.
            /// </summary>
            public void All()
            {
                _Management._Execute("CREATE TABLE IF NOT EXISTS OBJECTS (ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY, OID CHAR(40) NOT NULL UNIQUE, CATEGORY_ID INT NULL, PARENT_ID INT NULL, OWNER_ID INT NULL) DEFAULT CHARACTER SET utf8mb4");
                _Management._Execute("CREATE TABLE IF NOT EXISTS RELATION_DATA (ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY, OBJECTS_ID INT NOT NULL, TAGID INT NOT NULL, VALUE INT NULL)");
                foreach (var table in _ValueTables)
                {
                    var parts = table.Split(' ');
                    _Management._Execute(string.Format("CREATE TABLE IF NOT EXISTS {0} (ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY, OBJECTS_ID INT NOT NULL, TAGID INT NOT NULL, OBJECTS_USER_ID INT NULL, VALUE {1} NULL) DEFAULT CHARACTER SET utf8mb4", parts[0], parts[1]));
                }
                _Management._Execute("CREATE TABLE IF NOT EXISTS ACL (OBJECTS_ID INT NOT NULL PRIMARY KEY, VALUE BLOB NULL)");
            }
        }
    }
}
