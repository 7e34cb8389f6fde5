/*
 * Each test gets a new Provider, a connection for the default user, and a TraceCapture that
 * collects the SQL and bound parameters. The tests call IConnection methods and check both the
 * empty results the calls return and the statements they send. Duplicate objects, mismatched array
 * lengths and wrong property types are expected to throw before any query runs. Dispose closes the
 * trace, then the connection, then the provider, the reverse of creation.
 */
using System;
using System.IO;
using System.Linq;

using Dravodor.JalmeZo.ApplicationServer.Converters;
using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider;
using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Oracle;
using Dravodor.JalmeZo.ApplicationServer.ObjectDataManagment;
using Xunit;

using DS = Dravodor.JalmeZo.DataServices;
using Transactions = Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Transactions;

namespace Backend.Tests
{
    /// <summary>
    /// What the provider does through the connection the host gets from Provider.CreateConnection; the
    /// ODP.NET stand-in answers no rows, so the statements sent are what is checked.
    /// </summary>
    public sealed class OracleConnectionTests : IDisposable
    {
        private static readonly DS.OID A = OID.FromString("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA");
        private static readonly DS.OID B = OID.FromString("BBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBB");
        /// <summary>
        /// Each tag puts its own number in the upper 16 bits and a PropertyType in the lower bits,
        /// so each tag selects the value table for its type.
        /// </summary>
        private static readonly DS.TPropertyTag IntTag = PropertyTag.FromInt32((0x8001 << 16) | PropertyType.Int32);
        private static readonly DS.TPropertyTag BinaryTag = PropertyTag.FromInt32((0x8002 << 16) | PropertyType.Binary);
        private static readonly DS.TPropertyTag ReferenceTag = PropertyTag.FromInt32((0x8003 << 16) | PropertyType.MVOID);

        private readonly Provider _Provider;
        private readonly IConnection _Connection;
        private readonly TraceCapture _Trace;

        public OracleConnectionTests()
        {
            // One provider and connection per test instance, since xUnit creates the class anew
            // for each test.
            _Provider = new Provider(OracleProviderTests.ConnectionString, false);
            _Connection = _Provider.CreateConnection(UserPropertyTag.DefaultUserOID);
            _Trace = new TraceCapture();
        }

        public void Dispose()
        {
            _Trace.Dispose();
            _Connection.Dispose();
            _Provider.Dispose();
        }

        /// <summary>
        /// Pairs a tag with the default user, as the user tag arguments below expect.
        /// </summary>
        private static UserPropertyTag User(DS.TPropertyTag tag)
        {
            return new UserPropertyTag { Tag = tag, UserOID = UserPropertyTag.DefaultUserOID };
        }

        [Fact]
        public void ObjectsAreLookedUpOnceAndChangedWithBoundOIDs()
        {
            // An empty list returns an empty result without querying.
            Assert.Empty(_Connection.GetObjectsExistance(new DS.OID[0]));
            // One answer per input, duplicates included, though the lookup below lists A only
            // once.
            Assert.Equal(new[] { false, false }, _Connection.GetObjectsExistance(new[] { A, A }));
            // No rows are found, so the rename reports ObjectNotFound for A.
            Assert.Equal(ObjectResult.ObjectNotFound, _Connection.ChangeObjectOIDs(new[] { A }, new[] { B })[0]);
            // One source object against no destinations is a length mismatch.
            Assert.Throws<ArgumentException>(() => _Connection.CopyObjectProperties(new[] { A }, new DS.OID[0], new UserPropertyTag[0]));
            Assert.Empty(_Connection.GetObjectSizes());
            Assert.Empty(_Connection.DeleteDeferredObjects(10));
            var text = _Trace.Text;
            Assert.DoesNotContain("FROM BLOB_DATA DATA", text);
            Assert.Contains("UPPER(OID) LIKE 'DEADF00D%'", text);
            Assert.Contains("SELECT OID FROM OBJECTS WHERE OID IN( 'AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA')", text);
            // The new OID is bound as :o1 instead of being written into the SQL.
            Assert.Contains(":o1 Char = BBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBB", text);
        }

