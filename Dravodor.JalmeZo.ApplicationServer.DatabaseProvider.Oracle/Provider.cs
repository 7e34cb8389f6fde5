using System;
using System.Diagnostics;

namespace Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Oracle {
	using DS = Dravodor.JalmeZo.DataServices;
	using Schema;
	using ObjectDataManagment.Searching;

	using Dravodor.JalmeZo.ThreadManagement;

	using Dravodor.JalmeZo.ApplicationServer;

	using global::Oracle.DataAccess.Client;	

	/// <summary>
	/// Front-end database provider for connect to database Oracle MS
	/// </summary>
	public class Provider : IProvider, IDisposable {
		/// <summary>
		/// Provides information about the database features.
		/// </summary>
		private readonly ProviderFeatures _Features;
		private bool _FullTextIndexEnabled;
		private readonly string _ConnectionString;

		/// <summary>
		/// Parameterized constructor for create instance Oracle provider class.
		/// </summary>
		/// <param name="connectionString">The string to create the connect to database.</param>
		/// <param name="resetAdminPassword">
		/// <b>true</b> if the administrator password must be reset; otherwise, <b>false</b> if the administrator
		/// password must be not reset.
		/// </param>
		public Provider(string connectionString, bool resetAdminPassword) {
			//Performs the initialization of the database feature.
			_Features = new ProviderFeatures {
				LazyBinaryStreamFetch = true, // support lazy data fetch from database
				AtOnceBinaryStreamFetch = true, // support fetch data at once from database
				MaxBinaryPropertySizeForGetObjectPropertiesMethod = 33554432L, // maximum size of binary data property for 'GetObjectProperties' method
				MaxBinaryPropertySizeForWriteObjectPropertiesMethod = 33554432L, // maximum size of binary data property for 'WriteObjectProperties' method
				MoveObjectReferencesDestinationTagsValidation = false, // the data bases return a error if don't equals source and destination tags in references
				MaxStringPropertySize = 450,
				FastObjectsRealtionForACL = false // non supported mechanism
			};
			// Performs the initialization of the transaction feature
			_Features.Transactions = new Transactions.ProviderFeatures() {
				Supported = true, // support transactions
				TransactionSavePoints = true, // transactions save points support
				ConcurrentWriteTransactionsExecution = true, // support concurrent write transactions
				StreamWorksInAutoTransaction = false// cursor opens to the whole time of the transaction
			};

			Trace.WriteLine(Resource.OracleDBProviderInitialisation);

			//Create connection string
			_ConnectionString = connectionString;

			//Start create new scheme or validation scheme database.
			ValidateDatabaseSchema();

			Trace.WriteLine(Resource.OracleDBProviderInitialised);
		}

		/// <summary>
		/// Gets a value that indicates whether a full-text index was enabled on a document repository table.
		/// </summary>
		internal bool FullTextIndexEnabled {
			get {
				return _FullTextIndexEnabled;
			}
		}

