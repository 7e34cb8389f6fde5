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

    public void UpdateBinaryStream(DS.OID objectOID,
                                   UserPropertyTag userPropertyTag,
                                   ref Stream stream,
                                   StreamFetchKind fetchKind,
                                   BinaryStreamAccessMode binaryStreamAccessMode)
    {
      // Only Create lets the database add a missing property; every other mode passes 0 for the
      // create flag.
      bool createPropertyIfNotSet = (binaryStreamAccessMode == BinaryStreamAccessMode.Create);
      //AddExpansion optimization
      if (binaryStreamAccessMode == BinaryStreamAccessMode.Read)
      {
        // Read first tries the property values already available in memory, so small values need
        // no BLOB locator or cursor.
        var _results = GetObjectProperties(new DS.OID[] { objectOID }, new UserPropertyTag[][] { new UserPropertyTag[] { userPropertyTag } });

        if (
            (_results[0] != null) &&
            (PropertyTag.Equals(_results[0][0].PropertyTag, userPropertyTag.Tag)))
        {
          if (stream == null)
          {
            // With no caller stream, a MemoryStream is wrapped directly around the returned bytes.
            stream = new MemoryStream(_results[0][0].Value.GetbinVal());
          }
          else
          {
            // With a caller stream, the bytes are written at that stream's current position and
            // the stream is not rewound.
            stream.Write(_results[0][0].Value.GetbinVal(), 0, _results[0][0].Value.GetbinVal().Length);
          }
          return;
        }
      }

      // DirectPreFetch is rejected before any database work is done.
      if (fetchKind == StreamFetchKind.DirectPreFetch)
      {
        throw new NotSupportedException(Resource.DisconnectedSelectionNotSupported);
      }

      if (UserPropertyTag.IsMultivalue(userPropertyTag))
      {
        throw new ArgumentException(Resource.MultiUserPropertiesNotSupported);
      }

      // The results come back in request order, so index 0 is the user's id and index 1 is the
      // object's id.
      int[] _OIDIDs = GetOIDIDs(new DS.OID[] { userPropertyTag.UserOID, objectOID });

      using (OracleCommand _OracleCommand = _DatabaseConnection.CreateCommand())
      {
        _OracleCommand.CommandText = "BEGIN :Cursor := JalmeZo.UpdateObjectPropertyBLOB(:OID, :TagID, :UserOIDID, :CreatePropertyIfNotExist); END;";

        // ODP.NET binds parameters by position unless BindByName is set, so the order of these Add
        // calls must match the placeholder order in the PL/SQL text.
        _OracleCommand.Parameters.Add(":Cursor", OracleDbType.RefCursor, ParameterDirection.Output);
        _OracleCommand.Parameters.Add(":OIDID", OracleDbType.Char, _OIDIDs[1], ParameterDirection.Input);
        _OracleCommand.Parameters.Add(":TagID", OracleDbType.Int32, PropertyTag.ToInt32(userPropertyTag.Tag), ParameterDirection.Input);
        _OracleCommand.Parameters.Add(":UserOIDID", OracleDbType.Int32, _OIDIDs[0], ParameterDirection.Input);
        _OracleCommand.Parameters.Add(":CreatePropertyIfNotExist", OracleDbType.Int32, createPropertyIfNotSet ? 1 : 0, ParameterDirection.Input);

        PrepareCommand(_OracleCommand);

        using (OracleDataReader _OracleDataReader = _OracleCommand.ExecuteReader())
        {
          // No row back means the property cannot be given a BLOB for this object.
          if (!_OracleDataReader.Read())
          {
            throw new ArgumentException(Resource.NotSupportedProperty);
          }

          OracleBlob blobFetch = _OracleDataReader.GetOracleBlob(0);
          // A zero in column 2 is passed on as the newOne flag of the returned stream.
          bool newOne = _OracleDataReader.GetOracleDecimal(2).IsZero;

          // Exactly one row is expected, and a second row is reported as a duplicated property.
          if (_OracleDataReader.Read())
          {
            throw new ApplicationException(Resource.DoubleProperty);
          }

          if (fetchKind == StreamFetchKind.Direct)
          {
            // The BLOB is deliberately not disposed here, because the returned stream owns it and
            // keeps using it after the reader closes.
            stream = new StreamReadAccessControl(blobFetch, newOne);
            return;
          }
          else
          {
            using (blobFetch)
            {
              if (fetchKind == StreamFetchKind.DirectWrite)
              {
                // This copies in 128 KiB chunks (131072 = 128 * 1024).
                StreamCopy.Perform(stream, blobFetch, 131072);
                // Truncating to the source length drops old trailing bytes. For example, writing
                // 10 bytes over a 50-byte BLOB leaves 10 bytes, not 50.
                blobFetch.SetLength(stream.Length);
                return;
              }
              // Any other fetch kind ends here, and the using block still releases the BLOB.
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
      // The command is not disposed here because StreamEnumerable takes it over and runs it when
      // enumerated.
      OracleCommand _OracleCommand = _DatabaseConnection.CreateCommand();

      _OracleCommand.CommandText = "BEGIN :Cursor := JalmeZo.UpdateObjectPropertiesBLOB(:OIDs, :TagID, :UserOIDID, :CreatePropertyIfNotExist); END;";

      _OracleCommand.Parameters.Add(":Cursor", OracleDbType.RefCursor, ParameterDirection.Output);

      var _objectOIDsArray = OID.ToCharArrays(objectOIDs);

      var _oidsParameter = _OracleCommand.Parameters.Add(":OIDs", OracleDbType.Char, _objectOIDsArray, ParameterDirection.Input);

      // Passing the ids as an associative array lets one call cover every object, and Size must
      // equal the element count.
      _oidsParameter.CollectionType = OracleCollectionType.PLSQLAssociativeArray;
      _oidsParameter.Size = _objectOIDsArray.Length;

      _OracleCommand.Parameters.Add(":TagID", OracleDbType.Int32, PropertyTag.ToInt32(userPropertyTag.Tag), ParameterDirection.Input);
      _OracleCommand.Parameters.Add(":UserOIDID", OracleDbType.Int32, GetOIDIDs(new DS.OID[] { userPropertyTag.UserOID })[0], ParameterDirection.Input);
      _OracleCommand.Parameters.Add(":CreatePropertyIfNotExist", OracleDbType.Int32, createPropertyIfNotSet ? 1 : 0, ParameterDirection.Input);

      PrepareCommand(_OracleCommand);

      return new StreamEnumerable(_OracleCommand);
    }

    public IEnumerable<Stream> UpdateBinaryStreams(DS.OID[] objectOIDs,
                                                   UserPropertyTag userPropertyTag,
                                                   BinaryStreamAccessMode binaryStreamAccessMode)
    {
      switch (binaryStreamAccessMode)
      {
        case BinaryStreamAccessMode.FetchOrCreate:
        case BinaryStreamAccessMode.Fetch:
          break;
        case BinaryStreamAccessMode.Read:
          //AddExpansion optimization.
          DS.ObjectProperty[][] _results = GetObjectProperties(objectOIDs, new UserPropertyTag[] { userPropertyTag });
          var _streams = new Dictionary<DS.OID, Stream>(OID.EqualityComparer.Instance);
          var _OIDsToFurtherProcessing = new List<DS.OID>(objectOIDs.Length);
          for (int index = 0; index < _results.Length; index++)
          {
            // An error-typed result with this specific code sends the object to the database path
            // instead of the in-memory one.
            if (
              (_results[index] != null) &&
              (_results[index][0].PropertyTag.Type == PropertyType.Error) &&
              (_results[index][0].Value.GetlErr() == -2147220731))
            {
              _OIDsToFurtherProcessing.Add(objectOIDs[index]);
            }
            else
            {
              try
              {
                // Dictionary.Add throws on a repeated OID, which turns duplicates into an argument
                // error. A result whose tag type differs maps to a null stream.
                _streams.Add(objectOIDs[index], (
                  (_results[index] != null) &&
                  (_results[index][0].PropertyTag.Type == userPropertyTag.Tag.Type)) ?
                  new MemoryStream(_results[index][0].Value.GetbinVal()) : null);
              }
              catch (ArgumentException)
              {
                throw new ArgumentException(Resource.NotSupportDoubleInObjectOIDs);
              }
            }
          }

          if (_OIDsToFurtherProcessing.Count > 0)
          {
            // This relies on the enumeration yielding one stream per id in the order the ids were
            // passed.
            var _streamsFound = _InternalUpdateBinaryStreams(_OIDsToFurtherProcessing.ToArray(), userPropertyTag, false).GetEnumerator();
            for (int index = 0; index < _OIDsToFurtherProcessing.Count; index++)
            {
              _streamsFound.MoveNext();
              try
              {
                _streams.Add(_OIDsToFurtherProcessing[index], _streamsFound.Current);
              }
              catch (ArgumentException)
              {
                throw new ArgumentException(Resource.NotSupportDoubleInObjectOIDs);
              }
            }
          }

          // The OID list and the map are passed together so each stream can be paired with its
          // requested object.
          return new StreamOnObjectEnumerable(objectOIDs, _streams);
        default:
          break;
      }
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
      // Null or empty input returns an empty result without calling the database.
      if ((objectOIDs == null) || (objectOIDs.Length == 0))
      {
        return new ObjectModificationResult[0];
      }

      // A null properties array is allowed; when it is given, it must line up one-to-one with the
      // OIDs.
      if ((userPropertiesArray != null) && (objectOIDs.Length != userPropertiesArray.Length))
      {
        throw new ArgumentException("objectOILength != userPropertiesArray.Length");
      }

      if (userPropertiesArray != null)
      {
        UserProperty.Validate(userPropertiesArray, true);
      }

      int _callObjectsCount = objectOIDs.Length;
      int _callObjectsBulkSize = Math.Min(_WritePropertiesBulkSize, _callObjectsCount);

      // When everything fits in one batch, a single call is made with the caller's own arrays.
      if (_callObjectsCount <= _WritePropertiesBulkSize)
      {
        return _WriteObjectProperties(objectOIDs, userPropertiesArray, createObjectIfNotExist);
      }
      DS.OID[] _callObjectOIDs = new DS.OID[_callObjectsBulkSize];
      UserProperty[][] _callUserPropertiesArray = null;
      if (userPropertiesArray != null)
      {
        _callUserPropertiesArray = new UserProperty[_callObjectsBulkSize][];
      }

      List<ObjectModificationResult> _results = new List<ObjectModificationResult>();

      for (int index = 0; index < _callObjectsCount; )
      {
        // Only the last batch can be shorter. For example, with a bulk size of 100 and 250
        // objects, the batches are 100, 100 and 50.
        _callObjectsBulkSize = Math.Min(_callObjectsCount - index, _callObjectsBulkSize);
        // The buffers are reused across full batches and reallocated only when the size shrinks,
        // so each call sees exactly that batch's length.
        if (_callObjectOIDs.Length != _callObjectsBulkSize)
        {
          _callObjectOIDs = new DS.OID[_callObjectsBulkSize];
          if (userPropertiesArray != null)
          {
            _callUserPropertiesArray = new UserProperty[_callObjectsBulkSize][];
          }
        }

        Array.Copy(objectOIDs, index, _callObjectOIDs, 0, _callObjectsBulkSize);
        if (userPropertiesArray != null)
        {
          Array.Copy(userPropertiesArray, index, _callUserPropertiesArray, 0, _callObjectsBulkSize);
        }

        ObjectModificationResult[] _returnedValues = _WriteObjectProperties(_callObjectOIDs, _callUserPropertiesArray, createObjectIfNotExist);
        // Results are appended in batch order, which keeps them aligned with objectOIDs.
        _results.AddRange(_returnedValues);

        index += _callObjectsBulkSize;
      }

      return _results.ToArray();
    }
    #endregion
  }
}
