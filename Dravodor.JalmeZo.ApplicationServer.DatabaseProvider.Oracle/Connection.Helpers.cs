/*
 * Helpers for an Oracle-backed connection build PL/SQL blocks and query text, bind parameters,
 * resolve object identifier strings to numeric IDs and group property tags by type. Tag arrays,
 * one per object, are grouped by masked type with SplitUserTags and SplitObjectsUserTags. Each
 * group keeps indices back to the caller's positions, so results can be written back in place. ID
 * lookup runs from ResolveOIDs through _ResolveOIDIDs to GetOIDIDs, which cuts the input into
 * bulks of _GetOIDIDsBulkSize, and then to _DoGetOIDIDs, which issues one IN query per bulk. Each
 * command built here goes through PrepareCommand before it runs. The Transaction wrapper and the
 * connection share the _InTransaction flag, and the stream enumerators walk reader rows that carry
 * a one-based position column.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

using System.Data;

using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider;
using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Transactions;
using Dravodor.JalmeZo.ApplicationServer.ObjectDataManagment;
using Dravodor.TemplateLibrary;
using Oracle.DataAccess.Client;
using Dravodor.JalmeZo.ApplicationServer.Converters;
using System.IO;
using Oracle.DataAccess.Types;
using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.FullDataIndex;
using System.Globalization;
using DS = Dravodor.JalmeZo.DataServices;
namespace Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Oracle
{
    internal partial class Connection : IConnection
    {
        /// <summary>
        /// Wraps the accumulated statements in a BEGIN ... END; anonymous block and runs it. It
        /// then disposes the command, hands back a fresh one through the ref parameter and empties
        /// the builder, so the caller can keep appending the next batch into the same variables.
        /// Parameters bound to the old command do not carry over to the new one, so the caller has
        /// to bind them again for the next batch.
        /// </summary>
        private void _ExecuteCommand(ref OracleCommand insertCommand, ref StringBuilder insertPropertiesQuery)
        {
            insertPropertiesQuery.Insert(0, "BEGIN ");
            insertPropertiesQuery.Append(" END;");

            insertCommand.CommandText = insertPropertiesQuery.ToString();
            PrepareCommand(insertCommand);
            insertCommand.ExecuteNonQuery();
            insertCommand.Dispose();
            insertCommand = _DatabaseConnection.CreateCommand();
            insertPropertiesQuery.Length = 0;
        }

        /// <summary>
        /// Runs a batch of SELECT statements in one anonymous block and folds every returned row
        /// into the nested map objectID -&gt; type -&gt; rank -&gt; list of indices. An empty
        /// builder returns at once and leaves the map untouched. The text is expected to use the
        /// bind names :c0 to :c{cursorIndex-1}, because exactly that many ref cursor outputs are
        /// bound.
        /// </summary>
        private void _FillExistentObjectProperties(StringBuilder selectExistProperties, int cursorIndex, Dictionary<int, Dictionary<int, Dictionary<int, List<int>>>> existentObjectsPropertiesIDs)
        {
            if (selectExistProperties.Length == 0)
                return;

            selectExistProperties.Insert(0, "BEGIN ");
            selectExistProperties.Append(" END;");

            using (OracleCommand checkPropertiesCommand = _DatabaseConnection.CreateCommand())
            {
                checkPropertiesCommand.CommandText = selectExistProperties.ToString();

                for (int tagsIndex = 0; tagsIndex < cursorIndex; tagsIndex++)
                {
                    // One output RefCursor is bound for each index; with cursorIndex 0 none are
                    // bound.
                    checkPropertiesCommand.Parameters.Add(string.Format(":c{0}", tagsIndex), OracleDbType.RefCursor, ParameterDirection.Output);
                }

                PrepareCommand(checkPropertiesCommand);

                using (OracleDataReader reader = checkPropertiesCommand.ExecuteReader())
                {
                    // Each ref cursor surfaces as its own result set, NextResult moves to the next
                    // one, and all of them are read into the same map.
                    do
                    {
                        while (reader.Read())
                        {
                            // Column 0 is the index, column 1 the object ID, column 2 the type and
                            // column 3 the rank; NUMBER values arrive as decimal and are narrowed
                            // to int.
                            int index = (int)reader.GetDecimal(0);
                            int objectID = (int)reader.GetDecimal(1);
                            int type = (int)reader.GetDecimal(2);
                            int rank = 0;
                            // The comparison ignores flag bits, but the map key below is the
                            // unmasked type. For relation link containers column 3 is not read and
                            // the rank stays 0.
                            if (PropertyTag.TypeRemoveFlags((short)type) != PropertyType.RelationLinkContainer)
                                rank = (int)reader.GetDecimal(3);

                            Dictionary<int, Dictionary<int, List<int>>> typesMap;
                            if (!existentObjectsPropertiesIDs.TryGetValue(objectID, out typesMap))
                            {
                                typesMap = new Dictionary<int, Dictionary<int, List<int>>>();
                                existentObjectsPropertiesIDs.Add(objectID, typesMap);
                            }

                            Dictionary<int, List<int>> indexesMap;
                            if (!typesMap.TryGetValue(type, out indexesMap))
                            {
                                indexesMap = new Dictionary<int, List<int>>();
                                typesMap.Add(type, indexesMap);
                            }

                            List<int> indexes;
                            if (!indexesMap.TryGetValue(rank, out indexes))
                            {
                                indexes = new List<int>();
                                indexesMap.Add(rank, indexes);
                            }
                            // A repeated row adds the same index again, since the list keeps
                            // duplicates.
                            indexes.Add(index);


                        }
                    } while (reader.NextResult());
                }
            }
        }
        /// <summary>
        /// The default user's OID as a string; _DoGetOIDIDs compares inputs to it ordinally and
        /// maps a match to DefaultItem without querying.
        /// </summary>
        static string DefaultUserStringOID = OID.ToString(UserPropertyTag.DefaultUserOID);


        /// <summary>
        /// Pairs an object's position in the caller's outer array with the tags of one type taken
        /// from that object.
        /// </summary>
        private class ClassifiedObject
        {
            public readonly int Index;
            public readonly SplittenUserTags SplittenUserTags;
            public ClassifiedObject(int index, SplittenUserTags splittenUserTags)
            {
                this.Index = index;
                this.SplittenUserTags = splittenUserTags;
            }
        }
        /// <summary>
        /// Tags of one masked type from a single tag array. The parallel arrays share positions
        /// 0..Count-1: Indeces holds each tag's position in the input array, Users the owning
        /// user's OID, Tags the int encoding and PropertyTags the tag itself.
        /// </summary>
        private class SplittenUserTags
        {
            public int Count;
            public Int16 Type;
            public int[] Indeces;
            public DS.OID[] Users;
            public int[] Tags;
            public DS.TPropertyTag[] PropertyTags;
        }

        /// <summary>
        /// Tags of one masked type gathered across many objects. ObjectsIndeces and Ranks have
        /// ObjectsCount entries, and Ranks gives how many tags each object contributed. Tags,
        /// PropertyTags, Users and TagsIndeces have TagsCount entries, laid out object after
        /// object.
        /// </summary>
        private class SplittenObjectsUserTags
        {
            public Int16 Type;
            public int ObjectsCount;
            public int[] ObjectsIndeces;
            public int[] Ranks;

            public int TagsCount;
            public int[] Tags;
            public DS.TPropertyTag[] PropertyTags;
            public DS.OID[] Users;
            public TwoDimensionIndex[] TagsIndeces;
            /// <summary>
            /// Locates a tag as a pair: its object's position in the outer array and its position
            /// in that object's tag array.
            /// </summary>
            public struct TwoDimensionIndex
            {
                public readonly int ObjectIndex;
                public readonly int PropertyIndex;

                public TwoDimensionIndex(int objectIndex, int propertyIndex)
                {
                    this.ObjectIndex = objectIndex;
                    this.PropertyIndex = propertyIndex;
                }
            }
        }

        /// <summary>
        /// Groups one tag array by type after masking with typeMask. Each group's arrays are
        /// allocated at the full input length, filled while Count grows, then trimmed to Count.
        /// Example: tags with masked types A, B, A give group A with Indeces {0,2} and group B with
        /// {1}. A null array throws ArgumentNullException.
        /// </summary>
        private static SplittenUserTags[] SplitUserTags<TPropertyTag>(TPropertyTag[] tags, Int16 typeMask)
        {
            if (tags == null) throw new ArgumentNullException("tags");
            int tagsCount = tags.Length;
            Dictionary<Int16, SplittenUserTags> map = new Dictionary<Int16, SplittenUserTags>(tags.Length);
            int index = 0;
            foreach (TPropertyTag propertyTagObject in tags)
            {
                DS.TPropertyTag propertyTag = new DS.TPropertyTag();
                // An element that is neither a UserPropertyTag nor a DS.TPropertyTag falls through
                // with a default tag and the default user OID.
                DS.OID userOID = UserPropertyTag.DefaultUserOID;
                if (propertyTagObject is UserPropertyTag)
                {
                    // The cast goes through object because a generic TPropertyTag value cannot be
                    // cast straight to a concrete type.
                    UserPropertyTag userPropertyTag = (UserPropertyTag)(object)propertyTagObject;
                    propertyTag = userPropertyTag.Tag;
                    userOID = userPropertyTag.UserOID;
                }
                else if (propertyTagObject is DS.TPropertyTag)
                    propertyTag = (DS.TPropertyTag)(object)propertyTagObject;

                // Tags whose types differ only in bits cleared by typeMask land in the same group.
                Int16 type = (Int16)(propertyTag.Type & typeMask);
                SplittenUserTags splittenTags;
                if (!map.TryGetValue(type, out splittenTags))
                {
                    map.Add(type, splittenTags = new SplittenUserTags());
                    splittenTags.Type = type;
                    splittenTags.Indeces = new int[tagsCount];
                    splittenTags.Users = new DS.OID[tagsCount];
                    splittenTags.Tags = new int[tagsCount];
                    splittenTags.PropertyTags = new DS.TPropertyTag[tagsCount];
                }
                // Post-increment: k is the slot to fill, and Count ends as the number of tags in
                // the group.
                int k = splittenTags.Count++;
                splittenTags.Indeces[k] = index;
                splittenTags.Users[k] = userOID;
                splittenTags.Tags[k] = PropertyTag.ToInt32(propertyTag);
                splittenTags.PropertyTags[k] = propertyTag;

                index++;
            }
            var valuesCollection = map.Values;
            SplittenUserTags[] values = new SplittenUserTags[valuesCollection.Count];
            valuesCollection.CopyTo(values, 0);
            // Array.Resize swaps each field's oversized array for a copy trimmed to Count; the ref
            // on the field works because group is a class instance.
            foreach (SplittenUserTags group in values)
            {
                var arraySize = group.Count;
                Array.Resize(ref group.Indeces, arraySize);
                Array.Resize(ref group.Users, arraySize);
                Array.Resize(ref group.Tags, arraySize);
                Array.Resize(ref group.PropertyTags, arraySize);
            }
            return values;
        }
        /// <summary>
        /// Groups the tags of many objects by masked type. Objects flagged in skips are left out,
        /// as are null tag arrays; skips, when given, must be at least as long as tagsArray.
        /// Example: object 0 with types A, A and object 2 with A give, for type A, ObjectsIndeces
        /// {0,2}, Ranks {2,1} and TagsIndeces {(0,0),(0,1),(2,0)}.
        /// </summary>
        private static SplittenObjectsUserTags[] SplitObjectsUserTags<TPropertyTag>(TPropertyTag[][] tagsArray, Int16 typeMask, bool[] skips)
        {
            Dictionary<Int16, List<ClassifiedObject>> map = new Dictionary<Int16, List<ClassifiedObject>>();
            for (int i = 0; i < tagsArray.Length; i++)
            {
                if (skips != null && skips[i])
                    continue;
                TPropertyTag[] tags = tagsArray[i];
                if (tags == null)
                    continue;

                // SplitUserTags returns at most one group per type, so each type's list holds an
                // object index at most once, in ascending object order.
                foreach (var splittenTags in SplitUserTags(tags, typeMask))
                {
                    List<ClassifiedObject> list;
                    if (!map.ContainsKey(splittenTags.Type))
                        map[splittenTags.Type] = list = new List<ClassifiedObject>(tags.Length);
                    else
                        list = map[splittenTags.Type];

                    list.Add(new ClassifiedObject(i, splittenTags));
                }
            }


            // There is one result entry per masked type found in a non-skipped object, so if every
            // array is null or skipped the result is empty.
            SplittenObjectsUserTags[] values = new SplittenObjectsUserTags[map.Count];
            int valuesPointer = 0;
            foreach (var pair in map)
            {
                Int16 type = pair.Key;
                List<ClassifiedObject> classifiedObjects = pair.Value;
                int classifiedObjectsCount = classifiedObjects.Count;
                SplittenObjectsUserTags objectsTags = new SplittenObjectsUserTags
                {
                    Type = type,
                    ObjectsCount = classifiedObjectsCount,
                    ObjectsIndeces = new int[classifiedObjectsCount],
                    Ranks = new int[classifiedObjectsCount]
                };
                int classifiedObjectsPointer = 0;
                int tagsCount = 0;
                foreach (var classifiedObject in classifiedObjects)
                {
                    // Rank here is the number of tags this object has of the type, not a value
                    // read from a tag.
                    objectsTags.Ranks[classifiedObjectsPointer] = classifiedObject.SplittenUserTags.Count;
                    tagsCount += classifiedObject.SplittenUserTags.Count;
                    objectsTags.ObjectsIndeces[classifiedObjectsPointer] = classifiedObject.Index;
                    classifiedObjectsPointer++;
                }
                objectsTags.TagsCount = tagsCount;
                objectsTags.Tags = new int[tagsCount];
                objectsTags.PropertyTags = new DS.TPropertyTag[tagsCount];
                objectsTags.Users = new DS.OID[tagsCount];
                objectsTags.TagsIndeces = new SplittenObjectsUserTags.TwoDimensionIndex[tagsCount];
                // The flat arrays are filled in the same object order as Ranks. A consumer can
                // walk them by summing Ranks, so the two loops must stay in the same order.
                int pointer = 0;
                foreach (var classifiedObject in classifiedObjects)
                {
                    SplittenUserTags tags = classifiedObject.SplittenUserTags;
                    for (int i = 0; i < tags.Count; i++)
                    {
                        // Keeps both the object position and the tag's position in that object's
                        // original array, so results can be written back.
                        objectsTags.TagsIndeces[pointer] = new SplittenObjectsUserTags.TwoDimensionIndex(classifiedObject.Index, tags.Indeces[i]);
                        objectsTags.Tags[pointer] = tags.Tags[i];
                        objectsTags.PropertyTags[pointer] = tags.PropertyTags[i];
                        objectsTags.Users[pointer] = tags.Users[i];
                        pointer++;
                    }
                }
                values[valuesPointer++] = objectsTags;
            }
            return values;
        }

        /// <summary>
        /// Starts a ReadCommitted Oracle transaction on the underlying connection and wraps it;
        /// constructing the wrapper sets _InTransaction.
        /// </summary>
        public ITransaction BeginTransaction(bool bulkOperation, LockType transactionLockType)
        {
            return new Transaction(this, this._DatabaseConnection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted), transactionLockType);
        }

        public bool InTransaction
        {
            get { return _InTransaction; }
        }
        /// <summary>
        /// Returns Oracle transaction clause text for an isolation level: RepeatableRead gives READ
        /// ONLY, and ReadUncommitted and Snapshot give READ WRITE. Chaos, Unspecified and any other
        /// value throw ArgumentException.
        /// </summary>
        private string _GetTransactionIsolationLevelAsString(IsolationLevel isolationLevel)
        {
            switch (isolationLevel)
            {
                case System.Data.IsolationLevel.ReadCommitted:
                    return "ISOLATION LEVEL READ COMMITTED";

                case System.Data.IsolationLevel.RepeatableRead:
                    return "READ ONLY";

                case System.Data.IsolationLevel.ReadUncommitted:
                case System.Data.IsolationLevel.Snapshot:
                    return "READ WRITE";

                case System.Data.IsolationLevel.Serializable:
                    return "ISOLATION LEVEL SERIALIZABLE";

                default:
                    throw new ArgumentException();

            }
        }

        /// <summary>
        /// Tells a fill routine how many tags an object has: either one count for all objects, or
        /// the length of each object's own array.
        /// </summary>
        private interface IFillObjectPropertiesSite
        {
            int GetTagsCount(int objectIndex);
        }
        private class FillObjectPropertiesSiteSimple : IFillObjectPropertiesSite
        {
            private int _TagsCount;
            public FillObjectPropertiesSiteSimple(int tagsCount)
            {
                _TagsCount = tagsCount;
            }
            public int GetTagsCount(int objectIndex)
            {
                return _TagsCount;
            }
        }
        private class FillObjectPropertiesSiteComplex : IFillObjectPropertiesSite
        {
            private UserPropertyTag[][] _Tags;
            public FillObjectPropertiesSiteComplex(UserPropertyTag[][] tags)
            {
                _Tags = tags;
            }
            public int GetTagsCount(int objectIndex)
            {
                // A null tag array for the object throws here.
                return _Tags[objectIndex].Length;
            }
        }

        /// <summary>
        /// Sets the owning connection's _InTransaction flag when created. Rollback of the whole
        /// transaction, Commit and Dispose clear it.
        /// </summary>
        private class Transaction : ITransaction
        {
            private Connection m_Connection;
            private IDbTransaction OracleTransaction;

            public Transaction(Connection Connection, IDbTransaction OracleTransaction, LockType transactionLockType)
            {
                m_Connection = Connection;
                this.OracleTransaction = OracleTransaction;
                // The flag is set when the wrapper is created, so InTransaction reports true as
                // soon as BeginTransaction returns.
                m_Connection._InTransaction = true;
            }

            /// <summary>
            /// Save and the named Rollback cast to OracleTransaction, so the wrapped transaction
            /// must be of that type or they throw InvalidCastException.
            /// </summary>
            public void Save(string SavePointName)
            {
                ((OracleTransaction)this.OracleTransaction).Save(SavePointName);
            }

            /// <summary>
            /// Rolls back to the named savepoint; the transaction stays open.
            /// </summary>
            public void Rollback(string SavePointName)
            {
                ((OracleTransaction)this.OracleTransaction).Rollback(SavePointName);
            }

            public void Rollback()
            {
                this.OracleTransaction.Rollback();
                m_Connection._InTransaction = false;
            }

            public void Commit()
            {
                this.OracleTransaction.Commit();
                m_Connection._InTransaction = false;
            }

            public IConnection Connection { get { return this.m_Connection; } }

            public void Upgrade(LockType transactionLockType)
            {
            }

            /// <summary>
            /// Dispose clears the flag even when the transaction was neither committed nor rolled
            /// back.
            /// </summary>
            public void Dispose()
            {
                this.OracleTransaction.Dispose();
                m_Connection._InTransaction = false;
            }
        }

        /// <summary>
        /// Inlines the tags as literal comma-separated numbers by replacing every occurrence of
        /// name in the command text. Nothing is bound, so the placeholder must already be in
        /// CommandText before the call.
        /// </summary>
        private static void AddTagsParameter(IDbCommand command, string name, DS.TPropertyTag[] tags)
        {
            AddTagsParameter(command, name, PropertyTag.ToInt32s(tags));
        }
        private static void AddTagsParameter(IDbCommand command, string name, int[] tags)
        {
            // Only text commands are accepted, since the values are written into the SQL string
            // itself.
            if (command.CommandType != CommandType.Text)
                throw new InvalidOperationException();

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < tags.Length; i++)
            {
                if (sb.Length != 0)
                    sb.Append(",");

                _AppendInts(sb, tags[i]);
            }

            command.CommandText = command.CommandText.Replace(name, sb.ToString());
        }

        private static OracleParameter AddCursorOutputParameter(OracleCommand Command, string Name)
        {
            OracleParameter Parameter = new OracleParameter(Name, OracleDbType.RefCursor, ParameterDirection.Output);
            Command.Parameters.Add(Parameter);
            return Parameter;
        }

        private static void AddOIDsParameter(OracleCommand Command, string Name, DS.OID[] OIDs)
        {
            AddOIDsParameter(Command, Name, OID.ToCharArrays(OIDs));
        }


        /// <summary>
        /// Binds the OIDs as a PL/SQL associative array of CHAR values with one element per entry.
        /// </summary>
        private static void AddOIDsParameter(OracleCommand Command, string Name, char[][] OIDs)
        {
            AddOIDsParameter(Command, Name, OIDs, OIDs.Length);
        }
        private static void AddOIDsParameter(OracleCommand Command, string Name, char[][] OIDs, int NumberOfOIDs)
        {
            OracleParameter Parameter = new OracleParameter(Name, OracleDbType.Char);
            Parameter.CollectionType = OracleCollectionType.PLSQLAssociativeArray; // It should only be possible to call this method on a command which use a stored procedure (with a procedure it is possible to give oracle an array of binary pointers)
            // Size is the element count, so a longer array can be passed with only its first
            // NumberOfOIDs entries meant to be sent.
            Parameter.Size = NumberOfOIDs;
            Parameter.Value = OIDs;
            Command.Parameters.Add(Parameter);
        }

        private static void AddIDParameter(OracleCommand Command, string Name, long ID)
        {
            OracleParameter Parameter = new OracleParameter(Name, OracleDbType.Int64);
            Parameter.Value = ID;
            Command.Parameters.Add(Parameter);
        }

        /// <summary>
        /// The invariant culture keeps '.' as the decimal separator, so the text is a valid SQL
        /// literal whatever the thread culture.
        /// </summary>
        private string _ToSqlString(float value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
        private string _ToSqlString(double value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static void _AppendInts(StringBuilder stringBuilder, params int[] values)
        {
            _AppendIntsEx(stringBuilder, 0, values.Length, values);
        }
        /// <summary>
        /// Writes values[startIndex] up to values[length-1] separated by commas, so length acts as
        /// an end index. Negative numbers use D10 and others D11, so both come out at 11 characters
        /// with the sign counted: 5 becomes 00000000005 and -5 becomes -0000000005.
        /// </summary>
        private static void _AppendIntsEx(StringBuilder stringBuilder, int startIndex, int length, params int[] values)
        {
            for (int index = startIndex; index < length; index++)
            {
                if (index != startIndex)
                    stringBuilder.Append(",");
                stringBuilder.AppendFormat(values[index] < 0 ? "{0:D10}" : "{0:D11}", values[index]);
            }
        }

        /// <summary>
        /// Uses the same fixed-width format as _AppendIntsEx. A null array throws here, while the
        /// DS.TPropertyTag overload returns an empty string for null or empty input.
        /// </summary>
        private string _TagsToString(UserPropertyTag[] tags)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < tags.Length; i++)
            {
                if (sb.Length != 0)
                    sb.Append(",");
                int id = DS.TPropertyTagExtensions.ToInt32(tags[i].Tag);
                sb.AppendFormat(id < 0 ? "{0:D10}" : "{0:D11}", id);
            }
            return sb.ToString();
        }
        private string _TagsToString(DS.TPropertyTag[] tags)
        {
            if (tags == null || tags.Length == 0)
                return String.Empty;

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < tags.Length; i++)
            {
                if (sb.Length != 0)
                    sb.Append(",");
                int id = DS.TPropertyTagExtensions.ToInt32(tags[i]);
                sb.AppendFormat(id < 0 ? "{0:D10}" : "{0:D11}", id);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Only Object and Unset tags with Id 0 or 1 are reported for skipping; the same types with
        /// other IDs are kept.
        /// </summary>
        private static bool _NeedToSkipTag(DS.TPropertyTag propertyTag)
        {
            if (propertyTag.Type == PropertyType.Object || propertyTag.Type == PropertyType.Unset)
            {
                if (propertyTag.Id == 0 || propertyTag.Id == 1)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Holds a list of three-part positions together with one PropertyResult for them.
        /// </summary>
        private class ReferenceInfo
        {
            private List<ThreeDimensionIndex> _Indexes = new List<ThreeDimensionIndex>();

            public List<ThreeDimensionIndex> Indexes { get { return this._Indexes; } }
            public PropertyResult Result { get; set; }
        }
        private struct ThreeDimensionIndex
        {
            public int X;
            public int Y;
            public int Z;

            public ThreeDimensionIndex(int x, int y, int z)
            {
                X = x;
                Y = y;
                Z = z;
            }
            /// <summary>
            /// The hash is the XOR of the three fields, so permutations such as (1,2,3) and (3,2,1)
            /// hash alike; equality is the default field-by-field struct comparison.
            /// </summary>
            public override int GetHashCode()
            {
                return X ^ Y ^ Z;
            }
        }

        /// <summary>
        /// Maps a property type, with its flag bits removed, to a prefix string. String and
        /// StringUnicode share STRING_DATA, DateTime maps to FILETIME_DATA, and unlisted types
        /// return null instead of throwing.
        /// </summary>
        public static string TryMapPropertyTagTypeToProcedurePrefix(Int16 type)
        {
            switch (PropertyTag.TypeRemoveFlags(type))
            {
                case PropertyType.BlobContainer:
                    return "BLOB_DATA";
                case PropertyType.RelationLinkContainer:
                    return "RELATION_DATA";
                case PropertyType.Bool:
                    return "BOOL_DATA";
                case PropertyType.String:
                    return "STRING_DATA";
                case PropertyType.StringUnicode:
                    return "STRING_DATA";
                case PropertyType.Short:
                    return "SHORT_DATA";
                case PropertyType.Int:
                    return "INT_DATA";
                case PropertyType.Int64:
                    return "INT64_DATA";
                case PropertyType.Float:
                    return "FLOAT_DATA";
                case PropertyType.Double:
                    return "DOUBLE_DATA";
                case PropertyType.DateTime:
                    return "FILETIME_DATA";
                case PropertyType.Currency:
                    return "CURRENCY_DATA";
                default:
                    return null;
            }
        }


        /// <summary>
        /// Turns reader rows into one stream per position, yielding null for positions that have no
        /// row. Column 1 is a one-based position, column 0 the BLOB and column 3 a flag. When a row
        /// lies ahead, the gap is yielded as nulls and the row's stream waits in _Next. Example:
        /// rows at positions 1 and 4 yield stream, null, null, stream, and enumeration ends with
        /// the last row.
        /// </summary>
        private class StreamEnumerator : IEnumerator<Stream>
        {
            private readonly OracleDataReader _DataReader;
            private int _CurrentIndex;
            private Stream _Current;
            private int _NextIndex;
            private Stream _Next;

            public StreamEnumerator(OracleCommand command)
            {
                // The reader is opened as soon as the enumerator is constructed, not on the first
                // MoveNext.
                this._DataReader = command.ExecuteReader();
            }
            public Stream Current
            {
                get { return _Current; }
            }

            public void Dispose()
            {
                _Current = null;
                _Next = null;
                _DataReader.Dispose();
            }

            object System.Collections.IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                // Still before the buffered row's position, so null is yielded for this gap.
                if (_CurrentIndex < _NextIndex)
                {
                    _CurrentIndex++;
                    _Current = null;
                    return true;
                }
                else if (_CurrentIndex != 0 && _CurrentIndex == _NextIndex)
                {
                    _CurrentIndex++;
                    _Current = _Next;
                    _Next = null;
                    return true;
                }
                else
                {
                    if (!_DataReader.Read())
                        return false;

                    Stream set = null;
                    // Column 1 is one-based, so position 1 becomes index 0.
                    int index = _DataReader.GetOracleDecimal(1).ToInt32() - 1;
                    // A NULL BLOB leaves set null, so that position yields null.
                    if (!_DataReader.IsDBNull(0))
                    {
                        OracleBlob stream = _DataReader.GetOracleBlob(0);
                        // isClientCallback is true when column 3 is zero.
                        bool isClientCallback = _DataReader.GetOracleDecimal(3).IsZero;
                        set = new StreamReadAccessControl(stream, isClientCallback);
                    }
                    // Positions must rise strictly; a repeated or earlier position throws, because
                    // after position p has been read _CurrentIndex equals p.
                    if (index < _CurrentIndex)
                        throw new ApplicationException(Resource.AnomalousDataSMDB);

                    // Example: with _CurrentIndex 1 and a row at index 3, null is yielded now,
                    // _NextIndex becomes 3, and the next two calls yield null and then the
                    // buffered stream.
                    if (index != _CurrentIndex)
                    {
                        _Current = null;
                        _NextIndex = index;
                        _Next = set;
                    }
                    else
                        _Current = set;

                    _CurrentIndex++;
                    return true;
                }
            }

            public void Reset()
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Each GetEnumerator call runs the command again through a new reader. Each enumerator
        /// disposes only its own reader, while Dispose here disposes the command.
        /// </summary>
        private class StreamEnumerable : IEnumerable<Stream>, IDisposable
        {
            private readonly OracleCommand _Command;

            public StreamEnumerable(OracleCommand command)
            {
                _Command = command;
            }

            public IEnumerator<Stream> GetEnumerator()
            {
                return new StreamEnumerator(_Command);
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this.GetEnumerator();
            }

            public void Dispose()
            {
                _Command.Dispose();
            }
        }
        /// <summary>
        /// Yields, for each OID in order, the stream stored for it in the dictionary. An OID
        /// missing from the dictionary throws KeyNotFoundException when Current is read, and a
        /// repeated OID yields the same stream again.
        /// </summary>
        private class StreamOnObjectEnumerable : IEnumerable<Stream>
        {
            private readonly DS.OID[] _ObjectOIDs;

            private readonly Dictionary<DS.OID, Stream> _StreamOnObject;

            public StreamOnObjectEnumerable(DS.OID[] objectOIDs, Dictionary<DS.OID, Stream> streamOnObject)
            {
                _ObjectOIDs = objectOIDs;
                _StreamOnObject = streamOnObject;
            }

            public IEnumerator<Stream> GetEnumerator()
            {

                return new StreamOnObjectEnumerator(_ObjectOIDs, _StreamOnObject);
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this.GetEnumerator();
            }

            private class StreamOnObjectEnumerator : IEnumerator<Stream>
            {
                private int _CurrentIndex;

                private DS.OID[] _ObjectOIDs;
                private Dictionary<DS.OID, Stream> _StreamOnObject;

                public StreamOnObjectEnumerator(DS.OID[] objectOIDs, Dictionary<DS.OID, Stream> streamOnObject)
                {
                    _CurrentIndex = -1;
                    _ObjectOIDs = objectOIDs;
                    _StreamOnObject = streamOnObject;
                }

                public Stream Current
                {
                    get
                    {
                        if (_CurrentIndex < 0)
                            throw new InvalidOperationException();

                        return _StreamOnObject[_ObjectOIDs[this._CurrentIndex]];
                    }
                }

                object System.Collections.IEnumerator.Current
                {
                    get { return Current; }
                }

                public bool MoveNext()
                {
                    if (_CurrentIndex < 0)
                    {
                        if (_ObjectOIDs.Length == 0)
                            return false;

                        _CurrentIndex = 0;
                        return true;
                    }
                    else
                    {
                        // MoveNext stops at the last index without moving past it, so Current
                        // still returns the last element after MoveNext has returned false.
                        if (this._CurrentIndex >= _ObjectOIDs.Length - 1)
                            return false;

                        _CurrentIndex++;
                        return true;
                    }

                }

                public void Reset()
                {
                    _CurrentIndex = -1;
                }

                public void Dispose()
                {
                    _ObjectOIDs = null;
                    _StreamOnObject = null;
                }
            }
        }




        /// <summary>
        /// Collects the distinct OIDs of all inner arrays into a map, each first set to Undefined,
        /// and then fills in database IDs. OIDs with no matching row keep Undefined, and duplicates
        /// collapse to one key.
        /// </summary>
        private Dictionary<DS.OID, int> ResolveOIDs(DS.OID[][] parentObjectOIDs)
        {
            Dictionary<DS.OID, int> map = new Dictionary<DS.OID, int>(OID.EqualityComparer.Instance);
            foreach (DS.OID[] oids in parentObjectOIDs)
            {
                foreach (DS.OID oid in oids)
                {
                    map[oid] = (int)PersistentIdBroker.SpecialValues.Undefined;
                }
            }
            _ResolveOIDIDs(map);
            return map;
        }

        private Dictionary<DS.OID, int> ResolveOIDs(DS.OID[] parentObjectOIDs)
        {
            Dictionary<DS.OID, int> map = new Dictionary<DS.OID, int>(OID.EqualityComparer.Instance);

            foreach (DS.OID oid in parentObjectOIDs)
            {
                map[oid] = (int)PersistentIdBroker.SpecialValues.Undefined;
            }
            _ResolveOIDIDs(map);
            return map;
        }
        private void _ResolveOIDIDs(Dictionary<DS.OID, int> oidids)
        {
            // The keys are read out once into an array, so the IDs, which come back in the same
            // order, can be written back by position.
            DS.OID[] oids = Sets.GetKeyArray(oidids);
            int[] VictimsIDs = GetOIDIDs(oids);
            for (int i = 0; i < oids.Length; i++)
            {
                oidids[oids[i]] = VictimsIDs[i];
            }
        }

        private int[] GetOIDIDs(params DS.OID[] oids)
        {
            return GetOIDIDs(OID.ToStrings(oids));
        }
        /// <summary>
        /// Splits the input into consecutive bulks of at most _GetOIDIDsBulkSize and concatenates
        /// the results in input order. Example: with a bulk size of 100, 250 OIDs are looked up in
        /// three queries of 100, 100 and 50.
        /// </summary>
        private int[] GetOIDIDs(params string[] oids)
        {
            int length = oids.Length;
            int bulkSize = Math.Min(_GetOIDIDsBulkSize, length);
            if (length <= _GetOIDIDsBulkSize)
            {
                return _DoGetOIDIDs(oids);
            }
            else
            {
                string[] bulk = new string[bulkSize];
                List<int> retVal = new List<int>();

                int index = 0;
                while (index < length)
                {
                    // Only the last bulk can be shorter. For it a smaller array is allocated, so
                    // no entries left from the previous bulk are sent.
                    bulkSize = Math.Min(length - index, bulkSize);
                    if (bulk.Length != bulkSize)
                        bulk = new string[bulkSize];
                    Array.Copy(oids, index, bulk, 0, bulkSize);

                    var bulkResult = _DoGetOIDIDs(bulk);
                    retVal.AddRange(bulkResult);

                    index += bulkSize;
                }

                return retVal.ToArray();
            }
        }

        /// <summary>
        /// Returns one ID per input position. Null or empty strings and OIDs with no matching row
        /// give Undefined, the default user's OID gives DefaultItem without a query, and every
        /// other OID gives its OBJECTS.ID. A repeated OID is queried once and its ID is copied to
        /// every position that holds it.
        /// </summary>
        private int[] _DoGetOIDIDs(params string[] oids)
        {
            if (oids == null || oids.Length == 0)
                return new int[0];
            int[] retVal = new int[oids.Length];

            Dictionary<string, List<int>> mapInv = new Dictionary<string, List<int>>(StringComparer.Ordinal);

            for (int i = 0; i < retVal.Length; i++)
            {
                // Every position starts as Undefined, so skipped and unmatched entries need no
                // second pass.
                retVal[i] = (int)PersistentIdBroker.SpecialValues.Undefined;
                if (string.IsNullOrEmpty(oids[i]))
                    continue;
                if (string.CompareOrdinal(DefaultUserStringOID, oids[i]) == 0)
                {
                    retVal[i] = (int)PersistentIdBroker.SpecialValues.DefaultItem;
                    continue;
                }

                List<int> indexes;
                if (!mapInv.TryGetValue(oids[i], out indexes))
                {
                    indexes = new List<int>();
                    mapInv.Add(oids[i], indexes);
                }
                indexes.Add(i);
            }

            // When every entry was empty or the default user, no query is sent.
            if (mapInv.Count == 0)
                return retVal;

            StringBuilder builder = new StringBuilder();
            List<string> keys = new List<string>(mapInv.Count);

            // One bind variable per distinct OID, named :o0, :o1 and so on in the order the keys
            // are added, so keys[i] matches :o{i}.
            foreach (var keyValue in mapInv)
            {
                if (builder.Length != 0)
                    builder.Append(",");
                builder.Append(":o");
                builder.Append(keys.Count);
                keys.Add(keyValue.Key);
            }
            // The prefix is inserted once the list is built, giving SELECT ID, OID FROM OBJECTS
            // WHERE OID IN (:o0,:o1,...).
            builder.Insert(0, "SELECT ID, OID FROM OBJECTS WHERE OID IN (");
            builder.Append(")");

            using (OracleCommand cmd = _DatabaseConnection.CreateCommand())
            {
                cmd.CommandText = builder.ToString();
                for (int i = 0; i < keys.Count; i++)
                {
                    cmd.Parameters.Add(string.Format(":o{0}", i), OracleDbType.Char, keys[i], ParameterDirection.Input);
                }
                PrepareCommand(cmd);

                using (OracleDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        int id = (int)reader.GetDecimal(0);
                        string oid = reader.GetString(1);

                        List<int> indexes;
                        // Rows are matched back by exact ordinal string comparison of the returned
                        // OID.
                        if (mapInv.TryGetValue(oid, out indexes))
                        {
                            foreach (int oidIndex in indexes)
                            {
                                retVal[oidIndex] = id;
                            }
                        }
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Writes the looked-up IDs back into a caller-supplied map, the same way _ResolveOIDIDs
        /// does.
        /// </summary>
        private void ResolveUserOIDIDs(Dictionary<DS.OID, int> userOIDIDsMap)
        {
            DS.OID[] oids = Sets.GetKeyArray(userOIDIDsMap);
            int[] VictimsIDs = GetOIDIDs(oids);
            for (int i = 0; i < oids.Length; i++)
            {
                userOIDIDsMap[oids[i]] = VictimsIDs[i];
            }
        }
        /// <summary>
        /// Same lookup for string keys; each int ID is widened to long when it is stored.
        /// </summary>
        private void ResolveUserStringOIDIDs(Dictionary<string, long> oidids)
        {
            string[] oids = Sets.GetKeyArray(oidids);
            int[] VictimsIDs = GetOIDIDs(oids);
            for (int i = 0; i < oids.Length; i++)
            {
                oidids[oids[i]] = VictimsIDs[i];
            }
        }
        /// <summary>
        /// Joins the numbers with commas in plain decimal, without the fixed-width padding used for
        /// tags; an empty array gives an empty string.
        /// </summary>
        private string _IntsToString(int[] oidIDs)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < oidIDs.Length; i++)
            {
                if (sb.Length != 0)
                    sb.Append(",");
                sb.Append(oidIDs[i]);
            }
            return sb.ToString();
        }
    }
}
