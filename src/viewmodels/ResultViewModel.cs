/*
 * Exposes the outcome of a sent report to the result page. Most properties are computed from the
 * process on each get. The process's events are turned into change notifications so the view reads
 * them again: EndSend for the failure state, ReceivedRemoteID for the ID, and ReceivedSolution for
 * the solution and its links. Without a solution, the support and account links fall back to fixed
 * addresses and the developer link is null.
 */
using System;
using CORE;
using System.ComponentModel;

namespace cer_component.viewmodels
{
    public class ResultViewModel : BaseViewModel
    {
        private readonly Process m_process;

        public ResultViewModel(Process process)
        {
            m_process = process;
            m_process.PropertyChanged += Process_PropertyChanged;
        }

        private void Process_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == ProcessEvents.EndSend)
            {
                NotifyPropertyChange("FailedSend");
                NotifyPropertyChange("FailedSendMessage");
            }
            else if (e.PropertyName == ProcessEvents.ReceivedRemoteID)
            {
                NotifyPropertyChange("ReportRemoteId");
            }
            else if (e.PropertyName == ProcessEvents.ReceivedSolution)
            {
                // The solution view model is replaced, or cleared when the process has none. All
                // three links are then notified because each of them derives from it.
                var solution = m_process.GetReportSolution();
                if (null != solution)
                {
                    SolutionViewModel = new SolutionContentViewModel(solution);
                }
                else
                {
                    SolutionViewModel = null;
                }
                NotifyPropertyChange("SolutionViewModel");
                NotifyPropertyChange("ContactSupportLink");
                NotifyPropertyChange("AutodeskAccountLink");
                NotifyPropertyChange("ContactDeveloperLink");
            }
        }

        public SolutionContentViewModel SolutionViewModel { get; set; }

        public Uri ContactSupportLink
        {
            get
            {
                // This fallback address is used whenever no solution has been received.
                return SolutionViewModel == null ? new Uri("https://support.example/contact-support") :
                                                  SolutionViewModel.ContactSupportLink;
            }
        }

        public Uri AutodeskAccountLink
        {
            get
            {
                return SolutionViewModel == null ? new Uri("https://accounts.example/home") :
                                                   SolutionViewModel.AutodeskAccountLink;
            }
        }

        public Uri ContactDeveloperLink
        {
            get
            {
                // Null when there is no solution, because no fallback exists for this link.
                return SolutionViewModel?.ContactDeveloperLink;
            }
        }

        public bool FailedSend
        {
            get
            {
                // True whenever the process does not report a successful send, even before any
                // send result is known.
                return !m_process.IsSendSuccess();
            }
        }

        public string FailedSendMessage
        {
            get
            {
                // Three known errors get their own message. Every other result gets the generic
                // one.
                switch (m_process.GetReportSendResult())
                {
                    case ReportSendResult.SERVER_ERROR: return cer_component.strings.TranslationSource.Instance["Label_ResultView_Text_13"];
                    case ReportSendResult.NETWORK_ERROR: return cer_component.strings.TranslationSource.Instance["Label_ResultView_Text_14"];
                    case ReportSendResult.DISK_ERROR: return cer_component.strings.TranslationSource.Instance["Label_ResultView_Text_15"];
                    default: return cer_component.strings.TranslationSource.Instance["Label_ResultView_Text_16"];
                }
            }
        }

        public long ReportRemoteId
        {
            get
            {
                return m_process.GetRemoteID();
            }
        }

        public System.Windows.Input.ICommand CopyCommand
        {
            get
            {
                return new DelegateCommand(Copy);
            }
        }

        private void Copy(object context)
        {
            // Copies the ID in decimal form. For example, 12345 becomes "12345".
            System.Windows.Clipboard.SetText(string.Format("{0}", ReportRemoteId));
        }
    }
}
