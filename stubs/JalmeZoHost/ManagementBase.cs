// Stand-in for the JalmeZo application server's RDB.Schema.ManagementBase: loads a provider's
// embedded scripts, runs an operation's scripts in a fixed order and hashes the script set.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.RDB.Schema
{
    public enum DatabaseTypeEnum
    {
        Small,
        Large
    }

    public abstract class ManagementBase
    {
        /// <summary>
        /// The provider's name: its scripts are embedded as "{prefix}.{operation}.{file}".
        /// </summary>
        protected static string _ScriptFileNamePrefix;

        /// <summary>
        /// The assembly that holds the provider's scripts.
        /// </summary>
        protected static Assembly _ResourceAssembly;

        /// <summary>
        /// The scripts an operation's All() runs, in this order.
        /// </summary>
        private static readonly string[] _AllScripts = { "Tables.sql", "Package.sql" };

        /// <summary>
        /// The script set does not change while the process runs, so its hash is computed once.
        /// </summary>
        private static string _Hash;

        /// <summary>
        /// The text of the provider's script of that name, or an empty string when there is none.
        /// </summary>
        public static string LoadResource(string name)
        {
            if (_ResourceAssembly == null)
                return string.Empty;
            using (var stream = _ResourceAssembly.GetManifestResourceStream(_ScriptFileNamePrefix + "." + name))
            {
                if (stream == null)
                    return string.Empty;
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Identifies the provider's script set: the SHA-1 of all its scripts, in hexadecimal.
        /// </summary>
        public string Hash
        {
            get
            {
                if (_Hash != null)
                    return _Hash;
                var prefix = _ScriptFileNamePrefix + ".";
                var names = _ResourceAssembly.GetManifestResourceNames().Where(n => n.StartsWith(prefix, StringComparison.Ordinal)).OrderBy(n => n, StringComparer.Ordinal);
                var text = new StringBuilder();
                foreach (var name in names)
                    text.Append(name).Append('\n').Append(LoadResource(name.Substring(prefix.Length)));
                using (var sha = SHA1.Create())
                {
                    return _Hash = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString())).Select(b => b.ToString("X2")));
                }
            }
        }

        public abstract DatabaseTypeEnum DatabaseType { get; }

        /// <summary>
        /// The hash stored in the database when its schema was created, or null.
        /// </summary>
        public abstract string CurrentSchemaHash { get; }

        public abstract class OperationsBase
        {
            public abstract void Execute(string file);

            /// <summary>
            /// Runs every script of the operation, in a fixed order.
            /// </summary>
            public void All()
            {
                foreach (var file in _AllScripts)
                    Execute(file);
            }
        }
    }
}
