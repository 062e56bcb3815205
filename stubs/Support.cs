// Stand-in for the maker's support library (Seldelio.ZENDAVIK.Support), which can't be had: the byte
// conversion and the custom application metadata that CustomApplicationCreator calls.
//
// Serialised metadata layout, every number little-endian:
//   uint32 Type, int32 VersionMajor, int32 VersionMinor, int32 VersionBuild, int32 VersionIssue,
//   int64 BuildDate (DateTime.ToBinary()),
//   uint32 length of Name in bytes, Name in UTF-8,
//   uint32 length of Description in bytes, Description in UTF-8.

using System.IO;
using System.Text;

namespace Seldelio.ZENDAVIK.Support
{
    public static class ByteStuffing
    {
        /// <summary>
        /// Returns the four bytes of a value, least significant first.
        /// </summary>
        public static byte[] PrimitiveToLittleArray(uint value)
        {
            return new byte[] { (byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24) };
        }
    }
}

namespace Seldelio.ZENDAVIK.Support.CustomApplicationTypes
{
    public class Metadata
    {
        public enum CoreType
        {
            MajorCoreInvalid = 0,
            CustomApplication = 1,
            ProgrammingPlugin = 2
        }

        public string Name;
        public string Description;
        public int VersionMajor;
        public int VersionMinor;
        public int VersionBuild;
        public int VersionIssue;
        public long BuildDate;
        public CoreType Type;

        /// <summary>
        /// Serialises the metadata in the layout above.
        /// </summary>
        /// <param name="md">Metadata to serialise.</param>
        /// <param name="length">Set to the length of the serialised metadata.</param>
        /// <returns>The serialised metadata, or <see langword="null"/> where it cannot be serialised.</returns>
        public static byte[] Serialise(Metadata md, ref int length)
        {
            if (md == null || md.Name == null || md.Description == null)
                return null;

            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write((uint)md.Type);
                writer.Write(md.VersionMajor);
                writer.Write(md.VersionMinor);
                writer.Write(md.VersionBuild);
                writer.Write(md.VersionIssue);
                writer.Write(md.BuildDate);
                foreach (string text in new[] { md.Name, md.Description })
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(text);
                    writer.Write((uint)bytes.Length);
                    writer.Write(bytes);
                }
                writer.Flush();
                length = (int)stream.Length;
                return stream.ToArray();
            }
        }
    }
}
