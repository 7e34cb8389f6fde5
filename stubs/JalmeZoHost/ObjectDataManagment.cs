// Stand-in for the JalmeZo application server's ObjectDataManagment types; only the members the
// Oracle provider calls.
using System;

using DS = Dravodor.JalmeZo.DataServices;

namespace Dravodor.JalmeZo.ApplicationServer.ObjectDataManagment
{
    /// <summary>
    /// A property tag and the user whose value it names.
    /// </summary>
    [Serializable]
    public struct UserPropertyTag : IEquatable<UserPropertyTag>
    {
        /// <summary>
        /// The default user: the root object (ID 0).
        /// </summary>
        public static readonly DS.OID DefaultUserOID = new DS.OID("FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF");

        public DS.TPropertyTag Tag;
        public DS.OID UserOID;

        public static bool IsMultivalue(UserPropertyTag tag)
        {
            return (tag.Tag.Type & Converters.PropertyType.MV) != 0;
        }

        public bool Equals(UserPropertyTag other)
        {
            return Tag.Equals(other.Tag) && UserOID.Equals(other.UserOID);
        }

        public override bool Equals(object obj)
        {
            return obj is UserPropertyTag && Equals((UserPropertyTag)obj);
        }

        public override int GetHashCode()
        {
            return Tag.GetHashCode() ^ UserOID.GetHashCode();
        }
    }

    [Serializable]
    public struct UserProperty
    {
        public UserPropertyTag UserTag;
        public DS.TPropertyValue Value;

        /// <summary>
        /// Throws when the array is missing; its only caller allows missing per-object arrays.
        /// </summary>
        public static void Validate(UserProperty[][] properties, bool allowNullArrays)
        {
            if (properties == null)
                throw new ArgumentNullException("properties");
        }
    }

    public enum ObjectResult
    {
        S_OK = 0,
        Done = S_OK,
        ObjectSuccess = S_OK,
        ObjectExists,
        ObjectCreated,
        AlreadyExist,
        ObjectNotFound,
        NotExistentObject,
        E_FAILED
    }

    public enum PropertyResult
    {
        S_OK = 0,
        ValueSuccess = S_OK,
        ModifyProperty,
        CreateProperty,
        ValueRemoveEverywhere,
        Skipped,
        E_NOT_FOUND,
        E_DUPLICATE,
        E_INVALID_TYPE,
        E_FAILED
    }

    [Serializable]
    public struct ObjectModificationResult
    {
        public ObjectResult ObjectResult;
        public PropertyResult[] PropertyResults;
    }

    [Serializable]
    public struct ObjectModificationResult2
    {
        public ObjectResult ObjectResult;
        public PropertyResult[][] PropertyResultsArray;
    }

    public enum StreamFetchKind
    {
        Direct,
        DirectWrite,
        DirectPreFetch
    }

    public enum BinaryStreamAccessMode
    {
        Read,
        Fetch,
        FetchOrCreate,
        Create
    }
}

namespace Dravodor.JalmeZo.ApplicationServer.ObjectDataManagment.Searching
{
    /// <summary>
    /// The tags that take part in full-data search.
    /// </summary>
    public class FullDataSearchTagsCollection : System.Collections.Generic.List<DS.TPropertyTag>
    {
    }
}
