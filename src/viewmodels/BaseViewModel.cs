using System;
using System.ComponentModel;

namespace cer_component.viewmodels
{
    /// <summary>
    /// Change notification, the close command, and one event through which a view model asks the
    /// view layer to act.
    /// </summary>
    public abstract class BaseViewModel : INotifyPropertyChanged, IDisposable
    {
        public enum EventType
        {
            ShowDetails,
            ShowNotice,
            RunSend,
            EndSend,
            EndLoading,
            CloseWindow,
        }

        public event PropertyChangedEventHandler PropertyChanged;

        // Raised on whatever thread the view model runs on, often a worker thread.
        public event EventHandler<EventType> EventRaised;

        protected BaseViewModel()
        {
            m_closeWindowCommand = new DelegateCommand(CloseWindow);
        }

        public void NotifyPropertyChange(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public void RaiseEvent(EventType type)
        {
            EventRaised?.Invoke(this, type);
        }

        private System.Windows.Input.ICommand m_closeWindowCommand;
        /// <summary>
        /// Null while the window may not be closed.
        /// </summary>
        public System.Windows.Input.ICommand CloseWindowCommand
        {
            get { return m_closeWindowCommand; }
            set { m_closeWindowCommand = value; NotifyPropertyChange("CloseWindowCommand"); }
        }

        public void CloseWindow(object context)
        {
            RaiseEvent(EventType.CloseWindow);
        }

        public void Dispose()
        {
            onDisposing();
        }

        protected virtual void onDisposing()
        {
        }
    }
}
