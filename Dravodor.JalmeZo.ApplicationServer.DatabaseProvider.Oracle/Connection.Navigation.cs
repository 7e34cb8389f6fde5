/*
 * Reads relations between stored objects from Oracle and returns them as nested maps from each
 * object to its tags and the OIDs each tag links to, as flat OID lists, as tag arrays or as
 * counts. The caller's OIDs are first turned into numeric ids, a query runs over those ids, and
 * each row's numeric id, tag number and OID string are turned back into OID and tag values. Long
 * inputs are cut into batches of _GetOIDIDsBulkSize OIDs, or of MaxCursorsCount cursors for the
 * PL/SQL path, so each statement stays bounded. Multi-level walks call themselves again with only
 * the newly found OIDs and share one visited dictionary, which is what ends them on cyclic data.
 * Every command is built on _DatabaseConnection, gets its user ids resolved through
 * ResolveUserStringOIDIDs before its text is taken from the builder, and passes through
 * PrepareCommand before it runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

using Dravodor.JalmeZo.DataServices;
using DS = Dravodor.JalmeZo.DataServices;
using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.RDB.QueryBuilder;
using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.RDB.Schema;
using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Oracle.Schema;

using Dravodor.TemplateLibrary;
using Oracle.DataAccess.Client;

namespace Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Oracle
{
	internal partial class Connection : IConnection
		, IDisposable
		, IDataAccess
		, Transactions.IControl
		, FullDataIndex.IFullDataIndexProvider
		, FullDataIndex.IFullDataIndexProvider2
		, FullDataIndex.IFullDataIndex
	{
        #region Private methods

        /// <summary>
        /// Set form of the collect step, with no batching: all OIDs go into one query, and each
        /// tag's related OIDs are keys of an inner dictionary whose values are always null, so a
        /// related OID appears at most once per object and tag.
        /// </summary>
        private Dictionary<OID, Dictionary<TPropertyTag, Dictionary<OID, object>>> _InternalCollectObjectSet
        (
            OID[] objectOIDs
           , TPropertyTag[] containerTags
           , bool collectParent
           , bool includeTags
        )
        {

            // objectIds is read by position, so element i is taken as the numeric id of
            // objectOIDs[i].
            int[] objectIds = GetOIDIDs(objectOIDs);
            Dictionary<int, OID> origOIDs =
                new Dictionary<int, DS.OID>();
            // The reverse map lets each row's numeric id be turned back into the caller's own OID
            // instance; if the same id occurs twice, the later OID wins.
            for (int i = 0; i < objectOIDs.Length; i++)
                origOIDs[objectIds[i]] = objectOIDs[i]; 

            Dictionary<OID, Dictionary<TPropertyTag, Dictionary<OID, object>>> result =
                new Dictionary<OID, Dictionary<TPropertyTag, Dictionary<OID, object>>>(
                    Dravodor.JalmeZo.ApplicationServer.Converters.OID.EqualityComparer.Instance
            );

            // Which side of the relation the rows describe depends on collectParent, and
            // includeTags is passed on to the reader unchanged.
            using (IDataReader data = this._PrepareReaderForCollectObjects(objectIds, containerTags, collectParent, includeTags))
            {
                while (data.Read())
                {
                    // Column 0 is the object's numeric id, column 1 the tag number and column 2
                    // the related object's OID string or NULL; the numeric columns come back as
                    // decimal and are cast down to int.
                    OID childId = origOIDs[(int)data.GetDecimal(0)];
                    TPropertyTag tag = Dravodor.JalmeZo.ApplicationServer.Converters.PropertyTag.FromInt32((int)data.GetDecimal(1));

                    Dictionary<TPropertyTag, Dictionary<OID, object>> propsMap;
                    if (!result.TryGetValue(childId, out propsMap))
                    {
                        // Inner maps are created on first use, keyed with the OID and tag
                        // comparers, so an object with no rows never appears in the result.
                        result[childId] = propsMap = new Dictionary<TPropertyTag, Dictionary<OID, object>>(
                            Dravodor.JalmeZo.ApplicationServer.Converters.PropertyTag.EqualityComparer.Instance
                        );
                    }

                    Dictionary<OID, object> propValues;
                    if (!propsMap.TryGetValue(tag, out propValues))
                    {
                        propsMap[tag] = propValues = new Dictionary<OID, object>(
                            Dravodor.JalmeZo.ApplicationServer.Converters.OID.EqualityComparer.Instance);
                    }

                    OID value;
                    // A NULL target becomes the Unspecified OID, so the tag still shows up for
                    // that object even though it links to nothing.
                    if (data.IsDBNull(2))
                    {
                        value = Dravodor.JalmeZo.ApplicationServer.Converters.OID.Unspecified;
                    }
                    else
                    {
                        value = Dravodor.JalmeZo.ApplicationServer.Converters.OID.FromString(data.GetString(2));
                    }
                    // Storing the OID as a key makes duplicates collapse: two rows with the same
                    // object, tag and target leave one entry.
                    propValues[value] = null;
                }
            }
            return result;
        } // InternalCollectObjectSet


        /// <summary>
        /// This can handle a lot more than max number of oids.
        /// Executes _DoInternalCollectObjects in a loop.
        /// </summary>
        private Dictionary<OID, Dictionary<TPropertyTag, List<OID>>> _InternalCollectObjects(
            OID[] objectOIDs
            , TPropertyTag[] containerTags
            , bool collectParent
            , bool includeTags)
        {
            // Batch size is the smaller of the input length and _GetOIDIDsBulkSize; with 2500 OIDs
            // and a bulk size of 1000 the batches are 1000, 1000 and 500, and an empty input skips
            // the loop and returns an empty map.
            int objectsLeft = Math.Min(objectOIDs.Length, _GetOIDIDsBulkSize);
            OID[] tempOIDs = new OID[objectsLeft];
            Dictionary<OID, Dictionary<TPropertyTag, List<OID>>> finalResult =
                new Dictionary<OID, Dictionary<TPropertyTag, List<OID>>>(
                    Dravodor.JalmeZo.ApplicationServer.Converters.OID.EqualityComparer.Instance
            );

            int i = 0;
            while (i < objectOIDs.Length)
            {
                objectsLeft = Math.Min(objectOIDs.Length - i, objectsLeft);
                // The buffer is only reallocated when the last batch is shorter, because
                // _DoInternalCollectObjects uses the whole array it is given.
                if (tempOIDs.Length != objectsLeft)
                {
                    tempOIDs = new OID[objectsLeft];
                }
                Array.Copy(objectOIDs, i, tempOIDs, 0, objectsLeft);
                foreach (KeyValuePair<OID, Dictionary<TPropertyTag, List<OID>>> pair
                    in _DoInternalCollectObjects(tempOIDs, containerTags, collectParent, includeTags))
                {
                    // Each batch's per-object map is stored as is; if an OID occurs in two
                    // batches, the later batch's map replaces the earlier one.
                    finalResult[pair.Key] = pair.Value;
                }
                i += objectsLeft;
            }
            return finalResult;
        } // InternalCollectObjects

        /// <summary>
        /// Processes one batch for _InternalCollectObjects and builds the list form of the map:
        /// related OIDs keep duplicates and keep the order in which the reader returns them.
        /// </summary>
        private Dictionary<OID, Dictionary<TPropertyTag, List<OID>>> _DoInternalCollectObjects(
                OID[] objectOIDs
                , TPropertyTag[] containerTags
                , bool collectParent
                , bool includeTags)
        {
            int[] objectIds = GetOIDIDs(objectOIDs);

            // It is possible that one or more objects do not exists in the database and then
            // objectIds may be fewer elements then objectOIDs.
            // This may cause a problem.
            // Therefore create a dictionary with all object oids to check which of them were not found.
            Dictionary<int, OID> origOIDs =
                new Dictionary<int, OID>();
            for (int i = 0; i < objectOIDs.Length; i++)
                origOIDs[objectIds[i]] = objectOIDs[i]; // if there are some not existing ideas in this list from objectIds they will be ignored later on.
            Dictionary<OID, Dictionary<TPropertyTag, List<OID>>> result =
                new Dictionary<OID, Dictionary<TPropertyTag, List<OID>>>(
                    Dravodor.JalmeZo.ApplicationServer.Converters.OID.EqualityComparer.Instance
            );

            using (IDataReader data = this._PrepareReaderForCollectObjects(objectIds, containerTags, collectParent, includeTags))
            {
                while (data.Read())
                {
                    // Rows are mapped back through origOIDs exactly as in the set form; column 0
                    // must be one of the ids that GetOIDIDs returned.
                    OID childId = origOIDs[(int)data.GetDecimal(0)];
                    TPropertyTag tag = Dravodor.JalmeZo.ApplicationServer.Converters.PropertyTag.FromInt32((int)data.GetDecimal(1));

                    Dictionary<TPropertyTag, List<OID>> propsMap;
                    if (!result.TryGetValue(childId, out propsMap))
                    {
                        result[childId] = propsMap = new Dictionary<TPropertyTag, List<OID>>(
                            Dravodor.JalmeZo.ApplicationServer.Converters.PropertyTag.EqualityComparer.Instance
                        );
                    }

                    List<OID> propValues;
                    if (!propsMap.TryGetValue(tag, out propValues))
                    {
                        propsMap[tag] = propValues = new List<OID>();
                    }

                    OID value;
                    if (data.IsDBNull(2))
                    {
                        // NULL targets become the Unspecified OID here too, and each such row adds
                        // another entry to the list.
                        value = Dravodor.JalmeZo.ApplicationServer.Converters.OID.Unspecified;
                    }
                    else
                    {
                        value = Dravodor.JalmeZo.ApplicationServer.Converters.OID.FromString(data.GetString(2));
                    }
                    // Unlike the set form, this Add keeps repeated targets, so two identical rows
                    // give two entries.
                    propValues.Add(value);
                }
            }
            return result;
        } // _DoInternalCollectObjects

        /// <summary>
        /// Set form with collectParent true, run as a single query with no splitting into batches.
        /// </summary>
        public Dictionary<OID, Dictionary<TPropertyTag, Dictionary<OID, object>>> GetParentObjectsSet
            (
                OID[] objectOIDs,
                TPropertyTag[] containerPropertyTags,
                bool includeTags
            )
        {
            return _InternalCollectObjectSet(objectOIDs, containerPropertyTags, true, includeTags);
        }

        /// <summary>
        /// List form with collectParent true; the input is cut into batches by
        /// _InternalCollectObjects, so it may be longer than one query allows.
        /// </summary>
        public Dictionary<OID, Dictionary<TPropertyTag, List<OID>>> GetParentObjects(
            OID[] objectOIDs,
            TPropertyTag[] containerPropertyTags,
            bool includeTags
        )
        {
            return _InternalCollectObjects(objectOIDs, containerPropertyTags, true, includeTags);
        }


        /// <summary>
        /// Same batched list form as GetParentObjects, with collectParent false.
        /// </summary>
        public Dictionary<OID, Dictionary<TPropertyTag, List<OID>>> GetChildObjects
            (
                OID[] parentObjectOIDs,
                TPropertyTag[] containerPropertyTags,
                bool includeTags
            )
        {
            return _InternalCollectObjects(parentObjectOIDs, containerPropertyTags, false, includeTags);
        }


        /// <summary>
        /// Set form with collectParent false, again in one query with no batches.
        /// </summary>
        public Dictionary<OID, Dictionary<TPropertyTag, Dictionary<OID, object>>> GetChildObjectsSet
            (
               OID[] objectOIDs,
               TPropertyTag[] containerPropertyTags,
               bool includeTags
            )
        {
            return _InternalCollectObjectSet(objectOIDs, containerPropertyTags, false, includeTags);
        }


        /// <summary>
        /// Counts use the same direction flag as the collect methods: false here and true in
        /// GetParentObjectsCount.
        /// </summary>
        public int[] GetChildObjectsCount
            (
               OID[] objectOIDs,
               TPropertyTag[] containerPropertyTags,
               bool includeTags
            )
        {
            return _InternalCollectObjectsCount(objectOIDs, containerPropertyTags, false, includeTags);
        }


        public int[] GetParentObjectsCount
            (
               OID[] objectOIDs,
               TPropertyTag[] containerPropertyTags,
               bool includeTags
            )
        {
            return _InternalCollectObjectsCount(objectOIDs, containerPropertyTags, true, includeTags);
        }

        /// <summary>
        /// Returns one entry per input OID, at the same index; an entry stays null when its cursor
        /// returned no rows.
        /// </summary>
        public TPropertyTag[][] GetObjectContainers(OID[] objectOIDs, TPropertyTag[] containerTags)
        {
            // Both a null and an empty array end in ArgumentNullException.
            if (objectOIDs == null || objectOIDs.Length == 0) throw new System.ArgumentNullException("objectOIDs");
            if (containerTags == null || containerTags.Length == 0) throw new System.ArgumentNullException("containerTags.Length");

            Dictionary<int, List<TPropertyTag>> resultMap = new Dictionary<int, List<TPropertyTag>>();

            // {0} is the object's numeric id, {1} is its index in objectOIDs, selected as a
            // constant column so rows can be matched to their object, and {2} is the number of the
            // ref cursor opened for it.
            const string queryTmpl = @"
OPEN :{2} FOR SELECT	
    {1}, TCHILDREN.TAGID
FROM	
    RELATION_DATA TPARENTS,
    RELATION_DATA TCHILDREN
WHERE	
    TPARENTS.OBJECTS_ID = {0}
AND
    TPARENTS.TAGID IN (@strTags)
AND
    TPARENTS.VALUE = TCHILDREN.OBJECTS_ID
AND
    TCHILDREN.VALUE = {0};";


            // The indexer below needs every OID in objectOIDs to be present as a key in this map.
            Dictionary<OID, int> oidIdMap = this.ResolveOIDs(objectOIDs);
            // The tag list is pasted into each cursor's text as a literal because the same list
            // repeats in every OPEN statement of the block.
            string strTags = this._TagsToString(containerTags);
            int currentCursor = 0;
            // it's possible to call multiple queries, separated by semicolon and have result sets returned separated by semicolon.
            // But this isn't supported by Oracle driver.
            // so build up the PL/SQL query
            StringBuilder query = new StringBuilder();
            for (int i = 0; i < objectOIDs.Length; i++)
            {
                // The index i keeps counting across batches while the cursor number restarts at 0,
                // so with MaxCursorsCount 2 and five objects the cursors are :0 and :1 for objects
                // 0 and 1, :0 and :1 for objects 2 and 3, then :0 for object 4.
                string cursorQuery = string.Format(
                    queryTmpl, 
                    oidIdMap[objectOIDs[i]], 
                    i, 
                    currentCursor
                );
                cursorQuery = cursorQuery.Replace("@strTags", strTags);
                query.Append(cursorQuery);
                query.AppendLine();
                // currentCursor is the number of OPEN statements in the block so far, which is
                // also how many output parameters _FillObjectContainers must bind.
                ++currentCursor;
                // execute query if we hit the allowed number of cursors.
                if (currentCursor >= MaxCursorsCount)
                {
                    this._FillObjectContainers(resultMap, currentCursor, query);
                    currentCursor = 0; // reset cursor
                    query = new StringBuilder();
                }
            }

            // Runs the last partial block; when the count was an exact multiple of MaxCursorsCount
            // the builder is empty and the call returns at once.
            this._FillObjectContainers(resultMap, currentCursor, query);
                        

            // Indices in resultMap are positions in objectOIDs, so a lookup by i restores the
            // caller's order.
            TPropertyTag[][] result = new TPropertyTag[objectOIDs.Length][];
            for(int i = 0; i < result.Length; i++)
            {
                List<TPropertyTag> tags;
                if (resultMap.TryGetValue(i, out tags)) result[i] = tags.ToArray();
            }

            return result;
        }

        /// <summary>
        /// Runs one PL/SQL block of OPEN ... FOR statements and appends each returned tag to the
        /// list of the object index carried in column 0 of its row.
        /// </summary>
        private void _FillObjectContainers(Dictionary<int, List<TPropertyTag>> resultMap, int cursorIndex, StringBuilder query)
        {
            if (query.Length == 0) return;
            using (OracleCommand command = this._DatabaseConnection.CreateCommand())
            {
                // Wrapping the OPEN statements in BEGIN ... END makes them a single anonymous
                // block, since the driver does not return several result sets for plain SQL joined
                // by semicolons.
                query.Insert(0, "BEGIN ");
                query.Append(" END;");
                command.CommandText = query.ToString();

                // setup out parameters
                for (int i = 0; i < cursorIndex; i++)
                {
                    // Parameters are added in cursor order with names :0, :1 and so on, matching
                    // the :{2} placeholders written into the query.
                    command.Parameters.Add(string.Format(":{0}", i), OracleDbType.RefCursor, ParameterDirection.Output);
                }

                PrepareCommand(command);

                using (OracleDataReader data = command.ExecuteReader())
                {
                    // Each ref cursor comes back as its own result set; the do-while reads the
                    // first one before NextResult moves on to the next.
                    do
                    {
                        while (data.Read())
                        {
                            // Column 0 holds the index in the whole input, not the cursor number,
                            // so blocks from different batches all fill the same map without
                            // clashing.
                            int resultIndex = (int)data.GetDecimal(0);
                            List<TPropertyTag> prevValue;
                            if (!resultMap.TryGetValue(resultIndex, out prevValue))
                            {
                                resultMap[resultIndex] = prevValue = new List<TPropertyTag>();
                            }
                            prevValue.Add(
                                Dravodor.JalmeZo.ApplicationServer.Converters.PropertyTag.FromInt32((int)data.GetDecimal(1))
                            );
                        }
                    } while (data.NextResult());
                }
            }
        }

        /// <summary>
        /// Collects parents level by level into allParents, with each level queried through the
        /// sorted GetParentObjects overload and no sort order.
        /// </summary>
        private void _InternalGetParentObjects(
                OID[] childObjectOIDs,
                TPropertyTag[] containerPropertyTags,
                TableRestriction searchRestriction,
                Dictionary<OID, object> allParents,
                bool oneLevel
        )
        {
            OID[] parentObjects = this.GetParentObjects(childObjectOIDs, containerPropertyTags, searchRestriction, default(SortOrderSet));
            if (parentObjects == null || parentObjects.Length == 0) return;

            List<OID> oidsForQuery = new List<OID>();
            for (int i = 0; i < parentObjects.Length; i++)
            {
                // allParents works as the visited set: only OIDs not yet in it are added and
                // queued, so a cycle in the data cannot repeat a level forever.
                if (!allParents.ContainsKey(parentObjects[i]))
                {
                    allParents[parentObjects[i]] = null;
                    oidsForQuery.Add(parentObjects[i]);
                }
            }

            // The next level is queried only with the newly found parents; when oneLevel is set,
            // the first level is the only one collected.
            if (oidsForQuery.Count > 0 && !oneLevel)
            {
                this._InternalGetParentObjects(oidsForQuery.ToArray(), containerPropertyTags, searchRestriction, allParents, oneLevel);
            }
        }

        /// <summary>
        /// Child-direction twin of _InternalGetParentObjects, using the sorted GetChildObjects
        /// overload defined below.
        /// </summary>
        private void _InternalGetChildObjects(
                OID[] parentObjectOIDs,
                TPropertyTag[] containerPropertyTags,
                TableRestriction searchRestriction,
                Dictionary<OID, object> allChildren,
                bool oneLevel
        )
        {
            OID[] childObjects = this.GetChildObjects(parentObjectOIDs, containerPropertyTags, searchRestriction, default(SortOrderSet));
            if (childObjects == null || childObjects.Length == 0) return;

            List<OID> oidsForQuery = new List<OID>();
            for (int i = 0; i < childObjects.Length; i++)
            {
                // The same visited rule applies: a child reached again through another path is
                // neither added again nor queried again.
                if (!allChildren.ContainsKey(childObjects[i]))
                {
                    allChildren[childObjects[i]] = null;
                    oidsForQuery.Add(childObjects[i]);
                }
            }

            if (oidsForQuery.Count > 0 && !oneLevel)
            {
                // Recursion depth grows with the number of levels that still yield new children.
                this._InternalGetChildObjects(oidsForQuery.ToArray(), containerPropertyTags, searchRestriction, allChildren, oneLevel);
            }
        }
        #endregion

        #region IConnection Members
        /// <summary>
        /// Returns the OIDs that match searchRestriction; without container tags the builder's
        /// query for objects with no containers is used instead.
        /// </summary>
        public OID[] GetObjectsInContainers(
          TPropertyTag[] containerPropertyTags,
          TableRestriction searchRestriction,
          SortOrderSet sort
        )
        {

            using (OracleCommand command = this._DatabaseConnection.CreateCommand())
            {
                TableQuery queryBuilder = new TableQuery(searchRestriction, sort, this._UserOID,
                    new QueryBuilderSite(_Provider.FullTextIndexEnabled));

                // The builder's user OIDs are resolved to ids before any command text is taken
                // from it.
                this.ResolveUserStringOIDIDs(queryBuilder.UserOIDToUserID);

                if (containerPropertyTags == null || containerPropertyTags.Length == 0)
                {
                    command.CommandText = queryBuilder.GetObjectsNoContainers();
                }
                else
                {
                    command.CommandText = queryBuilder.GetObjectsInContainers();
                    // The tag list fills the @strTags placeholder of the container query; the
                    // no-container branch has no such placeholder.
                    AddTagsParameter(command, "@strTags", containerPropertyTags);
                }

                PrepareCommand(command);

                List<OID> retVal = new List<OID>();
                using (OracleDataReader reader = command.ExecuteReader())
                {
                    // Only adjacent repeats are skipped, so the rows must already come back
                    // grouped by OID; rows A, A, B, A yield A, B, A.
                    string lastOID = null;
                    while (reader.Read())
                    {
                        string currValue;
                        // A NULL OID column is compared and converted through the Unspecified
                        // OID's string form.
                        if (reader.IsDBNull(0)) currValue = Dravodor.JalmeZo.ApplicationServer.Converters.OID.Unspecified.ToStringRepresentation();
                        else currValue = reader.GetString(0);
                        if (lastOID == null || String.Compare(lastOID, currValue) != 0)
                        {
                            lastOID = currValue;
                            retVal.Add(Dravodor.JalmeZo.ApplicationServer.Converters.OID.FromString(lastOID));
                        }
                    }
                }

                return retVal.ToArray();
            }

        }

        /// <summary>
        /// Counting counterpart of GetObjectsInContainers, with the same choice between the
        /// container query and the no-container query.
        /// </summary>
        public int GetObjectsInContainersCount(
          TPropertyTag[] containerPropertyTags,
          TableRestriction searchRestriction
        )
        {
            using (OracleCommand command = this._DatabaseConnection.CreateCommand())
            {
                TableQuery queryBuilder = new TableQuery(searchRestriction, default(SortOrderSet), this._UserOID,
                    new QueryBuilderSite(_Provider.FullTextIndexEnabled));

                this.ResolveUserStringOIDIDs(queryBuilder.UserOIDToUserID);

                if (containerPropertyTags == null || containerPropertyTags.Length == 0)
                {
                    command.CommandText = queryBuilder.GetObjectsNoContainersCount();
                }
                else
                {
                    command.CommandText = queryBuilder.GetObjectsInContainersCount();
                    AddTagsParameter(command, "@strTags", containerPropertyTags);
                }

                PrepareCommand(command);

                int retVal = 0;
                using (OracleDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // If the query returns several rows, the last row's value is kept; with no
                        // rows the result is 0.
                        retVal = (int)reader.GetDecimal(0);
                    }
                }

                return retVal;


            }
        }

        /// <param name="parentObjectOIDs">All childs of these parents will be found. candidate for performance improvemtnt </param>
        /// <param name="containerPropertyTags">Tags which belong to relations between the children and the parents.</param>
        /// <param name="oneLevelOnly">collect childs only </param>
        /// <returns>all childrens </returns>
        public OID[] GetChildObjects(
          OID[] parentObjectOIDs,
          TPropertyTag[] containerPropertyTags,
          TableRestriction searchRestriction,
          bool oneLevelOnly
        )
        {
            // A null searchRestriction is passed on as it is; an empty parentObjectOIDs array is
            // rejected with ArgumentException by the sorted overload.
            if (parentObjectOIDs == null || containerPropertyTags == null) throw new ArgumentNullException();

            // Found children are collected as keys, so each OID is returned once even when several
            // parents or levels reach it.
            Dictionary<OID, object> allChildren = new Dictionary<OID, object>(
                Dravodor.JalmeZo.ApplicationServer.Converters.OID.EqualityComparer.Instance
            );
            this._InternalGetChildObjects(parentObjectOIDs, containerPropertyTags, searchRestriction, allChildren, oneLevelOnly);

            // The result holds only the children that were found; the starting parents are in it
            // only if some parent in the walk has them as a child.
            OID[] retVal = new OID[allChildren.Count];
            allChildren.Keys.CopyTo(retVal, 0);
            return retVal;
        }

        /// <summary>
        /// Single-level child query with sorting and restriction; the parents' numeric ids are
        /// pasted into the SQL text while the tags are added by AddTagsParameter.
        /// </summary>
        public OID[] GetChildObjects(
            OID[] parentObjectOIDs,
            TPropertyTag[] containerTags,
            TableRestriction searchRestriction,
            SortOrderSet sort
        )
        {
            if (parentObjectOIDs == null) throw new ArgumentNullException("parentObjectOIDs");
            if (parentObjectOIDs.Length == 0) throw new System.ArgumentException("parentObjectOIDs.Length == 0");

            using (OracleCommand command = this._DatabaseConnection.CreateCommand())
            {
                TableQuery queryBuilder = new TableQuery(searchRestriction, sort, this._UserOID,
                    new QueryBuilderSite(_Provider.FullTextIndexEnabled));
                this.ResolveUserStringOIDIDs(queryBuilder.UserOIDToUserID);

                // @strOIDs is replaced in the text itself with the ids from GetOIDIDs turned into
                // one string.
                command.CommandText = queryBuilder.QueryChildObjects();
                // resolve parents OIDs
                command.CommandText = command.CommandText.Replace("@strOIDs", this._IntsToString(this.GetOIDIDs(parentObjectOIDs)));
                // set container tags
                AddTagsParameter(command, "@strTags", containerTags);


                PrepareCommand(command);

                List<OID> retVal = new List<OID>();
                using (OracleDataReader reader = command.ExecuteReader())
                {
                    string lastOID = null;
                    while (reader.Read())
                    {
                        string currValue;
                        if (reader.IsDBNull(0)) currValue = Dravodor.JalmeZo.ApplicationServer.Converters.OID.Unspecified.ToStringRepresentation();
                        else currValue = reader.GetString(0);
                        // Same adjacent-duplicate rule as GetObjectsInContainers, so repeats are
                        // removed only when the query's order places them side by side.
                        if (lastOID == null || String.Compare(lastOID, currValue) != 0)
                        {
                            lastOID = currValue;
                            retVal.Add(Dravodor.JalmeZo.ApplicationServer.Converters.OID.FromString(lastOID));
                        }
                    }
                }

                return retVal.ToArray();
            }
        }

        /// <summary>
        /// Multi-level walk in the child direction; a non-null processedObjects is filled by the
        /// walk and can be passed again to skip OIDs already seen.
        /// </summary>
        public Dictionary<OID, Dictionary<TPropertyTag, List<OID>>> GetChildObjectsWithDeepLevel(
            OID[] objectOIDs,
            TPropertyTag[] containerTags,
            TableRestriction searchRestriction,
            bool includeTags,
            int deepLevelLimit,
            Dictionary<OID, object> processedObjects
        )
        {
            return this._InternalGetObjectsWithDeepLevel(objectOIDs, containerTags, searchRestriction, includeTags, deepLevelLimit, processedObjects, true);
        }

        /// <summary>
        /// Parent direction of the same walk, selected by getChildren false.
        /// </summary>
        public Dictionary<OID, Dictionary<TPropertyTag, List<OID>>> GetParentObjectsWithDeepLevel(
            OID[] objectOIDs,
            TPropertyTag[] containerTags,
            TableRestriction searchRestriction,
            bool includeTags,
            int deepLevelLimit,
            Dictionary<OID, object> processedObjects
        )
        {
            return this._InternalGetObjectsWithDeepLevel(objectOIDs, containerTags, searchRestriction, includeTags, deepLevelLimit, processedObjects, false);
        }

        /// <summary>
        /// Loaded from the embedded resource on first access and kept in a static field; an empty
        /// resource string makes it load again on the next access.
        /// </summary>
        private static string QueryChildObjectsWithInheritedACLString
        {
            get
            {
                // This query takes into consideration propery P_ACL_INHERITED, and is meant to be used for query over container ALL DEMAND
                if (String.IsNullOrEmpty(_QueryChildObjectsWithInheritedACLString))
                {
                    _QueryChildObjectsWithInheritedACLString = ManagementBase.LoadResource("CustomQueries.QueryChildObjectsWithInheritedACL.sql");
                }

                return _QueryChildObjectsWithInheritedACLString;
            }
        }

        /// <summary>
        /// Same lazy load and caching as the property above, for the deep-level query text.
        /// </summary>
        private static string QueryObjectsWithDeepLevelString
        {
            get
            {
                if (String.IsNullOrEmpty(_QueryObjectsWithDeepLevelString))
                {
                    _QueryObjectsWithDeepLevelString = ManagementBase.LoadResource("CustomQueries.QueryObjectsWithDeepLevel.sql");
                }

                return _QueryObjectsWithDeepLevelString;
            }
        }

        /// <summary>
        /// Queries one level for every batch of objectOIDs, then calls itself with the OIDs first
        /// found at that level, lowering deepLevelLimit by one each time.
        /// </summary>
        private Dictionary<OID, Dictionary<TPropertyTag, List<OID>>> _InternalGetObjectsWithDeepLevel
        (
            OID[] objectOIDs,
            TPropertyTag[] containerTags,
            TableRestriction searchRestriction,
            bool includeTags,
            int deepLevelLimit,
            Dictionary<OID, object> processedObjects,
            bool getChildren
        )
        {
            Dictionary<OID, Dictionary<TPropertyTag, List<OID>>> result =
                new Dictionary<OID, Dictionary<TPropertyTag, List<OID>>>(
                    Dravodor.JalmeZo.ApplicationServer.Converters.OID.EqualityComparer.Instance
            );


            // anchor
            if (objectOIDs == null || objectOIDs.Length == 0)
            {
                return result;
            }

            // The same processedObjects dictionary is passed to every level and batch, so OIDs
            // seen at one level are not queued again at another.
            if (processedObjects == null)
            {
                processedObjects = new Dictionary<OID, object>(
                    Dravodor.JalmeZo.ApplicationServer.Converters.OID.EqualityComparer.Instance
                );
            }

            TableQuery queryBuilder = new TableQuery(searchRestriction, default(SortOrderSet), this._UserOID,
                    new QueryBuilderSite(_Provider.FullTextIndexEnabled));
            this.ResolveUserStringOIDIDs(queryBuilder.UserOIDToUserID);

            Dictionary<OID, object> childrenObjects = new Dictionary<OID, object>(
                    Dravodor.JalmeZo.ApplicationServer.Converters.OID.EqualityComparer.Instance
            );

            // includeTags and getChildren together choose one of four builder queries, which all
            // contain the @strOIDs and @strTags placeholders that _FillObjects fills.
            string queryTmpl;
            if (includeTags)
            {
                queryTmpl = getChildren ? queryBuilder.QueryChildObjectsSet() : queryBuilder.QueryParentObjectsSet();
            }
            else
            {
                queryTmpl = getChildren ? queryBuilder.QueryChildObjectsSetExcludeTags() : queryBuilder.QueryParentObjectsSetExcludeTags();
            }
            // The wrapper turns the inner query's numeric VALUE and ID columns into OID strings
            // through the OBJECTS table, in the column order VALUE, TAGID, ID that _FillObjects
            // reads as 0, 1 and 2.
            queryTmpl = String.Format
                (
                    @"
                    SELECT
                        (SELECT OID FROM OBJECTS WHERE ID = TWRAPPED.VALUE) VALUE,
                        TWRAPPED.TAGID,
                        (SELECT OID FROM OBJECTS WHERE ID = TWRAPPED.ID) ID                                                
                    FROM
                    (
                        {0}
                    ) TWRAPPED", queryTmpl);
            // Batches hold at most _GetOIDIDsBulkSize OIDs; with 2500 OIDs and a bulk size of 1000
            // they are 1000, 1000 and 500 long.
            int objectsThreshold = Math.Min(objectOIDs.Length, _GetOIDIDsBulkSize);
            if (objectOIDs.Length < objectsThreshold)
            {
                this._FillObjects(objectOIDs, containerTags, processedObjects, result, childrenObjects, queryTmpl);
            }
            else
            {
                OID[] bulkOIDs = new OID[objectsThreshold];
                int i = 0;
                while (i < objectOIDs.Length)
                {
                    objectsThreshold = Math.Min(objectOIDs.Length - i, objectsThreshold);
                    if (bulkOIDs.Length != objectsThreshold)
                    {
                        bulkOIDs = new OID[objectsThreshold];
                    }
                    Array.Copy(objectOIDs, i, bulkOIDs, 0, objectsThreshold);
                    // Every batch writes into the same result and childrenObjects, so a key found
                    // in two batches of one level ends up with both batches' rows in its lists.
                    this._FillObjects(bulkOIDs, containerTags, processedObjects, result, childrenObjects, queryTmpl);
                    i += objectsThreshold;
                }
            }

            // Only objects found for the first time at this level go into the next round. When
            // none are new, or this was the last level the limit allows, the walk ends; each
            // round lowers the limit by one, so a limit of 0 or less sets none.
            OID[] nestedOIDs = Sets.GetKeyArray(childrenObjects);
            if (nestedOIDs.Length == 0 || deepLevelLimit == 1)
            {
                return result;
            }

            // now query childs
            foreach (var val in this._InternalGetObjectsWithDeepLevel(nestedOIDs, containerTags, searchRestriction, includeTags, (deepLevelLimit - 1), processedObjects, getChildren))
            {
                // Keys already present from this level are kept and deeper entries for them are
                // dropped; with a limit of 3 the calls run with 3, 2 and 1, so three levels are
                // queried.
                if (!result.ContainsKey(val.Key))
                {
                    result[val.Key] = val.Value;
                }
            }

            return result;
        }

        /// <summary>
        /// Runs one batch's query and adds each row to result, keyed by the first column's OID and
        /// tag, with the third column's OID appended to the list.
        /// </summary>
        private void _FillObjects(
            OID[] objectOIDs,
            TPropertyTag[] containerTags,
            Dictionary<OID, object> processedObjects,
            Dictionary<OID, Dictionary<TPropertyTag, List<OID>>> result,
            Dictionary<OID, object> childrenObjects,
            string query
        )
        {
            using (OracleCommand command = this._DatabaseConnection.CreateCommand())
            {
                command.CommandText = query;
                // resolve OIDs
                command.CommandText = command.CommandText.Replace("@strOIDs", this._IntsToString(this.GetOIDIDs(objectOIDs)));
                // set container tags
                AddTagsParameter(command, "@strTags", containerTags);

                PrepareCommand(command);
                using (OracleDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Columns 0 and 2 are read with GetString alone, so the wrapper's OBJECTS
                        // lookups are expected to return a value for every row.
                        OID parentOID = Dravodor.JalmeZo.ApplicationServer.Converters.OID.FromString(reader.GetString(0));
                        TPropertyTag tag = Dravodor.JalmeZo.ApplicationServer.Converters.PropertyTag.FromInt32((int)reader.GetDecimal(1));
                        OID childOID = Dravodor.JalmeZo.ApplicationServer.Converters.OID.FromString(reader.GetString(2));

                        Dictionary<TPropertyTag, List<OID>> propMap;
                        if (!result.TryGetValue(parentOID, out propMap))
                        {
                            result[parentOID] = propMap = new Dictionary<TPropertyTag, List<OID>>(
                                    Dravodor.JalmeZo.ApplicationServer.Converters.PropertyTag.EqualityComparer.Instance
                            );
                        }

                        List<OID> propValue;
                        if (!propMap.TryGetValue(tag, out propValue))
                        {
                            propMap[tag] = propValue = new List<OID>();
                        }

                        // Repeated rows add the same OID to a list more than once; nothing here
                        // filters them out.
                        propValue.Add(childOID);
                        // An OID goes into childrenObjects only the first time it is seen in the
                        // walk, so each OID is expanded at most once; it is then marked in
                        // processedObjects for later rows and levels.
                        if (!processedObjects.ContainsKey(childOID))
                        {
                            childrenObjects[childOID] = null;
                        }

                        processedObjects[childOID] = null;
                    }
                }
            }
        }

        /// <summary>
        /// Gives every group of parents the same container tags and counts through the overload
        /// that takes one tag array per group.
        /// </summary>
        public int[] GetChildObjectsCount(
            OID[][] parentObjectOIDs,
            TPropertyTag[] containerTags,
            TableRestriction searchRestriction
        )
        {
            // A null or empty group list returns an empty array without running a query.
            if (parentObjectOIDs == null || parentObjectOIDs.Length == 0) return new int[0];

            TPropertyTag[][] containerTagsPerObject = new TPropertyTag[parentObjectOIDs.Length][];
            for (int i = 0; i < parentObjectOIDs.Length; i++)
            {
                // Each slot holds a reference to the same containerTags array, not a copy of it.
                containerTagsPerObject[i] = containerTags;
            }

            return this.GetChildObjectsCount(parentObjectOIDs, containerTagsPerObject, searchRestriction);
        }
        #endregion
    }
}
