/*
 * Supplies Oracle-specific SQL text and fragments to a query builder through the IQueryBuilderSite
 * interface. A static constructor loads the shared query scripts from resources once per process
 * and flattens each one with _NormalizeString. Instances hold only the full-text flag and an
 * optional per-instance override of the stored-procedure end clause. The other members return
 * fixed Oracle fragments, map relational operator codes to SQL, and escape values for quoted
 * literals and LIKE patterns.
 */
using System;
using System.Text;

namespace Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Oracle {

	using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.RDB.Schema;
	using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.RDB.QueryBuilder;

	/// <summary>
	/// Represents class for execute query builder operations.
	/// </summary>
	internal class QueryBuilderSite : IQueryBuilderSite {
		private static readonly string _GetParentObjects;

		private static readonly string _GetChildCountFunction;

		private static readonly string _GetChildCountByContainerFunction;

		private static readonly string _GetChildObjects;

		private static readonly string _GetObjectsInContainers;

		private static readonly string _GetObjectsNoContainers;

		private static readonly string _StoredProcedureEndClause;

		private static readonly string _RestrictObjects;

		private static readonly string _GetParentObjectsSet;

		private static readonly string _GetParentObjectsSetExcludeTags;

		private static readonly string _GetChildObjectsSetExcludeTags;

		private static readonly string _GetChildObjectsSet;

		private static readonly string _QueryObjectsWithDeepLevel;

		private bool _FullTextIndexEnabled;

		static QueryBuilderSite() {
			try {
				_GetParentObjects = _NormalizeString(ManagementBase.LoadResource("QueryBuilder.GetParentObjects.sql"));
				_GetChildObjects = _NormalizeString(ManagementBase.LoadResource("QueryBuilder.GetChildObjects.sql"));
				_GetChildCountFunction = _NormalizeString(ManagementBase.LoadResource("QueryBuilder.GetChildObjectsCount.sql"));
				_GetChildCountByContainerFunction = _NormalizeString(ManagementBase.LoadResource("QueryBuilder.GetChildObjectsCountByContainers.sql"));
				_GetObjectsInContainers = _NormalizeString(ManagementBase.LoadResource("QueryBuilder.GetObjectsInContainers.sql"));
				_GetObjectsNoContainers = _NormalizeString(ManagementBase.LoadResource("QueryBuilder.GetObjectsNoContainers.sql"));
				_StoredProcedureEndClause = _NormalizeString(ManagementBase.LoadResource("QueryBuilder.StoredProcedureEndClause.sql"));
				_RestrictObjects = _NormalizeString(ManagementBase.LoadResource("QueryBuilder.RestrictObjects.sql"));
				_GetParentObjectsSet = _NormalizeString(ManagementBase.LoadResource("QueryBuilder.GetParentObjectsSet.sql"));
				_GetParentObjectsSetExcludeTags = _NormalizeString(ManagementBase.LoadResource("QueryBuilder.GetParentObjectsSetExcludeTags.sql"));
				_GetChildObjectsSet = _NormalizeString(ManagementBase.LoadResource("QueryBuilder.GetChildObjectsSet.sql"));
				_GetChildObjectsSetExcludeTags = _NormalizeString(ManagementBase.LoadResource("QueryBuilder.GetChildObjectsSetExcludeTags.sql"));
				_QueryObjectsWithDeepLevel = _NormalizeString(ManagementBase.LoadResource("CustomQueries.QueryObjectsWithDeepLevel.sql"));
			} catch (Exception ex) {
				// Any failure to load a script is wrapped here; because this is a type
				// initializer, every later use of the class then throws
				// TypeInitializationException instead of retrying the load.
				throw new InvalidProgramException(Resource.ErrorInTableQuery, ex);
			}
		}

		/// <summary>
		/// Constructor class QueryBuilderSite.
		/// </summary>
		public QueryBuilderSite(bool fullTextIndexEnabled) {
			_FullTextIndexEnabled = fullTextIndexEnabled;
		}

		/// <summary>
		/// Tabs and line breaks become spaces so a multi-line script turns into one line.
		/// Environment.NewLine is replaced before a lone "\n", so "SELECT\r\n\tA" becomes "SELECT
		/// A" with no stray "\r".
		/// </summary>
		public static string _NormalizeString(string s) {
			var sb = new StringBuilder(s);
			return sb
				.Replace("\t", " ")
				.Replace(System.Environment.NewLine, " ")
				.Replace("\n", " ")
				.ToString();
		}

		public static string QueryObjectsWithDeepLevel {
			get {
				return _QueryObjectsWithDeepLevel;
			}
		}

		public static string ReferencedObjectsCountByContainerFunction {
			get {
				return _GetChildCountByContainerFunction;
			}
		}

		public static string ReferencedObjectsCountFunction {
			get {
				return _GetChildCountFunction;
			}
		}

		#region IQueryBuilderSite Members

		/// <summary>
		/// Gets a value that indicates whether a full-text index was enabled on a document repository table.
		/// </summary>
		public bool FullTextIndexEnabled {
			get {
				return _FullTextIndexEnabled;
			}
		}

		public string RestrictObjects {
			get { return _RestrictObjects; }
		}

