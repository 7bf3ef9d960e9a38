using System;

namespace cer_component.viewmodels
{
    /// <summary>
    /// A command that can always run and runs the action it is made with.
    /// </summary>
    public class DelegateCommand : System.Windows.Input.ICommand
    {
        private readonly Action<object> m_action;

        public DelegateCommand(Action<object> action)
        {
            m_action = action;
        }

        // Never raised, since CanExecute never changes.
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            m_action(parameter);
        }
    }
}
