// Stand-in for the JalmeZo application server's DataServices DTOs (the host that loads the Oracle
// provider owns them); only the members the provider calls.
using System;

namespace Dravodor.JalmeZo.DataServices
{
    /// <summary>
    /// Object identifier: forty hexadecimal digits.
    /// </summary>
    [Serializable]
    public struct OID : IEquatable<OID>
    {
        internal const string UnspecifiedText = "0000000000000000000000000000000000000000";

        private readonly string _Text;

        public OID(string text)
        {
            _Text = text;
        }

        internal string Text
        {
            get { return string.IsNullOrEmpty(_Text) ? UnspecifiedText : _Text; }
        }

        public bool Equals(OID other)
        {
            return string.Equals(Text, other.Text, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return obj is OID && Equals((OID)obj);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Text);
        }

        public override string ToString()
        {
            return Text;
        }

        public string ToStringRepresentation()
        {
            return Text;
        }

        public bool IsEmptyOrUnspecified()
        {
            return Text == UnspecifiedText;
        }
    }

    public static class OIDExtensions
    {
        public static string ToStringRepresentation(OID oid)
        {
            return oid.ToStringRepresentation();
        }
    }

    /// <summary>
    /// Property tag: the identifier in the high word, the type in the low word.
    /// </summary>
    [Serializable]
    public struct TPropertyTag : IEquatable<TPropertyTag>
    {
        public short Type;
        public ushort Id;

        public bool Equals(TPropertyTag other)
        {
            return Type == other.Type && Id == other.Id;
        }

        public override bool Equals(object obj)
        {
            return obj is TPropertyTag && Equals((TPropertyTag)obj);
        }

        public override int GetHashCode()
        {
            return ToInt32();
        }

        public int ToInt32()
        {
            return (Id << 16) | (ushort)Type;
        }
    }

    public static class TPropertyTagExtensions
    {
        public static int ToInt32(TPropertyTag tag)
        {
            return tag.ToInt32();
        }
    }

    /// <summary>
    /// MAPI-like property types.
    /// </summary>
    public enum PropertyTagType : short
    {
        PT_SHORT = 0x0002,
        PT_LONG = 0x0003,
        PT_FLOAT = 0x0004,
        PT_DOUBLE = 0x0005,
        PT_CURRENCY = 0x0006,
        PT_BOOLEAN = 0x000B,
        PT_LARGE_INTEGER = 0x0014,
        PT_STRING8 = 0x001E,
        PT_UNICODE = 0x001F,
        PT_FILETIME = 0x0040,
        PT_OID = 0x0F00,
        PT_BINARY = 0x0102,
        PT_MV_SHORT = 0x1002,
        PT_MV_LONG = 0x1003,
        PT_MV_FLOAT = 0x1004,
        PT_MV_DOUBLE = 0x1005,
        PT_MV_CURRENCY = 0x1006,
        PT_MV_LARGE_INTEGER = 0x1014,
        PT_MV_STRING8 = 0x101E,
        PT_MV_UNICODE = 0x101F,
        PT_MV_FILETIME = 0x1040,
        PT_MV_OID = 0x1F00,
        PT_MV_BINARY = 0x1102
    }

    /// <summary>
    /// A property value: one typed value, or an error code.
    /// </summary>
    [Serializable]
    public struct TPropertyValue
    {
        private object _Value;

        public int GetlErr() { return _Value is int ? (int)_Value : 0; }
        public void SetlErr(int value) { _Value = value; }
        public byte[] GetbinVal() { return (byte[])_Value; }
        public void SetbinVal(byte[] value) { _Value = value; }
        public bool GetbVal() { return (bool)_Value; }
        public void SetbVal(bool value) { _Value = value; }
        public long GetcurVal() { return (long)_Value; }
        public void SetcurVal(long value) { _Value = value; }
        public double GetdblVal() { return (double)_Value; }
        public void SetdblVal(double value) { _Value = value; }
        public long GettVal() { return (long)_Value; }
        public void SettVal(long value) { _Value = value; }
        public float GetfVal() { return (float)_Value; }
        public void SetfVal(float value) { _Value = value; }
        public long GetliVal() { return (long)_Value; }
        public void SetliVal(long value) { _Value = value; }
        public int GetlVal() { return (int)_Value; }
        public void SetlVal(int value) { _Value = value; }
        public OID GetoidVal() { return (OID)_Value; }
        public void SetoidVal(OID value) { _Value = value; }
        public short GetiVal() { return (short)_Value; }
        public void SetiVal(short value) { _Value = value; }
        public string GetstrVal() { return (string)_Value; }
        public void SetstrVal(string value) { _Value = value; }
        public string GetwstrVal() { return (string)_Value; }
        public void SetwstrVal(string value) { _Value = value; }

        public byte[][] GetMVbinVal() { return (byte[][])_Value; }
        public void SetMVbinVal(byte[][] value) { _Value = value; }
        public long[] GetMVcurVal() { return (long[])_Value; }
        public void SetMVcurVal(long[] value) { _Value = value; }
        public double[] GetMVdblVal() { return (double[])_Value; }
        public void SetMVdblVal(double[] value) { _Value = value; }
        public long[] GetMVtVal() { return (long[])_Value; }
        public void SetMVtVal(long[] value) { _Value = value; }
        public float[] GetMVfVal() { return (float[])_Value; }
        public void SetMVfVal(float[] value) { _Value = value; }
        public long[] GetMVliVal() { return (long[])_Value; }
        public void SetMVliVal(long[] value) { _Value = value; }
        public int[] GetMVlVal() { return (int[])_Value; }
        public void SetMVlVal(int[] value) { _Value = value; }
        public OID[] GetMVoidVal() { return (OID[])_Value; }
        public void SetMVoidVal(OID[] value) { _Value = value; }
        public short[] GetMViVal() { return (short[])_Value; }
        public void SetMViVal(short[] value) { _Value = value; }
        public string[] GetMVstrVal() { return (string[])_Value; }
        public void SetMVstrVal(string[] value) { _Value = value; }
        public string[] GetMVwstrVal() { return (string[])_Value; }
        public void SetMVwstrVal(string[] value) { _Value = value; }
    }

    [Serializable]
    public struct ObjectProperty
    {
        public TPropertyTag PropertyTag;
        public TPropertyValue Value;
    }

    /// <summary>
    /// A search restriction in the host's restriction language: here a plain SQL condition on the
    /// object's ID, or none.
    /// </summary>
    [Serializable]
    public class TableRestriction
    {
        public string Condition;
    }

    /// <summary>
    /// A sort order; the provider's queries keep their own.
    /// </summary>
    [Serializable]
    public struct SortOrderSet
    {
    }
}
