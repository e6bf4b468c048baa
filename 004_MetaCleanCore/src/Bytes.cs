/*
 * Encodes unsigned integers as big-endian byte arrays, most significant byte first, for fields of
 * the HEIF boxes built here.
 */
using System.Buffers.Binary;

namespace MetaClean.Core;

internal static class Bytes
{
    public static byte[] Be16(int value) => [(byte)(value >> 8), (byte)value];
    public static byte[] Be32(uint value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];
    public static byte[] Be64(ulong value) { var output = new byte[8]; BinaryPrimitives.WriteUInt64BigEndian(output, value); return output; }
}
