/*
 * Parses a Windows minidump held in memory. It checks the signature and maps each stream type to
 * its offset from the stream directory. It then reads the exception record from the exception
 * stream and walks the module list to name the executable and the module that holds the faulting
 * address. Every position is a file offset taken from the dump itself, so the reader seeks rather
 * than reading on. A file that ends before a read finishes gives null. Process fills
 * ManagedException later from the report description.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CORE
{
    /// <summary>
    /// Fields of the dump's exception record. Module stays "" when no listed module contains
    /// Address, and Description is "" for codes missing from s_codeNames.
    /// </summary>
    public class UnmanagedException
    {
        public string Description { get; set; }
        public string Module { get; set; }
        public ulong Address { get; set; }
        public uint Code { get; set; }
        public uint Flags { get; set; }
        public List<ulong> Parameters { get; set; }
    }

    public class ManagedException
    {
        public string TypeName { get; set; }
        public string Module { get; set; }
        public ulong Address { get; set; }
    }

    /// <summary>
    /// The crash as a Windows minidump tells it, and the managed exception that the report
    /// description adds.
    /// </summary>
    public class DumpInfo
    {
        private const uint Signature = 0x504d444d; // "MDMP"
        private const uint ModuleListStream = 4;
        private const uint ExceptionStream = 6;
        private const int ModuleSize = 108;

        private static readonly Dictionary<uint, string> s_codeNames = new Dictionary<uint, string>
        {
            { 0x80000003, "EXCEPTION_BREAKPOINT" },
            { 0xc0000005, "EXCEPTION_ACCESS_VIOLATION" },
            { 0xc0000006, "EXCEPTION_IN_PAGE_ERROR" },
            { 0xc000001d, "EXCEPTION_ILLEGAL_INSTRUCTION" },
            { 0xc000008c, "EXCEPTION_ARRAY_BOUNDS_EXCEEDED" },
            { 0xc000008e, "EXCEPTION_FLT_DIVIDE_BY_ZERO" },
            { 0xc0000094, "EXCEPTION_INT_DIVIDE_BY_ZERO" },
            { 0xc0000095, "EXCEPTION_INT_OVERFLOW" },
            { 0xc00000fd, "EXCEPTION_STACK_OVERFLOW" },
            { 0xc0000409, "STATUS_STACK_BUFFER_OVERRUN" },
        };

        public string ProcessName { get; set; }
        public UnmanagedException UnmanagedException { get; set; }
        public ManagedException ManagedException { get; set; }

        /// <summary>
        /// Reads the header, the stream directory, the exception stream and the module list. Null
        /// when there is no such file, it is no minidump, or it holds no exception.
        /// </summary>
        public static DumpInfo Read(string dumpFile)
        {
            if (!File.Exists(dumpFile)) return null;
            // The whole file is loaded so that seeking to any offset is cheap. A read past its end
            // throws EndOfStreamException, which is caught below.
            var reader = new BinaryReader(new MemoryStream(File.ReadAllBytes(dumpFile)));
            try
            {
                if (Signature != reader.ReadUInt32()) return null;
                // The version is skipped; next come the stream count and the directory's offset.
                reader.ReadUInt32();
                uint streamCount = reader.ReadUInt32();
                reader.BaseStream.Position = reader.ReadUInt32();
                var streams = new Dictionary<uint, uint>();
                for (uint i = 0; i < streamCount; ++i)
                {
                    // Each directory entry is twelve bytes: type, data size (skipped) and offset.
                    // A type listed twice keeps its last offset.
                    uint type = reader.ReadUInt32();
                    reader.ReadUInt32();
                    streams[type] = reader.ReadUInt32();
                }
                if (!streams.ContainsKey(ExceptionStream)) return null;

                // MINIDUMP_EXCEPTION_STREAM: thread ID and alignment, then the exception record.
                reader.BaseStream.Position = streams[ExceptionStream] + 8;
                var exception = new UnmanagedException { Module = "" };
                exception.Code = reader.ReadUInt32();
                exception.Flags = reader.ReadUInt32();
                reader.ReadUInt64();
                exception.Address = reader.ReadUInt64();
                uint parameterCount = reader.ReadUInt32();
                // Alignment padding between the parameter count and the parameters.
                reader.ReadUInt32();
                // ToList reads all parameterCount values now, in order, while the stream still
                // sits just after the padding.
                exception.Parameters = Enumerable.Range(0, (int)parameterCount).Select(i => reader.ReadUInt64()).ToList();
                string description;
                exception.Description = s_codeNames.TryGetValue(exception.Code, out description) ? description : "";

                var info = new DumpInfo { ProcessName = "", UnmanagedException = exception };
                uint moduleList;
                if (streams.TryGetValue(ModuleListStream, out moduleList))
                {
                    reader.BaseStream.Position = moduleList;
                    uint moduleCount = reader.ReadUInt32();
                    for (uint i = 0; i < moduleCount; ++i)
                    {
                        // Each module's position comes from its index, because ReadName moves the
                        // stream away; for i = 2 it is moduleList + 4 + 216.
                        reader.BaseStream.Position = moduleList + 4 + i * ModuleSize;
                        ulong imageBase = reader.ReadUInt64();
                        uint imageSize = reader.ReadUInt32();
                        // Skips the checksum and the time stamp, four bytes each.
                        reader.ReadUInt64();
                        string name = ReadName(reader, reader.ReadUInt32());
                        // The first module is the executable.
                        if (0 == i) info.ProcessName = name;
                        // Subtracting rather than adding imageBase + imageSize keeps the test from
                        // overflowing. With base 0x10000 and size 0x5000, address 0x12345 gives
                        // 0x2345 < 0x5000 and matches. If several modules match, the last wins.
                        if (exception.Address >= imageBase && exception.Address - imageBase < imageSize) exception.Module = name;
                    }
                }
                return info;
            }
            catch (EndOfStreamException)
            {
                return null;
            }
        }

        // A MINIDUMP_STRING, its length in bytes and then UTF-16, reduced to the file name.
        private static string ReadName(BinaryReader reader, uint rva)
        {
            reader.BaseStream.Position = rva;
            string path = System.Text.Encoding.Unicode.GetString(reader.ReadBytes((int)reader.ReadUInt32()));
            // LastIndexOf gives -1 when there is no backslash, so the whole string is kept;
            // "C:\app\x.exe" gives "x.exe".
            return path.Substring(path.LastIndexOf('\\') + 1);
        }
    }
}
