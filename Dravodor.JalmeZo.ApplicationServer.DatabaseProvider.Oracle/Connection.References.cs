/*
 * Reads and changes object data held in Oracle by building PL/SQL anonymous blocks of literal SQL
 * statements, which run through _DatabaseConnection after PrepareCommand. GetObjectProperties
 * turns OIDs into internal IDs and opens one ref cursor per object and tag type. It runs these in
 * batches through _ReadObjectProperties, which pours the rows into the caller's result arrays.
 * AddObjectReferences, RemoveObjectReferences and MoveObjectReferences keep RELATION_DATA rows of
 * owner ID, tag and referenced ID. Each resolves every OID first, records a result for every
 * request position, and sends its writes as one block. MoveObjectReferences calls
 * AddObjectReferences for the destinations and then deletes the source rows.
 * GetBinaryProperyLength reads the byte length of one BLOB_DATA value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Dravodor.TemplateLibrary;
using Dravodor.JalmeZo.ThreadManagement;
using Dravodor.JalmeZo.ApplicationServer.ObjectDataManagment;
using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Transactions;
using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.FullDataIndex;
using Dravodor.JalmeZo.ApplicationServer.Converters;
using OID = Dravodor.JalmeZo.ApplicationServer.Converters.OID;
using DS = Dravodor.JalmeZo.DataServices;
using PropertyTag = Dravodor.JalmeZo.ApplicationServer.Converters.PropertyTag;

namespace Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Oracle
{
    partial class Connection : IConnection
    {
        #region IDataAccess Members

        /// <summary>
        /// Returns one array per requested OID, at the same index as objectOIDs; userPropertyTags
        /// is read at those same indexes, so it must be at least as long. An entry stays null when
        /// its OID does not resolve, and is empty when no tags were asked for; otherwise
        /// _FillObjectProperties writes it from the rows read.
        /// </summary>
        public DS.ObjectProperty[][] GetObjectProperties(DS.OID[] objectOIDs, UserPropertyTag[][] userPropertyTags)
        {
            // Maps an internal ID to every request position that takes its values from the rows of
            // that ID's first position; _ReadObjectProperties copies each row into all of them.
            Dictionary<int, List<int>> objectIndexes = new Dictionary<int, List<int>>();
            //OID -> tagID -> indexes
            Dictionary<int, Dictionary<int, List<int>>> objectOnTagIndexes = new Dictionary<int, Dictionary<int, List<int>>>();
            // Keys are unique OIDs, so a repeated OID is resolved once; each starts at -1, and
            // after _ResolveOIDIDs a value of -1 or -2 is skipped below as not found.
            Dictionary<DS.OID, int> oidIDs = new Dictionary<DS.OID, int>(OID.EqualityComparer.Instance);
            for (int i = 0; i < objectOIDs.Length; i++)
            {
                oidIDs[objectOIDs[i]] = -1;
            }
            _ResolveOIDIDs(oidIDs);
            StringBuilder query = new StringBuilder();
            // Positions skipped for an unresolved OID are left null in this array.
            DS.ObjectProperty[][] result = new DS.ObjectProperty[objectOIDs.Length][];
            // Counts the OPEN statements in the current batch; it names the bind variables :c0,
            // :c1, ... and must equal the number of RefCursor parameters _ReadObjectProperties
            // adds.
            int cursorIndex = 0;
            // One instance for the whole call, handed to every flush and to every
            // _FillObjectProperties call.
            FillObjectPropertiesSiteComplex fillObjectPropertiesSiteComplex = new FillObjectPropertiesSiteComplex(userPropertyTags);
            // Collects rows from every batch, by ID and then tag; it is not cleared between
            // flushes.
            Dictionary<int, Dictionary<int, List<object>>> objectProperties = new Dictionary<int, Dictionary<int, List<object>>>();
            for (int oidIndex = 0; oidIndex < objectOIDs.Length; oidIndex++)
            {
                int oidID = oidIDs[objectOIDs[oidIndex]];
                if ((oidID == -1) || (oidID == -2))
                {
                    continue;
                }
                // A null or empty tag list gives an empty array and adds no statement.
                if ((userPropertyTags[oidIndex] == null) || (userPropertyTags[oidIndex].Length == 0))
                {
                    result[oidIndex] = new DS.ObjectProperty[0];
                    continue;
                }
                // Sized to the tag count so each value can be placed at the position of the tag
                // that asked for it.
                result[oidIndex] = new DS.ObjectProperty[userPropertyTags[oidIndex].Length];
                List<int> objectIndexesList;
                // The same object can appear several times in the request. Only its first position
                // builds the queries. Later positions that ask for the same tags are added to
                // objectIndexesList and filled from the same rows; one with other tags is read on
                // its own.
                if (!objectIndexes.TryGetValue(oidID, out objectIndexesList))
                {
                    Dictionary<int, List<int>> objectOnTagIndexesDictionary;
                    // Maps each tag of this object to its positions in the tag array; for example
                    // tags [A, B, A] give A -> [0, 2] and B -> [1], and A goes into the SQL IN
                    // list only once.
                    if (!objectOnTagIndexes.TryGetValue(oidID, out objectOnTagIndexesDictionary))
                    {
                        objectOnTagIndexesDictionary = new Dictionary<int, List<int>>();
                        objectOnTagIndexes.Add(oidID, objectOnTagIndexesDictionary);
                    }
                    //tagtype-tag
                    Dictionary<short, StringBuilder> typedTags = new Dictionary<short, StringBuilder>();
                    for (int i = 0; i < userPropertyTags[oidIndex].Length; i++)
                    {
                        StringBuilder tagsString;
                        // Tags are grouped by Type because each type is read from its own table
                        // with its own cursor.
                        if (!typedTags.TryGetValue(userPropertyTags[oidIndex][i].Tag.Type, out tagsString))
                        {
                            tagsString = new StringBuilder();
                            typedTags.Add(userPropertyTags[oidIndex][i].Tag.Type, tagsString);
                        }
                        // The integer form is the TAGID value the SQL compares against.
                        int tag = PropertyTag.ToInt32(userPropertyTags[oidIndex][i].Tag);
                        List<int> tagList;
                        if (!objectOnTagIndexesDictionary.TryGetValue(tag, out tagList))
                        {
                            if (tagsString.Length != 0)
                            {
                                tagsString.Append(",");
                            }
                            tagsString.Append(tag);
                            tagList = new List<int>();
                            objectOnTagIndexesDictionary.Add(tag, tagList);
                        }
                        tagList.Add(i);
                    }
                    objectIndexesList = new List<int>();
                    objectIndexes.Add(oidID, objectIndexesList);
                    objectIndexesList.Add(oidIndex);
                    // One OPEN statement per tag type of this object, each with the
                    // comma-separated tag list built above.
                    foreach (KeyValuePair<short, StringBuilder> typedTag in typedTags)
                    {
                        string readValueQueryPart = "TDATA.VALUE";
                        // For these two tag types, with or without the MU flag, the stored value is
                        // an internal object ID, and the subquery turns it back into the OID the
                        // caller expects.
                        short valueType = PropertyTag.TypeRemoveMUFlag(typedTag.Key);
                        if ((valueType == PropertyType.OID) || (valueType == PropertyType.MVOID))
                        {
                            readValueQueryPart = "(SELECT OID FROM OBJECTS WHERE ID = TDATA.VALUE) VALUE";
                        }
                        else if (valueType == PropertyType.Binary)
                        {
                            // Binary values whose LENGTH exceeds 1024 * 1024 * 4 = 4,194,304 come
                            // back as NULL.
                            readValueQueryPart = "(CASE WHEN LENGTH(TDATA.VALUE) > 1024 * 1024 * 4 THEN NULL ELSE TDATA.VALUE END) VALUE";
                        }
                        // The table is chosen from the full type key, flags included.
                        string tablePrefixName = TryMapPropertyTagTypeToProcedurePrefix(typedTag.Key);
                        string userIDIndexKey = string.Empty;
                        // For MU-flagged types the rows are limited to the current user's ID in
                        // _UserOIDID; other types have no user filter.
                        if ((typedTag.Key & PropertyType.MU) != 0)
                        {
                            userIDIndexKey = string.Format(" AND OBJECTS_USER_ID = {0}", _UserOIDID);
                        }
                        // IDs and tags go in as literals; the trailing semicolon lets the
                        // statement sit inside the BEGIN ... END block built later.
                        query.AppendLine(string.Format("OPEN :c{5} FOR SELECT TDATA.OBJECTS_ID, TDATA.TAGID, {0} FROM {1} TDATA WHERE TDATA.OBJECTS_ID IN ({2}) AND TDATA.TAGID IN ({3}) {4} ;", readValueQueryPart, tablePrefixName, oidID, typedTag.Value.ToString(),userIDIndexKey, cursorIndex));
                        cursorIndex++;
                        // At MaxCursorsCount the batch is run at once and a new one starts, even
                        // in the middle of one object's types. The object is already registered in
                        // objectIndexes, so rows from the later batch still find their positions.
                        if (cursorIndex >= MaxCursorsCount)
                        {
                            _ReadObjectProperties(objectProperties, objectIndexes, objectOnTagIndexes, query, result, cursorIndex, fillObjectPropertiesSiteComplex);
                            cursorIndex = 0;
                            query = new StringBuilder();
                        }
                    }
                }
                else if (userPropertyTags[oidIndex].SequenceEqual(userPropertyTags[objectIndexesList[0]]))
                {
                    objectIndexesList.Add(oidIndex);
                }
                else
                {
                    // The recursive call for this single object uses its own dictionaries and its
                    // own batches and runs them before returning, so its rows never mix with the
                    // indexes kept here.
                    result[oidIndex] = GetObjectProperties(new[] { objectOIDs[oidIndex] }, new[] { userPropertyTags[oidIndex] })[0];
                }
            }
            // Final flush for any statements left over; it returns at once when there are none.
            _ReadObjectProperties(objectProperties, objectIndexes, objectOnTagIndexes, query, result, cursorIndex, fillObjectPropertiesSiteComplex);
            return result;
        }

        /// <summary>
        /// Runs one batch of OPEN statements, adds the returned rows to objectProperties, and calls
        /// _FillObjectProperties once for each ID and tag gathered so far.
        /// </summary>
        private void _ReadObjectProperties(Dictionary<int, Dictionary<int, List<object>>> objectProperties, Dictionary<int, List<int>> objectIndexes, Dictionary<int, Dictionary<int, List<int>>> objectOnTagIndexes, StringBuilder queryString, DS.ObjectProperty[][] result, int cursorIndex, FillObjectPropertiesSiteComplex fillObjectPropertiesSiteComplex)
        {
            // Empty when every OID was skipped, or when the last flush happened exactly at
            // MaxCursorsCount.
            if (queryString.Length == 0)
            {
                return;
            }
            // Wrapping the statements in an anonymous PL/SQL block sends every OPEN in one round
            // trip.
            queryString.Insert(0, " BEGIN ");
            queryString.Append(" END;");
            using (global::Oracle.DataAccess.Client.OracleCommand command = _DatabaseConnection.CreateCommand())
            {
                command.CommandText = queryString.ToString();
                // One RefCursor output parameter per OPEN statement, named to match :c0 ...
                // :c{cursorIndex-1}.
                for (int i = 0; i < cursorIndex; i++)
                {
                    command.Parameters.Add(string.Format(":c{0}", i), global::Oracle.DataAccess.Client.OracleDbType.RefCursor, System.Data.ParameterDirection.Output);
                }
                PrepareCommand(command);
                using (global::Oracle.DataAccess.Client.OracleDataReader reader = command.ExecuteReader())
                {
                    // Each ref cursor comes back as its own result set; NextResult moves to the
                    // next one.
                    do
                    {
                        while (reader.Read())
                        {
                            //0 - oidid, 1 - tag, 2 - value
                            int oidID = (int)reader.GetDecimal(0);
                            int tagID = (int)reader.GetDecimal(1);
                            // The value is kept as the provider returns it; it can be DBNull, for
                            // example for a binary value cut off by the size check in the query.
                            object tagValue = reader.GetValue(2);
                            Dictionary<int, List<object>> objectPropertiesTags;
                            if (!objectProperties.TryGetValue(oidID, out objectPropertiesTags))
                            {
                                objectPropertiesTags = new Dictionary<int, List<object>>();
                                objectProperties.Add(oidID, objectPropertiesTags);
                            }
                            List<object> objectPropertyValues;
                            if (!objectPropertiesTags.TryGetValue(tagID, out objectPropertyValues))
                            {
                                objectPropertyValues = new List<object>();
                                objectPropertiesTags.Add(tagID, objectPropertyValues);
                            }
                            objectPropertyValues.Add(tagValue);
                        }
                        // After each result set, every ID and tag gathered so far, including those
                        // from earlier batches, is passed again to _FillObjectProperties with its
                        // full list of values.
                        foreach (KeyValuePair<int, Dictionary<int, List<object>>> objectProperty in objectProperties)
                        {
                            foreach (KeyValuePair<int, List<object>> tagValues in objectProperty.Value)
                            {
                                // These indexer lookups rely on every returned ID and tag having
                                // been registered when the query was built; a missing one would
                                // throw KeyNotFoundException.
                                List<int> objectIndexesList = objectIndexes[objectProperty.Key];
                                List<int> tagIndexesList = objectOnTagIndexes[objectProperty.Key][tagValues.Key];
                                _FillObjectProperties(objectIndexesList, tagIndexesList, tagValues.Key, fillObjectPropertiesSiteComplex, tagValues.Value, ref result);
                            }
                        }
                    }
                    while (reader.NextResult());
                }
            }
        }

        /// <summary>
        /// Parents are marked 0 and references -2 before resolving; _ResolveOIDIDs then replaces
        /// every marker with the object's ID, or -1 for an OID not in OBJECTS. This also sizes
        /// PropertyResultsArray to the shape of referenceOIDs, so later code can index it without
        /// checks.
        /// </summary>
        private Dictionary<DS.OID, int> ResolveReferenceOIDs(DS.OID[] parentOIDs, DS.OID[][][] referenceOIDs, ObjectModificationResult2[] resultToAllocate)
        {
            // The OID comparer makes repeated OIDs fall onto one key.
            Dictionary<DS.OID, int> oidsDictionary = new Dictionary<DS.OID, int>(OID.EqualityComparer.Instance);
            for (int indexOID = 0; indexOID < parentOIDs.Length; indexOID++)
            {
                oidsDictionary[parentOIDs[indexOID]] = 0;
                // For example referenceOIDs[0] = [[a, b], [c]] gives PropertyResultsArray[0] two
                // arrays, of lengths 2 and 1.
                resultToAllocate[indexOID].PropertyResultsArray = new PropertyResult[referenceOIDs[indexOID].Length][];
                for (int index = 0; index < referenceOIDs[indexOID].Length; index++)
                {
                    for (int index1 = 0; index1 < referenceOIDs[indexOID][index].Length; index1++)
                    {
                        // An OID that is both a parent and a reference keeps whichever marker was
                        // written last; either marker is replaced when it resolves.
                        oidsDictionary[referenceOIDs[indexOID][index][index1]] = -2;
                    }
                    resultToAllocate[indexOID].PropertyResultsArray[index] = new PropertyResult[referenceOIDs[indexOID][index].Length];
                }
            }
            _ResolveOIDIDs(oidsDictionary);
            return oidsDictionary;
        }

        /// <summary>
        /// Works in three passes: gather and type-check the requested references, read existing
        /// rows to flag duplicates, then write the results back and insert the rest.
        /// containerPropertyTags[i] must have an entry for each list in objectOIDsToAdd[i].
        /// </summary>
        public ObjectModificationResult2[] AddObjectReferences(DS.OID[] objectOIDs, DS.TPropertyTag[][] containerPropertyTags, DS.OID[][][] objectOIDsToAdd)
        {
            ObjectModificationResult2[] result = new ObjectModificationResult2[objectOIDs.Length];
            Dictionary<DS.OID, int> oidsDictionary = ResolveReferenceOIDs(objectOIDs, objectOIDsToAdd, result);
            StringBuilder command = new StringBuilder();
            int cursorIndex = 0;
            //ownerID -> tags -> references
            Dictionary<int, Dictionary<int, Dictionary<int, ReferenceInfo>>> referencesByOwners = new Dictionary<int, Dictionary<int, Dictionary<int, ReferenceInfo>>>();
            for (int index = 0; index < objectOIDs.Length; index++)
            {
                int parentObjectID = oidsDictionary[objectOIDs[index]];
                // An unresolved parent gets E_FAILED; its reference results keep their default
                // value and it opens no cursor.
                if (parentObjectID < 0)
                {
                    result[index].ObjectResult = ObjectResult.E_FAILED;
                    continue;
                }

                Dictionary<int, Dictionary<int, ReferenceInfo>> referencesByTags;
                if (!referencesByOwners.TryGetValue(parentObjectID, out referencesByTags))
                {
                    referencesByTags = new Dictionary<int, Dictionary<int, ReferenceInfo>>();
                    referencesByOwners.Add(parentObjectID, referencesByTags);
                }
                DS.OID[][] referenceOIDsArray = objectOIDsToAdd[index];
                DS.TPropertyTag[] referenceTags = containerPropertyTags[index];
                for (int index1 = 0; index1 < referenceOIDsArray.Length; index1++)
                {
                    int referenceTag = PropertyTag.ToInt32(referenceTags[index1]);

                    Dictionary<int, ReferenceInfo> references;
                    if (!referencesByTags.TryGetValue(referenceTag, out references))
                    {
                        references = new Dictionary<int, ReferenceInfo>();
                        referencesByTags.Add(referenceTag, references);
                    }

                    DS.OID[] referenceOIDs = referenceOIDsArray[index1];
                    for (int referenceIndex = 0; referenceIndex < referenceOIDs.Length; referenceIndex++)
                    {
                        int referenceOIDID = oidsDictionary[referenceOIDs[referenceIndex]];
                        // An unresolved reference fails at its own position only and is not
                        // tracked further.
                        if (referenceOIDID < 0)
                        {
                            result[index].PropertyResultsArray[index1][referenceIndex] = PropertyResult.E_FAILED;
                            continue;
                        }

                        ReferenceInfo referenceInfo;
                        if (!references.TryGetValue(referenceOIDID, out referenceInfo))
                        {
                            referenceInfo = new ReferenceInfo();
                            references.Add(referenceOIDID, referenceInfo);
                        }
                        // Records the parent, tag and reference positions so the third pass can
                        // copy the shared result into each of them.
                        referenceInfo.Indexes.Add(new ThreeDimensionIndex(index, index1, referenceIndex));

                        // The type is compared without removing flags, so a flagged type is
                        // neither OID nor MVOID and gets E_INVALID_TYPE.
                        short referenceTagType = containerPropertyTags[index][index1].Type;
                        if (referenceTagType == PropertyType.OID)
                        {
                            // A single-valued OID tag accepts only a list of exactly one
                            // reference; for [x, y] both get E_INVALID_TYPE. The value written
                            // last is the one every shared position receives.
                            referenceInfo.Result = (referenceOIDs.Length == 1) ? PropertyResult.S_OK : PropertyResult.E_INVALID_TYPE;
                            continue;
                        }
                        if (referenceTagType == PropertyType.MVOID)
                        {
                            referenceInfo.Result = PropertyResult.S_OK;
                            continue;
                        }
                        referenceInfo.Result = PropertyResult.E_INVALID_TYPE;
                        continue;
                    }
                }
                // One cursor per resolved parent position reads its existing rows for all the tags
                // in its request, with the IN list built by _TagsToString.
                command.AppendFormat("OPEN :c{2} FOR SELECT OBJECTS_ID, TAGID, VALUE FROM RELATION_DATA WHERE OBJECTS_ID = {0} AND TAGID IN ({1});", parentObjectID, _TagsToString(referenceTags), cursorIndex);
                command.AppendLine();
                cursorIndex++;
            }

            command.Insert(0, "BEGIN ");
            command.Append(" END;");

            // The query runs only if at least one parent resolved.
            if (cursorIndex != 0)
            {
                using (global::Oracle.DataAccess.Client.OracleCommand queryCommand = _DatabaseConnection.CreateCommand())
                {
                    for (int index = 0; index < cursorIndex; index++)
                    {
                        queryCommand.Parameters.Add(string.Format(":c{0}", index), global::Oracle.DataAccess.Client.OracleDbType.RefCursor, System.Data.ParameterDirection.Output);
                    }
                    queryCommand.CommandText = command.ToString();
                    PrepareCommand(queryCommand);
                    using (global::Oracle.DataAccess.Client.OracleDataReader reader = queryCommand.ExecuteReader())
                    {
                        do
                        {
                            while (reader.Read())
                            {
                                //0 - parentObjectID, 1 - tagID, 2 -referenceID
                                int parentObjectID = (int)reader.GetDecimal(0);
                                int tagID = (int)reader.GetDecimal(1);
                                int referenceObjectID = (int)reader.GetDecimal(2);


                                Dictionary<int, Dictionary<int, ReferenceInfo>> referencesByTags;
                                Dictionary<int, ReferenceInfo> references;
                                ReferenceInfo reference;

                                // An existing row for a tracked triple sets E_DUPLICATE, replacing
                                // any type result; rows for references not in the request are
                                // ignored.
                                if (referencesByOwners.TryGetValue(parentObjectID, out referencesByTags) && referencesByTags.TryGetValue(tagID, out references) && references.TryGetValue(referenceObjectID, out reference))
                                {
                                    reference.Result = PropertyResult.E_DUPLICATE;
                                }
                            }

                        }
                        while (reader.NextResult());
                    }
                }
            }
            // Owner, then tag, then IDs already queued for insert in this call, so a reference
            // named twice for the same owner and tag produces one INSERT.
            Dictionary<int, Dictionary<int, HashSet<int>>> addedReferencesByOwnersAndTags = new Dictionary<int, Dictionary<int, HashSet<int>>>();
            command = new StringBuilder();
            for (int index = 0; index < objectOIDs.Length; index++)
            {
                int parentObjectID = oidsDictionary[objectOIDs[index]];
                Dictionary<int, Dictionary<int, ReferenceInfo>> referencesByTags;
                // Unresolved parents were already marked failed in the first pass.
                if ((parentObjectID < 0) || !referencesByOwners.TryGetValue(parentObjectID, out referencesByTags))
                {
                    continue;
                }
                DS.OID[][] objectReferencesArray = objectOIDsToAdd[index];
                DS.TPropertyTag[] containerTags = containerPropertyTags[index];
                for (int index1 = 0; index1 < objectReferencesArray.Length; index1++)
                {
                    int containerTagID = PropertyTag.ToInt32(containerTags[index1]);

                    Dictionary<int, ReferenceInfo> references;
                    if (!referencesByTags.TryGetValue(containerTagID, out references))
                    {
                        continue;
                    }
                    DS.OID[] propertyOIDs = objectReferencesArray[index1];
                    for (int index2 = 0; index2 < propertyOIDs.Length; index2++)
                    {
                        int referenceOIDID = oidsDictionary[propertyOIDs[index2]];
                        ReferenceInfo referenceInfo;
                        if ((referenceOIDID < 0) || !references.TryGetValue(referenceOIDID, out referenceInfo))
                        {
                            continue;
                        }
                        // Copies the final Result into every position of this triple, including
                        // positions under other parent entries that name the same triple.
                        foreach (ThreeDimensionIndex referenceResultIndex in referenceInfo.Indexes)
                        {
                            result[referenceResultIndex.X].PropertyResultsArray[referenceResultIndex.Y][referenceResultIndex.Z] = referenceInfo.Result;
                        }
                        // Only references still S_OK are inserted; duplicates and invalid types
                        // are not.
                        if (referenceInfo.Result != PropertyResult.S_OK)
                        {
                            continue;
                        }

                        Dictionary<int, HashSet<int>> addedReferenceByTags;
                        if (!addedReferencesByOwnersAndTags.TryGetValue(parentObjectID, out addedReferenceByTags))
                        {
                            addedReferenceByTags = new Dictionary<int, HashSet<int>>();
                            addedReferencesByOwnersAndTags.Add(parentObjectID, addedReferenceByTags);
                        }
                        HashSet<int> addedReferences;
                        if (!addedReferenceByTags.TryGetValue(containerTagID, out addedReferences))
                        {
                            addedReferences = new HashSet<int>();
                            addedReferenceByTags.Add(containerTagID, addedReferences);
                        }
                        if (addedReferences.Contains(referenceOIDID))
                        {
                            continue;
                        }
                        addedReferences.Add(referenceOIDID);

                        // The new row ID comes from the sequence SQ_RELATION_DATA.
                        command.AppendFormat("INSERT INTO RELATION_DATA(OBJECTS_ID, TAGID, VALUE, ID) VALUES({0}, {1}, {2}, SQ_RELATION_DATA.NEXTVAL);", parentObjectID, containerTagID, referenceOIDID);
                        command.AppendLine();
                    }
                }
            }
            // Every insert goes in one block and one round trip; nothing is sent when no reference
            // passed.
            if (command.Length != 0)
            {
                using (global::Oracle.DataAccess.Client.OracleCommand saveCommand = _DatabaseConnection.CreateCommand())
                {
                    command.Insert(0, "BEGIN ");
                    command.Append(" END;");
                    saveCommand.CommandText = command.ToString();
                    PrepareCommand(saveCommand);
                    saveCommand.ExecuteNonQuery();
                }
            }
            return result;
        }

        /// <summary>
        /// Deletes the listed references; each resolved reference is set to S_OK without checking
        /// that a row existed, because a DELETE that matches no row raises no error.
        /// </summary>
        public ObjectModificationResult2[] RemoveObjectReferences(DS.OID[] objectOIDs, DS.TPropertyTag[][] containerPropertyTags, DS.OID[][][] objectOIDsToRemove)
        {
            ObjectModificationResult2[] result = new ObjectModificationResult2[objectOIDs.Length];
            Dictionary<DS.OID, int> oidsDictionary = ResolveReferenceOIDs(objectOIDs, objectOIDsToRemove, result);
            StringBuilder command = new StringBuilder();
            for (int index = 0; index < objectOIDs.Length; index++)
            {
                int parentObjectID = oidsDictionary[objectOIDs[index]];
                if (parentObjectID < 0)
                {
                    result[index].ObjectResult = ObjectResult.E_FAILED;
                    continue;
                }
                DS.TPropertyTag[] referenceTags = containerPropertyTags[index];
                DS.OID[][] referencePropertyOIDsArray = objectOIDsToRemove[index];
                for (int referencesPropertyIndex = 0; referencesPropertyIndex < referencePropertyOIDsArray.Length; referencesPropertyIndex++)
                {
                    int tagID = PropertyTag.ToInt32(referenceTags[referencesPropertyIndex]);
                    DS.OID[] referenceOIDs = referencePropertyOIDsArray[referencesPropertyIndex];
                    for (int index2 = 0; index2 < referenceOIDs.Length; index2++)
                    {
                        int referenceID = oidsDictionary[referenceOIDs[index2]];
                        if (referenceID < 0)
                        {
                            result[index].PropertyResultsArray[referencesPropertyIndex][index2] = PropertyResult.E_FAILED;
                            continue;
                        }
                        result[index].PropertyResultsArray[referencesPropertyIndex][index2] = PropertyResult.S_OK;
                        // Removes every row for this owner, tag and value, however many there are.
                        command.AppendFormat("DELETE FROM RELATION_DATA WHERE OBJECTS_ID = {0} AND TAGID = {1} AND VALUE = {2};", parentObjectID, tagID, referenceID);
                        command.AppendLine();
                    }
                }
            }
            if (command.Length != 0)
            {
                using (global::Oracle.DataAccess.Client.OracleCommand queryCommand = _DatabaseConnection.CreateCommand())
                {
                    command.Insert(0, "BEGIN ");
                    command.Append(" END;");
                    queryCommand.CommandText = command.ToString();
                    PrepareCommand(queryCommand);
                    queryCommand.ExecuteNonQuery();
                }
            }
            return result;
        }

        /// <summary>
        /// Applies the same tag list and reference lists to every parent; the arrays are shared,
        /// not copied. For example parents [p, q] with tags [t] and references [[a]] remove a from
        /// t on both p and q.
        /// </summary>
        public ObjectModificationResult2[] RemoveObjectReferences(DS.OID[] objectOIDs, DS.TPropertyTag[] containerPropertyTags, DS.OID[][] objectOIDsToRemove)
        {
            DS.OID[][][] objectOIDsToRemoveArray = new DS.OID[objectOIDs.Length][][];
            DS.TPropertyTag[][] containerPropertyTagsArray = new DS.TPropertyTag[objectOIDs.Length][];
            for (int index = 0; index < containerPropertyTagsArray.Length; index++)
            {
                objectOIDsToRemoveArray[index] = objectOIDsToRemove;
                containerPropertyTagsArray[index] = containerPropertyTags;
            }
            return RemoveObjectReferences(objectOIDs, containerPropertyTagsArray, objectOIDsToRemoveArray);
        }

        /// <summary>
        /// For each index i, moves objectsToMoveArray[i] from sourceContainerTags[i] of
        /// sourceParentObjects[i] to destinationContainerTags[i] of destinationParentObjects[i];
        /// all five arrays are read at the same i.
        /// </summary>
        public ObjectModificationResult[] MoveObjectReferences(DS.OID[] sourceParentObjects, DS.TPropertyTag[] sourceContainerTags, DS.OID[] destinationParentObjects, DS.TPropertyTag[] destinationContainerTags, DS.OID[][] objectsToMoveArray)
        {
            ObjectModificationResult[] result = new ObjectModificationResult[sourceParentObjects.Length];
            // Gathers every list to resolve into one call: the move lists, plus one extra slot
            // each for the source and the destination parents.
            DS.OID[][] objects = new DS.OID[objectsToMoveArray.Length + 2][];
            for (int index = 0; index < objectsToMoveArray.Length; index++)
            {
                objects[index] = objectsToMoveArray[index];
            }
            objects[objects.Length - 2] = sourceParentObjects;
            objects[objects.Length - 1] = destinationParentObjects;
            Dictionary<DS.OID, int> oidIDs = this.ResolveOIDs(objects);
            StringBuilder buffer = new StringBuilder();
            // Destination OID, then destination tag, then the set of OIDs to add there; positions
            // that share a destination merge into one AddObjectReferences entry.
            Dictionary<DS.OID, Dictionary<DS.TPropertyTag, Dictionary<DS.OID, object>>> moveMapping = new Dictionary<DS.OID, Dictionary<DS.TPropertyTag, Dictionary<DS.OID, object>>>(OID.EqualityComparer.Instance);
            for (int index = 0; index < sourceParentObjects.Length; index++)
            {
                result[index] = new ObjectModificationResult();
                result[index].ObjectResult = ObjectResult.S_OK;

                int sourceID = oidIDs[sourceParentObjects[index]];
                int destinationID = oidIDs[destinationParentObjects[index]];
                // A failed parent leaves PropertyResults null for this position, since it is
                // allocated only after this check.
                if ((sourceID < 0) || (destinationID < 0))
                {
                    result[index].ObjectResult = ObjectResult.E_FAILED;
                    continue;
                }
                int sourceTag = sourceContainerTags[index].ToInt32();
                int destinationTag = destinationContainerTags[index].ToInt32();
                DS.OID[] moveObjects = objectsToMoveArray[index];
                Dictionary<int, object> objectsIDsToDelete = new Dictionary<int, object>();
                // Entries for moved objects keep their default value; only unresolved objects are
                // set below.
                result[index].PropertyResults = new PropertyResult[moveObjects.Length];
                // A move onto the same parent and tag changes nothing, and a destination tag that
                // cannot hold references (the types AddObjectReferences accepts) would lose them:
                // neither deletes the source rows.
                if ((sourceID == destinationID) && (sourceTag == destinationTag))
                {
                    continue;
                }
                if ((destinationContainerTags[index].Type != PropertyType.OID) && (destinationContainerTags[index].Type != PropertyType.MVOID))
                {
                    result[index].ObjectResult = ObjectResult.E_FAILED;
                    continue;
                }
                for (int index1 = 0; index1 < moveObjects.Length; index1++)
                {
                    int moveID = oidIDs[moveObjects[index1]];
                    // An unresolved object is neither added nor deleted.
                    if (moveID < 0)
                    {
                        result[index].PropertyResults[index1] = PropertyResult.E_NOT_FOUND;
                        continue;
                    }
                    // The dictionary is used as a set with null values, so an ID repeated in the
                    // same list is handled once.
                    if (!objectsIDsToDelete.ContainsKey(moveID))
                    {
                        objectsIDsToDelete[moveID] = null;
                    }
                    else
                    {
                        continue;
                    }

                    Dictionary<DS.TPropertyTag, Dictionary<DS.OID, object>> actionsOnTag;
                    if (!moveMapping.TryGetValue(destinationParentObjects[index], out actionsOnTag))
                    {
                        actionsOnTag = new Dictionary<DS.TPropertyTag, Dictionary<DS.OID, object>>(PropertyTag.EqualityComparer.Instance);
                        moveMapping.Add(destinationParentObjects[index], actionsOnTag);
                    }
                    Dictionary<DS.OID, object> movedObjects;
                    if (!actionsOnTag.TryGetValue(destinationContainerTags[index], out movedObjects))
                    {
                        movedObjects = new Dictionary<DS.OID, object>(OID.EqualityComparer.Instance);
                        actionsOnTag.Add(destinationContainerTags[index], movedObjects);
                    }
                    movedObjects[moveObjects[index1]] = null;
                }
                if (objectsIDsToDelete.Count != 0)
                {
                    // One DELETE per position removes all moved IDs from the source parent under
                    // the source tag.
                    string where = _IntsToString(Sets.GetKeyArray(objectsIDsToDelete));
                    buffer.AppendFormat("DELETE FROM RELATION_DATA WHERE OBJECTS_ID = {0} AND TAGID = {1} AND VALUE IN ({2});", sourceID, sourceTag, where);
                    buffer.AppendLine();
                }
            }
            List<DS.OID> queryObjects = new List<DS.OID>();
            List<DS.TPropertyTag[]> tags = new List<DS.TPropertyTag[]>();
            List<DS.OID[][]> allOIDs = new List<DS.OID[][]>();
            // Flattens moveMapping into the parallel arrays AddObjectReferences takes: one parent
            // per destination, its tags, and for each tag the OIDs to add.
            foreach (KeyValuePair<DS.OID, Dictionary<DS.TPropertyTag, Dictionary<DS.OID, object>>> destinationMapping in moveMapping)
            {
                queryObjects.Add(destinationMapping.Key);
                List<DS.TPropertyTag> destinationTags = new List<DS.TPropertyTag>();
                List<DS.OID[]> destinationObjects = new List<DS.OID[]>();
                foreach (KeyValuePair<DS.TPropertyTag, Dictionary<DS.OID, object>> tagMapping in destinationMapping.Value)
                {
                    destinationTags.Add(tagMapping.Key);
                    destinationObjects.Add(Sets.GetKeyArray(tagMapping.Value));
                }
                tags.Add(destinationTags.ToArray());
                allOIDs.Add(destinationObjects.ToArray());
            }
            if (queryObjects.Count != 0)
            {
                // The adds run before the deletes below, so AddObjectReferences reads and writes
                // RELATION_DATA before any source row is removed; result keeps only the checks
                // made in this method.
                this.AddObjectReferences(queryObjects.ToArray(), tags.ToArray(), allOIDs.ToArray());
            }
            // The deletes run whatever the outcome of the add above.
            if (buffer.Length != 0)
            {
                using (global::Oracle.DataAccess.Client.OracleCommand deleteCommand = _DatabaseConnection.CreateCommand())
                {
                    buffer.Insert(0, "BEGIN ");
                    buffer.Append(" END;");
                    deleteCommand.CommandText = buffer.ToString();
                    PrepareCommand(deleteCommand);
                    deleteCommand.ExecuteNonQuery();
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the byte length, from LENGTHB, of one binary value for an object, tag and owner;
        /// it returns 0 when no row matches or the query fails.
        /// </summary>
        public long GetBinaryProperyLength(DS.OID objectOID, UserPropertyTag userPropertyTag)
        {
            // Flags are removed before the comparison, so flagged binary types are accepted; any
            // other type throws.
            if (PropertyTag.TypeRemoveFlags(userPropertyTag.Tag.Type) != PropertyType.Binary)
            {
                throw new ArgumentException("userPropertyTag");
            }
            // Stays 0 when no UserOID is given, so the query then matches rows stored with
            // OBJECTS_USER_ID = 0.
            int ownerID = 0;
            if (!userPropertyTag.UserOID.IsEmptyOrUnspecified())
            {
                string ownerCommand = string.Format("SELECT ID FROM OBJECTS WHERE OID = '{0}'", OID.ToString(userPropertyTag.UserOID));
                using (global::Oracle.DataAccess.Client.OracleCommand queryCommand = _DatabaseConnection.CreateCommand())
                {
                    queryCommand.CommandText = ownerCommand;
                    PrepareCommand(queryCommand);
                    try
                    {
                        object ownerScalar = queryCommand.ExecuteScalar();
                        // ExecuteScalar gives decimal for an Oracle NUMBER; anything else is cast
                        // as long. A null result, when no OBJECTS row matches, fails the cast and
                        // is reported through the catch as ArgumentException.
                        ownerID = (ownerScalar is decimal) ? (int)(decimal)ownerScalar : (int)(long)ownerScalar;
                    }
                    catch
                    {
                        throw new ArgumentException("userPropertyTag");
                    }
                }
            }

            // The OID text and numbers go in as literals; the join with OBJECTS turns the OID into
            // the internal ID stored in BLOB_DATA.
            string command = string.Format("SELECT LENGTHB(VALUE) FROM BLOB_DATA TDATA, OBJECTS TOBJECTS WHERE TOBJECTS.OID = '{0}' AND TDATA.OBJECTS_ID = TOBJECTS.ID AND TDATA.TAGID = {1} AND TDATA.OBJECTS_USER_ID = {2}", OID.ToString(objectOID), PropertyTag.ToInt32(userPropertyTag.Tag), ownerID);
            using (global::Oracle.DataAccess.Client.OracleCommand queryCommand = _DatabaseConnection.CreateCommand())
            {
                queryCommand.CommandText = command;
                PrepareCommand(queryCommand);
                try
                {
                    object scalar = queryCommand.ExecuteScalar();
                    // A null scalar, when no row matches, passes none of these type checks and
                    // gives 0.
                    if (scalar is decimal)
                    {
                        return (long)(decimal)scalar;
                    }
                    if (scalar is long)
                    {
                        return (long)scalar;
                    }
                    if (scalar is int)
                    {
                        return (int)scalar;
                    }
                    return 0;
                }
                catch
                {
                    // Any exception also gives 0, so 0 does not tell an empty value from a missing
                    // one or a failed query.
                    return 0;
                }
            }
        }

        #endregion
    }
}
