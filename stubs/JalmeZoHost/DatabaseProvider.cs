// Stand-in for the JalmeZo application server's database provider contracts (the host calls the
// provider through these); only the members the Oracle provider implements and the host calls.
using System;
using System.Collections.Generic;
using System.IO;

using Dravodor.JalmeZo.ApplicationServer.ObjectDataManagment;
using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.RDB.Schema;
using DS = Dravodor.JalmeZo.DataServices;

namespace Dravodor.JalmeZo.ApplicationServer.DatabaseProvider
{
    public interface IProvider
    {
        IConnection CreateConnection(DS.OID userOID);
        string ConnectionString { get; }
        IProviderFeatures Features { get; }
        void ClearConnectionsPool();
        void RequestBlobFileStreamConvertation();
    }

    public interface IProviderFeatures
    {
        bool LazyBinaryStreamFetch { get; }
        bool AtOnceBinaryStreamFetch { get; }
        long MaxBinaryPropertySizeForGetObjectPropertiesMethod { get; }
        long MaxBinaryPropertySizeForWriteObjectPropertiesMethod { get; }
        bool MoveObjectReferencesDestinationTagsValidation { get; }
        int MaxStringPropertySize { get; }
        bool FastObjectsRealtionForACL { get; }
        DatabaseTypeEnum DatabaseType { get; }
        Transactions.ProviderFeatures Transactions { get; }
        FullDataIndex.ProviderFeatures FullDataIndex { get; }
        ObjectDataManagment.Searching.FullDataSearchTagsCollection FullDataSearchTagsCollection { get; }
    }

    public class ProviderFeatures : IProviderFeatures
    {
        public bool LazyBinaryStreamFetch { get; set; }
        public bool AtOnceBinaryStreamFetch { get; set; }
        public long MaxBinaryPropertySizeForGetObjectPropertiesMethod { get; set; }
        public long MaxBinaryPropertySizeForWriteObjectPropertiesMethod { get; set; }
        public bool MoveObjectReferencesDestinationTagsValidation { get; set; }
        public int MaxStringPropertySize { get; set; }
        public bool FastObjectsRealtionForACL { get; set; }
        public DatabaseTypeEnum DatabaseType { get; set; }
        public Transactions.ProviderFeatures Transactions { get; set; }
        public FullDataIndex.ProviderFeatures FullDataIndex { get; set; }
        public ObjectDataManagment.Searching.FullDataSearchTagsCollection FullDataSearchTagsCollection { get; set; }
    }

    /// <summary>
    /// A user's session with the storage: references and navigation.
    /// </summary>
    public interface IConnection : IDataAccess, IDisposable
    {
        IProvider Provider { get; }
        DS.OID UserOID { get; set; }
        event EventHandler Disposed;
        void ClearStorage();