        [Fact]
        public void WritingCreatesTheObjectAndInsertsTheValue()
        {
            var value = new DS.TPropertyValue();
            value.SetlVal(42);
            var property = new UserProperty { UserTag = User(IntTag), Value = value };
            // Without the create flag, a missing object gives NotExistentObject and no INT_DATA
            // statement is sent.
            Assert.Equal(ObjectResult.NotExistentObject, _Connection.WriteObjectProperties(new[] { A }, new[] { new[] { property } }, false)[0].ObjectResult);
            Assert.DoesNotContain("INT_DATA", _Trace.Text);
            var noReferences = new DS.TPropertyValue();
            noReferences.SetMVoidVal(null);
            _Connection.WriteObjectProperties(new[] { UserPropertyTag.DefaultUserOID }, new[] { new[] { new UserProperty { UserTag = User(ReferenceTag), Value = noReferences } } }, false);
            // With the create flag, the object row is inserted with an ID from SQ_OBJECTS, then
            // the value row.
            var result = _Connection.WriteObjectProperties(new[] { A }, new[] { new[] { property } }, true);
            Assert.Equal(PropertyResult.CreateProperty, result[0].PropertyResults[0]);
            var text = _Trace.Text;
            Assert.Contains("INSERT INTO OBJECTS (OID, ID) VALUES ('AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA', SQ_OBJECTS.NEXTVAL)", text);
            Assert.Contains("INSERT INTO INT_DATA (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE, ID) VALUES(", text);
            // The value row carries the tag number, user ID 0 and the value 42.
            Assert.Contains(string.Format(", {0}, 0, 42, SQ_INT_DATA.NEXTVAL)", IntTag.ToInt32()), text);
        }

        [Fact]
        public void PropertyCallsRejectDuplicateObjectsAndWrongTypes()
        {
            // A repeated object throws ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => _Connection.WriteObjectProperties(new[] { A, A }, new[] { new UserProperty[0], new UserProperty[0] }, true));
            // Asking for a binary length with an Int32 tag is rejected.
            Assert.Throws<ArgumentException>(() => _Connection.GetBinaryProperyLength(A, User(IntTag)));
            // One object with zero tag lists is a length mismatch.
            Assert.Throws<ArgumentException>(() => _Connection.DeleteObjectProperties(new[] { A }, new UserPropertyTag[0][]));
            // The unknown object gives null, while the root gets a result whose tag type is Error
            // because no value row exists.
            var read = _Connection.GetObjectProperties(new[] { A, UserPropertyTag.DefaultUserOID }, User(IntTag));
            Assert.Null(read[0]);
            Assert.Equal(PropertyType.Error, read[1][0].PropertyTag.Type);

            // The same object twice: an unknown one in the tag lookups and the deletion (once
            // without tags), the root with two different tag lists.
            Assert.Equal(new DS.TPropertyTag[2][], _Connection.GetObjectContainerPropertyTags(new[] { A, A }));
            Assert.Equal(new UserPropertyTag[2][], _Connection.GetObjectSimplePropertyTags(new[] { A, A }));
            Assert.Equal(ObjectResult.ObjectNotFound, _Connection.DeleteObjectProperties(new[] { A, B }, new[] { new[] { User(IntTag) }, null })[0].ObjectResult);
            var root = UserPropertyTag.DefaultUserOID;
            _Connection.GetObjectProperties(new[] { root, root }, new[] { new[] { User(IntTag) }, new[] { User(BinaryTag) } });
            // The binary tag from the root's second list is queried in BLOB_DATA for object ID 0.
            Assert.Contains(string.Format("FROM BLOB_DATA TDATA WHERE TDATA.OBJECTS_ID IN (0) AND TDATA.TAGID IN ({0})", BinaryTag.ToInt32()), _Trace.Text);
        }

