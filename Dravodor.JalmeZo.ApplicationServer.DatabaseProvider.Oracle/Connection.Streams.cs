/*
 * Opens, reads and writes binary property values as streams over Oracle BLOBs, and writes object
 * properties in batches. In Read mode the stream methods first try the values already returned by
 * GetObjectProperties. Only when that gives nothing usable do they run a PL/SQL function that
 * returns a cursor of BLOB rows. The single-object path hands back either a wrapping stream or a
 * copy into the BLOB. The multi-object path returns an enumerable that takes over the prepared
 * command. WriteObjectProperties splits large inputs into chunks of _WritePropertiesBulkSize and
 * concatenates the per-chunk results in input order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

using Oracle.DataAccess.Types;
using Oracle.DataAccess.Client;

using DS = Dravodor.JalmeZo.DataServices;
using OID = Dravodor.JalmeZo.ApplicationServer.Converters.OID;
using PropertyTag = Dravodor.JalmeZo.ApplicationServer.Converters.PropertyTag;
using StreamCopy = Dravodor.JalmeZo.ApplicationServer.Converters.StreamCopy;
using PropertyType = Dravodor.JalmeZo.ApplicationServer.Converters.PropertyType;
using Dravodor.JalmeZo.ApplicationServer.ObjectDataManagment;

namespace Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Oracle
{
  partial class Connection
  {
    #region Stream support

    #region UpdateBinaryStream

    /// <summary>
    /// The caller's stream is passed by ref: it can be replaced by a new stream, or the caller's
    /// stream can be the source or target of the bytes. Which happens depends on the access mode
    /// and fetchKind.
    /// </summary>
    public void UpdateBinaryStream(DS.OID objectOID,
                                   UserPropertyTag userPropertyTag,
                                   ref Stream stream,
                                   StreamFetchKind fetchKind,
                                   BinaryStreamAccessMode binaryStreamAccessMode)
    {
      // Only Create mode lets the database function add a missing property; every other mode sends
      // 0.
      bool createPropertyIfNotSet = (binaryStreamAccessMode == BinaryStreamAccessMode.Create);
      //AddExpansion optimization
      if (binaryStreamAccessMode == BinaryStreamAccessMode.Read)
      {
        var results = GetObjectProperties(new DS.OID[] { objectOID }, new UserPropertyTag[][] { new UserPropertyTag[] { userPropertyTag } });

        // Reuses the fetched value only when the returned tag matches the requested one. A null
        // row or another tag, such as an error entry, falls through to the database BLOB path
        // below.
        if (
            (results[0] != null) &&
            (PropertyTag.Equals(results[0][0].PropertyTag, userPropertyTag.Tag)))
        {
          if (stream == null)
          {
            // With no caller stream, a MemoryStream over the fetched bytes is handed back.
            // Otherwise the bytes are appended at the caller stream's current position.
            stream = new MemoryStream(results[0][0].Value.GetbinVal());
          }
          else
          {
            stream.Write(results[0][0].Value.GetbinVal(), 0, results[0][0].Value.GetbinVal().Length);
          }
          return;
        }
      }

      if (fetchKind == StreamFetchKind.DirectPreFetch)
      {
        throw new NotSupportedException(Resource.DisconnectedSelectionNotSupported);
      }

      if (UserPropertyTag.IsMultivalue(userPropertyTag))
      {
        throw new ArgumentException(Resource.MultiUserPropertiesNotSupported);
      }

      // The IDs come back in request order, so index 0 is the user OID and index 1 is the object
      // OID. The parameters below rely on that order.
      int[] oidIDs = GetOIDIDs(new DS.OID[] { userPropertyTag.UserOID, objectOID });

      using (OracleCommand command = _DatabaseConnection.CreateCommand())
      {
        command.CommandText = "BEGIN :Cursor := JalmeZo.UpdateObjectPropertyBLOB(:OID, :TagID, :UserOIDID, :CreatePropertyIfNotExist); END;";

        // Parameters are added in the same order as the placeholders in the PL/SQL block, starting
        // with the output cursor.
        command.Parameters.Add(":Cursor", OracleDbType.RefCursor, ParameterDirection.Output);
        command.Parameters.Add(":OIDID", OracleDbType.Char, oidIDs[1], ParameterDirection.Input);
        command.Parameters.Add(":TagID", OracleDbType.Int32, PropertyTag.ToInt32(userPropertyTag.Tag), ParameterDirection.Input);
        command.Parameters.Add(":UserOIDID", OracleDbType.Int32, oidIDs[0], ParameterDirection.Input);
        command.Parameters.Add(":CreatePropertyIfNotExist", OracleDbType.Int32, createPropertyIfNotSet ? 1 : 0, ParameterDirection.Input);

        PrepareCommand(command);

        using (OracleDataReader reader = command.ExecuteReader())
        {
          // An empty cursor means the property could not be found or created for this tag.
          if (!reader.Read())
          {
            throw new ArgumentException(Resource.NotSupportedProperty);
          }

          OracleBlob blobFetch = reader.GetOracleBlob(0);
          // Column 2 is zero when the database reports the BLOB as newly created. The flag is
          // passed to the wrapping stream in Direct mode.
          bool newOne = reader.GetOracleDecimal(2).IsZero;

          // Exactly one row is expected; a second row means the property exists twice.
          if (reader.Read())
          {
            throw new ApplicationException(Resource.DoubleProperty);
          }

          if (fetchKind == StreamFetchKind.Direct)
          {
            // The BLOB is deliberately left outside a using block here, because the returned
            // stream takes it over and must stay usable after the reader closes.
            stream = new StreamReadAccessControl(blobFetch, newOne);
            return;
          }
          else
          {
            using (blobFetch)
            {
              if (fetchKind == StreamFetchKind.DirectWrite)
              {
                // Copies the caller's stream into the BLOB, passing 131072 to the copy helper.
                StreamCopy.Perform(stream, blobFetch, 131072);
                // Truncates the BLOB to the written length, so that a longer previous value leaves
                // no trailing bytes. This needs a stream whose Length is available.
                blobFetch.SetLength(stream.Length);
                return;
              }
              // Any fetch kind other than Direct or DirectWrite ends here. The using block still
              // disposes the BLOB.
              throw new ArgumentOutOfRangeException("fetchKind");
            }
          }
        }
      }
    }

    #endregion

    #region UpdateBinaryStreams

    private IEnumerable<Stream> _InternalUpdateBinaryStreams(DS.OID[] objectOIDs, UserPropertyTag userPropertyTag,
                                                             bool createPropertyIfNotSet)
    {
      // The command is not disposed here; it is handed to StreamEnumerable, which takes ownership
      // of it.
      OracleCommand command = _DatabaseConnection.CreateCommand();

      command.CommandText = "BEGIN :Cursor := JalmeZo.UpdateObjectPropertiesBLOB(:OIDs, :TagID, :UserOIDID, :CreatePropertyIfNotExist); END;";

      command.Parameters.Add(":Cursor", OracleDbType.RefCursor, ParameterDirection.Output);

      var objectOIDsArray = OID.ToCharArrays(objectOIDs);

      var oidsParameter = command.Parameters.Add(":OIDs", OracleDbType.Char, objectOIDsArray, ParameterDirection.Input);

      // Sends all object OIDs in one call as a PL/SQL associative array; Size must equal the
      // element count.
      oidsParameter.CollectionType = OracleCollectionType.PLSQLAssociativeArray;
      oidsParameter.Size = objectOIDsArray.Length;

      command.Parameters.Add(":TagID", OracleDbType.Int32, PropertyTag.ToInt32(userPropertyTag.Tag), ParameterDirection.Input);
      // Unlike the single-object method, only the user OID is resolved to an ID here. The object
      // OIDs are passed as character arrays.
      command.Parameters.Add(":UserOIDID", OracleDbType.Int32, GetOIDIDs(new DS.OID[] { userPropertyTag.UserOID })[0], ParameterDirection.Input);
      command.Parameters.Add(":CreatePropertyIfNotExist", OracleDbType.Int32, createPropertyIfNotSet ? 1 : 0, ParameterDirection.Input);

      PrepareCommand(command);

      return new StreamEnumerable(command);
    }

    public IEnumerable<Stream> UpdateBinaryStreams(DS.OID[] objectOIDs,
                                                   UserPropertyTag userPropertyTag,
                                                   BinaryStreamAccessMode binaryStreamAccessMode)
    {
      switch (binaryStreamAccessMode)
      {
        // Fetch and FetchOrCreate go straight to the database with the create flag off, because
        // that flag is set only for Create.
        case BinaryStreamAccessMode.FetchOrCreate:
        case BinaryStreamAccessMode.Fetch:
          break;
        case BinaryStreamAccessMode.Read:
          //AddExpansion optimization.
          DS.ObjectProperty[][] results = GetObjectProperties(objectOIDs, new UserPropertyTag[] { userPropertyTag });
          var streams = new Dictionary<DS.OID, Stream>(OID.EqualityComparer.Instance);
          var oidsToFurtherProcessing = new List<DS.OID>(objectOIDs.Length);
          for (int index = 0; index < results.Length; index++)
          {
            // Results are indexed in parallel with objectOIDs. An error entry with this specific
            // code marks an object whose value must be read from the database BLOB. Any other
            // result is settled here.
            if (
              (results[index] != null) &&
              (results[index][0].PropertyTag.Type == PropertyType.Error) &&
              (results[index][0].Value.GetlErr() == -2147220731))
            {
              oidsToFurtherProcessing.Add(objectOIDs[index]);
            }
            else
            {
              try
              {
                // Stores a MemoryStream when the returned type matches the tag type, and null
                // otherwise, for example for a different error. Dictionary.Add throws on a
                // repeated OID, which is rethrown with a clearer message.
                streams.Add(objectOIDs[index], (
                  (results[index] != null) &&
                  (results[index][0].PropertyTag.Type == userPropertyTag.Tag.Type)) ?
                  new MemoryStream(results[index][0].Value.GetbinVal()) : null);
              }
              catch (ArgumentException)
              {
                throw new ArgumentException(Resource.NotSupportDoubleInObjectOIDs);
              }
            }
          }

          if (oidsToFurtherProcessing.Count > 0)
          {
            // Streams are paired with OIDs by position. This assumes the enumerable yields one
            // stream per requested OID, in request order, and no property is created.
            var streamsFound = _InternalUpdateBinaryStreams(oidsToFurtherProcessing.ToArray(), userPropertyTag, false).GetEnumerator();
            for (int index = 0; index < oidsToFurtherProcessing.Count; index++)
            {
              streamsFound.MoveNext();
              try
              {
                streams.Add(oidsToFurtherProcessing[index], streamsFound.Current);
              }
              catch (ArgumentException)
              {
                throw new ArgumentException(Resource.NotSupportDoubleInObjectOIDs);
              }
            }
          }

          // Every input OID now has an entry, either a stream or null, and the enumerable is built
          // from the original OID order.
          return new StreamOnObjectEnumerable(objectOIDs, streams);
        default:
          break;
      }
      // Create mode and any unlisted mode also land here, and only Create turns on property
      // creation.
      return _InternalUpdateBinaryStreams(objectOIDs, userPropertyTag, binaryStreamAccessMode == BinaryStreamAccessMode.Create);
    }

    #endregion

    #endregion

    #region WriteObjectProperties implementation

    public Dravodor.JalmeZo.ApplicationServer.ObjectDataManagment.ObjectModificationResult[] WriteObjectProperties(
      DS.OID[] objectOIDs,
      UserProperty[][] userPropertiesArray,
      bool createObjectIfNotExist)
    {
      // A null or empty OID list returns an empty result without touching the database.
      if ((objectOIDs == null) || (objectOIDs.Length == 0))
      {
        return new ObjectModificationResult[0];
      }

      // A null properties array is allowed and passed on as null. Otherwise it must have one entry
      // per OID.
      if ((userPropertiesArray != null) && (objectOIDs.Length != userPropertiesArray.Length))
      {
        throw new ArgumentException("objectOILength != userPropertiesArray.Length");
      }

      if (userPropertiesArray != null)
      {
        UserProperty.Validate(userPropertiesArray, true);
      }

      int callObjectsCount = objectOIDs.Length;
      int callObjectsBulkSize = Math.Min(_WritePropertiesBulkSize, callObjectsCount);

      // Inputs no larger than the bulk size go through in a single call without copying.
      if (callObjectsCount <= _WritePropertiesBulkSize)
      {
        return _WriteObjectProperties(objectOIDs, userPropertiesArray, createObjectIfNotExist);
      }
      DS.OID[] callObjectOIDs = new DS.OID[callObjectsBulkSize];
      UserProperty[][] callUserPropertiesArray = null;
      if (userPropertiesArray != null)
      {
        callUserPropertiesArray = new UserProperty[callObjectsBulkSize][];
      }

      List<ObjectModificationResult> results = new List<ObjectModificationResult>();

      for (int index = 0; index < callObjectsCount; )
      {
        // Shrinks the last chunk to what remains. For example, with a bulk size of 100 and 250
        // OIDs, the chunks are 100, 100 and 50.
        callObjectsBulkSize = Math.Min(callObjectsCount - index, callObjectsBulkSize);
        // The arrays are reallocated only when the chunk size changes. The callee receives the
        // whole array, so it must contain exactly this chunk.
        if (callObjectOIDs.Length != callObjectsBulkSize)
        {
          callObjectOIDs = new DS.OID[callObjectsBulkSize];
          if (userPropertiesArray != null)
          {
            callUserPropertiesArray = new UserProperty[callObjectsBulkSize][];
          }
        }

        Array.Copy(objectOIDs, index, callObjectOIDs, 0, callObjectsBulkSize);
        if (userPropertiesArray != null)
        {
          Array.Copy(userPropertiesArray, index, callUserPropertiesArray, 0, callObjectsBulkSize);
        }

        ObjectModificationResult[] returnedValues = _WriteObjectProperties(callObjectOIDs, callUserPropertiesArray, createObjectIfNotExist);
        // Results are appended in chunk order, so they line up with objectOIDs.
        results.AddRange(returnedValues);

        index += callObjectsBulkSize;
      }

      return results.ToArray();
    }
    #endregion
  }
}