        DS.TPropertyTag[][] GetObjectContainers(DS.OID[] objectOIDs, DS.TPropertyTag[] containerTags);
        Dictionary<DS.OID, Dictionary<DS.TPropertyTag, List<DS.OID>>> GetParentObjects(DS.OID[] objectOIDs, DS.TPropertyTag[] containerPropertyTags, bool includeTags);
        Dictionary<DS.OID, Dictionary<DS.TPropertyTag, List<DS.OID>>> GetChildObjects(DS.OID[] parentObjectOIDs, DS.TPropertyTag[] containerPropertyTags, bool includeTags);
        Dictionary<DS.OID, Dictionary<DS.TPropertyTag, Dictionary<DS.OID, object>>> GetParentObjectsSet(DS.OID[] objectOIDs, DS.TPropertyTag[] containerPropertyTags, bool includeTags);
        Dictionary<DS.OID, Dictionary<DS.TPropertyTag, Dictionary<DS.OID, object>>> GetChildObjectsSet(DS.OID[] objectOIDs, DS.TPropertyTag[] containerPropertyTags, bool includeTags);
        int[] GetChildObjectsCount(DS.OID[] objectOIDs, DS.TPropertyTag[] containerPropertyTags, bool includeTags);
        int[] GetParentObjectsCount(DS.OID[] objectOIDs, DS.TPropertyTag[] containerPropertyTags, bool includeTags);
        int[] GetChildObjectsCount(DS.OID[][] parentObjectOIDs, DS.TPropertyTag[] containerTags, DS.TableRestriction searchRestriction);
        int[] GetChildObjectsCount(DS.OID[][] parentObjectOIDs, DS.TPropertyTag[][] containerTags, DS.TableRestriction searchRestriction);
        DS.OID[] GetObjectsInContainers(DS.TPropertyTag[] containerPropertyTags, DS.TableRestriction searchRestriction, DS.SortOrderSet sort);
        int GetObjectsInContainersCount(DS.TPropertyTag[] containerPropertyTags, DS.TableRestriction searchRestriction);
        DS.OID[] GetChildObjects(DS.OID[] parentObjectOIDs, DS.TPropertyTag[] containerPropertyTags, DS.TableRestriction searchRestriction, bool oneLevelOnly);
        DS.OID[] GetChildObjects(DS.OID[] parentObjectOIDs, DS.TPropertyTag[] containerTags, DS.TableRestriction searchRestriction, DS.SortOrderSet sort);
        DS.OID[] GetParentObjects(DS.OID[] childOIDs, DS.TPropertyTag[] containerPropertyTags, DS.TableRestriction searchRestriction, bool oneLevelOnly);
        DS.OID[] GetParentObjects(DS.OID[] objectOIDs, DS.TPropertyTag[] containerTags, DS.TableRestriction searchRestriction, DS.SortOrderSet sort);
        Dictionary<DS.OID, Dictionary<DS.TPropertyTag, List<DS.OID>>> GetChildObjectsWithDeepLevel(DS.OID[] objectOIDs, DS.TPropertyTag[] containerTags, DS.TableRestriction searchRestriction, bool includeTags, int deepLevelLimit, Dictionary<DS.OID, object> processedObjects);
        Dictionary<DS.OID, Dictionary<DS.TPropertyTag, List<DS.OID>>> GetParentObjectsWithDeepLevel(DS.OID[] objectOIDs, DS.TPropertyTag[] containerTags, DS.TableRestriction searchRestriction, bool includeTags, int deepLevelLimit, Dictionary<DS.OID, object> processedObjects);
        int[] RestrictObjects(DS.OID[] oids, DS.TableRestriction restriction, DS.SortOrderSet sort);
        ObjectModificationResult2[] AddObjectReferences(DS.OID[] objectOIDs, DS.TPropertyTag[][] containerPropertyTags, DS.OID[][][] objectOIDsToAdd);
        ObjectModificationResult2[] RemoveObjectReferences(DS.OID[] objectOIDs, DS.TPropertyTag[][] containerPropertyTags, DS.OID[][][] objectOIDsToRemove);
        ObjectModificationResult2[] RemoveObjectReferences(DS.OID[] objectOIDs, DS.TPropertyTag[] containerPropertyTags, DS.OID[][] objectOIDsToRemove);
        ObjectModificationResult[] MoveObjectReferences(DS.OID[] sourceParentObjects, DS.TPropertyTag[] sourceContainerTags, DS.OID[] destinationParentObjects, DS.TPropertyTag[] destinationContainerTags, DS.OID[][] objectsToMoveArray);
    }

