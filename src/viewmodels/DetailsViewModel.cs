/*
 * Turns the process's export results and dump information into what the details page shows. The
 * constructor subscribes to the process's property changes. EndPrepareData rebuilds the exported
 * file list and Folder, and RetrievedExceptionInfo rebuilds the ReportDetails text.
 * IsPreparingData is true from construction, and again from each BeginPrepareData, until the file
 * list has been rebuilt. The capture time is taken once at construction and heads every
 * ReportDetails text.
 */
using CORE;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace cer_component.viewmodels
{
    public class DetailsViewModel : BaseViewModel
    {
        private readonly Process m_process;
        /// <summary>
        /// Formatted once in the constructor, so every refresh of ReportDetails shows the same
        /// time. The zzz part adds the local UTC offset.
        /// </summary>
        private readonly string m_dateTime;

        public DetailsViewModel(Process process)
        {
            m_process = process;
            Files = new ObservableCollection<KVString>();
            m_process.PropertyChanged += Process_PropertyChanged;
            // Starts true so the view shows preparation as under way before the first
            // EndPrepareData arrives.
            IsPreparingData = true;
            m_dateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz");
        }

        /// <summary>
        /// Called by the process for each property change. Only the three process events below are
        /// handled, and any other name is ignored.
        /// </summary>
        private void Process_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == ProcessEvents.BeginPrepareData)
            {
                IsPreparingData = true;
            }
            else if (e.PropertyName == ProcessEvents.EndPrepareData)
            {
                ExportedReportFiles info = m_process.GetExported();
                // Folder is an auto-property and raises no change itself, so it is notified after
                // the list is rebuilt.
                Folder = new Uri(info.Folder);
                // The list is cleared and refilled in place, so views bound to Files keep the same
                // collection instance.
                Files.Clear();

                // An empty path means that file was not exported, so it gets no entry.
                if (info.InfoXMLFile.Length > 0)
                {
                    // In this list, Name holds the file path and Value holds the translated label.
                    // RefreshReportDetails uses the reverse order.
                    Files.Add(new KVString(info.InfoXMLFile, cer_component.strings.TranslationSource.Instance["Label_DetailsView_Text_3"]));
                }
                if (info.DMPFile.Length > 0)
                {
                    Files.Add(new KVString(info.DMPFile, cer_component.strings.TranslationSource.Instance["Label_DetailsView_Text_5"]));
                }
                foreach (var extraFile in info.ExtraFiles)
                {
                    Files.Add(new KVString(extraFile, cer_component.strings.TranslationSource.Instance["Label_DetailsView_Text_4"]));
                }
                NotifyPropertyChange("Folder");
                // Cleared last, so the flag turns false only after Files and Folder are complete.
                IsPreparingData = false;
            }
            else if (e.PropertyName == ProcessEvents.RetrievedExceptionInfo)
            {
                RefreshReportDetails();
            }
        }

        public bool ShowIcon
        {
            get { return false; }
        }

        public Uri Folder
        {
            get;
            set;
        }

        public ObservableCollection<KVString> Files
        {
            get;
        }

        /// <summary>
        /// Starts empty, so the view has a string to show before the first refresh.
        /// </summary>
        private string m_reportDetails = "";
        /// <summary>
        /// Serialises RefreshReportDetails, which is called both from the event handler and from
        /// outside.
        /// </summary>
        private readonly object m_reportDetailsLock = new object();
        public string ReportDetails
        {
            get { return m_reportDetails; }
            set { m_reportDetails = value; NotifyPropertyChange("ReportDetails"); }
        }

        private bool m_isPreparingData;
        public bool IsPreparingData
        {
            get { return m_isPreparingData; }
            set { m_isPreparingData = value; NotifyPropertyChange("IsPreparingData"); }
        }

        private bool m_isPreparingReportDetails;
        public bool IsPreparingReportDetails
        {
            get { return m_isPreparingReportDetails; }
            set { m_isPreparingReportDetails = value; NotifyPropertyChange("IsPreparingReportDetails"); }
        }

        /// <summary>
        /// Builds a text of "label value" lines, one per field, from the process's dump info. With
        /// no dump info, the text holds only the time line. Missing exception parts fall back to an
        /// empty string or zero, so the line set is fixed apart from the two managed lines.
        /// </summary>
        public void RefreshReportDetails()
        {
            lock (m_reportDetailsLock)
            {
                var entries = new List<KVString>();
                entries.Add(new KVString(cer_component.strings.TranslationSource.Instance["Text_DetailsView_DumpInfo_DateTime"], m_dateTime));
                DumpInfo info = m_process.GetDumpInfo();
                if (null != info)
                {
                    entries.Add(new KVString(cer_component.strings.TranslationSource.Instance["Text_DetailsView_DumpInfo_ProcessName"], info.ProcessName));
                    var description = info.UnmanagedException?.Description ?? "";
                    entries.Add(new KVString(cer_component.strings.TranslationSource.Instance["Text_DetailsView_DumpInfo_Description"], description));
                    // The module comes from the managed exception first, then the unmanaged one,
                    // else "".
                    var name = null == info.ManagedException ? null : info.ManagedException.Module;
                    if ( null == name )
                    {
                        name = info.UnmanagedException?.Module ?? "";
                    }
                    entries.Add(new KVString(cer_component.strings.TranslationSource.Instance["Text_DetailsView_DumpInfo_Module"], name));
                    var addr = null == info.UnmanagedException ? 0 : info.UnmanagedException.Address;
                    entries.Add(new KVString(cer_component.strings.TranslationSource.Instance["Text_DetailsView_DumpInfo_Address"], 
                        Environment.Is64BitProcess ? string.Format("0x{0:x16}", addr) : string.Format("0x{0:x8}", addr)));
                    var code = null == info.UnmanagedException ? 0 : info.UnmanagedException.Code;
                    // Code and flags are shown as bare lowercase hex with no prefix. For example,
                    // 255 becomes "ff".
                    entries.Add(new KVString(cer_component.strings.TranslationSource.Instance["Text_DetailsView_DumpInfo_Code"], string.Format("{0:x}", code)));
                    var flags = null == info.UnmanagedException ? 0 : info.UnmanagedException.Flags;
                    entries.Add(new KVString(cer_component.strings.TranslationSource.Instance["Text_DetailsView_DumpInfo_Flags"], string.Format("{0:x}", flags)));
                    var parameters = info.UnmanagedException?.Parameters ?? new List<ulong>();
                    // Each parameter becomes hex, and the results are joined with ", ", so [1,
                    // 255] gives "1, ff". An empty list gives "".
                    var stringValues = string.Join(", ", parameters.Select(p => string.Format("{0:x}", p)));
                    entries.Add(new KVString(cer_component.strings.TranslationSource.Instance["Text_DetailsView_DumpInfo_Parameters"], stringValues));
                    if ( null != info.ManagedException )
                    {
                        string typeName = info.ManagedException.TypeName??"";
                        entries.Add(new KVString(cer_component.strings.TranslationSource.Instance["Text_DetailsView_DumpInfo_ManagedType"], typeName));

                        var managedAddress = info.ManagedException.Address;
                        entries.Add(new KVString(cer_component.strings.TranslationSource.Instance["Text_DetailsView_DumpInfo_ManagedAddress"],
                                                 Environment.Is64BitProcess ? string.Format("0x{0:x16}", managedAddress) : string.Format("0x{0:x8}", managedAddress)));
                    }
                    // This flag is set true when dump info exists and false when it does not.
                    IsPreparingReportDetails = true;
                }
                else
                {
                    IsPreparingReportDetails = false;
                }
                // Joined with "\n". Name is the label and Value is the field here.
                ReportDetails = string.Join("\n", entries.Select(i => i.Name + " " + i.Value));
            }
        }

        public string PrivacyStatementUrl
        {
            get
            {
                // The link depends only on the process's locale ID and is read again on each get.
                return cer_component.utils.PrivacyStatement.Url(m_process.GetLocaleID());
            }
        }
    }

    /// <summary>
    /// An immutable pair of two strings. Which one is the label depends on the caller (see Files
    /// and RefreshReportDetails).
    /// </summary>
    public class KVString
    {
        public string Name { get; }
        public string Value { get; }

        public KVString(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }
}
