/*
 * Runs batch object operations against an Oracle database: reading container tags, deleting
 * objects, marking objects for deferred deletion, changing OIDs, copying properties and counting
 * parent or child objects. Each operation first turns the caller's OIDs into numeric object IDs
 * through ResolveOIDs, where a negative ID means the OID was not found. It then builds a PL/SQL
 * BEGIN ... END block with those IDs written into IN lists or statements and runs it on
 * _DatabaseConnection after PrepareCommand. Results come back as arrays indexed like the input
 * OIDs. Deferred deletion takes two calls: MarkObjectsToDeferredDelete strips the relations and
 * renames the OIDs, and DeleteDeferredObjects later removes the renamed objects. The
 * full-data-index members do no work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Linq.Expressions;
using System.Text;
using Dravodor.JalmeZo.ApplicationServer.Converters;
using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.FullDataIndex;
using Dravodor.JalmeZo.ApplicationServer.ObjectDataManagment;
using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Transactions;
using DS = Dravodor.JalmeZo.DataServices;
using Dravodor.TemplateLibrary;
using StringList = System.Collections.Generic.IList<string>;
using UserTags = System.Collections.Generic.IEnumerable<Dravodor.JalmeZo.ApplicationServer.ObjectDataManagment.UserPropertyTag>;
using DataProvider = Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.IConnection;
using Oracle.DataAccess.Client;

namespace Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Oracle {

	internal partial class Connection: IConnection, IDisposable, IDataAccess, IControl, IFullDataIndexProvider, IFullDataIndexProvider2, IFullDataIndex {
		#region IDataAccess Members

		/// <summary>
		/// Splits the input into chunks of at most _GetPropertiesBulkSize and joins the chunk
		/// results in input order, so result[k] still belongs to objectOIDs[k]. Example: with a
		/// bulk size of 100 and 250 OIDs, the chunks are 0..99, 100..199 and 200..249.
		/// </summary>
		public DS.TPropertyTag[][] GetObjectContainerPropertyTags(DS.OID[] objectOIDs) {
			int bulkLength = objectOIDs.Length;
			if(bulkLength <= _GetPropertiesBulkSize) {
				return _GetObjectContainerPropertyTags(objectOIDs);
			}

			bulkLength = _GetPropertiesBulkSize;
			DS.OID[] bulks = new DS.OID[bulkLength];
			List<DS.TPropertyTag[]> result = new List<DS.TPropertyTag[]>();

			for(int i = 0; i < objectOIDs.Length; i += bulkLength) {
				// Only the last chunk can be shorter. In the example, at i = 200 this gives
				// min(50, 100) = 50.
				bulkLength = Math.Min(objectOIDs.Length - i, bulkLength);
				// The buffer must be exactly the chunk length, because the worker sizes its result
				// from the array length. A longer buffer would still hold OIDs from the previous
				// chunk and add extra entries.
				if(bulks.Length != bulkLength) {
					bulks = new DS.OID[bulkLength];
				}

				// The buffer can be reused because each chunk's result is already stored in the
				// list before the next copy overwrites it.
				Array.Copy(objectOIDs, i, bulks, 0, bulkLength);
				result.AddRange(_GetObjectContainerPropertyTags(bulks));
			}

			return result.ToArray();
		}

		/// <summary>
		/// Returns one tag array per input position. A position is null when its OID did not
		/// resolve or the object has no RELATION_DATA rows. Tags are deduplicated with
		/// PropertyTag.EqualityComparer.
		/// </summary>
		private DS.TPropertyTag[][] _GetObjectContainerPropertyTags(DS.OID[] objectOIDs) {
			Dictionary<int, HashSet<DS.TPropertyTag>> tagSets = new Dictionary<int, HashSet<DS.TPropertyTag>>();
			StringBuilder objectsPropertyTagsRequest = new StringBuilder();

			Dictionary<DS.OID, int> objectIDs = ResolveOIDs(objectOIDs);

			// Maps each database ID to every input index that holds it, so a repeated OID gets its
			// tags at each of its positions. Example: for OIDs [A, B, A] with A resolving to 7,
			// directmap[7] = [0, 2].
			Dictionary<int, List<int>> directmap = new Dictionary<int, List<int>>();
			for(int i = 0; i < objectOIDs.Length; i++) {
				int id;
				// A negative ID means the OID was not found; removing it keeps it out of the IN
				// list, and its position stays null in the result. A repeated OID that was
				// removed at its first position is skipped the same way.
				if(!objectIDs.TryGetValue(objectOIDs[i], out id) || id < 0) {
					objectIDs.Remove(objectOIDs[i]);
					continue;
				}

				List<int> directIndices;
				if(!directmap.TryGetValue(id, out directIndices)) {
					directIndices = new List<int>();
					directmap[id] = directIndices;
				}

				directIndices.Add(i);
			}

			// When no OID resolved, no query runs and every entry of the result stays null.
			if(objectIDs.Count != 0) {
				StringBuilder dataTypeRequests = new StringBuilder();
				// The IN list is built from objectIDs after the unresolved entries were removed
				// above.
				int[] preparedObjectIDs = objectIDs.GetValueArray();

				_AppendInts(dataTypeRequests, preparedObjectIDs);

				// DISTINCT returns each (object, tag) pair once. The rows come back through the
				// ref cursor bound to :1.
				objectsPropertyTagsRequest.AppendFormat(
					"OPEN :1 FOR SELECT DISTINCT TAGS.OBJECTS_ID, TAGS.TAGID FROM RELATION_DATA TAGS WHERE TAGS.OBJECTS_ID IN ( {0} );"
					, dataTypeRequests
				);

				using(OracleCommand cmd = _DatabaseConnection.CreateCommand()) {
					cmd.Parameters.Add(":1", OracleDbType.RefCursor, ParameterDirection.Output);

					// OPEN ... FOR is a PL/SQL statement, so it has to run inside an anonymous
					// block.
					objectsPropertyTagsRequest.Insert(0, "BEGIN ");
					objectsPropertyTagsRequest.Append(" END;");
					cmd.CommandText = objectsPropertyTagsRequest.ToString();
					this.PrepareCommand(cmd);
					using(OracleDataReader dataReader = cmd.ExecuteReader()) {
						// Reads every result set the block returns, not only the first.
						do {
							while(dataReader.Read()) {
								// The NUMBER columns come back as decimal and are cast to int. The
								// lookup always finds an entry because the query only returns IDs
								// from the IN list, and each of those is a directmap key.
								List<int> directIndices = directmap[(int) (dataReader.GetDecimal(0))];
								DS.TPropertyTag tag = PropertyTag.FromInt32((int) (dataReader.GetDecimal(1)));

								foreach(int idx in directIndices) {
									HashSet<DS.TPropertyTag> tags;
									if(!tagSets.TryGetValue(idx, out tags)) {
										tagSets[idx] = tags = new HashSet<DS.TPropertyTag>(PropertyTag.EqualityComparer.Instance);
									}

									tags.Add(tag);
								}
							}
						} while(dataReader.NextResult());
					}
				}
			}

			// Positions that never received a tag keep a null entry.
			DS.TPropertyTag[][] result = new DS.TPropertyTag[objectOIDs.Length][];

			foreach(var kvp in tagSets) {
				result[kvp.Key] = new DS.TPropertyTag[kvp.Value.Count];
				kvp.Value.CopyTo(result[kvp.Key]);
			}

			return result;
		}

		/// <summary>
		/// Returns null for null or empty input. For each position it places the simple tags first
		/// and the container tags after them. Example: with 2 simple and 3 container tags the entry
		/// has length 5, and the container tags fill indices 2..4.
		/// </summary>
		public UserPropertyTag[][] GetObjectAllPropertyTags(DS.OID[] objectOIDs) {
			if(objectOIDs == null || objectOIDs.Length == 0)
				return null;

			UserPropertyTag[][] simple = GetObjectSimplePropertyTags(objectOIDs);
			// Both lookups receive the same array, so their indices line up with objectOIDs.
			DS.TPropertyTag[][] container = GetObjectContainerPropertyTags(objectOIDs);

			UserPropertyTag[][] result = new UserPropertyTag[objectOIDs.Length][];
			for(int i = 0; i < objectOIDs.Length; i++) {
				// After the copy loop, idx equals the number of simple tags, which is the offset
				// where container tags start.
				int idx = 0;
				if(simple[i] != null) {
					result[i] = new UserPropertyTag[simple[i].Length + (container[i] == null ? 0 : container[i].Length)];
					for(; idx < simple[i].Length; idx++) {
						result[i][idx] = simple[i][idx];
					}
				}

				// A position with neither kind of tag stays null.
				if(container[i] != null) {
					if(result[i] == null) {
						result[i] = new UserPropertyTag[container[i].Length];
					}

					for(int j = 0; j < container[i].Length; j++) {
						// Only the Tag member of each container entry is assigned.
						result[i][j + idx].Tag = container[i][j];
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Deletes every listed object with a single DELETE. Null or empty input returns an empty
		/// array without a database call.
		/// </summary>
		public bool[] DeleteObjects(DS.OID[] objectOIDs) {
			if(objectOIDs == null || objectOIDs.Length == 0)
				return new bool[0];

			bool[] result = new bool[objectOIDs.Length];
			Dictionary<DS.OID, int> objectIDs = ResolveOIDs(objectOIDs);
			StringBuilder scriptText = new StringBuilder();

			for(int i = 0; i < objectOIDs.Length; i++) {
				if(i != 0) {
					scriptText.Append(",");
				}

				// The dictionary indexer throws if ResolveOIDs returned no entry for an input OID.
				int id = objectIDs[objectOIDs[i]];
				scriptText.Append(id);
				// A position reports true only when its resolved ID is positive.
				result[i] = id > 0;
			}

			scriptText.Insert(0, "DELETE FROM OBJECTS WHERE ID IN(");
			scriptText.Append(");");

			using(OracleCommand command = _DatabaseConnection.CreateCommand()) {
				scriptText.Insert(0, "BEGIN ");
				scriptText.Append(" END;");
				command.CommandText = scriptText.ToString();
				PrepareCommand(command);
				command.ExecuteNonQuery();
			}

			return result;
		}

		/// <summary>
		/// Removes every RELATION_DATA row in which an object is the owner (OBJECTS_ID) or the
		/// target (VALUE). It then renames the objects' OIDs so DeleteDeferredObjects can find them
		/// later. Each result is true when the OID resolved to a positive ID.
		/// </summary>
		public bool[] MarkObjectsToDeferredDelete(DS.OID[] objectOIDs) {
			bool[] result = new bool[objectOIDs.Length];
			Dictionary<DS.OID, int> objectIDs = this.ResolveOIDs(objectOIDs);
			StringBuilder scriptText = new StringBuilder();

			for(int i = 0; i < objectOIDs.Length; i++) {
				if(i != 0) {
					scriptText.Append(",");
				}

				int id = objectIDs[objectOIDs[i]];
				scriptText.Append(id);
				result[i] = id > 0;
			}

			// Both deletes run in one block with the same ID list: the first removes rows the
			// objects own, the second removes rows that point at them.
			string script = string.Format(
				@"
				BEGIN
				DELETE FROM RELATION_DATA WHERE RELATION_DATA.OBJECTS_ID IN ( {0} );
				DELETE FROM RELATION_DATA WHERE RELATION_DATA.VALUE IN ( {0} );
				END;",
				scriptText.ToString()
			);

			using(OracleCommand command = this._DatabaseConnection.CreateCommand()) {
				command.CommandText = script;
				PrepareCommand(command);
				command.ExecuteNonQuery();
			}

			// The renaming happens only after the relation rows are gone. Objects whose renamed
			// OID already exists are deleted immediately instead.
			_ChangeOIDsToDeadFoodOIDs(objectOIDs);

			return result;
		}

		/// <summary>
		/// Replaces the first eight characters of each OID's string representation with DEADF00D.
		/// Example: "12345678XYZ" becomes "DEADF00DXYZ". A representation shorter than eight
		/// characters makes Substring throw ArgumentOutOfRangeException.
		/// </summary>
		private void _ChangeOIDsToDeadFoodOIDs(params DS.OID[] objectOIDs) {
			if(objectOIDs == null || objectOIDs.Length == 0)
				return;

			DS.OID[] newObjectOIDs = (from a in objectOIDs
						  select a.ToStringRepresentation()
						).Select(
								(a) =>
								OID.FromString("DEADF00D" + a.Substring(8, a.Length - 8))
						).ToArray();

			// When the renamed OID is already taken, ChangeObjectOIDs reports AlreadyExist for
			// that position. Those objects are collected and removed with DeleteObjects.
			var result = ChangeObjectOIDs(objectOIDs, newObjectOIDs);
			if(result == null) { return; }
			List<DS.OID> objectOIDsToDelete = new List<DS.OID>();
			for(int i = 0; i < result.Length; i++) {
				if(result[i] == ObjectResult.AlreadyExist) {
					objectOIDsToDelete.Add(objectOIDs[i]);
				}
			}

			if(objectOIDsToDelete.Count != 0) {
				DeleteObjects(objectOIDsToDelete.ToArray());
			}
		}

		/// <summary>
		/// Picks up to count non-zero IDs marked by MarkObjectsToDeferredDelete (their OID starts
		/// with DEADF00D) that are missing from either side of RELATION_DATA, meaning they are not
		/// an owner or not a target; the UNION ALL is made distinct first and ROWNUM is applied
		/// afterwards.
		/// </summary>
		public bool[] DeleteDeferredObjects(int count) {
			// count is formatted straight into the ROWNUM limit. The outer scalar subquery maps
			// each chosen ID back to its OID text for the reader below.
			string query = string.Format(
				@"
			BEGIN
			OPEN :1 FOR 
			SELECT (SELECT OID FROM OBJECTS T3 WHERE T3.ID = T2.ID ) OID FROM
					(
					SELECT DISTINCT ID FROM
				(
					SELECT 
						ID
					FROM 
						OBJECTS
					WHERE
						ID != 0
					AND
						UPPER(OID) LIKE 'DEADF00D%'
					AND
						ID NOT IN (SELECT OBJECTS_ID FROM RELATION_DATA)
				UNION ALL
				SELECT 
						ID
					FROM 
						OBJECTS
					WHERE
						ID != 0
					AND
						UPPER(OID) LIKE 'DEADF00D%'
					AND
						ID NOT IN (SELECT VALUE FROM RELATION_DATA)
				) T1
					) T2 WHERE ROWNUM <= {0};
			END;
			",
				count
			);

			List<DS.OID> oids = new List<DS.OID>();

			using(OracleCommand command = this._DatabaseConnection.CreateCommand()) {
				command.Parameters.Add(":1", OracleDbType.RefCursor, ParameterDirection.Output);
				command.CommandText = query;
				PrepareCommand(command);
				using(OracleDataReader reader = command.ExecuteReader()) {
					while(reader.Read()) {
						// Column 0 holds the OID string, which is parsed back into an OID for
						// DeleteObjects.
						oids.Add(OID.FromString(reader.GetString(0)));
					}
				}
			}

			// When nothing qualifies, it returns an empty array without a delete. Otherwise the
			// result follows the cursor's row order, not any caller order.
			if(oids.Count == 0) { return new bool[0]; }

			return DeleteObjects(oids.ToArray());
		}

		/// <summary>
		/// Resolves old and new OIDs in one ResolveOIDs call. Each position gets one outcome:
		/// AlreadyExist if the new OID maps to a positive ID, ObjectNotFound if the old one is
		/// unresolved, otherwise Done with a queued UPDATE. The loop indexes newObjectOIDs with the
		/// old array's indices, so the new array needs at least as many elements.
		/// </summary>
		public ObjectResult[] ChangeObjectOIDs(DS.OID[] oldObjectOIDs, DS.OID[] newObjectOIDs) {
			ObjectResult[] results = new ObjectResult[oldObjectOIDs.Length];

			DS.OID[][] allOids = {
				oldObjectOIDs,
				newObjectOIDs
			};

			Dictionary<DS.OID, int> objectIDs = ResolveOIDs(allOids);

			StringBuilder scriptText = new StringBuilder();
			List<OracleParameter> oidParameters = new List<OracleParameter>();

			for(int i = 0; i < oldObjectOIDs.Length; i++) {
				// The target check comes first, so an occupied new OID reports AlreadyExist even
				// when the old OID is missing.
				if(objectIDs[newObjectOIDs[i]] > 0) {
					results[i] = ObjectResult.AlreadyExist;
					continue;
				}

				int currentId = objectIDs[oldObjectOIDs[i]];

				if(currentId < 0) {
					results[i] = ObjectResult.ObjectNotFound;
				} else {
					results[i] = ObjectResult.Done;
					// Each update gets its own bind parameter (newOID0, newOID1, ...). The new OID
					// text is passed as a Varchar2 value, while the numeric ID is written into the
					// SQL.
					string parameterName = "newOID" + i;
					scriptText.AppendFormat("UPDATE OBJECTS SET OID = :{0} WHERE ID = {1};", parameterName, currentId);
					scriptText.AppendLine();
					oidParameters.Add(new OracleParameter(parameterName, OracleDbType.Varchar2, newObjectOIDs[i].ToStringRepresentation(), ParameterDirection.Input));
				}
			}

			// When every position was skipped, no database round trip happens.
			if(scriptText.Length == 0) {
				return results;
			}

			using(OracleCommand command = this._DatabaseConnection.CreateCommand()) {
				scriptText.Insert(0, "BEGIN ");
				scriptText.Append(" END;");
				command.CommandText = scriptText.ToString();
				foreach(OracleParameter parameter in oidParameters) {
					command.Parameters.Add(parameter);
				}
				PrepareCommand(command);
				command.ExecuteNonQuery();

			}
			return results;
		}

		/// <summary>
		/// For each source/destination pair, queues ten INSERT ... SELECT statements, one per typed
		/// data table. Each statement copies the source's rows to the destination ID and takes new
		/// row IDs from that table's sequence. A true result means statements were queued for the
		/// pair, not that any rows existed to copy.
		/// </summary>
		public bool[] CopyObjectProperties(
				DS.OID[] sourceObjectsOIDs,
				DS.OID[] destinationObjectsOIDs,
				UserPropertyTag[] propertyTagsToExclude
		) {

			if(sourceObjectsOIDs == null || destinationObjectsOIDs == null)
				return new bool[0];

			// If only one array is empty, the lengths differ and the check below throws.
			if(sourceObjectsOIDs.Length == 0 && destinationObjectsOIDs.Length == 0)
				return new bool[0];

			if(sourceObjectsOIDs.Length != destinationObjectsOIDs.Length)
				throw new ArgumentException("sourceObjectsOIDs.Length != destinationObjectsOIDs.Length");

			DS.OID[][] allOids = {
				sourceObjectsOIDs,
				destinationObjectsOIDs
			};

			Dictionary<DS.OID, int> resolvedOIDs = ResolveOIDs(allOids);

			string excludeTags = this._TagsToString(propertyTagsToExclude);

			bool[] result = new bool[sourceObjectsOIDs.Length];

			StringBuilder script = new StringBuilder();
			for(int i = 0; i < sourceObjectsOIDs.Length; i++) {
				int sourceObjectID = resolvedOIDs[sourceObjectsOIDs[i]];
				int destinationObjectID = resolvedOIDs[destinationObjectsOIDs[i]];

				// A pair with an unresolved ID on either side gets false and adds no statements.
				if(sourceObjectID < 0 || destinationObjectID < 0) {
					result[i] = false;
					continue;
				}

				result[i] = true;

				// An empty excludeTags selects the variant without the TAGID NOT IN filter, which
				// copies every tag.
				if(string.IsNullOrEmpty(excludeTags)) {
					script.AppendFormat(
						@"
INSERT INTO BOOL_DATA(OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) (SELECT {0}, TAGID, OBJECTS_USER_ID, VALUE, SQ_BOOL_DATA.NEXTVAL FROM BOOL_DATA WHERE OBJECTS_ID = {1});
INSERT INTO STRING_DATA(OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) (SELECT {0}, TAGID, OBJECTS_USER_ID, VALUE, SQ_STRING_DATA.NEXTVAL FROM STRING_DATA WHERE OBJECTS_ID = {1});
INSERT INTO INT64_DATA(OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) (SELECT {0}, TAGID, OBJECTS_USER_ID, VALUE, SQ_INT64_DATA.NEXTVAL FROM INT64_DATA WHERE OBJECTS_ID = {1});
INSERT INTO SHORT_DATA(OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) (SELECT {0}, TAGID, OBJECTS_USER_ID, VALUE, SQ_SHORT_DATA.NEXTVAL FROM SHORT_DATA WHERE OBJECTS_ID = {1});
INSERT INTO INT_DATA(OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) (SELECT {0}, TAGID, OBJECTS_USER_ID, VALUE, SQ_INT_DATA.NEXTVAL FROM INT_DATA WHERE OBJECTS_ID = {1});
INSERT INTO FLOAT_DATA(OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) (SELECT {0}, TAGID, OBJECTS_USER_ID, VALUE, SQ_FLOAT_DATA.NEXTVAL FROM FLOAT_DATA WHERE OBJECTS_ID = {1});
INSERT INTO CURRENCY_DATA(OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) (SELECT {0}, TAGID, OBJECTS_USER_ID, VALUE, SQ_CURRENCY_DATA.NEXTVAL FROM CURRENCY_DATA WHERE OBJECTS_ID = {1});
INSERT INTO FILETIME_DATA(OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) (SELECT {0}, TAGID, OBJECTS_USER_ID, VALUE, SQ_FILETIME_DATA.NEXTVAL FROM FILETIME_DATA WHERE OBJECTS_ID = {1});
INSERT INTO DOUBLE_DATA(OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) (SELECT {0}, TAGID, OBJECTS_USER_ID, VALUE, SQ_DOUBLE_DATA.NEXTVAL FROM DOUBLE_DATA WHERE OBJECTS_ID = {1});
INSERT INTO BLOB_DATA(OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) (SELECT {0}, TAGID, OBJECTS_USER_ID, VALUE, SQ_BLOB_DATA.NEXTVAL FROM BLOB_DATA WHERE OBJECTS_ID = {1});",
						destinationObjectID,
						sourceObjectID
					);
				} else {
					// The same ten inserts, leaving out rows whose TAGID appears in excludeTags.
					script.AppendFormat(
						@"
INSERT INTO BOOL_DATA(OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) (SELECT {0}, TAGID, OBJECTS_USER_ID, VALUE, SQ_BOOL_DATA.NEXTVAL FROM BOOL_DATA WHERE OBJECTS_ID = {1} AND TAGID NOT IN ({2}));
INSERT INTO STRING_DATA(OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) (SELECT {0}, TAGID, OBJECTS_USER_ID, VALUE, SQ_STRING_DATA.NEXTVAL FROM STRING_DATA WHERE OBJECTS_ID = {1} AND TAGID NOT IN ({2}));
INSERT INTO INT64_DATA(OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) (SELECT {0}, TAGID, OBJECTS_USER_ID, VALUE, SQ_INT64_DATA.NEXTVAL FROM INT64_DATA WHERE OBJECTS_ID = {1} AND TAGID NOT IN ({2}));
INSERT INTO SHORT_DATA(OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) (SELECT {0}, TAGID, OBJECTS_USER_ID, VALUE, SQ_SHORT_DATA.NEXTVAL FROM SHORT_DATA WHERE OBJECTS_ID = {1} AND TAGID NOT IN ({2}));
INSERT INTO INT_DATA(OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) (SELECT {0}, TAGID, OBJECTS_USER_ID, VALUE, SQ_INT_DATA.NEXTVAL FROM INT_DATA WHERE OBJECTS_ID = {1} AND TAGID NOT IN ({2}));
INSERT INTO FLOAT_DATA(OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) (SELECT {0}, TAGID, OBJECTS_USER_ID, VALUE, SQ_FLOAT_DATA.NEXTVAL FROM FLOAT_DATA WHERE OBJECTS_ID = {1} AND TAGID NOT IN ({2}));
INSERT INTO CURRENCY_DATA(OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) (SELECT {0}, TAGID, OBJECTS_USER_ID, VALUE, SQ_CURRENCY_DATA.NEXTVAL FROM CURRENCY_DATA WHERE OBJECTS_ID = {1} AND TAGID NOT IN ({2}));
INSERT INTO FILETIME_DATA(OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) (SELECT {0}, TAGID, OBJECTS_USER_ID, VALUE, SQ_FILETIME_DATA.NEXTVAL FROM FILETIME_DATA WHERE OBJECTS_ID = {1} AND TAGID NOT IN ({2}));
INSERT INTO DOUBLE_DATA(OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) (SELECT {0}, TAGID, OBJECTS_USER_ID, VALUE, SQ_DOUBLE_DATA.NEXTVAL FROM DOUBLE_DATA WHERE OBJECTS_ID = {1} AND TAGID NOT IN ({2}));
INSERT INTO BLOB_DATA(OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) (SELECT {0}, TAGID, OBJECTS_USER_ID, VALUE, SQ_BLOB_DATA.NEXTVAL FROM BLOB_DATA WHERE OBJECTS_ID = {1} AND TAGID NOT IN ({2}));",
						destinationObjectID,
						sourceObjectID,
						excludeTags
					);
				}
				script.AppendLine();
			}

			// No resolved pair means no statements and no database call.
			if(script.Length == 0)
				return result;

			using(OracleCommand command = this._DatabaseConnection.CreateCommand()) {
				script.Insert(0, "BEGIN ");
				script.Append(" END;");
				command.CommandText = script.ToString();
				PrepareCommand(command);
				command.ExecuteNonQuery();
			}

			return result;
		}

		#endregion

		#region IFullDataIndexProvider Members

		/// <summary>
		/// The connection itself serves as the full data index.
		/// </summary>
		public IFullDataIndex FullDataIndex {
			get { return this; }
		}

		/// <summary>
		/// Locale changes and index population control do nothing for this provider.
		/// </summary>
		public void ChangeFullTextIndexLocale(System.Globalization.CultureInfo ci) { }
		public void StopIndexPopulation() { }
		public void StartIndexPopulation() { }

		#endregion // IFullDataIndexProvider Members

		#region IFullDataIndex Members

		/// <summary>
		/// Disposes each parameter in the command's collection. The command itself is not disposed
		/// here.
		/// </summary>
		internal static void DisposeCommandParameters(OracleCommand command) {
			for(int i = 0; i < command.Parameters.Count; ++i) {
				command.Parameters[i].Dispose();
			}
		}

		/// <summary>
		/// Index updates and removals do no work and return empty arrays.
		/// </summary>
		public ObjectModificationResult[] UpdateFullDataIndex(DS.OID[] oids, UserPropertyTag[][] tags, string[][] contentTypes) { return new ObjectModificationResult[0]; }
		public ObjectModificationResult[] RemoveFullDataIndex(DS.OID[] oids, UserPropertyTag[][] tags) { return new ObjectModificationResult[0]; }

		#endregion

		#region Collecting children/parent

		private IDataReader _PrepareReaderForCollectObjects(int[] objectOIDIDs, DS.TPropertyTag[] containerTags, bool collectParent, bool includeTags) {
			using(OracleCommand command = this._DatabaseConnection.CreateCommand()) {
				this.PrepareCommand(command);

				if(containerTags == null) {
					command.CommandText = collectParent ?
						string.Format(GetParentObjectsQueryTemplate, GetParentObjectsHeader) :
						string.Format(GetChildObjectsQueryTemplate, GetChildObjectsHeader);
				} else {
					if(includeTags) {
						command.CommandText = collectParent ?
							string.Format(GetParentObjectsByIncludeTagsQueryTemplate, GetParentObjectsHeader) :
							string.Format(GetChildObjectsByIncludeTagsQueryTemplate, GetChildObjectsHeader);
					} else {
						command.CommandText = collectParent ?
							string.Format(GetParentObjectsByExcludeTagsQueryTemplate, GetParentObjectsHeader) :
							string.Format(GetChildObjectsByExcludeTagsQueryTemplate, GetChildObjectsHeader);
					}

					// The @strTags parameter is added only for the templates that filter by
					// container tags.
					AddTagsParameter(command, "@strTags", containerTags);
				}

				command.CommandText = command.CommandText.Replace("@strOIDs", this._IntsToString(objectOIDIDs));
				this.PrepareCommand(command);
				return command.ExecuteReader();
			}
		}

		/// <summary>
		/// Builds one ref-cursor query per resolved OID and sends them in batches of at most
		/// MaxCursorsCount cursors. Each position of the result holds that object's count. Example:
		/// with MaxCursorsCount = 2 and three resolved OIDs, the first batch opens :0 and :1 and is
		/// sent, then the third OID opens :0 in a new batch.
		/// </summary>
		private int[] _InternalCollectObjectsCount(DS.OID[] objectOIDs, DS.TPropertyTag[] containerTags, bool collectParent, bool includeTags) {
			string query = string.Empty;
			// Only the header is filled here. The per-OID string.Format below fills the position i
			// and the cursor index into this text.
			if(containerTags == null) {
				query = collectParent ?
					string.Format(GetParentObjectsQueryTemplate, GetParentObjectsCountHeader) :
					string.Format(GetChildObjectsQueryTemplate, GetChildObjectsCountHeader);
			} else if(includeTags) {
				query = collectParent ?
					string.Format(GetParentObjectsByIncludeTagsQueryTemplate, GetParentObjectsCountHeader) :
					string.Format(GetChildObjectsByIncludeTagsQueryTemplate, GetChildObjectsCountHeader);
			} else {
				query = collectParent ?
					string.Format(GetParentObjectsByExcludeTagsQueryTemplate, GetParentObjectsCountHeader) :
					string.Format(GetChildObjectsByExcludeTagsQueryTemplate, GetChildObjectsCountHeader);
			}

			// The tag text is substituted for @strTags in each per-OID query. Templates without
			// that placeholder are left unchanged.
			string tagsString = _TagsToString(containerTags);
			int[] oidIDs = GetOIDIDs(objectOIDs);

			StringBuilder scriptText = new StringBuilder();

			int cursorIndex = 0;
			// Positions of unresolved OIDs, and positions whose count comes back NULL, stay 0.
			int[] result = new int[objectOIDs.Length];
			for(int i = 0; i < oidIDs.Length; i++) {
				if(oidIDs[i] < 0)
					continue;

				// Writing the input position i into the query lets each returned row say which
				// result entry it belongs to, so cursor numbers can restart at 0 in every batch.
				string currentQuery = string.Format(query, i, cursorIndex);
				currentQuery = currentQuery.Replace("@strTags", tagsString);
				currentQuery = currentQuery.Replace("@strOIDs", oidIDs[i].ToString());
				currentQuery += ";";

				scriptText.AppendFormat("OPEN :{0} FOR ", cursorIndex);
				scriptText.AppendLine(currentQuery);
				cursorIndex++;
				// Sending the batch when the limit is reached keeps the number of open cursors per
				// block at or below MaxCursorsCount.
				if(cursorIndex >= this.MaxCursorsCount) {
					_FillObjectsCount(scriptText, cursorIndex, result);
					cursorIndex = 0;
					scriptText = new StringBuilder();
				}
			}

			// Sends the remaining queries. An empty builder, which happens when nothing is left or
			// nothing resolved, is ignored by _FillObjectsCount.
			_FillObjectsCount(scriptText, cursorIndex, result);

			return result;
		}

		/// <summary>
		/// Binds :0 through :(cursorIndex - 1) as output ref cursors and reads rows of (input
		/// position, count) from every cursor into result.
		/// </summary>
		private void _FillObjectsCount(StringBuilder query, int cursorIndex, int[] result) {
			if(query.Length == 0)
				return;

			using(OracleCommand command = _DatabaseConnection.CreateCommand()) {
				query.Insert(0, "BEGIN ");
				query.Append(" END;");
				command.CommandText = query.ToString();
				for(int i = 0; i < cursorIndex; i++) {
					command.Parameters.Add(string.Format(":{0}", i), OracleDbType.RefCursor, ParameterDirection.Output);
				}

				this.PrepareCommand(command);
				using(OracleDataReader dataReader = command.ExecuteReader()) {
					do {
						while(dataReader.Read()) {
							int index = (int) dataReader.GetDecimal(0);
							// A NULL count leaves the entry at its earlier value, which is 0
							// unless already set.
							if(!dataReader.IsDBNull(1)) {
								result[index] = (int) dataReader.GetDecimal(1);
							}
						}
					} while(dataReader.NextResult());
				}
			}
		}

		#endregion
	}
}
