using System;
using System.IO;
using System.Text;

namespace cer_component.tests
{
    /// <summary>
    /// Writes what a crashing program leaves for the reporter: a report description, a minidump
    /// and a log, in a folder of their own.
    /// </summary>
    public static class Report
    {
        public static string Describe(string serverUrl = "http://127.0.0.1:1/report", bool exceptionStream = true, string managedException = "")
        {
            string folder = Path.Combine(Path.GetTempPath(), "cer_tests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            WriteDump(Path.Combine(folder, "crash.dmp"), exceptionStream);
            File.WriteAllText(Path.Combine(folder, "log.txt"), "started\n");
            string description = Path.Combine(folder, "report.xml");
            File.WriteAllText(description,
                "<CrashReport ProductName='Example' ClientVersion='1.2.3' LocaleID='en-US' SubscriptionEmail='' RequiredSend='false' ServerUrl='" + serverUrl + "'>" +
                "<DumpFile>crash.dmp</DumpFile><ExtraFile>log.txt</ExtraFile>" + managedException + "</CrashReport>");
            return description;
        }

        // Header, stream directory, an access violation at 0x7ff600001a2b with parameters 1 and 10,
        // and two modules: example.exe and render.dll, whose range holds the address. Without
        // exceptionStream the exception stream is marked as a thread list.
        private static void WriteDump(string path, bool exceptionStream)
        {
            string[] names = { @"C:\Program Files\Example\example.exe", @"C:\Program Files\Example\render.dll" };
            ulong[] bases = { 0x140000000, 0x7ff600000000 };
            uint directory = 32, exception = directory + 2 * 12, modules = exception + 168, strings = modules + 4 + 2 * 108;
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(0x504d444du); writer.Write(0xa793u); writer.Write(2u); writer.Write(directory);
                writer.Write(0u); writer.Write(0u); writer.Write(0ul);
                writer.Write(exceptionStream ? 6u : 3u); writer.Write(168u); writer.Write(exception);
                writer.Write(4u); writer.Write(4u + 2 * 108); writer.Write(modules);

                writer.Write(1u); writer.Write(0u);
                writer.Write(0xc0000005u); writer.Write(1u); writer.Write(0ul); writer.Write(0x7ff600001a2bul);
                writer.Write(2u); writer.Write(0u); writer.Write(1ul); writer.Write(0x10ul);
                writer.Write(new byte[13 * 8 + 8]);

                writer.Write(2u);
                for (int i = 0; i < 2; ++i)
                {
                    writer.Write(bases[i]); writer.Write(0x10000u); writer.Write(0ul); writer.Write(strings);
                    writer.Write(new byte[108 - 24]);
                    strings += 4 + (uint)names[i].Length * 2 + 2;
                }
                foreach (var name in names)
                {
                    writer.Write((uint)name.Length * 2); writer.Write(Encoding.Unicode.GetBytes(name)); writer.Write((ushort)0);
                }
            }
        }
    }
}
