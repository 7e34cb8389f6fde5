// Stand-in for ODP.NET's Oracle.DataAccess.Types: the value types the project reads.
using System;
using System.IO;

namespace Oracle.DataAccess.Types
{
    /// <summary>
    /// A BLOB locator; here the bytes live in memory.
    /// </summary>
    public sealed class OracleBlob : MemoryStream
    {
    }

    public struct OracleDecimal
    {
        private readonly decimal _Value;

        public bool IsZero { get { return _Value == 0; } }

        public int ToInt32()
        {
            return decimal.ToInt32(_Value);
        }
    }

    public struct OracleString
    {
        private readonly string _Value;

        public string Value { get { return _Value; } }
    }
}