		public string GetParentObjects {
			get { return _GetParentObjects; }
		}
		public string GetParentObjectsSet {
			get { return _GetParentObjectsSet; }
		}

		public string GetParentObjectsSetExcludeTags {
			get { return _GetParentObjectsSetExcludeTags; }
		}

		public string GetChildObjectsSetExcludeTags {
			get { return _GetChildObjectsSetExcludeTags; }
		}

		public string GetChildObjectsSet {
			get {
				return _GetChildObjectsSet;
			}
		}


		public string GetChildObjects {
			get { return _GetChildObjects; }
		}

		public string GetObjectsInContainers {
			get { return _GetObjectsInContainers; }
		}

		public string GetObjectsNoContainers {
			get { return _GetObjectsNoContainers; }
		}

		/// <summary>
		/// Reading this property always throws NotSupportedException, whatever the instance state.
		/// </summary>
		public string GetObjectsNoContainersForCategory {
			get { throw new NotSupportedException(); }
		}

		private string _StoredProcedureEndClauseEx;
		/// <summary>
		/// A non-empty value that has been set overrides the loaded script for this instance only;
		/// setting null or an empty string falls back to the shared static text.
		/// </summary>
		public string StoredProcedureEndClause {
			get {
				if(!string.IsNullOrEmpty(_StoredProcedureEndClauseEx)) {
					return _StoredProcedureEndClauseEx;
				}
				return _StoredProcedureEndClause;
			}
			set {
				_StoredProcedureEndClauseEx = value;
			}
		}

		public string BitMaskRestrictionClause {
			// The numbered placeholders are left for a later string.Format call: {3} is the mask
			// ANDed with VALUE, and {4} is the operator compared against 0.
			get { return "BITAND(VALUE, {3}) {4} 0"; }
		}

		public string ValueSizeRestrictionClause {
			// As with the bit mask clause, {2} is filled with the comparison operator and {3} with
			// the length being compared.
			get { return "LENGTH(VALUE) {2} {3}"; }
		}

		public bool OracleJoinSintaxIsSupported {
			get { return true; }
		}

		/// <summary>
		/// Gets a value that indicates whether value must be included in the select clause for ORDER BY support.
		/// </summary>
		public bool NeedValueInSelectClauseForORDERBY {
			get { return true; }
		}
		/// <summary>
		/// Each operator is padded with spaces so it can be placed directly between operands. For
		/// example, relop 2 gives " &gt; " and 6 gives Oracle's LIKEC; any code outside 0–6 throws
		/// ApplicationException with the code in its message.
		/// </summary>
		public string PropertyRelopToString(int relop) {
			switch (relop) {
				case 4: return " = ";
				case 3: return " >= ";
				case 2: return " > ";
				case 1: return " <= ";
				case 0: return " < ";
				case 5: return " <> ";
				case 6: return " LIKEC ";
				default:  throw new ApplicationException(string.Format(Resource.UnknownRestrictionRelop, relop));
			}
		}

		/// <summary>
		/// The escape character is doubled first, so the escapes added later for % and _ are not
		/// doubled again. With escape "\", the input 50%_a\ becomes 50\%\_a\\.
		/// </summary>
		public string NormalizeLIKEString(string s, string escape) {
			StringBuilder sb = new StringBuilder(s);
			return sb
				.Replace(escape, string.Format("{0}{0}", escape))
				.Replace("%", string.Format("{0}%", escape))
				.Replace("_", string.Format("{0}_", escape))
				.ToString();
		}

		public string NormalizeQuoteString(string s) {
			// Null or empty input returns a single space rather than an empty string. Otherwise
			// single quotes are doubled, so O'Hara becomes O''Hara.
			if (string.IsNullOrEmpty(s)) return " ";
			StringBuilder sb = new StringBuilder(s);
			return sb
				.Replace("'", "''")
				.ToString();
		}

		public string GetFullTextWhereClause(string searchString) {
			// The search text is quoted through NormalizeQuoteString, so an empty search produces
			// CONTAINS(VALUE, ' ')>0.
			return string.Format("CONTAINS(VALUE, '{0}')>0", NormalizeQuoteString(searchString));
		}

		public string GetNativeBinaryWhereClause(string searchString) {
			// The search text is used as hex digits for hextoraw, and null becomes an empty
			// string. dbms_lob.instr returns 0 when the byte sequence is absent, so only matches
			// pass the filter.
			return string.Format("dbms_lob.instr(VALUE, hextoraw('{0}')) > 0", (searchString ?? string.Empty).Replace("'", "''"));
		}

		public string OrderByAdditionalClauseStatement {
			get { return " NULLS FIRST"; }
		}

		internal static string NormalizeQuoteStringStatic(string value) {
			var sb = new StringBuilder(value);
			// Unlike NormalizeQuoteString, this version also turns NUL characters into spaces and
			// has no special case for empty input.
			return sb.Replace("'", "''").Replace("\0", " ").ToString();
		}

		internal static string CheckSTRING_DATAValueLength(string s) {
			// Caps the value at 1530 characters, so a 2000-character string keeps only its first
			// 1530.
			return s.Length <= 1530 ? s : s.Substring(0, 1530);
		}

		public string BlobTableName {
			get { return "BLOB_DATA"; }
		}
		#endregion
	}
}
