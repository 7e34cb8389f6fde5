/*
 * Checks SQLTemplates.Process, which removes each BEGIN/END TEMPLATE block from a script and
 * replaces each INSTANTIATE line with the block's body, its parameters replaced by the given
 * arguments. Nesting and unterminated blocks must raise ApplicationException.
 */
using System;

using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Oracle.Schema;
using Xunit;

namespace Backend.Tests
{
    public class SQLTemplatesTests
    {
        /// <summary>
        /// Scripts are joined with \n, but the expected output ends each line with
        /// Environment.NewLine.
        /// </summary>
        private static readonly string NL = Environment.NewLine;

        [Fact]
        public void DefinedTemplateIsInstantiatedWithArguments()
        {
            var script = string.Join("\n",
                "-- BEGIN TEMPLATE Seq(TableName)",
                "CREATE SEQUENCE SQ_TableName;",
                "-- END TEMPLATE",
                "-- INSTANTIATE TEMPLATE Seq(INT_DATA)",
                "-- INSTANTIATE TEMPLATE Seq(BOOL_DATA)",
                "SELECT 1 FROM DUAL;");
            // Seq(INT_DATA) replaces TableName in SQ_TableName, giving SQ_INT_DATA; each instance
            // is followed by an empty line.
            Assert.Equal("CREATE SEQUENCE SQ_INT_DATA;" + NL + NL + "CREATE SEQUENCE SQ_BOOL_DATA;" + NL + NL + "SELECT 1 FROM DUAL;" + NL, SQLTemplates.Process(script));
        }

        [Fact]
        public void ParameterValuesAreNotSubstitutedAgain()
        {
            var script = string.Join("\n",
                "-- BEGIN TEMPLATE Pair(a, b)",
                "SELECT a, b FROM DUAL;",
                "-- END TEMPLATE",
                "-- INSTANTIATE TEMPLATE Pair(b, 1)");
            // a becomes b and b becomes 1 in one pass, so the result is b, 1 and not 1, 1.
            Assert.Equal("SELECT b, 1 FROM DUAL;" + NL + NL, SQLTemplates.Process(script));
        }

        [Fact]
        public void TemplateCannotBeInstantiatedInsideItsOwnDefinition()
        {
            var script = string.Join("\n",
                "-- BEGIN TEMPLATE T(a)",
                "-- INSTANTIATE TEMPLATE T(b)",
                "-- END TEMPLATE");
            var error = Assert.Throws<ApplicationException>(() => SQLTemplates.Process(script));
            Assert.Contains("2", error.Message);
            Assert.NotNull(error.InnerException);
        }

        [Fact]
        public void UnterminatedTemplateIsAnError()
        {
            Assert.Throws<ApplicationException>(() => SQLTemplates.Process("-- BEGIN TEMPLATE T(a)\nx"));
        }
    }
}
