/*
 * Checks the Oracle provider through what it writes to the trace and the command lines it gives
 * sqlplus, captured by TraceCapture and SqlplusRecorder. The tests cover schema setup and
 * validation on start, the full text index setting, the keys Management demands in a connection
 * string, and QueryBuilderSite's operator mapping and string escaping.
 */
using System;

using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider;
using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Oracle;
using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Oracle.Schema;
using Dravodor.JalmeZo.ApplicationServer.ObjectDataManagment;
using Xunit;

namespace Backend.Tests
{
    public class OracleProviderTests
    {
        /// <summary>
        /// The password in this string is what the first test looks for in the recorded sqlplus
        /// arguments.
        /// </summary>
        internal const string ConnectionString = "User Id=jalmezo;Password=secret;Data Source=localhost/XE";

        [Fact]
        public void ProviderStartChecksSchemaAndOpensConnection()
        {
            // The recorder is created before the provider so that PATH already points at it when
            // the provider runs sqlplus.
            using (var sqlplus = new SqlplusRecorder())
            using (var trace = new TraceCapture())
            {
                using (var provider = new Provider(ConnectionString, false))
                using (var connection = provider.CreateConnection(UserPropertyTag.DefaultUserOID))
                {
                    Assert.NotNull(connection);
                }
                // Read after the provider and connection are disposed, so the text holds
                // everything they traced until then.
                var text = trace.Text;
                Assert.Contains("JalmeZo.GetSchemaVersion", text);
                // The stored hash differs (the stand-in returns none), so the schema scripts run.
                Assert.Contains("CREATE TABLE OBJECTS", text);
                Assert.Contains("CREATE OR REPLACE PACKAGE JalmeZo", text);
                Assert.DoesNotContain("INSERT INTO OBJECTS", text);
                Assert.Contains("select count(*) from user_tables where table_name = 'DUROID'", text);
                Assert.Contains("BEGIN JalmeZo.Validate; END;", text);
                Assert.DoesNotContain("secret", sqlplus.Arguments);
            }
        }

        [Fact]
        public void FullDataIndexSettingCreatesTheFullTextIndex()
        {
            // A static setting shared across tests; the finally block turns it off again even when
            // an assert fails.
            Settings.FullDataIndexEnabled = true;
            try
            {
                using (var trace = new TraceCapture())
                using (var provider = new Provider(ConnectionString, false))
                {
                    Assert.True(provider.Features.FullDataIndex.Supported);
                    Assert.Contains("INDEXTYPE IS CTXSYS.CONTEXT", trace.Text);
                    Assert.Contains("CTX_DDL.SYNC_INDEX", trace.Text);
                }
            }
            finally
            {
                Settings.FullDataIndexEnabled = false;
            }
        }

        /// <summary>
        /// Each row leaves out one key, which the error message must name.
        /// </summary>
        [Theory]
        [InlineData("Password=p;Data Source=s", "User Id")]
        [InlineData("User Id=u;Data Source=s", "Password")]
        [InlineData("UID=u;PWD=p", "Data Source")]
        public void ManagementRejectsIncompleteConnectionString(string connectionString, string missingKey)
        {
            var error = Assert.Throws<ApplicationException>(() => new Management(connectionString));
            Assert.Contains(missingKey, error.Message);
        }

        [Fact]
        public void QueryBuilderSiteMapsRelopsAndNormalizesStrings()
        {
            var site = new QueryBuilderSite(false);
            Assert.Equal(" = ", site.PropertyRelopToString(4));
            Assert.Equal(" LIKEC ", site.PropertyRelopToString(6));
            Assert.Throws<ApplicationException>(() => site.PropertyRelopToString(7));
            // With backslash as escape character, a\b%_ becomes a\\b\%\_: the escape character
            // itself is doubled and % and _ are each prefixed by it.
            Assert.Equal(@"a\\b\%\_", site.NormalizeLIKEString(@"a\b%_", @"\"));
            Assert.Equal("it''s", site.NormalizeQuoteString("it's"));
            Assert.Equal(" ", site.NormalizeQuoteString(null));
            Assert.Equal("CONTAINS(VALUE, 'o''k')>0", site.GetFullTextWhereClause("o'k"));
        }
    }
}
