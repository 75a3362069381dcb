// Replaces the outside library Racelogic.Utilities: bytes laid onto a structure, and a string split.
namespace Racelogic.Utilities
{
    using System;
    using System.Runtime.InteropServices;

    public static class StructureFunctions
    {
        /// <summary>
        /// The bytes laid onto the structure from its first field. A structure longer than the
        /// bytes reads zeros past their end rather than memory that is not theirs.
        /// </summary>
        public static object Create(byte[] data, Type type)
        {
            var buffer = new byte[Math.Max(data.Length, Marshal.SizeOf(type))];
            data.CopyTo(buffer, 0);
            var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure(handle.AddrOfPinnedObject(), type);
            }
            finally
            {
                handle.Free();
            }
        }
    }

    public static class StringExtensions
    {
        public static string[] FastSplit(this string text, char separator, StringSplitOptions options) => text.Split(new[] { separator }, options);
    }
}