        [Fact]
        public void PerUserTagsAreReadForTheConnectionsUserInBothForms()
        {
            var perUserTag = PropertyTag.FromInt32((0x8004 << 16) | unchecked((ushort)(PropertyType.MU | PropertyType.Int32)));
            var root = UserPropertyTag.DefaultUserOID;
            _Connection.GetObjectProperties(new[] { root }, User(perUserTag));
            _Connection.GetObjectProperties(new[] { root }, new[] { new[] { User(perUserTag) } });
            // Both overloads must send this same query, filtered to user ID 0; splitting on it and
            // subtracting one counts two occurrences.
            var query = string.Format("FROM INT_DATA TDATA WHERE TDATA.OBJECTS_ID IN (0) AND TDATA.TAGID IN ({0})  AND OBJECTS_USER_ID = 0 ;", perUserTag.ToInt32());
            Assert.Equal(2, _Trace.Text.Split(new[] { query }, StringSplitOptions.None).Length - 1);

            var perUserReference = PropertyTag.FromInt32((0x8005 << 16) | unchecked((ushort)(PropertyType.MU | PropertyType.OID)));
            _Connection.GetObjectProperties(new[] { root }, User(perUserReference));
            _Connection.GetObjectProperties(new[] { root }, new[] { new[] { User(perUserReference) } });
            // References are read through a subquery that turns the stored object ID back into its
            // OID.
            query = string.Format("(SELECT OID FROM OBJECTS WHERE ID = TDATA.VALUE) VALUE FROM RELATION_DATA TDATA WHERE TDATA.OBJECTS_ID IN (0) AND TDATA.TAGID IN ({0})", perUserReference.ToInt32());
            Assert.Equal(2, _Trace.Text.Split(new[] { query }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void NavigationFillsTheQueryPiecesWithTagsAndRestriction()
        {
            var restriction = new DS.TableRestriction { Condition = "O.ID > 5" };
            // No rows match, so the list is empty.
            Assert.Empty(_Connection.GetObjectsInContainers(new[] { ReferenceTag }, restriction, new DS.SortOrderSet()));
            // One object group against two tag lists is rejected.
            Assert.Throws<ArgumentException>(() => _Connection.GetChildObjectsCount(new[] { new[] { A } }, new DS.TPropertyTag[2][], restriction));
            var root = UserPropertyTag.DefaultUserOID;
            // Adds the root as a reference on itself and expects S_OK.
            var added = _Connection.AddObjectReferences(new[] { root }, new[] { new[] { ReferenceTag } }, new[] { new[] { new[] { root } } });
            Assert.Equal(PropertyResult.S_OK, added[0].PropertyResultsArray[0][0]);
            _Connection.GetObjectProperties(new[] { root }, new[] { new[] { User(ReferenceTag) } });
            // Onto the same parent and tag, and onto a tag that holds no references: the source
            // rows stay.
            _Connection.MoveObjectReferences(new[] { root }, new[] { ReferenceTag }, new[] { root }, new[] { ReferenceTag }, new[] { new[] { root } });
            // Moving onto the Int32 tag fails with E_FAILED.
            Assert.Equal(ObjectResult.E_FAILED, _Connection.MoveObjectReferences(new[] { root }, new[] { ReferenceTag }, new[] { root }, new[] { IntTag }, new[] { new[] { root } })[0].ObjectResult);
            var text = _Trace.Text;
            Assert.DoesNotContain("DELETE FROM RELATION_DATA", text);
            Assert.Contains(string.Format("INSERT INTO RELATION_DATA(OBJECTS_ID, TAGID, VALUE, ID) VALUES(0, {0}, 0, SQ_RELATION_DATA.NEXTVAL);", ReferenceTag.ToInt32()), text);
            Assert.Contains(string.Format("(SELECT OID FROM OBJECTS WHERE ID = TDATA.VALUE) VALUE FROM RELATION_DATA TDATA WHERE TDATA.OBJECTS_ID IN (0) AND TDATA.TAGID IN ({0})", ReferenceTag.ToInt32()), text);
            // The restriction is wrapped in parentheses after the tag filter and the result is
            // ordered by OID.
            Assert.Contains(string.Format("WHERE R.TAGID IN ({0}) AND (O.ID > 5) ORDER BY O.OID", ReferenceTag.ToInt32()), text);
            // The sent text contains no "@str" marker.
            Assert.DoesNotContain("@str", text);
        }

        [Fact]
        public void AccessRightsAreReadAndWrittenByObject()
        {
            // Rights for A are looked up once in a single query, even though A is given twice.
            _Connection.SetACLInfos(new[] { A, A }, new[] { new byte[] { 1 }, new byte[] { 2 } });
            // The root has no ACL row, so its entry is null.
            Assert.Equal(new byte[][] { null }, _Connection.GetACLInfos(new[] { UserPropertyTag.DefaultUserOID }));
            Assert.Contains("LEFT OUTER JOIN ACL ON ACL.ID = T1.ID WHERE T1.OID IN ('AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA')", _Trace.Text);
            Assert.Contains("SELECT ID, VALUE FROM ACL WHERE ID IN(0)", _Trace.Text);
        }

        [Fact]
        public void BinaryStreamsAskThePackageForLocatorsOfDistinctObjects()
        {
            // ToList enumerates the result so the duplicate check runs.
            Assert.Throws<ArgumentException>(() => _Connection.UpdateBinaryStreams(new[] { A, A }, User(BinaryTag), BinaryStreamAccessMode.Read).ToList());
            // Nothing comes back for objects that don't exist, even in Create mode.
            Assert.Empty(_Connection.UpdateBinaryStreams(new[] { A, B }, User(BinaryTag), BinaryStreamAccessMode.Create));
            var text = _Trace.Text;
            // Locators come from a package function returning a cursor; the OIDs are bound as one
            // array and the create flag as 1.
            Assert.Contains("BEGIN :Cursor := JalmeZo.UpdateObjectPropertiesBLOB(:OIDs, :TagID, :UserOIDID, :CreatePropertyIfNotExist); END;", text);
            Assert.Contains(":OIDs Char = [AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA, BBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBB]", text);
            Assert.Contains(":CreatePropertyIfNotExist Int32 = 1", text);
        }

        [Fact]
        public void TransactionCommitsAndEnds()
        {
            // The same connection object serves both the transaction interface and the state
            // query.
            var control = (Transactions.IControl)_Connection;
            using (var transaction = ((Transactions.IConnection)_Connection).BeginTransaction(false, Transactions.LockType.Write))
            {
                Assert.True(control.InTransaction);
                transaction.Save("point");
                // Rolling back to a savepoint keeps the transaction open; only Commit ends it.
                transaction.Rollback("point");
                Assert.True(control.InTransaction);
                transaction.Commit();
                Assert.False(control.InTransaction);
            }
            // A write lock begins the transaction at ReadCommitted isolation.
            Assert.Contains("OracleConnection.BeginTransaction ReadCommitted", _Trace.Text);
            Assert.Contains("OracleTransaction.Save point", _Trace.Text);
            Assert.Contains("OracleTransaction.Rollback point", _Trace.Text);
            Assert.Contains("OracleTransaction.Commit", _Trace.Text);
        }

        [Fact]
        public void ClearStorageRunsTheDropScripts()
        {
            // Clearing the storage sends the drop scripts for the tables and the package.
            _Connection.ClearStorage();
            var text = _Trace.Text;
            Assert.Contains("DROP TABLE OBJECTS PURGE;", text);
            Assert.Contains("DROP PACKAGE JalmeZo;", text);
        }
    }
}