    /// <summary>
    /// Objects, their properties, access rights and binary streams.
    /// </summary>
    public interface IDataAccess
    {
        bool[] GetObjectsExistance(DS.OID[] oids);
        bool[] DeleteObjects(DS.OID[] objectOIDs);
        bool[] MarkObjectsToDeferredDelete(DS.OID[] objectOIDs);
        bool[] DeleteDeferredObjects(int count);
        ObjectResult[] ChangeObjectOIDs(DS.OID[] oldObjectOIDs, DS.OID[] newObjectOIDs);
        bool[] CopyObjectProperties(DS.OID[] sourceObjectsOIDs, DS.OID[] destinationObjectsOIDs, UserPropertyTag[] propertyTagsToExclude);
        long[] GetObjectSizes(params DS.OID[] objectOIDs);
        UserPropertyTag[][] GetObjectSimplePropertyTags(DS.OID[] objectOIDs);
        DS.TPropertyTag[][] GetObjectContainerPropertyTags(DS.OID[] objectOIDs);
        UserPropertyTag[][] GetObjectAllPropertyTags(DS.OID[] objectOIDs);
        DS.ObjectProperty[][] GetObjectProperties(DS.OID[] objectOIDs, params UserPropertyTag[] userPropertyTags);
        DS.ObjectProperty[][] GetObjectProperties(DS.OID[] objectOIDs, UserPropertyTag[][] userPropertyTags);
        long GetBinaryProperyLength(DS.OID objectOID, UserPropertyTag userPropertyTag);
        ObjectModificationResult[] WriteObjectProperties(DS.OID[] objectOIDs, UserProperty[][] userPropertiesArray, bool createObjectIfNotExist);
        ObjectModificationResult[] DeleteObjectUserProperties(DS.OID[] objectOIDs, UserPropertyTag[][] userPropertyTags);
        ObjectModificationResult[] DeleteObjectProperties(DS.OID[] objectOIDs, UserPropertyTag[][] userPropertyTags);
        byte[][] GetACLInfos(DS.OID[] objectOIDs);
        void SetACLInfos(DS.OID[] objectOIDs, byte[][] bytes);
        void UpdateBinaryStream(DS.OID objectOID, UserPropertyTag userPropertyTag, ref Stream stream, StreamFetchKind fetchKind, BinaryStreamAccessMode binaryStreamAccessMode);
        IEnumerable<Stream> UpdateBinaryStreams(DS.OID[] objectOIDs, UserPropertyTag userPropertyTag, BinaryStreamAccessMode binaryStreamAccessMode);
    }

    /// <summary>
    /// The host's settings for database providers.
    /// </summary>
    public static class Settings
    {
        public static bool AnalyzeTablesEnabled { get; set; }
        public static bool FullDataIndexEnabled { get; set; }
    }

    public static class PersistentIdBroker
    {
        public enum SpecialValues
        {
            Undefined = -1,
            DefaultItem = 0
        }
    }
}

namespace Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Transactions
{
    public enum LockType
    {
        Read,
        Write
    }

    public interface ITransaction : IDisposable
    {
        DatabaseProvider.IConnection Connection { get; }
        void Save(string SavePointName);
        void Rollback(string SavePointName);
        void Rollback();
        void Commit();
        void Upgrade(LockType transactionLockType);
    }

    public interface IConnection
    {
        ITransaction BeginTransaction(bool bulkOperation, LockType transactionLockType);
    }

    public interface IControl
    {
        bool InTransaction { get; }
    }

    public class ProviderFeatures
    {
        public bool Supported { get; set; }
        public bool TransactionSavePoints { get; set; }
        public bool ConcurrentWriteTransactionsExecution { get; set; }
        public bool StreamWorksInAutoTransaction { get; set; }
    }
}

namespace Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.FullDataIndex
{
    public interface IFullDataIndexProvider
    {
        IFullDataIndex FullDataIndex { get; }
    }

    public interface IFullDataIndexProvider2
    {
        void ChangeFullTextIndexLocale(System.Globalization.CultureInfo ci);
        void StopIndexPopulation();
        void StartIndexPopulation();
    }

    public interface IFullDataIndex
    {
        ObjectModificationResult[] UpdateFullDataIndex(DS.OID[] oids, UserPropertyTag[][] tags, string[][] contentTypes);
        ObjectModificationResult[] RemoveFullDataIndex(DS.OID[] oids, UserPropertyTag[][] tags);
    }

    public class ProviderFeatures
    {
        public bool Supported { get; set; }
    }
}
