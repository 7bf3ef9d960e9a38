/*
 * Holds one crash report, from the description XML loaded at construction to its upload.
 * PrepareReport, serialized by a lock, writes the info XML and copies the dump and extra files
 * into a temp folder made on the first call and reused after. SendReport zips what that export
 * recorded in m_exported and posts it, so an export must come first. Each step raises
 * PropertyChanged with a ProcessEvents name, synchronously on the calling thread. The dump is
 * parsed once, on first use, and the send result, remote ID, progress and solution keep the values
 * of the last send that got that far.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace CORE
{
    /// <summary>
    /// The names with which Process raises PropertyChanged, one for each step of a report.
    /// </summary>
    public static class ProcessEvents
    {
        /// <summary>
        /// Passed as the property name of PropertyChanged; they name steps, not properties of
        /// Process.
        /// </summary>
        public const string BeginPrepareData = "BeginPrepareData";
        public const string EndPrepareData = "EndPrepareData";
        public const string RetrievedExceptionInfo = "RetrievedExceptionInfo";
        public const string ReceivedSolution = "ReceivedSolution";
        public const string ReportStatusUpdated = "ReportStatusUpdated";
        public const string BeginSend = "BeginSend";
        public const string EndSend = "EndSend";
        public const string ReceivedRemoteID = "ReceivedRemoteID";
    }

    /// <summary>
    /// Full paths of one export. A file that isn't there is "".
    /// </summary>
    public class ExportedReportFiles
    {
        public string Folder { get; set; }
        public string InfoXMLFile { get; set; }
        public string DMPFile { get; set; }
        /// <summary>
        /// Holds only copies that exist: missing extra files are dropped.
        /// </summary>
        public List<string> ExtraFiles { get; set; }
    }

    /// <summary>
    /// Stays at its earlier value when a send is cancelled.
    /// </summary>
    public enum ReportSendResult
    {
        NOT_SENT,
        SUCCESS,
        SERVER_ERROR,
        NETWORK_ERROR,
        DISK_ERROR,
    }

    public enum ReportBackendProgress
    {
        NONE,
        PROCESSING,
        COMPLETED,
    }

    /// <summary>
    /// A solution that the report server knows for the crash. A link it doesn't give is null.
    /// </summary>
    public class ReportSolution
    {
        public string SolutionName { get; set; }
        public string SolutionText { get; set; }
        public string ContactSupportLink { get; set; }
        public string AccountLink { get; set; }
        public string ContactDeveloperLink { get; set; }
    }

    /// <summary>
    /// One crash report: what the report description file that the crashing program wrote says,
    /// what the user adds, its export into a folder of its own, and its sending to the report server.
    /// </summary>
    public class Process : INotifyPropertyChanged
    {
        private const string InfoXMLFileName = "ReportInfo.xml";

        /// <summary>
        /// Root element of the description; its attributes and its DumpFile, ExtraFile and
        /// ManagedException children drive the whole report.
        /// </summary>
        private readonly XElement m_description;
        private readonly string m_descriptionFolder;
        /// <summary>
        /// Keeps two PrepareReport calls from writing the same folder at once.
        /// </summary>
        private readonly object m_exportLock = new object();
        private string m_userEmail;
        private string m_userComments = "";
        /// <summary>
        /// Null until the first export creates it.
        /// </summary>
        private string m_folder;
        /// <summary>
        /// Replaced by a new object on each export, so a reader sees either the old set of paths or
        /// the new one.
        /// </summary>
        private ExportedReportFiles m_exported;
        /// <summary>
        /// Lazy&lt;T&gt; made with only a factory is thread-safe, so concurrent first calls of
        /// GetDumpInfo parse the dump once.
        /// </summary>
        private readonly Lazy<DumpInfo> m_dumpInfo;
        private ReportSendResult m_sendResult = ReportSendResult.NOT_SENT;
        private ReportBackendProgress m_backendProgress = ReportBackendProgress.NONE;
        private long m_remoteID;
        private ReportSolution m_solution;

        public event PropertyChangedEventHandler PropertyChanged;

        public Process(string descriptionFile)
        {
            m_description = XElement.Load(descriptionFile);
            m_descriptionFolder = Path.GetDirectoryName(Path.GetFullPath(descriptionFile));
            // The user's address starts as the subscription address of the description.
            m_userEmail = GetSubscriptionEmail();
            m_dumpInfo = new Lazy<DumpInfo>(ReadDumpInfo);
        }

        public static void LogInfo(string message)
        {
            Trace.WriteLine(message, "cer_component");
        }

        private void Raise(string name)
        {
            // Handlers run synchronously on the caller's thread, which for SendReport is whatever
            // thread calls it.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private string Description(string name)
        {
            // A missing attribute casts to null and becomes "", so every getter below returns a
            // string.
            return (string)m_description.Attribute(name) ?? "";
        }

        // Paths in the description are relative to its file.
        private string DescriptionPath(string path)
        {
            // Path.Combine gives the second path alone when it is rooted, so absolute paths pass
            // through unchanged.
            return Path.Combine(m_descriptionFolder, path);
        }

        public string GetProductName() { return Description("ProductName"); }
        public string GetClientVersion() { return Description("ClientVersion"); }
        public string GetLocaleID() { return Description("LocaleID"); }
        public string GetSubscriptionEmail() { return Description("SubscriptionEmail"); }
        /// <summary>
        /// Exact, case-sensitive match: "True" or a missing attribute counts as false.
        /// </summary>
        public bool IsRequiredSend() { return "true" == Description("RequiredSend"); }

        public string GetUserEmail() { return m_userEmail; }
        /// <summary>
        /// Null is stored as "" because XAttribute rejects a null value in PrepareReport.
        /// </summary>
        public void SetUserEmail(string email) { m_userEmail = email ?? ""; }
        public string GetUserComments() { return m_userComments; }
        public void SetUserComments(string comments) { m_userComments = comments ?? ""; }

        /// <summary>
        /// Writes the info XML and copies the dump and the extra files into the report's folder.
        /// One export runs at a time; a later one writes over the earlier.
        /// </summary>
        public void PrepareReport()
        {
            lock (m_exportLock)
            {
                Raise(ProcessEvents.BeginPrepareData);
                if (null == m_folder)
                {
                    // Format "N" gives 32 hex digits without hyphens, a fresh name for each
                    // Process.
                    m_folder = Path.Combine(Path.GetTempPath(), "cer_" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(m_folder);
                }
                var info = new XElement("ReportInfo",
                    new XAttribute("ProductName", GetProductName()),
                    new XAttribute("ClientVersion", GetClientVersion()),
                    new XAttribute("LocaleID", GetLocaleID()),
                    new XAttribute("UserEmail", m_userEmail),
                    new XElement("UserComments", m_userComments));
                // The first call parses the dump; later exports reuse the result.
                DumpInfo dump = GetDumpInfo();
                if (null != dump)
                {
                    var exception = dump.UnmanagedException;
                    info.Add(new XElement("Exception",
                        new XAttribute("ProcessName", dump.ProcessName),
                        new XAttribute("Module", exception.Module),
                        new XAttribute("Code", string.Format("{0:x}", exception.Code)),
                        new XAttribute("Description", exception.Description),
                        new XAttribute("Address", string.Format("0x{0:x}", exception.Address)),
                        new XAttribute("Flags", string.Format("{0:x}", exception.Flags)),
                        new XAttribute("Parameters", string.Join(",", exception.Parameters.Select(p => string.Format("{0:x}", p))))));
                    if (null != dump.ManagedException)
                    {
                        info.Add(new XElement("ManagedException",
                            new XAttribute("TypeName", dump.ManagedException.TypeName ?? ""),
                            new XAttribute("Module", dump.ManagedException.Module ?? ""),
                            new XAttribute("Address", string.Format("0x{0:x}", dump.ManagedException.Address))));
                    }
                }
                string infoFile = Path.Combine(m_folder, InfoXMLFileName);
                info.Save(infoFile);
                m_exported = new ExportedReportFiles
                {
                    Folder = m_folder,
                    InfoXMLFile = infoFile,
                    DMPFile = Copy((string)m_description.Element("DumpFile")),
                    ExtraFiles = m_description.Elements("ExtraFile").Select(e => Copy(e.Value)).Where(f => f.Length > 0).ToList(),
                };
                // Both are raised only after m_exported holds the new paths.
                Raise(ProcessEvents.EndPrepareData);
                Raise(ProcessEvents.RetrievedExceptionInfo);
            }
        }

        // Copies a file of the description into the report's folder and gives the copy's path, or
        // "" when there is no such file.
        private string Copy(string path)
        {
            if (null == path || !File.Exists(DescriptionPath(path))) return "";
            // The copy keeps only the file name, so two files with the same name overwrite each
            // other and the last one listed is kept.
            string copy = Path.Combine(m_folder, Path.GetFileName(path));
            File.Copy(DescriptionPath(path), copy, true);
            return copy;
        }

        public ExportedReportFiles GetExported()
        {
            return m_exported;
        }

        public DumpInfo GetDumpInfo()
        {
            return m_dumpInfo.Value;
        }

        // The dump is read once. The managed exception, where the crashing program wrote one, comes
        // from the description.
        private DumpInfo ReadDumpInfo()
        {
            string dumpFile = (string)m_description.Element("DumpFile");
            // Without a DumpFile element or a readable dump there is no DumpInfo, and any managed
            // exception in the description is dropped with it.
            DumpInfo info = null == dumpFile ? null : DumpInfo.Read(DescriptionPath(dumpFile));
            XElement managed = m_description.Element("ManagedException");
            if (null != info && null != managed)
            {
                info.ManagedException = new ManagedException
                {
                    TypeName = (string)managed.Attribute("TypeName"),
                    Module = (string)managed.Attribute("Module"),
                    Address = Convert.ToUInt64((string)managed.Attribute("Address") ?? "0", 16),
                };
            }
            return info;
        }

        /// <summary>
        /// Posts the exported files, zipped, to the server of the description and takes its answer:
        /// the remote ID, the backend progress and any solution. EndSend comes last, after a
        /// failure or a cancellation too.
        /// </summary>
        public void SendReport(Func<bool> isCancelled)
        {
            // Raised before the try so that every BeginSend is paired with the EndSend of the
            // finally block.
            Raise(ProcessEvents.BeginSend);
            try
            {
                // Cancelling here leaves m_sendResult as it was.
                if (isCancelled()) return;
                byte[] report;
                try
                {
                    // Reads m_exported, so PrepareReport must have run. A missing file, which is
                    // an IOException, ends as DISK_ERROR.
                    report = ZipExported();
                }
                catch (IOException)
                {
                    m_sendResult = ReportSendResult.DISK_ERROR;
                    return;
                }
                byte[] answer;
                try
                {
                    using (var client = new WebClient())
                    {
                        // UploadData posts the zip's bytes; ServerUrl is "" when the description
                        // has none.
                        answer = client.UploadData(Description("ServerUrl"), report);
                    }
                }
                catch (WebException e)
                {
                    // ProtocolError means the server answered with an error status such as 400 or
                    // 404. Failures to connect or to get an answer count as network errors.
                    m_sendResult = WebExceptionStatus.ProtocolError == e.Status ? ReportSendResult.SERVER_ERROR : ReportSendResult.NETWORK_ERROR;
                    return;
                }
                // A cancellation now drops the answer, though the server already holds the report;
                // the result stays unchanged.
                if (isCancelled()) return;
                XElement response = XElement.Load(new MemoryStream(answer));
                m_sendResult = ReportSendResult.SUCCESS;
                m_remoteID = (long)response.Attribute("RemoteID");
                // Each value is raised as soon as it is stored: the ID first, then the progress,
                // then any solution.
                Raise(ProcessEvents.ReceivedRemoteID);
                // Enum.Parse matches the member name case-sensitively, so the answer must say, for
                // example, "COMPLETED".
                m_backendProgress = (ReportBackendProgress)Enum.Parse(typeof(ReportBackendProgress), (string)response.Attribute("Progress"));
                Raise(ProcessEvents.ReportStatusUpdated);
                XElement solution = response.Element("Solution");
                if (null != solution)
                {
                    m_solution = new ReportSolution
                    {
                        SolutionName = (string)solution.Attribute("SolutionName"),
                        SolutionText = solution.Value,
                        ContactSupportLink = (string)solution.Attribute("ContactSupportLink"),
                        AccountLink = (string)solution.Attribute("AccountLink"),
                        ContactDeveloperLink = (string)solution.Attribute("ContactDeveloperLink"),
                    };
                    Raise(ProcessEvents.ReceivedSolution);
                }
            }
            finally
            {
                Raise(ProcessEvents.EndSend);
            }
        }

        private byte[] ZipExported()
        {
            // Info XML, dump and extra files, in that order, with "" entries left out; each entry
            // is named by its file name alone.
            var files = new[] { m_exported.InfoXMLFile, m_exported.DMPFile }.Concat(m_exported.ExtraFiles).Where(f => f.Length > 0);
            using (var memory = new MemoryStream())
            {
                // leaveOpen keeps memory usable after the archive is disposed. Disposing is what
                // writes the archive's central directory, so ToArray must come after this block.
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
                    foreach (var file in files)
                    {
                        zip.CreateEntryFromFile(file, Path.GetFileName(file));
                    }
                }
                return memory.ToArray();
            }
        }

        /// <summary>
        /// These report the last send; before any send they are NOT_SENT, NONE, 0 and null.
        /// </summary>
        public ReportSendResult GetReportSendResult() { return m_sendResult; }
        public bool IsSendSuccess() { return ReportSendResult.SUCCESS == m_sendResult; }
        public long GetRemoteID() { return m_remoteID; }
        public ReportBackendProgress GetReportBackendProgress() { return m_backendProgress; }
        public ReportSolution GetReportSolution() { return m_solution; }
    }
}