		/// <summary>
		/// The function validate current database schema.
		/// </summary>
		private void ValidateDatabaseSchema() {
			Trace.WriteLine(Resource.SchemaCheckingBegin);

			//The block control work with database management system Oracle.
			using (var dataManagement = new Management(this._ConnectionString)) {
				// detect database compatible mode (may be Oracle9i (9) or Oracle10g (10))
				_Features.DatabaseType = dataManagement.DatabaseType;
				// adjust SMDB schema is a required
				if (string.Compare(dataManagement.CurrentSchemaHash, dataManagement.Hash, true) != 0) {
					// The full-text index is dropped before the schema is recreated whenever the
					// stored hash differs from the expected one; the comparison ignores case.
					dataManagement.DropFulltextIndex();
					// creates a SMDB schema
					dataManagement.Create.All();
				}
				// Statistics are gathered on a pool thread with its own Management instance,
				// because the outer one is disposed when this block ends.
				if (Settings.AnalyzeTablesEnabled) {
					MonitoredThreadPoolLocalized.QueueUserWorkItem((parameters => {
						using(var analyzeManagement = new Management(this._ConnectionString)) {
							// updates statistic for use query with fastest plan
							analyzeManagement.Analyze();
						}
					}), "Oracle DB provider -> ValidateDatabaseSchema");
				}
				// enables DATA_VISUALIZATION full-text index is a required
				_FullTextIndexEnabled = dataManagement.EnableFullTextIndex(Settings.FullDataIndexEnabled);
				// sets full data indexing features
				_Features.FullDataIndex = new FullDataIndex.ProviderFeatures() {
					Supported = _FullTextIndexEnabled, // indexing and full data search are supported only if full-text search is enabled
				};
				// Full-text search settings must be assigned before access rights are converted
				// and before the validation loop runs.
				this._Features.FullDataSearchTagsCollection = new FullDataSearchTagsCollection();
				//enables business rules hierarchical access is required
				dataManagement.ConvertAccessRights();
			}

			// checks schema is correct

			// sometimes database doesn't react to connection procedure
			Exception ex = null;
			// Retries the validation call up to 2000 times with no delay between attempts; only
			// the last failure is kept and rethrown after every attempt has failed.
			for(var i = 0; i < 2000; ++i) {
				try {
					using(var oracleConnection = new OracleConnection(this._ConnectionString)) {
						oracleConnection.Open();
						// Session statements from configuration must run on this connection before
						// the validation call.
						PrepareConnection(oracleConnection);
						try {
							using(var command = oracleConnection.CreateCommand()) {
								command.CommandText = "BEGIN JalmeZo.Validate; END;";
								command.ExecuteScalar();
							}
						} finally {
							oracleConnection.Close();
						}
					}
				} catch(Exception e) {
					// The pool-reset message is traced once, on the first failure, and not on
					// every retry.
					if(ex == null) {
						Trace.WriteLine(string.Format("Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Oracle: {0}", Resource.PoolReset));
					}
					ex = e;
					continue;
				}
				// A successful attempt clears the earlier failure, so nothing is thrown after the
				// loop.
				ex = null;
				break;
			}
			if(ex != null) {
				// Rethrowing with "throw ex" resets the stack trace to this line.
				throw ex;
			}

			Trace.WriteLine(Resource.SchemaCheckingFinished);
		}

		/// <summary>
		/// Runs each statement from the "OracleSessionConfiguration" app setting on the given
		/// connection, splitting on ';'. A missing or empty setting does nothing, and empty pieces
		/// such as a trailing ';' are skipped. A ';' inside a literal would also split the
		/// statement.
		/// </summary>
		internal static void PrepareConnection(OracleConnection connection) {
			var sessionConfiguration = System.Configuration.ConfigurationManager.AppSettings["OracleSessionConfiguration"];
			if(string.IsNullOrEmpty(sessionConfiguration)) {
				return;
			}
			string[] statements = sessionConfiguration.Split(new[] { ';' });
			foreach(var statement in statements) {
				if(string.IsNullOrEmpty(statement)) {
					continue;
				}
				using(var command = new OracleCommand(statement, connection)) {
					command.ExecuteScalar();
				}
			}
		}

		#region IProvider Members

		/// <summary>
		/// The function create a new instance of interface IConnection.
		/// </summary>
		/// <param name="userOID">Object identifier user</param>
		/// <returns>Return's connection by user object identifier.</returns>
		public IConnection CreateConnection(DS.OID userOID) {
			// Each connection gets the full-text flag through this provider, so the provider must
			// have been constructed before connections are created.
			return new Connection(this, ConnectionString, userOID);
		}

		/// <summary>
		/// The connection string.
		/// </summary>
		public string ConnectionString {
			get { return _ConnectionString; }
		}
				
		/// <summary>
		/// Gets an object that provides information about the database features.
		/// </summary>
		public IProviderFeatures Features {
			get {
				return _Features;
			}
		}

		/// <summary>
		/// Sets all of connections in the provider's connections pool to be discarded when they are next released.
		/// </summary>
		public void ClearConnectionsPool() {
			// Clears the pools of all Oracle connections in the process, not just those that use
			// this connection string.
			OracleConnection.ClearAllPools();
		}

		/// <summary>
		/// Does nothing.
		/// </summary>
		public void RequestBlobFileStreamConvertation() {
		}

		/// <summary>
		/// Finishes the work of the provider.
		/// </summary>
		public void Dispose() {
			// Only suppresses finalization and writes a trace line; no database resources are
			// released here.
			GC.SuppressFinalize(this);
			Trace.WriteLine(Resource.OracleDBProviderFinished);
		}
		#endregion
	}
}
