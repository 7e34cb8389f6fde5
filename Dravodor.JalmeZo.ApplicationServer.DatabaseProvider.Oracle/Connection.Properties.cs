/*
 * Reads and deletes object properties in Oracle, and also counts child objects, finds parent
 * objects and filters object IDs by a table restriction. Each method first turns object OIDs into
 * integer IDs and then builds PL/SQL text. Some text comes from TableQuery templates with
 * placeholders replaced, and some is formatted with IDs and tag numbers. Several statements are
 * joined into one BEGIN ... END block so that a single command runs them all. Each SELECT gets its
 * own numbered REF CURSOR output parameter, and the reader walks the cursors in order with
 * NextResult. PrepareCommand is called on every command before it runs.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


using Dravodor.JalmeZo.ApplicationServer.Converters;
using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.RDB.QueryBuilder;
using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Transactions;
using Dravodor.JalmeZo.ApplicationServer.ObjectDataManagment;
using Dravodor.JalmeZo.ThreadManagement;

using Oracle.DataAccess.Client;
using Oracle.DataAccess.Types;

using DS = Dravodor.JalmeZo.DataServices;

using DatabaseConnection = Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Transactions.IConnection;

#endregion

namespace Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Oracle
{
    internal partial class Connection : Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Transactions.IConnection, Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.IDataAccess
    {
        #region Methods

        /// <summary>
        /// Returns one count per group: group i is the parent OIDs in parentObjectOIDs[i] with the
        /// tags in containerTags[i]. Results follow input order as long as each cursor yields one
        /// row. Statements are sent in blocks of at most MaxCursorsCount cursors. With a limit of 3
        /// and 7 groups, for example, three commands run with 3, 3 and 1 cursors.
        /// </summary>
        public int[] GetChildObjectsCount(DS.OID[][] parentObjectOIDs, DS.TPropertyTag[][] containerTags, DS.TableRestriction searchRestriction)
        {
            if (parentObjectOIDs == null || parentObjectOIDs.Length == 0)
            {
                throw new ArgumentException("parentObjectOIDs");
            }

            if (containerTags == null || containerTags.Length == 0)
            {
                throw new ArgumentException("parentObjectOIDs");
            }

            if (containerTags.Length != parentObjectOIDs.Length)
            {
                throw new ArgumentException("containerTags.Length != parentObjectOIDs.Length");
            }

            // First resolve OIDs from restriction restriction to ids
            var builder = new TableQuery(searchRestriction, new DS.SortOrderSet(), _UserOID, new QueryBuilderSite(_Provider.FullTextIndexEnabled));
            // The builder's user OID map is resolved to IDs before any query text is taken from
            // the builder.
            ResolveUserStringOIDIDs(builder.UserOIDToUserID);

            string queryTemplate = builder.QueryChildObjectsCount();
            // All OIDs of all groups are resolved in one call, before the loop looks each of them
            // up by OID.
            var oidsToID = ResolveOIDs(parentObjectOIDs);

            var oracleQuery = new StringBuilder();
            int cursorIndex = 0;
            var result = new List<int>();
            for (int i = 0; i < parentObjectOIDs.Length; i++)
            {
                // Prepare query
                var oidsStrBuilder = new StringBuilder();
                // The group's IDs are joined with commas. IDs 5 and 9 give "5,9", and an empty
                // group gives an empty string.
                foreach (var oid in parentObjectOIDs[i])
                {
                    if (oidsStrBuilder.Length != 0)
                    {
                        oidsStrBuilder.Append(",");
                    }

                    oidsStrBuilder.Append(oidsToID[oid]);
                }

                var tags = containerTags[i];
                string strTags = _TagsToString(tags);

                // The placeholders are replaced as plain text, not bound as parameters. Replace
                // returns a new string, so queryTemplate stays intact for the next group.
                string query = queryTemplate.Replace(@"@strOIDs", oidsStrBuilder.ToString());
                query = query.Replace(@"@strTags", strTags);
                query += ";";

                // Each statement opens cursor ":n". The number n matches the output parameter name
                // that _FillChildObjectsCount binds for slot n.
                oracleQuery.AppendFormat("OPEN :{0} FOR ", cursorIndex);

                ++cursorIndex;

                oracleQuery.Append(query);
                oracleQuery.AppendLine();

                // Execute
                if (cursorIndex >= MaxCursorsCount)
                {
                    result.AddRange(_FillChildObjectsCount(oracleQuery, cursorIndex));
                    cursorIndex = 0;
                    oracleQuery = new StringBuilder();
                }
            }

            // Runs the remaining statements. If the loop ended right after a flush, the builder is
            // empty and no command runs.
            result.AddRange(_FillChildObjectsCount(oracleQuery, cursorIndex));
            return result.ToArray();
        }

        /// <summary>
        /// Wraps the accumulated OPEN statements in BEGIN ... END, binds cursorIndex RefCursor
        /// outputs, and reads them in order. The array has one slot per cursor, and the counter
        /// value advances over rows across all cursors. Each cursor is expected to return exactly
        /// one row, so cursor k fills slot k. The passed builder is changed in place.
        /// </summary>
        private int[] _FillChildObjectsCount(StringBuilder query, int cursorIndex)
        {
            // An empty builder means no statements were queued, so no command is sent.
            if (query.Length == 0)
            {
                return new int[0];
            }

            using (var command = _DatabaseConnection.CreateCommand())
            {
                query.Insert(0, "BEGIN ");
                query.Append(" END;");
                command.CommandText = query.ToString();

                // The names ":0", ":1", and so on must match the cursor numbers written by
                // GetChildObjectsCount.
                for (int j = 0; j < cursorIndex; j++)
                {
                    command.Parameters.Add(string.Format(@":{0}", j), OracleDbType.RefCursor, System.Data.ParameterDirection.Output);
                }

                PrepareCommand(command);

                using (var reader = command.ExecuteReader())
                {
                    var result = new int[cursorIndex];
                    int value = 0;
                    // The first pass reads the first cursor. NextResult then moves to each
                    // following cursor, so the counts land in cursor order.
                    do
                    {
                        while (reader.Read())
                        {
                            // The count comes back as an Oracle NUMBER read as decimal and is
                            // narrowed to int.
                            result[value++] = (int)reader.GetDecimal(0);
                        }
                    } while (reader.NextResult());

                    return result;
                }
            }
        }

        /// <summary>
        /// _InternalGetParentObjects fills the dictionary, which works as a set: parents are its
        /// keys and the values are unused. Each parent therefore appears once under
        /// OID.EqualityComparer.
        /// </summary>
        public DS.OID[] GetParentObjects(DS.OID[] childOIDs, DS.TPropertyTag[] containerPropertyTags, DS.TableRestriction searchRestriction, bool oneLevelOnly)
        {
            if (childOIDs == null || containerPropertyTags == null)
            {
                throw new ArgumentNullException();
            }

            var parentOIDsSet = new Dictionary<DS.OID, object>(OID.EqualityComparer.Instance);

            _InternalGetParentObjects(childOIDs, containerPropertyTags, searchRestriction, parentOIDsSet, oneLevelOnly);

            var result = new DS.OID[parentOIDsSet.Count];
            parentOIDsSet.Keys.CopyTo(result, 0);

            return result;
        }

		/// <summary>
		/// The builder's QueryParentObjects text gets the child IDs substituted as text and the
		/// tags bound as a parameter. Parent OID strings are then read from column 0. Only
		/// consecutive equal strings are merged, so the order of the rows decides which duplicates
		/// are dropped.
		/// </summary>
		public DS.OID[] GetParentObjects(DS.OID[] objectOIDs, DS.TPropertyTag[] containerTags, DS.TableRestriction searchRestriction, DS.SortOrderSet sort)
		{
			if (objectOIDs == null)
			{
				throw new ArgumentNullException("objectOIDs");
			}

			if (objectOIDs.Length == 0)
			{
				throw new ArgumentException("objectOIDs.Length == 0");
			}

			using (var command = _DatabaseConnection.CreateCommand())
			{
				var builder = new TableQuery(searchRestriction, sort, _UserOID, new QueryBuilderSite(_Provider.FullTextIndexEnabled));
				ResolveUserStringOIDIDs(builder.UserOIDToUserID);

				command.CommandText = builder.QueryParentObjects();
				command.CommandText = command.CommandText.Replace(@"@strOIDs", _IntsToString(GetOIDIDs(objectOIDs)));
				AddTagsParameter(command, @"@strTags", containerTags);
				PrepareCommand(command);

				List<DS.OID> results = new List<DS.OID>();
				using (var reader = command.ExecuteReader())
				{
					string oldObjectOID = null;
					while (reader.Read())
					{
						string objectOID;
						// A NULL parent column becomes the string form of OID.Unspecified. It is
						// converted back through OID.FromString like any other value.
						if (reader.IsDBNull(0))
						{ 
							objectOID = DS.OIDExtensions.ToStringRepresentation(OID.Unspecified);
						}
						else
						{
							objectOID = reader.GetString(0);
						}

						// The comparison is ordinal and case-sensitive against the previous row
						// only. Rows "A", "A", "B", "A" give A, B, A.
						if (oldObjectOID == null || string.Compare(oldObjectOID, objectOID, false) != 0)
						{
							oldObjectOID = objectOID;
							results.Add(OID.FromString(oldObjectOID));
						}
					}
				}

				return results.ToArray();
			}
		}

		/// <summary>
		/// Returns the IDs matching the restriction among the given OIDs. The builder text is
		/// placed after DECLARE and closed with "RETURN ReturnCursor; END;". The BEGIN section then
		/// assigns RestrictObjects(:OIDs, :CurrentUserID) to the output cursor, so the text from
		/// QueryRestrictObjects has to declare a function of that name that returns ReturnCursor.
		/// </summary>
		public int[] RestrictObjects(DS.OID[] oids, DS.TableRestriction restriction, DS.SortOrderSet sort)
		{
			using (var command = new OracleCommand(string.Empty, _DatabaseConnection))
			{
				PrepareCommand(command);

				var builder = new TableQuery(restriction, sort, _UserOID, new QueryBuilderSite(_Provider.FullTextIndexEnabled));
				ResolveUserStringOIDIDs(builder.UserOIDToUserID);
				string query = builder.QueryRestrictObjects();

				StringBuilder sql = new StringBuilder();
				sql.Append(@"DECLARE ");
				sql.Append(query);
				sql.Append(@"; RETURN ReturnCursor; END;");

				sql.Append(@"BEGIN ");
				sql.Append(@" :ResultCursor := RestrictObjects(:OIDs, :CurrentUserID);");
				sql.Append(@"END;");

				command.CommandText = sql.ToString();

				AddCursorOutputParameter(command, @":ResultCursor");
				AddOIDsParameter(command, @":OIDs", oids);
				AddIDParameter(command, @":CurrentUserID", _UserOIDID);

				List<int> result = new List<int>();
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						// IDs arrive as Oracle NUMBER values and are converted with
						// decimal.ToInt32, which throws if a value lies outside the int range.
						result.Add(decimal.ToInt32(reader.GetDecimal(0)));
					}
				}

				// Parameter cleanup runs only after the reader has been disposed and every row
				// copied.
				DisposeCommandParameters(command);

				// Remove duplicates if any
				var removeDuplicatesSet = new Dictionary<int, object>();
				foreach (var item in result)
				{
					removeDuplicatesSet[item] = null;
				}

				return removeDuplicatesSet.Keys.ToArray();
			}
		}

		/// <summary>
		/// Deletes the current values of multi-user property tags for each object. All DELETE
		/// statements are collected first and run as one block at the end. The result has one entry
		/// per input object in input order.
		/// </summary>
		public ObjectModificationResult[] DeleteObjectUserProperties(DS.OID[] objectOIDs, UserPropertyTag[][] userPropertyTags)
		{
			if (userPropertyTags == null || objectOIDs == null)
			{
				throw new ArgumentNullException();
			}

			if (userPropertyTags.Length != objectOIDs.Length)
			{
				throw new ArgumentException(@"userPropertyTags.Length != objectOIDs.Length");
			}

			// Duplicate OIDs collapse into one key, so each distinct OID is resolved once.
			var objectOIDsToID = new Dictionary<DS.OID, int>(OID.EqualityComparer.Instance);
			for (int i = 0; i < objectOIDs.Length; i++)
			{
				objectOIDsToID[objectOIDs[i]] = 0;
			}

			// _ResolveOIDIDs replaces the placeholder values with database IDs. A negative value
			// is treated below as not found.
			_ResolveOIDIDs(objectOIDsToID);

			var removeQuery = new StringBuilder();
			var result = new ObjectModificationResult[objectOIDs.Length];
			for (int i = 0; i < objectOIDs.Length; i++)
			{
				// For an object that is not found, PropertyResults stays null and no statement is
				// produced.
				if (objectOIDsToID[objectOIDs[i]] < 0)
				{
					result[i].ObjectResult = ObjectResult.ObjectNotFound;
				}
				else
				{
					result[i].ObjectResult = ObjectResult.ObjectSuccess;
					result[i].PropertyResults = new PropertyResult[userPropertyTags[i].Length];

					for (int j = 0; j < userPropertyTags[i].Length; j++)
					{
						// A skipped tag gets no statement, and its PropertyResults slot keeps the
						// enum's default value.
						if (_NeedToSkipTag(userPropertyTags[i][j].Tag))
						{
							continue;
						}

						short typeID = userPropertyTags[i][j].Tag.Type;
						if (!PropertyTag.IsMUFlagSet(typeID))
						{
							// This throws before the block is executed, so nothing is deleted for
							// any object in the call.
							throw new ArgumentException(@"Invalid property tag type. It must be multiuser!");
						}

						// The table depends on the tag's type. The object ID and the tag's int
						// form are formatted straight into the statement text.
						string tableName = TryMapPropertyTagTypeToProcedurePrefix(typeID);
						removeQuery.AppendFormat("DELETE FROM {0} WHERE OBJECTS_ID = {1} AND TAGID = {2};",
								tableName, objectOIDsToID[objectOIDs[i]], PropertyTag.ToInt32(userPropertyTags[i][j].Tag));

						removeQuery.AppendLine();

						if (result[i].PropertyResults != null)
						{
							result[i].PropertyResults[j] = PropertyResult.ValueSuccess;
						}
					}
				}
			}

			// If no statements were produced, no database call is made.
			if (removeQuery.Length == 0)
			{
				return result;
			}

			using (var command = _DatabaseConnection.CreateCommand())
			{
				removeQuery.Insert(0, "BEGIN ");
				removeQuery.Append(" END;");

				command.CommandText = removeQuery.ToString();
				PrepareCommand(command);

				command.ExecuteNonQuery();
			}

			return result;
		}

        /// <summary>
        /// Deletes property values for each object, filtered by the user OID carried on each tag.
        /// Object OIDs and tag user OIDs go into one dictionary so that a single resolve call
        /// covers both. An input entry whose tag array is null is left at its default result.
        /// </summary>
        public ObjectModificationResult[] DeleteObjectProperties(DS.OID[] objectOIDs, UserPropertyTag[][] userPropertyTags)
        {
            if (userPropertyTags == null || objectOIDs == null)
            {
                throw new ArgumentNullException();
            }

            if (userPropertyTags.Length != objectOIDs.Length)
            {
                throw new ArgumentException(@"userPropertyTags.Length != objectOIDs.Length");
            }

            var result = new ObjectModificationResult[objectOIDs.Length];

            var objectsIDs = new Dictionary<DS.OID, int>(OID.EqualityComparer.Instance);
            for (int i = 0; i < objectOIDs.Length; i++)
            {
                var userPropertyTag = userPropertyTags[i];
                if (userPropertyTag == null)
                {
                    continue;
                }

                // -2 is the initial placeholder. Anything still negative after resolving is
                // treated as not found.
                objectsIDs[objectOIDs[i]] = -2;

                for (int j = 0; j < userPropertyTag.Length; j++)
                {
                    objectsIDs[userPropertyTag[j].UserOID] = -2;
                }
            }

            _ResolveOIDIDs(objectsIDs);

            var removeQuery = new StringBuilder();
            for (int i = 0; i < objectOIDs.Length; i++)
            {
                // An entry with a null tag array was not resolved, so it is skipped first.
                var userPropertyTag = userPropertyTags[i];
                if (userPropertyTag == null)
                {
                    continue;
                }

                var objectID = objectsIDs[objectOIDs[i]];
                if (objectID < 0)
                {
                    result[i].ObjectResult = ObjectResult.ObjectNotFound;
                    continue;
                }

                var propertyResults = result[i].PropertyResults = new PropertyResult[userPropertyTag.Length];
                for (int j = 0; j < userPropertyTag.Length; j++)
                {
                    var tag = userPropertyTag[j];
                    var tagID = PropertyTag.ToInt32(tag.Tag);
                    var tagUserID = objectsIDs[tag.UserOID];

                    // A multi-user tag whose user OID did not resolve produces no DELETE statement
                    // here. It is only reported as ValueRemoveEverywhere.
                    if (PropertyTag.IsMUFlagSet(tag.Tag.Type) && tagUserID < 0)
                    {
                        // If it is MU property with specified ObjectsUserOID
                        // and ObjectsUserOID points to non-existing object then delete propertytag everywhere
                        propertyResults[j] = PropertyResult.ValueRemoveEverywhere;
                        continue;
                    }

                    // Tags that are not multi-user but have an unresolved or unknown user fall
                    // back to user ID 0.
                    if (tagUserID < 0)
                    {
                        tagUserID = 0;
                    }

                    string tableName = TryMapPropertyTagTypeToProcedurePrefix(tag.Tag.Type);
                    // For OID-typed tags, with flags removed, the user condition is left out. Such
                    // a tag gives, for example, "DELETE FROM T WHERE OBJECTS_ID = 12 AND TAGID =
                    // 345;", and the {3} argument is simply ignored.
                    bool noUserClause = PropertyTag.TypeRemoveFlags(tag.Tag.Type) == PropertyType.OID;
                    removeQuery.AppendFormat(noUserClause ? 
                        @"DELETE FROM {0} WHERE OBJECTS_ID = {1} AND TAGID = {2};"
                        : @"DELETE FROM {0} WHERE OBJECTS_ID = {1} AND TAGID = {2} AND OBJECTS_USER_ID = {3};"
                        , tableName, objectID, tagID, tagUserID);

                    removeQuery.AppendLine();
                    
                    result[i].PropertyResults[j] = PropertyResult.ValueSuccess;
                }
            }

            // If every object was missing or every tag was reported as ValueRemoveEverywhere,
            // nothing is sent to the database.
            if (removeQuery.Length == 0)
            {
                return result;
            }

            using (var command = _DatabaseConnection.CreateCommand())
            {
                removeQuery.Insert(0, "BEGIN ");
                removeQuery.Append(" END;");

                command.CommandText = removeQuery.ToString();
                PrepareCommand(command);

                command.ExecuteNonQuery();
            }

            return result;
        }

        /// <summary>
        /// With no tags, an array of nulls sized to the objects is returned. Inputs larger than
        /// _GetPropertiesBulkSize are processed in chunks. With a size of 100 and 250 objects, for
        /// example, the chunks are 100, 100 and 50. Only the last, smaller chunk needs a new
        /// buffer, and each chunk's rows are copied into result at offset i.
        /// </summary>
        public DS.ObjectProperty[][] GetObjectProperties(DS.OID[] objectOIDs, params UserPropertyTag[] userPropertyTags)
        {
            if (userPropertyTags.Length == 0)
            {
                return new DS.ObjectProperty[objectOIDs.Length][];
            }

            int argSize = objectOIDs.Length;
            if (argSize <= _GetPropertiesBulkSize)
            {
                return _InternalGetObjectProperties(objectOIDs, userPropertyTags);
            }

            int offsetSize = _GetPropertiesBulkSize;
            var offsetArray = new DS.OID[offsetSize];
            var result = new DS.ObjectProperty[argSize][];
            for (int i = 0; i < argSize;)
            {
                offsetSize = Math.Min(argSize - i, offsetSize);
                if (offsetArray.Length != offsetSize)
                {
                    offsetArray = new DS.OID[offsetSize];
                }

                Array.Copy(objectOIDs, i, offsetArray, 0, offsetSize);
                Array.Copy(_InternalGetObjectProperties(offsetArray, userPropertyTags), 0, result, i, offsetSize);
                i += offsetSize;
            }

            return result;
        }

        /// <summary>
        /// Tag positions are grouped by full tag type, with each type's distinct tag IDs joined
        /// into a comma list. Tag IDs and object IDs are mapped to every position where they occur
        /// in the inputs. Objects found in the database get a row of Error placeholders. One cursor
        /// per tag type then reads the stored values, and _FillObjectProperties overwrites the
        /// matching placeholders. Objects not found stay null.
        /// </summary>
        private DS.ObjectProperty[][] _InternalGetObjectProperties(DS.OID[] objectOIDs, params UserPropertyTag[] userPropertyTags)
        {
            var oidIDToIndex = new Dictionary<int, List<int>>();
            var tagIDToIndex = new Dictionary<int, List<int>>();
            var oidToID = new Dictionary<DS.OID, int>(OID.EqualityComparer.Instance);
            var tagTypeToTagIDs = new Dictionary<short, StringBuilder>();
            for (int i = 0; i < userPropertyTags.Length; i++)
            {
                StringBuilder tagNames;
                // The key is the full type including the MU flag, so multi-user and plain variants
                // of the same base type get separate cursors.
                if (!tagTypeToTagIDs.TryGetValue(userPropertyTags[i].Tag.Type, out tagNames))
                {
                    tagNames = new StringBuilder();
                    tagTypeToTagIDs.Add(userPropertyTags[i].Tag.Type, tagNames);
                }

                int tagID = PropertyTag.ToInt32(userPropertyTags[i].Tag);

                List<int> tagIndexes;
                // A repeated tag ID is listed once in the IN list, but every position is recorded.
                // Tags A, B, A give A→[0,2] and B→[1].
                if (!tagIDToIndex.TryGetValue(tagID, out tagIndexes))
                {
                    if (tagNames.Length != 0)
                    {
                        tagNames.Append(@",");
                    }

                    tagNames.Append(tagID);

                    tagIndexes = new List<int>();
                    tagIDToIndex.Add(tagID, tagIndexes);
                }

                tagIndexes.Add(i);
            }

            for (int i = 0; i < objectOIDs.Length; i++)
            {
                oidToID[objectOIDs[i]] = -1;
            }

            _ResolveOIDIDs(oidToID);

            var result = new DS.ObjectProperty[objectOIDs.Length][];
            var objectIDList = new StringBuilder();
            for (int i = 0; i < objectOIDs.Length; i++)
            {
                int objectID = oidToID[objectOIDs[i]];
                // -1 is the initial value and -2 is also treated as not found. In both cases the
                // entry stays null.
                if (objectID == -1 || objectID == -2)
                {
                    continue;
                }

                result[i] = new DS.ObjectProperty[userPropertyTags.Length];
                for (int j = 0; j < result[i].Length; j++)
                {
                    result[i][j].PropertyTag = userPropertyTags[j].Tag;
                    result[i][j].PropertyTag.Type = PropertyType.Error;
                    // Every requested tag is preset as an Error entry with this error value. A tag
                    // for which no row arrives keeps it.
                    result[i][j].Value.SetlErr(-2147221233);
                }

                List<int> objectIndexes;
                // Duplicate OIDs resolve to the same ID. That ID is listed once in the query, and
                // all of its positions get filled.
                if (!oidIDToIndex.TryGetValue(objectID, out objectIndexes))
                {
                    if (objectIDList.Length != 0)
                    {
                        objectIDList.Append(@",");
                    }

                    objectIDList.Append(objectID);
            
                    objectIndexes = new List<int>();
                    oidIDToIndex.Add(objectID, objectIndexes);
                }

                objectIndexes.Add(i);
            }

            if (objectIDList.Length == 0)
            {
                return result;
            }

            // The template is formatted in two passes. This first pass inserts the object ID list
            // and rewrites the other placeholders as {0} to {4} for the second pass: value column,
            // table, tag IDs, extra clause and cursor number. The second pass can give, for
            // example, "OPEN :c0 FOR SELECT ... FROM T TDATA WHERE TDATA.OBJECTS_ID IN (5,9) AND
            // TDATA.TAGID IN (100,200)  ;".
            string oracleCursorFormatString = string.Format(@"OPEN :c{5} FOR SELECT TDATA.OBJECTS_ID, TDATA.TAGID, {0} FROM {1} TDATA WHERE TDATA.OBJECTS_ID IN ({2}) AND TDATA.TAGID IN ({3}) {4} ;",
                @"{0}", @"{1}", objectIDList.ToString(), @"{2}", @"{3}", @"{4}");

            var site = new FillObjectPropertiesSiteSimple(userPropertyTags.Length);
            var query = new StringBuilder();
            int cursorID = 0;
            foreach (var pair in tagTypeToTagIDs)
            {
                string valueColumn = @"TDATA.VALUE";
                // The MU flag is stripped, so per-user types get the same value column.
                short valueType = PropertyTag.TypeRemoveMUFlag(pair.Key);
                if (valueType == PropertyType.OID || valueType == PropertyType.MVOID)
                {
                    // For OID types the query returns the referenced object's OID string rather
                    // than the stored ID. If no such object exists the column is NULL.
                    valueColumn = @"(SELECT OID FROM OBJECTS WHERE ID = TDATA.VALUE) VALUE";
                }
                if (valueType == PropertyType.Binary)
                {
                    // Binary values longer than 4 × 1024 × 1024 = 4,194,304 are returned as NULL.
                    // _FillObjectProperties turns such a NULL into an Error entry for Binary, or
                    // into an empty array element for MVBinary.
                    valueColumn = "(CASE WHEN LENGTH(TDATA.VALUE) > 1024 * 1024 * 4 THEN NULL ELSE TDATA.VALUE END) VALUE";
                }

                string tableName = TryMapPropertyTagTypeToProcedurePrefix(pair.Key);
                // A type with no table gets no cursor, so its tags keep their preset Error
                // entries.
                if (string.IsNullOrEmpty(tableName)) 
                {
                    continue;
                }

                string additionalStringClause = string.Empty;
                // Multi-user types only return the current user's rows, selected by _UserOIDID.
                if ((pair.Key & PropertyType.MU) != 0)
                {
                    // If it is MU property then add ObjectsUserOID restriction
                    additionalStringClause = string.Format(" AND OBJECTS_USER_ID = {0}", _UserOIDID);
                }

                query.AppendLine();
                query.AppendLine(string.Format(oracleCursorFormatString,
                    valueColumn,
                    tableName,
                    pair.Value.ToString(),
                    additionalStringClause,
                    cursorID));

                // cursorID counts only the cursors actually emitted, and the output parameters :c0
                // to :c(n-1) are bound from it.
                ++cursorID;
            }

            // If no type had a table, the prefilled results are returned without a query.
            if (query.Length == 0)
            {
                return result;
            }

            query.Insert(0, "BEGIN ");
            query.Append("END;");

            using (var command = _DatabaseConnection.CreateCommand())
            {
                command.CommandText = query.ToString();

                for (int j = 0; j < cursorID; j++)
                {
                    command.Parameters.Add(string.Format(@":c{0}", j), OracleDbType.RefCursor, System.Data.ParameterDirection.Output);
                }

                PrepareCommand(command);

                using (var reader = command.ExecuteReader())
                {
                    // Each result set is one cursor, meaning one tag type's table. The grouping
                    // dictionary is rebuilt per cursor, so the values for an object and tag come
                    // from a single query.
                    do
                    {
                        // Key is first int - objects_id, value is second int - tagid
                        var currentTagAndOIDToValue = new Dictionary<int, Dictionary<int, List<object>>>();
                        
                        while (reader.Read())
                        {
                            int objectID = (int) reader.GetDecimal(0);
                            int tagID = (int)reader.GetDecimal(1);
                            object value = reader.GetValue(2);

                            Dictionary<int, List<object>> tagIDToValue;
                            if (!currentTagAndOIDToValue.TryGetValue(objectID, out tagIDToValue))
                            {
                                tagIDToValue = new Dictionary<int, List<object>>();
                                currentTagAndOIDToValue.Add(objectID, tagIDToValue);
                            }

                            List<object> perOIDValues;
                            if (!tagIDToValue.TryGetValue(tagID, out perOIDValues))
                            {
                                perOIDValues = new List<object>();
                                tagIDToValue.Add(tagID, perOIDValues);
                            }
                            
                            // Save value
                            perOIDValues.Add(value);
                        }

                        foreach (var objectToTag in currentTagAndOIDToValue)
                        {
                            foreach (var tagToValue in objectToTag.Value)
                            {
                                // Both lookups succeed because the cursor's IN lists contain only
                                // IDs recorded in these maps.
                                var objectIndexes = oidIDToIndex[objectToTag.Key];
                                var tagsIndexes = tagIDToIndex[tagToValue.Key];
                                _FillObjectProperties(objectIndexes, tagsIndexes, tagToValue.Key, site, tagToValue.Value, ref result);
                            }
                        }
                    } while (reader.NextResult());
                }
            }

            return result;
        }

        /// <summary>
        /// Writes the row values for one object ID and tag ID into every matching (object position,
        /// tag position) pair. The tag is rebuilt from tagID, which replaces the Error type preset.
        /// Single-valued types use values[0], and multi-valued types use all values in row order.
        /// The casts expect the provider's types, such as decimal for most numbers and double for
        /// Real32; any other type fails the cast. An unknown type throws ArgumentException.
        /// </summary>
        private void _FillObjectProperties(List<int> objectIndexes, List<int> tagsIndexes, int tagID, IFillObjectPropertiesSite site, List<object> values, ref DS.ObjectProperty[][] result)
        {
            // OID and value [0] is guaranteed
            var tag = PropertyTag.FromInt32(tagID);
            for (int j = 0; j < objectIndexes.Count; j++)
            {
                int objectIndex = objectIndexes[j];
                // If the object has no array yet, one is sized from the site's tag count for that
                // position.
                if (result[objectIndex] == null)
                {
                    result[objectIndex] = new DS.ObjectProperty[site.GetTagsCount(objectIndex)];
                }

                foreach (var tagIndex in tagsIndexes)
                {
                    result[objectIndex][tagIndex].PropertyTag = tag;
                    short type = PropertyTag.TypeRemoveMUFlag(tag.Type);
                    switch (type)
                    {
                        case PropertyType.Binary:
                            // A NULL here includes values over the size limit that the query
                            // turned into NULL. The entry becomes an Error entry with this error
                            // value.
                            if (values[0] is DBNull)
                            {
                                result[objectIndex][tagIndex].PropertyTag.Type = PropertyType.Error;
                                result[objectIndex][tagIndex].Value.SetlErr(-2147220731);
                            }
                            else
                            {
                                result[objectIndex][tagIndex].Value.SetbinVal((byte[])values[0]);
                            }
                            break;
                        case PropertyType.Boolean:
                            // byte -> short -> sbyte -> short -> int -> bool
                            result[objectIndex][tagIndex].Value.SetbVal((unchecked((sbyte)(short)values[0])) == 0 ? false : true);
                            break;
                        case PropertyType.Currency:
                            result[objectIndex][tagIndex].Value.SetcurVal((long)((decimal)values[0]));
                            break;
                        case PropertyType.Real64:
                            result[objectIndex][tagIndex].Value.SetdblVal((double)((decimal)values[0]));
                            break;
                        case PropertyType.FileTime:
                            result[objectIndex][tagIndex].Value.SettVal((long)((decimal)values[0]));
                            break;
                        case PropertyType.Real32:
                            // Real32 values are expected to come back as double and are narrowed
                            // to float.
                            result[objectIndex][tagIndex].Value.SetfVal((float)((double)values[0]));
                            break;
                        case PropertyType.Time:
                            result[objectIndex][tagIndex].Value.SetliVal((long) ((decimal) values[0]));
                            break;
                        case PropertyType.Int32:
                            result[objectIndex][tagIndex].Value.SetlVal((int) ((long) values[0]));
                            break;
                        case PropertyType.OID:
                            // A non-string value, such as NULL when the referenced object is
                            // missing, turns the entry into Error type.
                            if (values[0] is string)
                            {
                                result[objectIndex][tagIndex].Value.SetoidVal(OID.FromString((string)values[0]));
                            }
                            else
                            {
                                result[objectIndex][tagIndex].PropertyTag.Type = PropertyType.Error;
                            }
                            break;
                        case PropertyType.Int16:
                            result[objectIndex][tagIndex].Value.SetiVal((short)((int)values[0]));
                            break;
                        case PropertyType.String8:
                            if (values[0] is string)
                            {
                                result[objectIndex][tagIndex].Value.SetstrVal((string)values[0]);
                            }
                            else
                            {
                                result[objectIndex][tagIndex].PropertyTag.Type = PropertyType.Error;
                            }
                            break;
                        case PropertyType.Unicode:
                            if (values[0] is string)
                            {
                                result[objectIndex][tagIndex].Value.SetwstrVal((string)values[0]);
                            }
                            else
                            {
                                result[objectIndex][tagIndex].PropertyTag.Type = PropertyType.Error;
                            }
                            break;
                        case PropertyType.MVBinary:
                            var binaries = new byte[values.Count][];
                            for (int oi = 0; oi < values.Count; oi++)
                            {
                                // NULL elements become empty arrays, so the element count still
                                // matches the row count.
                                if (values[oi] is DBNull)
                                {
                                    binaries[oi] = new byte[0];
                                    continue;
                                }
                                binaries[oi] = (byte[])values[oi];
                            }
                            result[objectIndex][tagIndex].Value.SetMVbinVal(binaries);
                            break;
                        case PropertyType.MVCurrency:
                            var currencies = new long[values.Count];
                            for (int oi = 0; oi < values.Count; oi++)
                            {
                                currencies[oi] = (long)((decimal)values[oi]);
                            }
                            result[objectIndex][tagIndex].Value.SetMVcurVal(currencies);
                            break;
                        case PropertyType.MVReal64:
                            var doubles = new double[values.Count];
                            for (int oi = 0; oi < values.Count; oi++)
                            {
                                doubles[oi] = (double)((decimal)values[oi]);
                            }
                            result[objectIndex][tagIndex].Value.SetMVdblVal(doubles);
                            break;
                        case PropertyType.MVFileTime:
                            var filetimes = new long[values.Count];
                            for (int oi = 0; oi < values.Count; oi++)
                            {
                                filetimes[oi] = (long)((decimal)values[oi]);
                            }
                            result[objectIndex][tagIndex].Value.SetMVtVal(filetimes);
                            break;
                        case PropertyType.MVReal32:
                            var floats = new float[values.Count];
                            for (int oi = 0; oi < values.Count; oi++)
                            {
                                // Cast double -> float is not implicit
                                floats[oi] = (float)((double)values[oi]);
                            }
                            result[objectIndex][tagIndex].Value.SetMVfVal(floats);
                            break;
                        case PropertyType.MVTime:
                            var times = new long[values.Count];
                            for (int oi = 0; oi < values.Count; oi++)
                            {
                                times[oi] = (long)((decimal)values[oi]);
                            }
                            result[objectIndex][tagIndex].Value.SetMVliVal(times);
                            break;
                        case PropertyType.MVInt32:
                            var ints = new int[values.Count];
                            for (int oi = 0; oi < values.Count; oi++)
                            {
                                // downcast from long
                                ints[oi] = (int)((long)values[oi]);
                            }
                            result[objectIndex][tagIndex].Value.SetMVlVal(ints);
                            break;
                        case PropertyType.MVOID:
                            // Non-string values are dropped, so the array can be shorter than the
                            // number of rows. The string cases below work the same way.
                            var oids = new List<DS.OID>();
                            for (int oi = 0; oi < values.Count; oi++)
                            {
                                if (values[oi] is string)
                                {
                                    oids.Add(OID.FromString((string)values[oi]));
                                }
                            }
                            result[objectIndex][tagIndex].Value.SetMVoidVal(oids.ToArray());
                            break;
                        case PropertyType.MVInt16:
                            var shorts = new short[values.Count];
                            for (int oi = 0; oi < values.Count; oi++)
                            {
                                shorts[oi] = (short)((int)values[oi]);
                            }
                            result[objectIndex][tagIndex].Value.SetMViVal(shorts);
                            break;
                        case PropertyType.MVString8:
                            var strs = new List<string>();
                            for (int oi = 0; oi < values.Count; oi++)
                            {
                                if (values[oi] is string)
                                {
                                    strs.Add((string)values[oi]);
                                }
                            }
                            result[objectIndex][tagIndex].Value.SetMVstrVal(strs.ToArray());
                            break;
                        case PropertyType.MVUnicode:
                            var wstrs = new List<string>();
                            for (int oi = 0; oi < values.Count; oi++)
                            {
                                if (values[oi] is string)
                                {
                                    wstrs.Add((string)values[oi]);
                                }
                            }
                            result[objectIndex][tagIndex].Value.SetMVwstrVal(wstrs.ToArray());
                            break;
                        default:
                            // Types with no case here throw ArgumentException.
                            throw new ArgumentException();
                    }
                }
            }
        }
        #endregion
    }
}
