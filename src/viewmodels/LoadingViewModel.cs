/*
 * Tracks the sending stage for the loading page from process events. BeginSend sets IsRunning.
 * When the backend reports COMPLETED, LoadingText switches to the processing label and EndSend is
 * raised. The process's EndSend ends loading. The close command stays cleared from construction
 * until completion, and stays cleared afterwards if the process requires sending.
 */
using CORE;
using System.ComponentModel;

namespace cer_component.viewmodels
{
    public class LoadingViewModel : BaseViewModel
    {
        private readonly Process m_process;
        private readonly string m_labelSending;
        private readonly string m_labelProcessing;
        private string m_loadingText;
        private bool m_isRunning;

        public LoadingViewModel(Process process)
        {
            m_process = process;
            m_labelSending = cer_component.strings.TranslationSource.Instance["Label_LoadingView_Text_1"];
            m_labelProcessing = cer_component.strings.TranslationSource.Instance["Label_LoadingView_Text_2"];
            // The sending label is shown until the backend reports COMPLETED.
            m_loadingText = m_labelSending;
            // No close command is offered while the report is going out.
            CloseWindowCommand = null;
            m_process.PropertyChanged += Process_PropertyChanged;
            IsRunning = false;
        }

        private void Process_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == ProcessEvents.ReportStatusUpdated)
            {
                // Other progress values leave the text and command unchanged.
                if (m_process.GetReportBackendProgress() == ReportBackendProgress.COMPLETED )
                {
                    LoadingText = m_labelProcessing;
                    if ( !m_process.IsRequiredSend() ) CloseWindowCommand = new DelegateCommand(CloseWindow);
                    RaiseEvent(BaseViewModel.EventType.EndSend);
                }
            }
            else if (e.PropertyName == ProcessEvents.BeginSend)
            {
                IsRunning = true;
            }
            else if (e.PropertyName == ProcessEvents.EndSend)
            {
                OnEndLoading();
            }
        }

        public string LoadingText
        {
            get { return m_loadingText; }
            set
            {
                // Notifies only on a real change, so repeated COMPLETED updates raise no extra
                // events.
                if ( m_loadingText != value )
                { m_loadingText = value; NotifyPropertyChange("LoadingText"); }
            }
        }

        public bool IsRunning
        {
            get { return m_isRunning; }
            set { m_isRunning = value; NotifyPropertyChange("IsRunning"); }
        }

        /// <summary>
        /// Raises EndLoading before clearing IsRunning.
        /// </summary>
        private void OnEndLoading()
        {
            RaiseEvent(BaseViewModel.EventType.EndLoading);
            IsRunning = false;
        }
    }
}
