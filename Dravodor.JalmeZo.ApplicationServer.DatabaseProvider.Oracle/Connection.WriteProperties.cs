/*
 * Writes typed property values for a set of objects into Oracle tables, one table per property
 * type named by a prefix, and reports per object and per property what was done. Object OIDs,
 * owning users and objects referenced by OID values are collected in dictionaries and turned into
 * numeric ids by _ResolveOIDIDs; missing objects are either inserted into OBJECTS in one PL/SQL
 * block or reported as not existent. A first pass opens a ref cursor per property to find rows
 * already stored, read in batches by _FillExistentObjectProperties. A second pass builds INSERT,
 * UPDATE and DELETE text and sends it through _ExecuteCommand in chunks of about 32768 characters.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;

using Dravodor.JalmeZo.DataServices;
using Dravodor.JalmeZo.ApplicationServer.ObjectDataManagment;

using Oracle.DataAccess.Client;

using Dravodor.JalmeZo.ApplicationServer.Converters;
using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider;
using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.FullDataIndex;
using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Transactions;

using OID = Dravodor.JalmeZo.DataServices.OID;
using PropertyTag = Dravodor.JalmeZo.ApplicationServer.Converters.PropertyTag;

namespace Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Oracle
{
    internal partial class Connection
    {
        /// <summary>
        /// Takes parallel inputs: objectOIDs[i] is written with userPropertiesArray[i], so when
        /// properties are given there must be a non-null row for every OID. Duplicate OIDs are
        /// rejected before any database work. A null userPropertiesArray limits the call to finding
        /// the objects, and creating them when createObjectIfNotExist is set, so the returned
        /// results then carry only ObjectResult. The result array has the same length and order as
        /// objectOIDs.
        /// </summary>
        private ObjectModificationResult[] _WriteObjectProperties(OID[] objectOIDs, UserProperty[][] userPropertiesArray, bool createObjectIfNotExist)
        {
            // Elements are filled in place field by field and never constructed here, so an object
            // that no later step touches keeps default values, including a null PropertyResults.
            ObjectModificationResult[] objectModificationResultArray = new ObjectModificationResult[objectOIDs.Length];

            // Holds two kinds of OIDs at once: the user named by each property's UserTag and every
            // object referenced by a PT_OID or PT_MV_OID value. Both kinds are resolved by the
            // same single _ResolveOIDIDs call further down.
            Dictionary<OID, int> uidDictionary = new Dictionary<OID, int>(Converters.OID.EqualityComparer.Instance);
            // One entry per target object, seeded with -1 until resolution; the same dictionary
            // also acts as the duplicate detector in the loop below.
            Dictionary<OID, int> objIdsDictionary = new Dictionary<OID, int>(Converters.OID.EqualityComparer.Instance);
            // Maps each OID back to its position in objectOIDs, because the result loops below
            // walk dictionaries rather than the array and must find the matching result slot.
            Dictionary<OID, int> objOIDIndexesDictionary = new Dictionary<OID, int>(Converters.OID.EqualityComparer.Instance);
            for (int objectOidIndex = 0; objectOidIndex < objectOIDs.Length; objectOidIndex++)
            {
                // A repeated OID throws on its second occurrence; for example [A, B, A] is
                // rejected when index 2 is reached, before anything is sent to the database.
                if (objIdsDictionary.ContainsKey(objectOIDs[objectOidIndex]))
                    throw new ArgumentOutOfRangeException(@"objectOIDs contains duplicate OID!");
                objOIDIndexesDictionary[objectOIDs[objectOidIndex]] = objectOidIndex;

                // The -1 placeholder marks the object as not yet found; after resolution the code
                // treats only positive values as existing object ids.
                objIdsDictionary[objectOIDs[objectOidIndex]] = -1;
                // With no property arrays there are no users or referenced objects to collect, so
                // uidDictionary stays empty.
                if (userPropertiesArray != null)
                {
                    // Each row is read through its Length, so a null row for any object throws
                    // here.
                    for (int propertyIndex = 0; propertyIndex < userPropertiesArray[objectOidIndex].Length; propertyIndex++)
                    {
                        // The owning user is registered with 0. If the same OID also appears as a
                        // referenced value, whichever assignment runs last leaves its placeholder;
                        // both placeholders are non-positive.
                        uidDictionary[userPropertiesArray[objectOidIndex][propertyIndex].UserTag.UserOID] = 0;

                        // For a single OID value the referenced object's OID is registered with
                        // -2, so the write pass can later turn it into the id stored in VALUE.
                        if (userPropertiesArray[objectOidIndex][propertyIndex].UserTag.Tag.Type == (short)PropertyTagType.PT_OID)
                            uidDictionary[userPropertiesArray[objectOidIndex][propertyIndex].Value.GetoidVal()] = -2;

                        if (userPropertiesArray[objectOidIndex][propertyIndex].UserTag.Tag.Type == (short)PropertyTagType.PT_MV_OID)
                        {
                            // Every element of an OID list is registered the same way; a null list
                            // adds nothing.
                            OID[] mvOID = userPropertiesArray[objectOidIndex][propertyIndex].Value.GetMVoidVal();
                            if (mvOID != null)
                                foreach (OID oid in mvOID)
                                    uidDictionary[oid] = -2;
                        }
                    }
                }
            }

            // After this call the dictionary values are read as OBJECTS ids, with a positive value
            // meaning the object was found.
            _ResolveOIDIDs(objIdsDictionary);

            // With creation enabled, every object not found is inserted before any property work
            // begins, so both passes below can use its new id.
            if (createObjectIfNotExist)
            {
                // New objects go into a separate dictionary so that the follow-up resolution
                // touches only them, and so that objIdsDictionary is not changed while it is being
                // enumerated in this loop.
                Dictionary<OID, int> objIdsForNotExistentObjectsDictionary = new Dictionary<OID, int>(Converters.OID.EqualityComparer.Instance);
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<OID, int> pair in objIdsDictionary)
                {
                    // Zero counts as not found here, just like the -1 placeholder.
                    if (pair.Value > 0)
                        objectModificationResultArray[objOIDIndexesDictionary[pair.Key]].ObjectResult = ObjectResult.ObjectExists;
                    else
                    {
                        objIdsForNotExistentObjectsDictionary[pair.Key] = -2;
                        // Each missing object gets one INSERT whose ID comes from
                        // SQ_OBJECTS.NEXTVAL and whose OID column holds its ToStringRepresentation
                        // text in quotes.
                        sb.AppendFormat(@"INSERT INTO OBJECTS (OID, ID) VALUES ('{0}', SQ_OBJECTS.NEXTVAL); ", pair.Key.ToStringRepresentation());
                    }
                }
                // When every object already existed, no block is built and nothing is sent.
                if (sb.Length > 0)
                {
                    // Wrapping the statements in BEGIN and END makes them one anonymous PL/SQL
                    // block run by a single command; for two missing objects the text becomes
                    // "BEGIN INSERT ...; INSERT ...; END;".
                    sb.Insert(0, @"BEGIN ");
                    sb.Append(@"END;");

                    // The command goes through PrepareCommand before ExecuteNonQuery runs the
                    // whole block, and the using block disposes it whether or not execution
                    // throws.
                    using (OracleCommand cmd = _DatabaseConnection.CreateCommand())
                    {
                        cmd.CommandText = sb.ToString();
                        PrepareCommand(cmd);
                        cmd.ExecuteNonQuery();
                    }


                    // ExecuteNonQuery returns only a row count, so the ids drawn from SQ_OBJECTS
                    // are read back by OID through _ResolveOIDIDs.
                    _ResolveOIDIDs(objIdsForNotExistentObjectsDictionary);

                    // Copying the ids into objIdsDictionary lets both property passes look up
                    // created and existing objects the same way; only entries that now hold a
                    // positive id are reported as ObjectCreated.
                    foreach (KeyValuePair<OID, int> pair in objIdsForNotExistentObjectsDictionary)
                    {
                        objIdsDictionary[pair.Key] = pair.Value;
                        if (pair.Value > 0)
                            objectModificationResultArray[objOIDIndexesDictionary[pair.Key]].ObjectResult = ObjectResult.ObjectCreated;
                    }
                }
            }
            else
            {
                // Without creation nothing is inserted: missing objects are only marked, and found
                // objects keep the default ObjectResult since none is assigned to them here.
                foreach (KeyValuePair<OID, int> pair in objIdsDictionary)
                {
                    if (pair.Value <= 0)
                        objectModificationResultArray[objOIDIndexesDictionary[pair.Key]].ObjectResult = ObjectResult.NotExistentObject;
                }
            }

            // A null property array ends the call after the object step, so no user resolution,
            // select or write happens.
            if (userPropertiesArray == null)
            {
                return objectModificationResultArray;
            }

            // Users and referenced objects are resolved only here, after the OBJECTS block above
            // has already been executed.
            _ResolveOIDIDs(uidDictionary);

            // Collects the OPEN statements of the current cursor batch; it is replaced by a fresh
            // builder after each full batch.
            StringBuilder currentSelectCommandStringBuilder = new StringBuilder();

            // Counts the cursors in the current batch and supplies the number of the next bind
            // name, so the first cursor of every batch is :c0.
            int cursorIndex = 0;
            // Lookup of rows already stored, read below as object id, then tag id, then user id,
            // giving a list of row ids taken from the ID column.
            Dictionary<int, Dictionary<int, Dictionary<int, List<int>>>> existentObjectAttributes = new Dictionary<int, Dictionary<int, Dictionary<int, List<int>>>>();
            // The loop variable indexes objects, not properties; p below indexes the properties of
            // that object.
            for (int propertyIndex = 0; propertyIndex < objectOIDs.Length; propertyIndex++)
            {
                // This lookup cannot miss, because every OID in objectOIDs was added to
                // objIdsDictionary in the first loop.
                int objId = objIdsDictionary[objectOIDs[propertyIndex]];
                // Without creation, an object that was not found has no id to hold properties, so
                // they are neither selected nor written.
                if (!createObjectIfNotExist && objId < 0)
                    continue;

                for (int p = 0; p < userPropertiesArray[propertyIndex].Length; p++)
                {
                    // The whole tag as an int is what the TAGID column holds, and it appears as
                    // eight hex digits in the error message below.
                    int propTagId = userPropertiesArray[propertyIndex][p].UserTag.Tag.ToInt32();

                    // Skipped tags open no cursor; the write pass checks the same condition and
                    // leaves them marked Skipped.
                    if (_NeedToSkipTag(userPropertiesArray[propertyIndex][p].UserTag.Tag))
                        continue;

                    short propTagType = userPropertiesArray[propertyIndex][p].UserTag.Tag.Type;
                    // The prefix is used as the table name, and SQ_ plus the prefix as its
                    // sequence name in the inserts; a null or empty result means the type has no
                    // table, and the whole call fails here.
                    string propProcPrefix = TryMapPropertyTagTypeToProcedurePrefix(propTagType);
                    if (string.IsNullOrEmpty(propProcPrefix))
                        throw new ArgumentException(string.Format("Invalid property tag. 0x{0:X8}. Property index: [{1}][{2}]", propTagId, propertyIndex, p));

                    // Tables for OID-valued tags are queried without an OBJECTS_USER_ID condition,
                    // so every stored row for that object and tag is selected whatever user wrote
                    // it.
                    if (propTagType == (short)PropertyTagType.PT_OID || propTagType == (short)PropertyTagType.PT_MV_OID)
                    {
                        // For objId 42, tag id 1000 and cursor 3 this appends "OPEN :c3 FOR SELECT
                        // ID, OBJECTS_ID, TAGID FROM <prefix> WHERE OBJECTS_ID = 42 AND TAGID =
                        // 1000;".
                        currentSelectCommandStringBuilder.AppendFormat(@"OPEN :c{3} FOR SELECT ID, OBJECTS_ID, TAGID FROM {0} WHERE OBJECTS_ID = {1} AND TAGID = {2};",
                                                                       propProcPrefix,
                                                                       objId,
                                                                       propTagId,
                                                                       cursorIndex);
                    }
                    else
                    {
                        // The user OID was always registered in the first loop, so the key exists;
                        // a negative id means the user was not found, and the call throws before
                        // any property is written.
                        int userId = uidDictionary[userPropertiesArray[propertyIndex][p].UserTag.UserOID];
                        if (userId < 0)
                            throw new ArgumentException(string.Format("Not existent UserOID in property at [{0}][{1}]. UserOID='{2}'", propertyIndex, p, userPropertiesArray[propertyIndex][p].UserTag.UserOID.ToStringRepresentation()));

                        // With objId 42, tag id 1000, user id 7 and cursor 0 the text reads "OPEN
                        // :c0 FOR SELECT ID, OBJECTS_ID, TAGID, OBJECTS_USER_ID FROM <prefix>
                        // WHERE OBJECTS_ID = 42 AND TAGID = 1000 AND OBJECTS_USER_ID = 7;".
                        currentSelectCommandStringBuilder.AppendFormat(@"OPEN :c{4} FOR SELECT ID, OBJECTS_ID, TAGID, OBJECTS_USER_ID FROM {0} WHERE OBJECTS_ID = {1} AND TAGID = {2} AND OBJECTS_USER_ID = {3};",
                                                                       propProcPrefix,
                                                                       objId,
                                                                       propTagId,
                                                                       userId,
                                                                       cursorIndex);
                    }
                    // The count rises only for properties that actually opened a cursor, so
                    // skipped tags use no bind number.
                    ++cursorIndex;
                    // Each OPEN statement ends on its own line of the batch text.
                    currentSelectCommandStringBuilder.AppendLine();

                    // Once MaxCursorsCount cursors are pending, the batch is executed and merged
                    // into existentObjectAttributes, and a fresh batch starts with cursor
                    // numbering back at 0.
                    if (cursorIndex >= MaxCursorsCount)
                    {
                        // The cursor count is passed along with the batch text; for instance, with
                        // a limit of 100, 250 selected properties are read as batches of 100, 100
                        // and 50.
                        _FillExistentObjectProperties(currentSelectCommandStringBuilder, cursorIndex, existentObjectAttributes);

                        cursorIndex = 0;
                        currentSelectCommandStringBuilder = new StringBuilder();
                    }
                }
            }

            // The last batch is read unconditionally, so it may hold no cursors at all, for
            // example when every tag was skipped or the count ended on an exact multiple of
            // MaxCursorsCount.
            _FillExistentObjectProperties(currentSelectCommandStringBuilder, cursorIndex, existentObjectAttributes);

            // Accumulates the write statements of the second pass across properties and objects
            // until a size check sends them.
            StringBuilder commandBuilder = new StringBuilder();
            // Binary values are bound as Blob parameters on this command while their :VALUEn
            // placeholders sit in commandBuilder, so the text and the parameters must be sent
            // together.
            OracleCommand cmd_add = _DatabaseConnection.CreateCommand();
            // Since _ExecuteCommand receives both the command and the builder by ref, it can
            // replace either one, and the finally block disposes whichever command cmd_add refers
            // to at that point.
            try //try finally with cmd_add.Dispose()
            {
                // Never reset when text is sent, so every placeholder in the call gets a distinct
                // name: :VALUE0, :VALUE1 and so on.
                int valueParametersIndexer = 0;

                // Uses the same object order and skip rule as the select pass, so every property
                // reached here had its stored rows selected unless its tag is skipped.
                for (int propertyIndex = 0; propertyIndex < objectOIDs.Length; propertyIndex++)
                {
                    int objId = objIdsDictionary[objectOIDs[propertyIndex]];
                    if (!createObjectIfNotExist && objId < 0)
                        continue;

                    // PropertyResults is allocated once per written object and sized to its
                    // property row; objects passed over by the skip rule keep a null array.
                    if (objectModificationResultArray[propertyIndex].PropertyResults == null)
                        objectModificationResultArray[propertyIndex].PropertyResults = new PropertyResult[userPropertiesArray[propertyIndex].Length];

                    for (int p = 0; p < userPropertiesArray[propertyIndex].Length; p++)
                    {
                        // Every property starts as Skipped; only a property that gets past the
                        // checks below is changed to CreateProperty or ModifyProperty.
                        objectModificationResultArray[propertyIndex].PropertyResults[p] = PropertyResult.Skipped;

                        int propTagId = userPropertiesArray[propertyIndex][p].UserTag.Tag.ToInt32();

                        if (_NeedToSkipTag(userPropertiesArray[propertyIndex][p].UserTag.Tag))
                            continue;

                        // The user id is read here for every type, including OID-valued tags, so
                        // the negative check below also rejects those, unlike the select pass.
                        int userId = uidDictionary[userPropertiesArray[propertyIndex][p].UserTag.UserOID];
                        short propTagType = userPropertiesArray[propertyIndex][p].UserTag.Tag.Type;
                        string propProcPrefix = TryMapPropertyTagTypeToProcedurePrefix(propTagType);
                        if (string.IsNullOrEmpty(propProcPrefix))
                            throw new ArgumentException(string.Format("Invalid property tag. 0x{0:X8}. Property index: [{1}][{2}]", propTagId, propertyIndex, p));

                        if (userId < 0)
                            throw new ArgumentException(string.Format("Not existent UserOID in property at [{0}][{1}]. UserOID='{2}'", propertyIndex, p, userPropertiesArray[propertyIndex][p].UserTag.UserOID.ToStringRepresentation()));

                        // Stays null when any of the three lookup levels is missing, which is
                        // handled the same as having no stored rows.
                        List<int> attrIds = null;
                        Dictionary<int, Dictionary<int, List<int>>> tagIdObjIdAttrIdsDictionary;
                        // The lookup goes by object id first, then tag id, then user id.
                        if (existentObjectAttributes.TryGetValue(objId, out tagIdObjIdAttrIdsDictionary))
                        {
                            Dictionary<int, List<int>> objIdAttrsIdsDictionary;
                            if (tagIdObjIdAttrIdsDictionary.TryGetValue(propTagId, out objIdAttrsIdsDictionary))
                                objIdAttrsIdsDictionary.TryGetValue(userId, out attrIds);
                        }


                        // No stored rows, or an empty list, means the property is created from
                        // scratch.
                        if (attrIds == null || attrIds.Count == 0)
                        {
                            // The result is set before the statements are built; if building
                            // throws, the exception leaves the method and the result array is not
                            // returned.
                            objectModificationResultArray[propertyIndex].PropertyResults[p] = PropertyResult.CreateProperty;

                            // The switch uses the type after PropertyTag.TypeRemoveMUFlag, while
                            // the table prefix above was taken from the unchanged type.
                            switch (PropertyTag.TypeRemoveMUFlag(propTagType))
                            {
                                case (short)PropertyTagType.PT_BINARY:
                                    {
                                        byte[] val = userPropertiesArray[propertyIndex][p].Value.GetbinVal();
                                        // A null or empty byte array is written as the '' literal
                                        // and needs no bind parameter.
                                        if (val == null || val.Length == 0)
                                            commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, '', SQ_{0}.NEXTVAL );", propProcPrefix, objId, propTagId, userId);
                                        else
                                        {
                                            // The counter is read and then incremented, so the
                                            // first binary value bound in the call becomes
                                            // :VALUE0.
                                            string valueParameterName = string.Format(@":VALUE{0}", valueParametersIndexer++);
                                            commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, {4}, SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId, valueParameterName);

                                            // The parameter is added under the same name as its
                                            // placeholder in the text, with OracleDbType.Blob
                                            // carrying the byte array.
                                            cmd_add.Parameters.Add(valueParameterName, OracleDbType.Blob).Value = val;
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_BOOLEAN:
                                    // The flag is stored as the number 1 or 0.
                                    commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, {4}, SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId, userPropertiesArray[propertyIndex][p].Value.GetbVal() ? 1 : 0);
                                    break;
                                case (short)PropertyTagType.PT_CURRENCY:
                                    // The currency value is written unquoted, as AppendFormat
                                    // formats it.
                                    commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, {4}, SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId, userPropertiesArray[propertyIndex][p].Value.GetcurVal());
                                    break;
                                case (short)PropertyTagType.PT_DOUBLE:
                                    // Doubles go through _ToSqlString before they enter the text,
                                    // as floats do below.
                                    commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, {4}, SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId, _ToSqlString(userPropertiesArray[propertyIndex][p].Value.GetdblVal()));
                                    break;
                                case (short)PropertyTagType.PT_FILETIME:
                                    // The time value is written as a bare number.
                                    commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, {4}, SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId, userPropertiesArray[propertyIndex][p].Value.GettVal());
                                    break;
                                case (short)PropertyTagType.PT_FLOAT:
                                    commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, {4}, SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId, _ToSqlString(userPropertiesArray[propertyIndex][p].Value.GetfVal()));
                                    break;
                                case (short)PropertyTagType.PT_LARGE_INTEGER:
                                    // Large integers are written unquoted, as AppendFormat formats
                                    // them.
                                    commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, {4}, SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId, userPropertiesArray[propertyIndex][p].Value.GetliVal());
                                    break;
                                case (short)PropertyTagType.PT_LONG:
                                    commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, {4}, SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId, userPropertiesArray[propertyIndex][p].Value.GetlVal());
                                    break;
                                case (short)PropertyTagType.PT_OID:
                                    {
                                        // The value's OID was registered in uidDictionary in the
                                        // first loop, so the key is present; a negative id means
                                        // the referenced object was not found and the call throws.
                                        int valueUserId = uidDictionary[userPropertiesArray[propertyIndex][p].Value.GetoidVal()];
                                        if (valueUserId < 0)
                                            throw new ArgumentException(string.Format("Not existent OID property at [{0}][{1}]. OID='{2}'", propertyIndex, p, userPropertiesArray[propertyIndex][p].Value.GetoidVal().ToStringRepresentation()));
                                        // OID-valued rows store the referenced object's id in
                                        // VALUE and have no OBJECTS_USER_ID column in the insert.
                                        commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, VALUE, ID) VALUES({1}, {2}, {3}, SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, valueUserId);
                                        break;
                                    }
                                case (short)PropertyTagType.PT_SHORT:
                                    commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, {4}, SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId, userPropertiesArray[propertyIndex][p].Value.GetiVal());
                                    break;
                                case (short)PropertyTagType.PT_STRING8:
                                    // The string passes through NormalizeQuoteStringStatic and
                                    // then CheckSTRING_DATAValueLength before it is placed between
                                    // single quotes in the text.
                                    commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, '{4}', SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId, QueryBuilderSite.CheckSTRING_DATAValueLength(QueryBuilderSite.NormalizeQuoteStringStatic(userPropertiesArray[propertyIndex][p].Value.GetstrVal())));
                                    break;
                                case (short)PropertyTagType.PT_UNICODE:
                                    // Wide strings take the same normalize, length-check and quote
                                    // path as 8-bit strings.
                                    commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, '{4}', SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId, QueryBuilderSite.CheckSTRING_DATAValueLength(QueryBuilderSite.NormalizeQuoteStringStatic(userPropertiesArray[propertyIndex][p].Value.GetwstrVal())));
                                    break;


                                case (short)PropertyTagType.PT_MV_BINARY:
                                    {
                                        // One row per element of the list; unlike the OID lists, a
                                        // null list is not replaced, so the foreach throws on it.
                                        foreach (byte[] val in userPropertiesArray[propertyIndex][p].Value.GetMVbinVal())
                                        {
                                            // As in the single-value case, an empty element
                                            // becomes '' without a parameter.
                                            if (val == null || val.Length == 0)
                                                commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, '', SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId);
                                            else
                                            {
                                                string valueParameterName = string.Format(@":VALUE{0}", valueParametersIndexer++);
                                                commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, {4}, SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId, valueParameterName);

                                                cmd_add.Parameters.Add(valueParameterName, OracleDbType.Blob).Value = val;
                                            }

                                            // Each element's statement ends its own line.
                                            commandBuilder.AppendLine();

                                            // The size check runs after both the statement and its
                                            // Blob parameter have been added, so a placeholder is
                                            // never sent without its value. A builder at 32700
                                            // characters that gains a 120-character statement
                                            // reaches 32820 and is sent, so sent text can exceed
                                            // 32768 by up to one statement.
                                            if (commandBuilder.Length >= 32768)
                                                _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_MV_CURRENCY:
                                    {
                                        // Each currency element becomes its own unquoted row; an
                                        // empty list inserts nothing.
                                        foreach (long val in userPropertiesArray[propertyIndex][p].Value.GetMVcurVal())
                                        {
                                            commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, {4}, SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId, val);

                                            commandBuilder.AppendLine();

                                            if (commandBuilder.Length >= 32768)
                                                _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_MV_DOUBLE:
                                    {
                                        // Each double element passes through _ToSqlString and
                                        // becomes its own row.
                                        foreach (double val in userPropertiesArray[propertyIndex][p].Value.GetMVdblVal())
                                        {
                                            commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, {4}, SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId, _ToSqlString(val));

                                            commandBuilder.AppendLine();

                                            if (commandBuilder.Length >= 32768)
                                                _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_MV_FILETIME:
                                    {
                                        // Time list elements are written as bare numbers, one row
                                        // each.
                                        foreach (long val in userPropertiesArray[propertyIndex][p].Value.GetMVtVal())
                                        {
                                            commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, {4}, SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId, val);

                                            commandBuilder.AppendLine();

                                            if (commandBuilder.Length >= 32768)
                                                _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_MV_FLOAT:
                                    {
                                        // Each float element passes through _ToSqlString, one row
                                        // per element.
                                        foreach (float val in userPropertiesArray[propertyIndex][p].Value.GetMVfVal())
                                        {
                                            commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, {4}, SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId, _ToSqlString(val));

                                            commandBuilder.AppendLine();

                                            if (commandBuilder.Length >= 32768)
                                                _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_MV_LARGE_INTEGER:
                                    {
                                        // Each large integer element becomes its own row, written
                                        // unquoted.
                                        foreach (long val in userPropertiesArray[propertyIndex][p].Value.GetMVliVal())
                                        {
                                            commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, {4}, SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId, val);

                                            commandBuilder.AppendLine();

                                            if (commandBuilder.Length >= 32768)
                                                _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_MV_LONG:
                                    {
                                        // The list holds int elements, each inserted as its own
                                        // row.
                                        foreach (int val in userPropertiesArray[propertyIndex][p].Value.GetMVlVal())
                                        {
                                            commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, {4}, SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId, val);

                                            commandBuilder.AppendLine();

                                            if (commandBuilder.Length >= 32768)
                                                _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_MV_OID:
                                    {
                                        // Every element must resolve to an existing object. The
                                        // first unresolved one throws, after the earlier elements
                                        // have already been appended and possibly sent. A null
                                        // array holds no elements.
                                        foreach (OID oid in userPropertiesArray[propertyIndex][p].Value.GetMVoidVal() ?? new OID[0])
                                        {
                                            // The key is present because every list element was
                                            // registered in the first loop; resolution decides
                                            // only whether the id is negative.
                                            int valUserId = uidDictionary[oid];
                                            if (valUserId < 0)
                                                throw new ArgumentException(string.Format("Not existent mvOID property at [{0}][{1}]. OID='{2}'", propertyIndex, p, oid.ToStringRepresentation()));

                                            // As in the single OID case, the row stores the
                                            // referenced id and has no user column.
                                            commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, VALUE, ID) VALUES({1}, {2}, {3}, SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, valUserId);

                                            commandBuilder.AppendLine();

                                            if (commandBuilder.Length >= 32768)
                                                _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_MV_SHORT:
                                    {
                                        // Each short element becomes its own row.
                                        foreach (short val in userPropertiesArray[propertyIndex][p].Value.GetMViVal())
                                        {
                                            commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, {4}, SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId, val);

                                            commandBuilder.AppendLine();

                                            if (commandBuilder.Length >= 32768)
                                                _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_MV_STRING8:
                                    {
                                        // Each string element is normalized and length-checked on
                                        // its own before it is quoted.
                                        foreach (string val in userPropertiesArray[propertyIndex][p].Value.GetMVstrVal())
                                        {
                                            commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, '{4}', SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId, QueryBuilderSite.CheckSTRING_DATAValueLength(QueryBuilderSite.NormalizeQuoteStringStatic(val)));

                                            commandBuilder.AppendLine();

                                            if (commandBuilder.Length >= 32768)
                                                _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_MV_UNICODE:
                                    {
                                        // Wide string elements follow the same per-element
                                        // normalize and quote path.
                                        foreach (string val in userPropertiesArray[propertyIndex][p].Value.GetMVwstrVal())
                                        {
                                            commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, '{4}', SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId, QueryBuilderSite.CheckSTRING_DATAValueLength(QueryBuilderSite.NormalizeQuoteStringStatic(val)));

                                            commandBuilder.AppendLine();

                                            if (commandBuilder.Length >= 32768)
                                                _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                        }
                                        break;
                                    }
                                default:
                                    // A type that maps to a table prefix but has no case here
                                    // fails the whole call; statements already sent by earlier
                                    // size checks stay sent, and this method issues no rollback.
                                    throw new ArgumentException("Unknown property type.");
                            }
                        }
                        else
                        {
                            // Stored rows exist, so the property is rewritten using their row ids.
                            objectModificationResultArray[propertyIndex].PropertyResults[p] = PropertyResult.ModifyProperty;

                            switch (PropertyTag.TypeRemoveMUFlag(propTagType))
                            {
                                case (short)PropertyTagType.PT_BINARY:
                                    {
                                        // For single values the first stored row is updated and
                                        // every further row is deleted, leaving exactly one; with
                                        // attrIds [11, 12, 13] the text is an UPDATE of 11
                                        // followed by DELETEs of 12 and 13.
                                        int index = 0;
                                        foreach (int attrId in attrIds)
                                        {
                                            if (index == 0)
                                            {
                                                // The value is read only once, for the row that is
                                                // kept.
                                                byte[] val = userPropertiesArray[propertyIndex][p].Value.GetbinVal();
                                                // An empty value sets VALUE to '' without a
                                                // parameter.
                                                if (val == null || val.Length == 0)
                                                    commandBuilder.AppendFormat(@"UPDATE {0} SET VALUE = '' WHERE ID = {1};", propProcPrefix, attrId);
                                                else
                                                {
                                                    // The UPDATE binds the bytes the same way as an
                                                    // insert, under the next :VALUEn name.
                                                    string valueParameterName = string.Format(@":VALUE{0}", valueParametersIndexer++);
                                                    commandBuilder.AppendFormat(@"UPDATE {0} SET VALUE = {1} WHERE ID = {2};", propProcPrefix, valueParameterName, attrId);

                                                    cmd_add.Parameters.Add(valueParameterName, OracleDbType.Blob).Value = val;
                                                }
                                            }
                                            else
                                                commandBuilder.AppendFormat(@"DELETE FROM {0} WHERE ID = {1};", propProcPrefix, attrId);

                                            commandBuilder.AppendLine();
                                            index++;
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_BOOLEAN:
                                    {
                                        int index = 0;
                                        // Same keep-first rule; the kept row gets 1 or 0 and any
                                        // further rows are deleted.
                                        foreach (int attrId in attrIds)
                                        {
                                            if (index == 0)
                                                commandBuilder.AppendFormat(@"UPDATE {0} SET VALUE = {1} WHERE ID = {2};", propProcPrefix, userPropertiesArray[propertyIndex][p].Value.GetbVal() ? 1 : 0, attrId);
                                            else
                                                commandBuilder.AppendFormat(@"DELETE FROM {0} WHERE ID = {1};", propProcPrefix, attrId);
                                            commandBuilder.AppendLine();
                                            index++;
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_CURRENCY:
                                    {
                                        int index = 0;
                                        // The kept row gets the currency value unquoted; the rest
                                        // are deleted.
                                        foreach (int attrId in attrIds)
                                        {
                                            if (index == 0)
                                                commandBuilder.AppendFormat(@"UPDATE {0} SET VALUE = {1} WHERE ID = {2};", propProcPrefix, userPropertiesArray[propertyIndex][p].Value.GetcurVal(), attrId);
                                            else
                                                commandBuilder.AppendFormat(@"DELETE FROM {0} WHERE ID = {1};", propProcPrefix, attrId);
                                            commandBuilder.AppendLine();
                                            index++;
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_DOUBLE:
                                    {
                                        int index = 0;
                                        // The kept row gets the double through _ToSqlString; the
                                        // rest are deleted.
                                        foreach (int attrId in attrIds)
                                        {
                                            if (index == 0)
                                                commandBuilder.AppendFormat(@"UPDATE {0} SET VALUE = {1} WHERE ID = {2};", propProcPrefix, _ToSqlString(userPropertiesArray[propertyIndex][p].Value.GetdblVal()), attrId);
                                            else
                                                commandBuilder.AppendFormat(@"DELETE FROM {0} WHERE ID = {1};", propProcPrefix, attrId);
                                            commandBuilder.AppendLine();
                                            index++;
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_FILETIME:
                                    {
                                        int index = 0;
                                        // The kept row gets the time value as a bare number; the
                                        // rest are deleted.
                                        foreach (int attrId in attrIds)
                                        {
                                            if (index == 0)
                                                commandBuilder.AppendFormat(@"UPDATE {0} SET VALUE = {1} WHERE ID = {2};", propProcPrefix, userPropertiesArray[propertyIndex][p].Value.GettVal(), attrId);
                                            else
                                                commandBuilder.AppendFormat(@"DELETE FROM {0} WHERE ID = {1};", propProcPrefix, attrId);
                                            commandBuilder.AppendLine();
                                            index++;
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_FLOAT:
                                    {
                                        int index = 0;
                                        // The kept row gets the float through _ToSqlString; the
                                        // rest are deleted.
                                        foreach (int attrId in attrIds)
                                        {
                                            if (index == 0)
                                                commandBuilder.AppendFormat(@"UPDATE {0} SET VALUE = {1} WHERE ID = {2};", propProcPrefix, _ToSqlString(userPropertiesArray[propertyIndex][p].Value.GetfVal()), attrId);
                                            else
                                                commandBuilder.AppendFormat(@"DELETE FROM {0} WHERE ID = {1};", propProcPrefix, attrId);
                                            commandBuilder.AppendLine();
                                            index++;
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_LARGE_INTEGER:
                                    {
                                        int index = 0;
                                        // The kept row gets the large integer; the rest are
                                        // deleted.
                                        foreach (int attrId in attrIds)
                                        {
                                            if (index == 0)
                                                commandBuilder.AppendFormat(@"UPDATE {0} SET VALUE = {1} WHERE ID = {2};", propProcPrefix, userPropertiesArray[propertyIndex][p].Value.GetliVal(), attrId);
                                            else
                                                commandBuilder.AppendFormat(@"DELETE FROM {0} WHERE ID = {1};", propProcPrefix, attrId);
                                            commandBuilder.AppendLine();
                                            index++;
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_LONG:
                                    {
                                        int index = 0;
                                        // The kept row gets the new value; the rest are deleted.
                                        foreach (int attrId in attrIds)
                                        {
                                            if (index == 0)
                                                commandBuilder.AppendFormat(@"UPDATE {0} SET VALUE = {1} WHERE ID = {2};", propProcPrefix, userPropertiesArray[propertyIndex][p].Value.GetlVal(), attrId);
                                            else
                                                commandBuilder.AppendFormat(@"DELETE FROM {0} WHERE ID = {1};", propProcPrefix, attrId);
                                            commandBuilder.AppendLine();
                                            index++;
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_OID:
                                    {
                                        int index = 0;
                                        foreach (int attrId in attrIds)
                                        {
                                            if (index == 0)
                                            {
                                                // The referenced id is looked up only for the kept
                                                // row; a negative id throws before the DELETEs for
                                                // the remaining rows are appended.
                                                int valueUserId = uidDictionary[userPropertiesArray[propertyIndex][p].Value.GetoidVal()];
                                                if (valueUserId < 0)
                                                    throw new ArgumentException(string.Format("Not existent OID property at [{0}][{1}]. OID='{2}'", propertyIndex, p, userPropertiesArray[propertyIndex][p].Value.GetoidVal().ToStringRepresentation()));
                                                commandBuilder.AppendFormat(@"UPDATE {0} SET VALUE = {1} WHERE ID = {2};", propProcPrefix, valueUserId, attrId);
                                            }
                                            else
                                                commandBuilder.AppendFormat(@"DELETE FROM {0} WHERE ID = {1};", propProcPrefix, attrId);
                                            commandBuilder.AppendLine();
                                            index++;
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_SHORT:
                                    {
                                        int index = 0;
                                        // The kept row gets the short value; the rest are deleted.
                                        foreach (int attrId in attrIds)
                                        {
                                            if (index == 0)
                                                commandBuilder.AppendFormat(@"UPDATE {0} SET VALUE = {1} WHERE ID = {2};", propProcPrefix, userPropertiesArray[propertyIndex][p].Value.GetiVal(), attrId);
                                            else
                                                commandBuilder.AppendFormat(@"DELETE FROM {0} WHERE ID = {1};", propProcPrefix, attrId);
                                            commandBuilder.AppendLine();
                                            index++;
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_STRING8:
                                    {
                                        int index = 0;
                                        foreach (int attrId in attrIds)
                                        {
                                            // The string is normalized and quoted only in the
                                            // first iteration, for the kept row.
                                            if (index == 0)
                                                commandBuilder.AppendFormat(@"UPDATE {0} SET VALUE = '{1}' WHERE ID = {2};", propProcPrefix, QueryBuilderSite.CheckSTRING_DATAValueLength(QueryBuilderSite.NormalizeQuoteStringStatic(userPropertiesArray[propertyIndex][p].Value.GetstrVal())), attrId);
                                            else
                                                commandBuilder.AppendFormat(@"DELETE FROM {0} WHERE ID = {1};", propProcPrefix, attrId);
                                            commandBuilder.AppendLine();
                                            index++;
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_UNICODE:
                                    {
                                        int index = 0;
                                        foreach (int attrId in attrIds)
                                        {
                                            // Wide strings use the same keep-first rule with the
                                            // normalized, quoted text.
                                            if (index == 0)
                                                commandBuilder.AppendFormat(@"UPDATE {0} SET VALUE = '{1}' WHERE ID = {2};", propProcPrefix, QueryBuilderSite.CheckSTRING_DATAValueLength(QueryBuilderSite.NormalizeQuoteStringStatic(userPropertiesArray[propertyIndex][p].Value.GetwstrVal())), attrId);
                                            else
                                                commandBuilder.AppendFormat(@"DELETE FROM {0} WHERE ID = {1};", propProcPrefix, attrId);
                                            commandBuilder.AppendLine();
                                            index++;
                                        }
                                        break;
                                    }


                                // List values are matched to stored rows by position: value i
                                // updates attrIds[i] while stored rows remain and is inserted
                                // beyond them, and stored rows past the end of the list are
                                // deleted. With rows [5, 6, 7] and two values, rows 5 and 6 are
                                // updated and 7 deleted; with rows [5, 6] and four values, two
                                // updates and two inserts are built.
                                case (short)PropertyTagType.PT_MV_BINARY:
                                    {
                                        // The array is read through Length, so a null list throws
                                        // here; only the OID-list cases substitute an empty array.
                                        byte[][] values = userPropertiesArray[propertyIndex][p].Value.GetMVbinVal();
                                        for (int i = 0; i < values.Length; ++i)
                                        {
                                            byte[] val = values[i];
                                            // No stored row exists at this position, so the
                                            // element is inserted as a new row.
                                            if (attrIds.Count <= i)
                                            {
                                                if (val == null || val.Length == 0)
                                                    commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, '', SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId);
                                                else
                                                {
                                                    string valueParameterName = string.Format(@":VALUE{0}", valueParametersIndexer++);
                                                    commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, {4}, SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId, valueParameterName);

                                                    cmd_add.Parameters.Add(valueParameterName, OracleDbType.Blob).Value = val;
                                                }
                                            }
                                            else
                                            {
                                                // A stored row at this position is updated in place,
                                                // with '' for an empty element.
                                                if (val == null || val.Length == 0)
                                                    commandBuilder.AppendFormat(@"UPDATE {0} SET VALUE = '' WHERE ID = {1};", propProcPrefix, attrIds[i]);
                                                else
                                                {
                                                    string valueParameterName = string.Format(@":VALUE{0}", valueParametersIndexer++);
                                                    commandBuilder.AppendFormat(@"UPDATE {0} SET VALUE = {1} WHERE ID = {2};", propProcPrefix, valueParameterName, attrIds[i]);
                                                    // The parameter is bound right after its
                                                    // placeholder, before the size check below can send
                                                    // the text.
                                                    cmd_add.Parameters.Add(valueParameterName, OracleDbType.Blob).Value = val;
                                                }
                                            }

                                            commandBuilder.AppendLine();

                                            if (commandBuilder.Length >= 32768)
                                                _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                        }

                                        // Stored rows beyond the new list's length are removed;
                                        // with an empty list every stored row is deleted.
                                        if (values.Length < attrIds.Count)
                                        {
                                            for (int i = values.Length; i < attrIds.Count; ++i)
                                            {
                                                // Each surplus row is deleted by its ID, under the
                                                // same size check as the other statements.
                                                commandBuilder.AppendFormat(@"DELETE FROM {0} WHERE ID = {1};", propProcPrefix, attrIds[i]);
                                                commandBuilder.AppendLine();

                                                if (commandBuilder.Length >= 32768)
                                                    _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                            }
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_MV_CURRENCY:
                                    {
                                        // Same positional rule as binary lists; currency elements
                                        // are written unquoted.
                                        long[] values = userPropertiesArray[propertyIndex][p].Value.GetMVcurVal();
                                        for (int i = 0; i < values.Length; ++i)
                                        {
                                            long val = values[i];
                                            if (attrIds.Count <= i)
                                                commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, {4}, SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId, val);
                                            else
                                                commandBuilder.AppendFormat(@"UPDATE {0} SET VALUE = {1} WHERE ID = {2};", propProcPrefix, val, attrIds[i]);

                                            commandBuilder.AppendLine();

                                            if (commandBuilder.Length >= 32768)
                                                _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                        }

                                        if (values.Length < attrIds.Count)
                                        {
                                            for (int i = values.Length; i < attrIds.Count; ++i)
                                            {
                                                commandBuilder.AppendFormat(@"DELETE FROM {0} WHERE ID = {1};", propProcPrefix, attrIds[i]);
                                                commandBuilder.AppendLine();

                                                if (commandBuilder.Length >= 32768)
                                                    _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                            }
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_MV_DOUBLE:
                                    {
                                        // Doubles pass through _ToSqlString both when inserted and
                                        // when updated.
                                        double[] values = userPropertiesArray[propertyIndex][p].Value.GetMVdblVal();
                                        for (int i = 0; i < values.Length; ++i)
                                        {
                                            double val = values[i];
                                            if (attrIds.Count <= i)
                                                commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, {4}, SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId, _ToSqlString(val));
                                            else
                                                commandBuilder.AppendFormat(@"UPDATE {0} SET VALUE = {1} WHERE ID = {2};", propProcPrefix, _ToSqlString(val), attrIds[i]);

                                            commandBuilder.AppendLine();

                                            if (commandBuilder.Length >= 32768)
                                                _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                        }

                                        if (values.Length < attrIds.Count)
                                        {
                                            for (int i = values.Length; i < attrIds.Count; ++i)
                                            {
                                                commandBuilder.AppendFormat(@"DELETE FROM {0} WHERE ID = {1};", propProcPrefix, attrIds[i]);
                                                commandBuilder.AppendLine();

                                                if (commandBuilder.Length >= 32768)
                                                    _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                            }
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_MV_FILETIME:
                                    {
                                        // Time elements follow the positional rule as bare
                                        // numbers.
                                        long[] values = userPropertiesArray[propertyIndex][p].Value.GetMVtVal();
                                        for (int i = 0; i < values.Length; ++i)
                                        {
                                            long val = values[i];
                                            if (attrIds.Count <= i)
                                                commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, {4}, SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId, val);
                                            else
                                                commandBuilder.AppendFormat(@"UPDATE {0} SET VALUE = {1} WHERE ID = {2};", propProcPrefix, val, attrIds[i]);

                                            commandBuilder.AppendLine();

                                            if (commandBuilder.Length >= 32768)
                                                _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                        }

                                        if (values.Length < attrIds.Count)
                                        {
                                            for (int i = values.Length; i < attrIds.Count; ++i)
                                            {
                                                commandBuilder.AppendFormat(@"DELETE FROM {0} WHERE ID = {1};", propProcPrefix, attrIds[i]);
                                                commandBuilder.AppendLine();

                                                if (commandBuilder.Length >= 32768)
                                                    _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                            }
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_MV_FLOAT:
                                    {
                                        // Floats pass through _ToSqlString both when inserted and
                                        // when updated.
                                        float[] values = userPropertiesArray[propertyIndex][p].Value.GetMVfVal();
                                        for (int i = 0; i < values.Length; ++i)
                                        {
                                            float val = values[i];
                                            if (attrIds.Count <= i)
                                                commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, {4}, SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId, _ToSqlString(val));
                                            else
                                                commandBuilder.AppendFormat(@"UPDATE {0} SET VALUE = {1} WHERE ID = {2};", propProcPrefix, _ToSqlString(val), attrIds[i]);

                                            commandBuilder.AppendLine();

                                            if (commandBuilder.Length >= 32768)
                                                _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                        }

                                        if (values.Length < attrIds.Count)
                                        {
                                            for (int i = values.Length; i < attrIds.Count; ++i)
                                            {
                                                commandBuilder.AppendFormat(@"DELETE FROM {0} WHERE ID = {1};", propProcPrefix, attrIds[i]);
                                                commandBuilder.AppendLine();

                                                if (commandBuilder.Length >= 32768)
                                                    _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                            }
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_MV_LARGE_INTEGER:
                                    {
                                        // Large integers follow the same positional update, insert
                                        // and delete rule.
                                        long[] values = userPropertiesArray[propertyIndex][p].Value.GetMVliVal();
                                        for (int i = 0; i < values.Length; ++i)
                                        {
                                            long val = values[i];
                                            if (attrIds.Count <= i)
                                                commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, {4}, SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId, val);
                                            else
                                                commandBuilder.AppendFormat(@"UPDATE {0} SET VALUE = {1} WHERE ID = {2};", propProcPrefix, val, attrIds[i]);

                                            commandBuilder.AppendLine();

                                            if (commandBuilder.Length >= 32768)
                                                _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                        }

                                        if (values.Length < attrIds.Count)
                                        {
                                            for (int i = values.Length; i < attrIds.Count; ++i)
                                            {
                                                commandBuilder.AppendFormat(@"DELETE FROM {0} WHERE ID = {1};", propProcPrefix, attrIds[i]);
                                                commandBuilder.AppendLine();

                                                if (commandBuilder.Length >= 32768)
                                                    _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                            }
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_MV_LONG:
                                    {
                                        // The int elements follow the same positional rule.
                                        int[] values = userPropertiesArray[propertyIndex][p].Value.GetMVlVal();
                                        for (int i = 0; i < values.Length; ++i)
                                        {
                                            int val = values[i];
                                            if (attrIds.Count <= i)
                                                commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, {4}, SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId, val);
                                            else
                                                commandBuilder.AppendFormat(@"UPDATE {0} SET VALUE = {1} WHERE ID = {2};", propProcPrefix, val, attrIds[i]);

                                            commandBuilder.AppendLine();

                                            if (commandBuilder.Length >= 32768)
                                                _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                        }

                                        if (values.Length < attrIds.Count)
                                        {
                                            for (int i = values.Length; i < attrIds.Count; ++i)
                                            {
                                                commandBuilder.AppendFormat(@"DELETE FROM {0} WHERE ID = {1};", propProcPrefix, attrIds[i]);
                                                commandBuilder.AppendLine();

                                                if (commandBuilder.Length >= 32768)
                                                    _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                            }
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_MV_OID:
                                    {
                                        // OID lists are not matched by position: every stored row
                                        // is deleted and the whole new list inserted, so new rows
                                        // get fresh ids from the sequence. With stored rows [21,
                                        // 22] and three OIDs, two DELETEs are followed by three
                                        // INSERTs.
                                        foreach (int attrId in attrIds)
                                        {
                                            commandBuilder.AppendFormat(@"DELETE FROM {0} WHERE ID = {1};", propProcPrefix, attrId);
                                            commandBuilder.AppendLine();

                                            if (commandBuilder.Length >= 32768)
                                                _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                        }
                                        // Deletes and inserts share one command stream. If the
                                        // text is sent between them, the deletes have already gone
                                        // to the server before the inserts. A null array inserts
                                        // nothing.
                                        foreach (OID oid in userPropertiesArray[propertyIndex][p].Value.GetMVoidVal() ?? new OID[0])
                                        {
                                            // As on create, the key is present from the first
                                            // loop; a negative id throws after the deletes for
                                            // this property have been appended.
                                            int valUserId = uidDictionary[oid];
                                            if (valUserId < 0)
                                                throw new ArgumentException(string.Format("Not existent mvOID property at [{0}][{1}]. OID='{2}'", propertyIndex, p, oid.ToStringRepresentation()));

                                            commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, VALUE, ID) VALUES({1}, {2}, {3}, SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, valUserId);

                                            commandBuilder.AppendLine();

                                            if (commandBuilder.Length >= 32768)
                                                _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_MV_SHORT:
                                    {
                                        // Short elements follow the same positional rule.
                                        short[] values = userPropertiesArray[propertyIndex][p].Value.GetMViVal();
                                        for (int i = 0; i < values.Length; ++i)
                                        {
                                            short val = values[i];
                                            if (attrIds.Count <= i)
                                                commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, {4}, SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId, val);
                                            else
                                                commandBuilder.AppendFormat(@"UPDATE {0} SET VALUE = {1} WHERE ID = {2};", propProcPrefix, val, attrIds[i]);

                                            commandBuilder.AppendLine();

                                            if (commandBuilder.Length >= 32768)
                                                _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                        }

                                        if (values.Length < attrIds.Count)
                                        {
                                            for (int i = values.Length; i < attrIds.Count; ++i)
                                            {
                                                commandBuilder.AppendFormat(@"DELETE FROM {0} WHERE ID = {1};", propProcPrefix, attrIds[i]);
                                                commandBuilder.AppendLine();

                                                if (commandBuilder.Length >= 32768)
                                                    _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                            }
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_MV_STRING8:
                                    {
                                        string[] values = userPropertiesArray[propertyIndex][p].Value.GetMVstrVal();
                                        for (int i = 0; i < values.Length; ++i)
                                        {
                                            // The string is normalized once, and the same text
                                            // serves whether the element is inserted or updated.
                                            string val = QueryBuilderSite.CheckSTRING_DATAValueLength(QueryBuilderSite.NormalizeQuoteStringStatic(values[i]));
                                            if (attrIds.Count <= i)
                                                commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, '{4}', SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId, val);
                                            else
                                                commandBuilder.AppendFormat(@"UPDATE {0} SET VALUE = '{1}' WHERE ID = {2};", propProcPrefix, val, attrIds[i]);

                                            commandBuilder.AppendLine();

                                            if (commandBuilder.Length >= 32768)
                                                _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                        }

                                        if (values.Length < attrIds.Count)
                                        {
                                            for (int i = values.Length; i < attrIds.Count; ++i)
                                            {
                                                commandBuilder.AppendFormat(@"DELETE FROM {0} WHERE ID = {1};", propProcPrefix, attrIds[i]);
                                                commandBuilder.AppendLine();

                                                if (commandBuilder.Length >= 32768)
                                                    _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                            }
                                        }
                                        break;
                                    }
                                case (short)PropertyTagType.PT_MV_UNICODE:
                                    {
                                        string[] values = userPropertiesArray[propertyIndex][p].Value.GetMVwstrVal();
                                        for (int i = 0; i < values.Length; ++i)
                                        {
                                            // Wide strings are normalized once per element and
                                            // used for either the insert or the update.
                                            string val = QueryBuilderSite.CheckSTRING_DATAValueLength(QueryBuilderSite.NormalizeQuoteStringStatic(values[i]));
                                            if (attrIds.Count <= i)
                                                commandBuilder.AppendFormat(@"INSERT INTO {0} (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES({1}, {2}, {3}, '{4}', SQ_{0}.NEXTVAL);", propProcPrefix, objId, propTagId, userId, val);
                                            else
                                                commandBuilder.AppendFormat(@"UPDATE {0} SET VALUE = '{1}' WHERE ID = {2};", propProcPrefix, val, attrIds[i]);

                                            commandBuilder.AppendLine();

                                            if (commandBuilder.Length >= 32768)
                                                _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                        }

                                        if (values.Length < attrIds.Count)
                                        {
                                            for (int i = values.Length; i < attrIds.Count; ++i)
                                            {
                                                commandBuilder.AppendFormat(@"DELETE FROM {0} WHERE ID = {1};", propProcPrefix, attrIds[i]);
                                                commandBuilder.AppendLine();

                                                if (commandBuilder.Length >= 32768)
                                                    _ExecuteCommand(ref cmd_add, ref commandBuilder);
                                            }
                                        }
                                        break;
                                    }
                                default:
                                    // Unknown types fail in this branch too, after the result was
                                    // already set to ModifyProperty.
                                    throw new ArgumentException("Unknown property type.");
                            }
                        }

                        // A blank line separates the statements of one property from the next,
                        // added only when there is text to separate.
                        if (commandBuilder.Length != 0)
                            commandBuilder.AppendLine();

                        // Single-valued cases check size only here, once per property, so a
                        // property with many stored rows to delete can push the text well past
                        // 32768 before it is sent.
                        if (commandBuilder.Length >= 32768)
                            _ExecuteCommand(ref cmd_add, ref commandBuilder);
                    }
                }



                // Whatever is left is sent once; every statement built above is longer than 10
                // characters, so this threshold only keeps out text holding no statement, such as
                // an empty builder.
                if (commandBuilder.Length >= 10)
                    _ExecuteCommand(ref cmd_add, ref commandBuilder);
            }
            finally
            {
                // Disposes the command current at this point, also when an exception leaves the
                // loop.
                cmd_add.Dispose();
            }

            // Reached only when every statement was built and sent without an exception.
            return objectModificationResultArray;
        }
    }
}
