/*
 * Implements an Oracle-backed connection that opens its database link at construction, resolves
 * the acting user's numeric ID, and reads and writes ACL blobs, object existence, object sizes and
 * property tags for arrays of OIDs. Public methods split large OID arrays into fixed-size batches
 * and join the partial results in input order. Private workers turn OIDs into numeric IDs through
 * GetOIDIDs or ResolveOIDs and map each ID to every input position that holds it, so duplicates
 * share one database row. They build SQL text with inlined ID or OID lists and pass it through
 * PrepareCommand before executing. Reads that span several data tables run as one anonymous PL/SQL
 * block opening ref cursors, which the reader walks with NextResult; disposing the Oracle
 * connection raises this object's IConnection.Disposed event.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

using DS = Dravodor.JalmeZo.DataServices;

using Dravodor.JalmeZo.ApplicationServer.Converters;
using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider;
using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.FullDataIndex;
using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Oracle.Schema;
using Dravodor.JalmeZo.ApplicationServer.ObjectDataManagment;
using Dravodor.JalmeZo.ThreadManagement;

using Dravodor.TemplateLibrary;

using Oracle.DataAccess.Client;


namespace Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Oracle
{
    partial class Connection
        : IConnection,
        IDisposable,
        IDataAccess,
        Transactions.IControl,
        FullDataIndex.IFullDataIndexProvider,
        FullDataIndex.IFullDataIndexProvider2,
        FullDataIndex.IFullDataIndex
    {
        /// <summary>
        /// The acting user's OID and its numeric ID from OBJECTS; SetUserOIDID keeps the two in
        /// step, using 0 for the default user.
        /// </summary>
        DS.OID _UserOID;
        int _UserOIDID;

        /// <summary>
        /// Parent queries match the given IDs against RELATION_DATA.VALUE, the referenced side, so
        /// each row names the holder of a relation; {0} takes one of the header constants below via
        /// string.Format.
        /// </summary>
        const string GetParentObjectsQueryTemplate =
            "\r\nSELECT \r\n{0}\r\nFROM \r\n    RELATION_DATA \r\nWHERE \r\n" +
            "    RELATION_DATA.VALUE IN (@strOIDs)";
        /// <summary>
        /// Same as the plain parent query but kept only for relation tags in the tag list.
        /// </summary>
        const string GetParentObjectsByIncludeTagsQueryTemplate =
            "\r\nSELECT \r\n{0}\r\nFROM \r\n    RELATION_DATA \r\nWHERE \r\n" +
            "    RELATION_DATA.VALUE IN (@strOIDs)\r\nAND\r\n" +
            "\tRELATION_DATA.TAGID IN (@strTags)";
        /// <summary>
        /// Same as the plain parent query but dropping relation tags in the tag list.
        /// </summary>
        const string GetParentObjectsByExcludeTagsQueryTemplate =
            "\r\nSELECT \r\n{0}\r\nFROM \r\n    RELATION_DATA \r\nWHERE \r\n" +
            "    RELATION_DATA.VALUE IN (@strOIDs)\r\nAND\r\n" +
            "\tRELATION_DATA.TAGID NOT IN (@strTags)";
        /// <summary>
        /// Child queries match the given IDs against RELATION_DATA.OBJECTS_ID, the holding side, so
        /// each row names an object referenced by one of them.
        /// </summary>
        const string GetChildObjectsQueryTemplate =
            "\r\nSELECT\t\r\n{0}\r\nFROM\r\n\tRELATION_DATA\r\nWHERE\r\n" +
            "    RELATION_DATA.OBJECTS_ID IN (@strOIDs)";
        const string GetChildObjectsByIncludeTagsQueryTemplate =
            "\r\nSELECT\t\r\n{0}\r\nFROM\r\n    RELATION_DATA\r\nWHERE\r\n" +
            "    RELATION_DATA.OBJECTS_ID IN (@strOIDs)\r\nAND\r\n" +
            "    RELATION_DATA.TAGID IN (@strTags)";
        const string GetChildObjectsByExcludeTagsQueryTemplate =
            "\r\nSELECT\t\r\n{0}\r\nFROM\r\n    RELATION_DATA\r\nWHERE\r\n" +
            "    RELATION_DATA.OBJECTS_ID IN (@strOIDs)\r\nAND\r\n" +
            "    RELATION_DATA.TAGID NOT IN (@strTags)";
        /// <summary>
        /// Returns the holder ID and tag, plus the OID of the referenced object looked up from
        /// VALUE, so a child row carries an OID rather than a bare ID.
        /// </summary>
        const string GetChildObjectsHeader =
            "\r\n    RELATION_DATA.OBJECTS_ID,\r\n    RELATION_DATA.TAGID,\r\n" +
            "    (SELECT OID FROM OBJECTS WHERE ID = RELATION_DATA.VALUE) OID";
        /// <summary>
        /// Itself a template: {0} takes the grouping column before the result is placed into a
        /// query template, giving one relation count per group.
        /// </summary>
        const string GetChildObjectsCountHeader =
            "\r\n    {0},\r\n    COUNT(RELATION_DATA.VALUE)";
        /// <summary>
        /// Mirror of the child header: returns the referenced ID and tag, plus the OID of the
        /// holder looked up from OBJECTS_ID.
        /// </summary>
        const string GetParentObjectsHeader =
            "\r\n    RELATION_DATA.VALUE, \r\n    RELATION_DATA.TAGID, \r\n" +
            "    (SELECT OID FROM OBJECTS WHERE ID = RELATION_DATA.OBJECTS_ID) OID";
        const string GetParentObjectsCountHeader =
            "\r\n    {0},\r\n    COUNT(RELATION_DATA.OBJECTS_ID)";

        static string _QueryChildObjectsWithInheritedACLString;
        static string _QueryObjectsWithDeepLevelString;

        /// <summary>
        /// Batch limits, counted in OIDs per call: the size and tag readers take at most 90 per
        /// round trip, and SetACLInfos hands at most 500 per chunk to _SetACLInfos.
        /// </summary>
        const int _GetPropertiesBulkSize = 90;
        const int _WritePropertiesBulkSize = 48;
        bool _InTransaction;
        const int _GetOIDIDsBulkSize = 500;

        internal int MaxCursorsCount
        {
            get
            {
                return 100; 
            }
        }

        /// <summary>
        /// Reads ACL blobs in batches of _WriteACLBulkSize OIDs and returns them in input order.
        /// For example, 450 OIDs run as batches of 200, 200 and 50, and each batch's array is
        /// appended in turn.
        /// </summary>
        public byte[][] GetACLInfos(DS.OID[] objectOIDs)
        {
            int itemsCount = objectOIDs.Length;
            List<byte[]> result = new List<byte[]>();
            for (int offset = 0; offset < itemsCount; offset += _WriteACLBulkSize)
            {
                int currentCount = System.Math.Min(_WriteACLBulkSize, itemsCount - offset);
                DS.OID[] currentOIDs = new DS.OID[currentCount];
                for (int index = 0; index < currentCount; index++)
                {
                    currentOIDs[index] = objectOIDs[index + offset];
                }
                result.AddRange(_GetACLInfosInternal(currentOIDs));
            }
            return result.ToArray();
        }
        /// <summary>
        /// Builds a map from each numeric ID to all input positions carrying it, so one ACL row
        /// fills every duplicate. Positions with no ACL row stay null, and a value that is not a
        /// byte array also becomes null through the as cast.
        /// </summary>
        IEnumerable<byte[]> _GetACLInfosInternal(DS.OID[] objectOIDs)
        {
            int[] oidIDs = GetOIDIDs(objectOIDs);

            Dictionary<int, List<int>> oidIDsToIndexesList = new Dictionary<int, List<int>>();
            for (int index = 0; index < oidIDs.Length; index++)
            {
                List<int> targets;
                if (!oidIDsToIndexesList.TryGetValue(oidIDs[index], out targets))
                {
                    targets = new List<int>();
                    oidIDsToIndexesList.Add(oidIDs[index], targets);
                }
                targets.Add(index);
            }
            // The IDs are inlined into the IN list as text, so the whole list travels in the SQL
            // string itself.
            string aclQuery = string.Format("SELECT ID, VALUE FROM ACL WHERE ID IN({0})", _IntsToString(oidIDs));
            using (OracleCommand command = _DatabaseConnection.CreateCommand())
            {
                command.CommandText = aclQuery;
                PrepareCommand(command);
                byte[][] result = new byte[objectOIDs.Length][];
                using (OracleDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The ID column comes back as an Oracle number, read as decimal and
                        // narrowed to int to match the map keys.
                        int objectID = (int)reader.GetDecimal(0);
                        List<int> targetIndexes = oidIDsToIndexesList[objectID];
                        object aclInfo = reader.GetValue(1);
                        foreach (int targetIndex in targetIndexes)
                        {
                            result[targetIndex] = aclInfo as byte[];
                        }
                    }
                }
                return result;
            }
        }
        /// <summary>
        /// Used both as the read batch size in GetACLInfos and as the number of statements per
        /// PL/SQL block in _SetACLInfos.
        /// </summary>
        int _WriteACLBulkSize
        {
            get
            {
                return 200;
            }
        }

        /// <summary>
        /// Writes each byte as two uppercase hex digits, so {0x0A, 0xFF} gives "0AFF"; a null array
        /// gives an empty string.
        /// </summary>
        static string _BinaryToString(byte[] p)
        {
            if (p == null)
            {
                return string.Empty;   
            }
            var sb = new StringBuilder(p.Length*2+2);
            for (int index = 0; index < p.Length; index++)
            {
                sb.Append(p[index].ToString("X2"));
            }
            return sb.ToString();
        }
        
        /// <summary>
        /// Writes bytes[i] as the ACL of objectOIDs[i], in chunks of at most _GetOIDIDsBulkSize, so
        /// bytes needs at least as many entries as objectOIDs. For 1200 OIDs the chunks are 500,
        /// 500 and 200; an empty array runs no chunk at all.
        /// </summary>
        public void SetACLInfos(DS.OID[] objectOIDs, byte[][] bytes)
        {
            int currentCount = System.Math.Min(objectOIDs.Length, _GetOIDIDsBulkSize);
            if (objectOIDs.Length < currentCount)
            {
                _SetACLInfos(objectOIDs, bytes);
                return;
            }
            DS.OID[] currentOIDs = new DS.OID[currentCount];
            byte[][] currentBytes = new byte[currentCount][];
            int currentOffset = 0;
            while (currentOffset < objectOIDs.Length)
            {
                // Only the last chunk can be shorter, and only then are the buffer arrays
                // reallocated to the smaller size.
                currentCount = System.Math.Min(objectOIDs.Length - currentOffset, currentCount);
                if (currentOIDs.Length != currentCount)
                {
                    currentOIDs = new DS.OID[currentCount];
                    currentBytes = new byte[currentCount][];
                }
                Array.Copy(objectOIDs, currentOffset, currentOIDs, 0, currentCount);
                Array.Copy(bytes, currentOffset, currentBytes, 0, currentCount);
                _SetACLInfos(currentOIDs, currentBytes);
                currentOffset += currentCount;
            }

        }
        /// <summary>
        /// Runs one SELECT to learn each OID's numeric ID and whether its ACL row exists, then
        /// writes updates and inserts in PL/SQL blocks of up to _WriteACLBulkSize statements, each
        /// blob passed as a parameter.
        /// </summary>
        void _SetACLInfos(DS.OID[] objectOIDs, byte[][] bytes)
        {
            List<int> insertIDs = new List<int>();
            Dictionary<int, object> updateIDs = new Dictionary<int, object>();
            Dictionary<int, int > IDMap = new Dictionary<int, int>();
            // Maps each OID string to all its input positions; only the first sighting adds the
            // quoted OID to the IN list, so each distinct OID is queried once.
            Dictionary<string, List<int>> OIDsMap = new Dictionary<string, List<int>>(StringComparer.InvariantCulture);
            var oidsString = new StringBuilder();
            for (int index = 0; index < objectOIDs.Length; index++)
            {
                string oidAsString = Converters.OID.ToString(objectOIDs[index]);
                List<int> targetIndexes;
                if (!OIDsMap.TryGetValue(oidAsString, out targetIndexes))
                {
                    if (oidsString.Length != 0)
                    {
                        oidsString.Append(",");
                    }
                    oidsString.Append("'");
                    oidsString.Append(oidAsString);
                    oidsString.Append("'");
                    targetIndexes = new List<int>();
                    OIDsMap.Add(oidAsString, targetIndexes);
                }
                targetIndexes.Add(index);
            }
            var cmdText = string.Format
                (
                    "SELECT T1.OID, T1.ID, ACL.ID FROM OBJECTS T1 " +
                    "LEFT OUTER JOIN ACL ON ACL.ID = T1.ID " +
                    "WHERE T1.OID IN ({0})",
                    oidsString
                );
            using (OracleCommand selectCommand = _DatabaseConnection.CreateCommand())
            {
                selectCommand.CommandText = cmdText;
                PrepareCommand(selectCommand);
                using (IDataReader reader = selectCommand.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var oidString = reader.IsDBNull(0) ? DS.OIDExtensions.ToStringRepresentation(Converters.OID.Unspecified) : reader.GetString(0);
                        var indexes = OIDsMap[oidString];
                        // ACL.ID is null from the outer join when the object has no ACL row yet,
                        // which means an insert is needed: one row, from the last position of that
                        // OID, as the updates leave the last value. Otherwise the row exists and
                        // is updated. updateIDs is used only as a set of indexes, so its values
                        // stay null.
                        if (reader.IsDBNull(2))
                        {
                            insertIDs.Add(indexes[indexes.Count - 1]);
                        }
                        else
                        {
                            foreach (var index in indexes)
                            {
                                updateIDs[index] = null;
                            }
                        }
                        // Every position of the OID gets the object's numeric ID, which the UPDATE
                        // and INSERT statements below use as the ACL key.
                        var id = (int) reader.GetDecimal(1);
                        foreach (var index in indexes)
                        {
                            IDMap[index] = id;
                        }
                    }
                }
            }
            // Updates go in blocks such as "BEGIN UPDATE ...; UPDATE ...; END;". Parameter names
            // restart at :p0 for each block because each block has its own command; 250 updates
            // give one block with :p0 to :p199, then one with :p0 to :p49.
            if (updateIDs.Count != 0)
            {
                var updateArgs = new StringBuilder();
                var updateIndexes = new int[updateIDs.Count];
                updateIDs.Keys.CopyTo(updateIndexes, 0);
                var end = updateIndexes.Length;
                for (int offset = 0; offset < end; offset += _WriteACLBulkSize)
                {
                    int currentCount = System.Math.Min(_WriteACLBulkSize, end - offset);
                    using (OracleCommand updateCommand = _DatabaseConnection.CreateCommand())
                    {
                        for (int index2 = 0; index2 < currentCount; index2++)
                        {
                            var targetIndex = updateIndexes[index2 + offset];
                            updateArgs.AppendFormat("UPDATE ACL SET VALUE = :p{1} WHERE ID = {0};" + Environment.NewLine, IDMap[targetIndex], index2);
                            updateCommand.Parameters.Add(string.Format(":p{0}", index2), OracleDbType.Blob, bytes[targetIndex], ParameterDirection.Input);
                        }
                        updateArgs.Insert(0, "BEGIN ");
                        updateArgs.Append(" END;");
                        updateCommand.CommandText = updateArgs.ToString();
                        PrepareCommand(updateCommand);
                        updateCommand.ExecuteNonQuery();
                        // Clears the text buffer so the next block starts empty; the parameters
                        // went away with the disposed command.
                        updateArgs.Length = 0;
                    }
                }
            }
            // Inserts are built in the same block-and-parameter scheme, one row per object that
            // had no ACL row.
            if (insertIDs.Count != 0)
            {
                var insertArgs = new StringBuilder();
                var end = insertIDs.Count;
                for (int offset = 0; offset < end; offset += _WriteACLBulkSize)
                {
                    int currentCount = System.Math.Min(_WriteACLBulkSize, end - offset);
                    using (OracleCommand insertCommand = _DatabaseConnection.CreateCommand())
                    {
                        for (int index2 = 0; index2 < currentCount; index2++)
                        {
                            var targetIndex = insertIDs[index2 + offset];
                            // The positional VALUES list places the numeric ID first and the blob
                            // parameter second.
                            insertArgs.AppendFormat("INSERT INTO ACL VALUES ({0}, :p{1});" + Environment.NewLine, IDMap[targetIndex], index2);
                            insertCommand.Parameters.Add(string.Format(":p{0}", index2), OracleDbType.Blob, bytes[targetIndex], ParameterDirection.Input);
                        }
                        insertArgs.Insert(0, "BEGIN ");
                        insertArgs.Append(" END;");
                        insertCommand.CommandText = insertArgs.ToString();
                        PrepareCommand(insertCommand);
                        insertCommand.ExecuteNonQuery();
                        insertArgs.Length = 0;
                    }
                }
            }
        }

        /// <summary>
        /// _DatabaseConnection is set to null by Dispose, which is how a second Dispose is
        /// detected.
        /// </summary>
        readonly Provider _Provider;
        internal OracleConnection _DatabaseConnection;

        /// <summary>
        /// Opens the connection at once. The Disposed handler is attached before the user lookup,
        /// so the cleanup Dispose on a failed lookup also reaches OnDisposed.
        /// </summary>
        public Connection(Provider provider, string connectionString, DS.OID userOID)
        {
            _UserOID = userOID;
            _Provider = provider;
            _DatabaseConnection = new OracleConnection(connectionString);
            _DatabaseConnection.Open();
            _DatabaseConnection.Disposed += _DatabaseConnection_Disposed;
            // Runs after Open, because resolving the user's ID queries the database through this
            // connection, which is closed again if that fails.
            try
            {
                SetUserOIDID();
            }
            catch
            {
                _DatabaseConnection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Forwards the Oracle connection's disposal to IConnection.Disposed subscribers, with this
        /// connection as the sender.
        /// </summary>
        void _DatabaseConnection_Disposed(object sender, EventArgs e)
        {
            OnDisposed(e);
        }

        /// <summary>
        /// The default user maps to 0 with no query; any other user is looked up as a one-element
        /// array. A negative ID means the OID was not resolved, and this throws.
        /// </summary>
        void SetUserOIDID()
        {
            if (Converters.OID.Equals(_UserOID, UserPropertyTag.DefaultUserOID))
            {
                _UserOIDID = 0;
            }
            else
            {
                _UserOIDID = GetOIDIDs(new DS.OID[] { _UserOID })[0];
                if (_UserOIDID < 0)
                {
                    throw new InvalidOperationException("_UserOIDID < 0");
                }
            }
        }

        /// <summary>
        /// Replaces CR and LF each with a space, so "\r\n" becomes two spaces and the text keeps
        /// its length; this also touches line breaks inside quoted literals. Every command in this
        /// file calls it after CommandText is final and before executing, because it rewrites that
        /// text in place.
        /// </summary>
        internal void PrepareCommand(IDbCommand command)
        {
            command.CommandText = command.CommandText.Replace('\n', ' ').Replace('\r', ' '); 
        }

        #region IDisposable Members

        /// <summary>
        /// A second call throws ObjectDisposedException. The field is cleared in finally, so the
        /// connection counts as disposed even if Close or Dispose throws. Disposing the Oracle
        /// connection raises IConnection.Disposed through the attached handler.
        /// </summary>
        public void Dispose()
        {
            if (_DatabaseConnection == null)
            {
                throw new ObjectDisposedException(ToString());
            }
            try
            {
                _DatabaseConnection.Close();
                _DatabaseConnection.Dispose();
            }
            finally
            {
                _DatabaseConnection = null;
            }
        }

        #endregion

        public IProvider Provider
        {
            get
            {
                return _Provider;
            }
        }

        /// <summary>
        /// Setting an equal OID does nothing; a different one is stored and its numeric ID resolved
        /// again, which may query the database.
        /// </summary>
        public DS.OID UserOID
        {
            get
            {
                return _UserOID;
            }
            set
            {
                if (Converters.OID.Equals(_UserOID, value))
                {
                    return;
                }
                _UserOID = value;
                SetUserOIDID();
            }
        }



        EventHandler _ConnectionDisposedEventHandler;
        /// <summary>
        /// Explicit interface event backed by a private delegate that OnDisposed invokes; remove
        /// does nothing while no handler is attached.
        /// </summary>
        event EventHandler IConnection.Disposed
        {
            add
            {
                _ConnectionDisposedEventHandler += value;
            }
            remove
            {
                if (_ConnectionDisposedEventHandler != null)
                {
                    _ConnectionDisposedEventHandler -= value;
                }
            }
        }
        void OnDisposed(EventArgs e)
        {
            if (_ConnectionDisposedEventHandler != null)
            {
                _ConnectionDisposedEventHandler(this, e);
            }
        }

        /// <summary>
        /// Works through a separate Schema.Management instance built from the provider's connection
        /// string rather than through this open connection, and calls Drop.All on it.
        /// </summary>
        public void ClearStorage()
        {
            using (var schemaManager = new Schema.Management(Provider.ConnectionString))
            {
                schemaManager.Drop.All();   
            }
        }

        /// <summary>
        /// Returns one flag per input position; an empty array returns at once, because an empty IN
        /// list would be invalid. Each distinct OID is quoted once, and every position of a found
        /// OID is set. For [A, B, A] where only A exists, the result is [true, false, true].
        /// </summary>
        public bool[] GetObjectsExistance(DS.OID[] oids)
        {
            if (oids.Length == 0)
            {
                return new bool[0];
            }
            var oidsMap = new Dictionary<string, List<int>>();
            var oidStrings = Converters.OID.ToStrings(oids);
            var args = new StringBuilder();
            int currentArgIndex = 0;
            foreach (var oidString in oidStrings)
            {
                List<int> currentArgIndexes;
                if (oidsMap.TryGetValue(oidString, out currentArgIndexes))
                {
                    currentArgIndexes.Add(currentArgIndex++);
                }
                else
                {
                    currentArgIndexes = new List<int>();
                    oidsMap[oidString] = currentArgIndexes;
                    currentArgIndexes.Add(currentArgIndex++);
                    if (args.Length != 0)
                    {
                        args.Append(", ");
                    }
                    args.AppendFormat("'{0}'", oidString);
                }
            }
            args.Insert(0, "SELECT OID FROM OBJECTS WHERE OID IN( ");
            args.Append(")");
            using (OracleCommand command = _DatabaseConnection.CreateCommand())
            {
                command.CommandText = args.ToString();
                PrepareCommand(command);
                var result = new bool[oids.Length];
                using (OracleDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string oidString;
                        oidString = reader.GetString(0);
                        List<int> currentArgIndexes;
                        if (oidsMap.TryGetValue(oidString, out currentArgIndexes))
                        {
                            foreach (int argIndex in currentArgIndexes)
                            {
                                result[argIndex] = true;
                            }
                        }
                    }
                }
                return result;
            }
        }
        


        /// <summary>
        /// Splits the input into batches of _GetPropertiesBulkSize and appends each batch's sizes
        /// in order; 200 OIDs run as 90, 90 and 20.
        /// </summary>
        public long[] GetObjectSizes(params DS.OID[] objectOIDs)
        {
            int itemsCount = objectOIDs.Length;
            if (itemsCount <= _GetPropertiesBulkSize)
            {
                return _GetObjectSizes(objectOIDs);
            }
            int currentCount = _GetPropertiesBulkSize;
            DS.OID[] currentOIDs = new DS.OID[currentCount];
            List<long> result = new List<long>();
            int currentOffset = 0;
            while (currentOffset < itemsCount)
            {
                currentCount = System.Math.Min(itemsCount - currentOffset, currentCount);
                if (currentOIDs.Length != currentCount)
                {
                    currentOIDs = new DS.OID[currentCount];
                }
                Array.Copy(objectOIDs, currentOffset, currentOIDs, 0, currentCount);
                result.AddRange(_GetObjectSizes(currentOIDs));
                currentOffset += currentCount;
            }
            return result.ToArray();
        }
        /// <summary>
        /// One PL/SQL block opens eleven ref cursors, one per data table. Each groups rows by
        /// object ID and sums a per-row figure, and every row's sum is added to each input position
        /// with that ID. An object with no rows in a table gets nothing from it, and an object with
        /// none at all stays 0.
        /// </summary>
        long[] _GetObjectSizes(params DS.OID[] objectOIDs)
        {
            var result = new long[objectOIDs.Length];
            // No OIDs give no query, because an empty IN ( ) is invalid SQL.
            if (objectOIDs.Length == 0)
            {
                return result;
            }
            var OIDIDs = ResolveOIDs(objectOIDs);
            var selectStatement = new StringBuilder();
            // Groups input positions by numeric ID, so a single grouped row adds to every
            // duplicate of the same object.
            var OIDIDIndex = new Dictionary<int, List<int>>();
            for (int index = 0; index < objectOIDs.Length; index++)
            {
                int id = OIDIDs[objectOIDs[index]];
                List<int> currentIndexes;
                if (!OIDIDIndex.TryGetValue(id, out currentIndexes))
                {
                    currentIndexes = new List<int>();
                    OIDIDIndex[id] = currentIndexes;
                }
                currentIndexes.Add(index);
            }
            var objectsIntsQueryInfo = new StringBuilder();
            _AppendInts(objectsIntsQueryInfo, OIDIDs.GetValueArray());
            selectStatement.AppendFormat(@"
	OPEN :1 FOR SELECT	DATA.OBJECTS_ID, SUM(4 + 4 + 4 + 4 + LENGTH(DATA.VALUE)) FROM BLOB_DATA DATA WHERE DATA.OBJECTS_ID IN ( {0} ) GROUP BY DATA.OBJECTS_ID;
	OPEN :2 FOR SELECT	DATA.OBJECTS_ID, SUM(4 + 4 + 4 + 4 + 1) FROM BOOL_DATA DATA WHERE DATA.OBJECTS_ID IN ( {0} )  GROUP BY DATA.OBJECTS_ID;
	OPEN :3 FOR SELECT	DATA.OBJECTS_ID, SUM(4 + 4 + 4 + 4 + 8) FROM CURRENCY_DATA DATA WHERE DATA.OBJECTS_ID IN ( {0} )  GROUP BY DATA.OBJECTS_ID;
	OPEN :4 FOR SELECT	DATA.OBJECTS_ID, SUM(4 + 4 + 4 + 4 + 8) FROM DOUBLE_DATA DATA WHERE DATA.OBJECTS_ID IN ( {0} )  GROUP BY DATA.OBJECTS_ID;
	OPEN :5 FOR SELECT	DATA.OBJECTS_ID, SUM(4 + 4 + 4 + 4 + 8) FROM FILETIME_DATA DATA WHERE DATA.OBJECTS_ID IN ( {0} )  GROUP BY DATA.OBJECTS_ID;
	OPEN :6 FOR SELECT	DATA.OBJECTS_ID, SUM(4 + 4 + 4 + 4 + 4) FROM FLOAT_DATA DATA WHERE DATA.OBJECTS_ID IN ( {0} )  GROUP BY DATA.OBJECTS_ID;
	OPEN :7 FOR SELECT	DATA.OBJECTS_ID, SUM(4 + 4 + 4 + 4 + 8) FROM INT64_DATA DATA WHERE DATA.OBJECTS_ID IN ( {0} )  GROUP BY DATA.OBJECTS_ID;
	OPEN :8 FOR SELECT	DATA.OBJECTS_ID, SUM(4 + 4 + 4 + 4 + 4) FROM INT_DATA DATA WHERE DATA.OBJECTS_ID IN ( {0} )  GROUP BY DATA.OBJECTS_ID;
	OPEN :9 FOR SELECT	DATA.OBJECTS_ID, SUM(4 + 4 + 4 + 4 + 2) FROM SHORT_DATA DATA WHERE DATA.OBJECTS_ID IN ( {0} )  GROUP BY DATA.OBJECTS_ID;
	OPEN :10 FOR SELECT	DATA.OBJECTS_ID, SUM(4 + 4 + 4 + 4 + LENGTH(DATA.VALUE)) FROM STRING_DATA DATA WHERE DATA.OBJECTS_ID IN ( {0} )  GROUP BY DATA.OBJECTS_ID;
	OPEN :11 FOR SELECT	DATA.OBJECTS_ID, SUM(4 + 4 + 4 + 4) FROM RELATION_DATA DATA WHERE DATA.OBJECTS_ID IN ( {0} )  GROUP BY DATA.OBJECTS_ID;",
                objectsIntsQueryInfo);
            using (var command = _DatabaseConnection.CreateCommand())
            {
                // Wraps the OPEN statements in an anonymous block so they all run in one round
                // trip.
                selectStatement.Insert(0, " BEGIN");
                selectStatement.Append(" END;");
                command.CommandText = selectStatement.ToString();
                // Registers the output parameters :1 to :11 as ref cursors, matching the eleven
                // OPEN targets in the block; the two counts must agree.
                for (int index = 1; index < 12; index++)
                {
                    command.Parameters.Add(string.Format(":{0}", index), OracleDbType.RefCursor, ParameterDirection.Output);
                }
                PrepareCommand(command);
                using (var reader = command.ExecuteReader())
                {
                    // The reader yields the cursors in parameter order, and NextResult moves on to
                    // the next table's sums.
                    do
                    {
                        while (reader.Read())
                        {
                            // Null sums are skipped, so they add nothing.
                            if (!reader.IsDBNull(1))
                            {
                                foreach (var index in OIDIDIndex[(int) reader.GetDecimal(0)])
                                {
                                    // Each per-table sum is added to the long total as a long.
                                    result[index] += (long) reader.GetDecimal(1);
                                }
                            }
                        }
                    } while (reader.NextResult());
                }
            }
            return result;
        }
        
        /// <summary>
        /// Same batching as GetObjectSizes, keeping one tag array per input position.
        /// </summary>
        public UserPropertyTag[][] GetObjectSimplePropertyTags(DS.OID[] objectOIDs)
        {
            int itemsCount = objectOIDs.Length;
            if (itemsCount <= _GetPropertiesBulkSize)
            {
                return _GetObjectSimplePropertyTags(objectOIDs);
            }
            int currentCount = _GetPropertiesBulkSize;
            DS.OID[] currentOIDs = new DS.OID[currentCount];
            List<UserPropertyTag[]> result = new List<UserPropertyTag[]>();
            int currentOffset = 0;
            while (currentOffset < itemsCount)
            {
                currentCount = System.Math.Min(itemsCount - currentOffset, currentCount);
                if (currentOIDs.Length != currentCount)
                {
                    currentOIDs = new DS.OID[currentCount];
                }
                Array.Copy(objectOIDs, currentOffset, currentOIDs, 0, currentCount);
                result.AddRange(_GetObjectSimplePropertyTags(currentOIDs));
                currentOffset += currentCount;
            }
            return result.ToArray();
        }
        /// <summary>
        /// Reads the distinct object, tag and owner rows from ten typed data tables and turns each
        /// row into a UserPropertyTag. The owner is taken from OBJECTS by user ID and becomes
        /// Converters.OID.Unspecified when the sub-select gives null. Tags are collected per input
        /// position in a HashSet, so equal tags from several tables appear once.
        /// </summary>
        UserPropertyTag[][] _GetObjectSimplePropertyTags(DS.OID[] objectOIDs)
        {
            var map = new Dictionary<int, HashSet<UserPropertyTag>>();
            var queryString = new StringBuilder();
            var oidIDs = ResolveOIDs(objectOIDs);
            var oidIDToIndexes = new Dictionary<int, List<int>>();
            for (int index = 0; index < objectOIDs.Length; index++)
            {
                int currentID;
                // A negative ID marks an OID that could not be resolved. It is removed so it stays
                // out of the IN list, and its result slot stays null; a repeat of a removed OID is
                // skipped the same way.
                if (!oidIDs.TryGetValue(objectOIDs[index], out currentID) || currentID < 0)
                {
                    oidIDs.Remove(objectOIDs[index]);
                    continue;
                }
                List<int> indexes;
                if (!oidIDToIndexes.TryGetValue(currentID, out indexes))
                {
                    indexes = new List<int>();
                    oidIDToIndexes[currentID] = indexes;
                }
                indexes.Add(index);
            }
            // When no OID resolved, no query runs and every result slot stays null.
            if (oidIDs.Count != 0)
            {
                var objectsIntsQueryInfo = new StringBuilder();
                _AppendInts(objectsIntsQueryInfo, oidIDs.GetValueArray());
                queryString.AppendFormat
                    (
@"
OPEN :1 FOR SELECT DISTINCT TAGS.OBJECTS_ID, TAGS.TAGID, (SELECT OID FROM OBJECTS WHERE ID = TAGS.OBJECTS_USER_ID) OID FROM BOOL_DATA TAGS WHERE TAGS.OBJECTS_ID IN ( {0} );
OPEN :2 FOR SELECT DISTINCT TAGS.OBJECTS_ID, TAGS.TAGID, (SELECT OID FROM OBJECTS WHERE ID = TAGS.OBJECTS_USER_ID) OID FROM STRING_DATA TAGS WHERE TAGS.OBJECTS_ID IN ( {0} );
OPEN :3 FOR SELECT DISTINCT TAGS.OBJECTS_ID, TAGS.TAGID, (SELECT OID FROM OBJECTS WHERE ID = TAGS.OBJECTS_USER_ID) OID FROM INT64_DATA TAGS WHERE TAGS.OBJECTS_ID IN ( {0} );
OPEN :4 FOR SELECT DISTINCT TAGS.OBJECTS_ID, TAGS.TAGID, (SELECT OID FROM OBJECTS WHERE ID = TAGS.OBJECTS_USER_ID) OID FROM SHORT_DATA TAGS WHERE TAGS.OBJECTS_ID IN ( {0} );
OPEN :5 FOR SELECT DISTINCT TAGS.OBJECTS_ID, TAGS.TAGID, (SELECT OID FROM OBJECTS WHERE ID = TAGS.OBJECTS_USER_ID) OID FROM INT_DATA TAGS WHERE TAGS.OBJECTS_ID IN ( {0} );
OPEN :6 FOR SELECT DISTINCT TAGS.OBJECTS_ID, TAGS.TAGID, (SELECT OID FROM OBJECTS WHERE ID = TAGS.OBJECTS_USER_ID) OID FROM FLOAT_DATA TAGS WHERE TAGS.OBJECTS_ID IN ( {0} );
OPEN :7 FOR SELECT DISTINCT TAGS.OBJECTS_ID, TAGS.TAGID, (SELECT OID FROM OBJECTS WHERE ID = TAGS.OBJECTS_USER_ID) OID FROM CURRENCY_DATA TAGS WHERE TAGS.OBJECTS_ID IN ( {0} );
OPEN :8 FOR SELECT DISTINCT TAGS.OBJECTS_ID, TAGS.TAGID, (SELECT OID FROM OBJECTS WHERE ID = TAGS.OBJECTS_USER_ID) OID FROM FILETIME_DATA TAGS WHERE TAGS.OBJECTS_ID IN ( {0} );
OPEN :9 FOR SELECT DISTINCT TAGS.OBJECTS_ID, TAGS.TAGID, (SELECT OID FROM OBJECTS WHERE ID = TAGS.OBJECTS_USER_ID) OID FROM DOUBLE_DATA TAGS WHERE TAGS.OBJECTS_ID IN ( {0} );
OPEN :10 FOR SELECT DISTINCT TAGS.OBJECTS_ID, TAGS.TAGID, (SELECT OID FROM OBJECTS WHERE ID = TAGS.OBJECTS_USER_ID) OID FROM BLOB_DATA TAGS WHERE TAGS.OBJECTS_ID IN ( {0} );",
objectsIntsQueryInfo
);
                using (var command = _DatabaseConnection.CreateCommand())
                {
                    // Registers ten output ref cursors, :1 to :10, one for each OPEN in the block.
                    for (int index = 1; index < 11; index++)
                    {
                        command.Parameters.Add(string.Format(":{0}", index), OracleDbType.RefCursor, ParameterDirection.Output);
                    }
                    queryString.Insert(0, "BEGIN ");
                    queryString.Append(" END;");
                    command.CommandText = queryString.ToString();
                    PrepareCommand(command);
                    using (var reader = command.ExecuteReader())
                    {
                        do
                        {
                            while (reader.Read())
                            {
                                // Every row's object ID is one of the resolved IDs from the IN
                                // list, so it has an entry in oidIDToIndexes.
                                var indexes = oidIDToIndexes[(int) reader.GetDecimal(0)];
                                var userTag = new UserPropertyTag
                                    {
                                        Tag = PropertyTag.FromInt32((int) reader.GetDecimal(1)),
                                        UserOID = reader.IsDBNull(2) ? Converters.OID.Unspecified : Converters.OID.FromString(reader.GetString(2))
                                    };
                                foreach (var index in indexes)
                                {
                                    HashSet<UserPropertyTag> tags;
                                    if (!map.TryGetValue(index, out tags))
                                    {
                                        map[index] = tags = new HashSet<UserPropertyTag>();
                                    }
                                    tags.Add(userTag);
                                }
                            }
                        } while (reader.NextResult());
                    }
                }
            }
            // Only positions that received at least one tag get an array; all others stay null
            // rather than empty.
            var result = new UserPropertyTag[objectOIDs.Length][];
            foreach (var record in map)
            {
                result[record.Key] = new UserPropertyTag[record.Value.Count];
                record.Value.CopyTo(result[record.Key]);
            }
            return result;

        }
    }
}
