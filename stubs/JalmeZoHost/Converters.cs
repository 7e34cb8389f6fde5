// Stand-in for the JalmeZo application server's Converters (the host's helpers for OIDs, tags and
// streams); only the members the Oracle provider calls.
using System;
using System.Collections.Generic;
using System.IO;

using DS = Dravodor.JalmeZo.DataServices;

namespace Dravodor.JalmeZo.ApplicationServer.Converters
{
    public static class OID
    {
        public static readonly DS.OID Unspecified = new DS.OID(null);

        public static class EqualityComparer
        {
            public static readonly IEqualityComparer<DS.OID> Instance = EqualityComparer<DS.OID>.Default;
        }

        public static bool Equals(DS.OID x, DS.OID y)
        {
            return x.Equals(y);
        }

        public static string ToString(DS.OID oid)
        {
            return oid.ToStringRepresentation();
        }

        public static string[] ToStrings(DS.OID[] oids)
        {
            return Array.ConvertAll(oids, ToString);
        }

        public static DS.OID FromString(string text)
        {
            return new DS.OID(text.Trim().ToUpperInvariant());
        }

        public static char[][] ToCharArrays(DS.OID[] oids)
        {
            return Array.ConvertAll(oids, oid => oid.ToStringRepresentation().ToCharArray());
        }
    }

    public static class PropertyTag
    {
        public static class EqualityComparer
        {
            public static readonly IEqualityComparer<DS.TPropertyTag> Instance = EqualityComparer<DS.TPropertyTag>.Default;
        }

        public static bool Equals(DS.TPropertyTag x, DS.TPropertyTag y)
        {
            return x.Equals(y);
        }

        public static int ToInt32(DS.TPropertyTag tag)
        {
            return tag.ToInt32();
        }

        public static int[] ToInt32s(DS.TPropertyTag[] tags)
        {
            return Array.ConvertAll(tags, ToInt32);
        }

        public static DS.TPropertyTag FromInt32(int value)
        {
            return new DS.TPropertyTag { Type = unchecked((short)(value & 0xFFFF)), Id = unchecked((ushort)(value >> 16)) };
        }

        public static bool IsMUFlagSet(short type)
        {
            return (type & PropertyType.MU) != 0;
        }

        /// <summary>
        /// The type without the multi-user and multi-value flags.
        /// </summary>
        public static short TypeRemoveFlags(short type)
        {
            return (short)(type & ~(PropertyType.MU | PropertyType.MV));
        }

        public static short TypeRemoveMUFlag(short type)
        {
            return (short)(type & ~PropertyType.MU);
        }
    }

    /// <summary>
    /// Property type codes; the container names are those of the value tables.
    /// </summary>
    public static class PropertyType
    {
        public const short Unset = 0x0000;
        public const short Short = 0x0002;
        public const short Int16 = Short;
        public const short Int = 0x0003;
        public const short Int32 = Int;
        public const short Float = 0x0004;
        public const short Real32 = Float;
        public const short Double = 0x0005;
        public const short Real64 = Double;
        public const short Currency = 0x0006;
        public const short Error = 0x000A;
        public const short Bool = 0x000B;
        public const short Boolean = Bool;
        public const short Object = 0x000D;
        public const short Int64 = 0x0014;
        public const short Time = Int64;
        public const short String = 0x001E;
        public const short String8 = String;
        public const short StringUnicode = 0x001F;
        public const short Unicode = StringUnicode;
        public const short DateTime = 0x0040;
        public const short FileTime = DateTime;
        public const short RelationLinkContainer = 0x0F00;
        public const short OID = RelationLinkContainer;
        public const short BlobContainer = 0x0102;
        public const short Binary = BlobContainer;
        public const short MV = 0x1000;
        public const short MU = unchecked((short)0x8000);
        public const short MVInt16 = MV | Int16;
        public const short MVInt32 = MV | Int32;
        public const short MVReal32 = MV | Real32;
        public const short MVReal64 = MV | Real64;
        public const short MVCurrency = MV | Currency;
        public const short MVTime = MV | Time;
        public const short MVString8 = MV | String8;
        public const short MVUnicode = MV | Unicode;
        public const short MVFileTime = MV | FileTime;
        public const short MVOID = MV | OID;
        public const short MVBinary = MV | Binary;
    }

    public static class StreamCopy
    {
        public static void Perform(Stream source, Stream destination, int bufferSize)
        {
            var buffer = new byte[bufferSize];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                destination.Write(buffer, 0, read);
            }
        }
    }
}
