// Stand-in for the JalmeZo application server's RDB.QueryBuilder: TableQuery composes a provider's
// own SQL pieces (IQueryBuilderSite). The host's restriction language is kept plain: a restriction
// is an SQL condition on the candidate object (alias O); the pieces keep their own order.
using System.Collections.Generic;

using DS = Dravodor.JalmeZo.DataServices;

namespace Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.RDB.QueryBuilder
{
    public interface IQueryBuilderSite
    {
        string RestrictObjects { get; }
        string GetParentObjects { get; }
        string GetParentObjectsSet { get; }
        string GetParentObjectsSetExcludeTags { get; }
        string GetChildObjectsSetExcludeTags { get; }
        string GetChildObjectsSet { get; }
        string GetChildObjects { get; }
        string GetObjectsInContainers { get; }
        string GetObjectsNoContainers { get; }
    }

    /// <summary>
    /// Builds a query from the site's pieces. In a piece, @strRestriction becomes the restriction
    /// (or 1 = 1) and @strUserID the current user's ID; @strOIDs and @strTags are left for the
    /// caller.
    /// </summary>
    public class TableQuery
    {
        private readonly DS.TableRestriction _Restriction;
        private readonly string _UserOID;
        private readonly IQueryBuilderSite _Site;
        private readonly Dictionary<string, long> _UserOIDToUserID = new Dictionary<string, long>();

        public TableQuery(DS.TableRestriction restriction, DS.SortOrderSet sort, DS.OID userOID, IQueryBuilderSite site)
        {
            _Restriction = restriction;
            _UserOID = userOID.ToStringRepresentation();
            _Site = site;
            _UserOIDToUserID[_UserOID] = -1;
        }

        /// <summary>
        /// The user OIDs the query names; the caller fills in their database IDs.
        /// </summary>
        public Dictionary<string, long> UserOIDToUserID
        {
            get { return _UserOIDToUserID; }
        }

        private string _Compose(string piece)
        {
            var restriction = _Restriction == null || string.IsNullOrEmpty(_Restriction.Condition) ? "1 = 1" : _Restriction.Condition;
            return piece
                .Replace("@strRestriction", restriction)
                .Replace("@strUserID", _UserOIDToUserID[_UserOID].ToString());
        }

        private string _Count(string query)
        {
            return "SELECT COUNT(*) FROM (" + query + ")";
        }

        public string GetObjectsInContainers() { return _Compose(_Site.GetObjectsInContainers); }
        public string GetObjectsNoContainers() { return _Compose(_Site.GetObjectsNoContainers); }
        public string GetObjectsInContainersCount() { return _Count(GetObjectsInContainers()); }
        public string GetObjectsNoContainersCount() { return _Count(GetObjectsNoContainers()); }
        public string QueryChildObjects() { return _Compose(_Site.GetChildObjects); }
        public string QueryParentObjects() { return _Compose(_Site.GetParentObjects); }
        public string QueryChildObjectsCount() { return _Count(QueryChildObjects()); }
        public string QueryChildObjectsSet() { return _Compose(_Site.GetChildObjectsSet); }
        public string QueryParentObjectsSet() { return _Compose(_Site.GetParentObjectsSet); }
        public string QueryChildObjectsSetExcludeTags() { return _Compose(_Site.GetChildObjectsSetExcludeTags); }
        public string QueryParentObjectsSetExcludeTags() { return _Compose(_Site.GetParentObjectsSetExcludeTags); }
        public string QueryRestrictObjects() { return _Compose(_Site.RestrictObjects); }
    }
}
