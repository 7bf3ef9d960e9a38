/*
 * Holds the text shown in the notice window and whether yes/no buttons appear; EditViewModel sets
 * Content before raising ShowNotice.
 */
namespace cer_component.viewmodels
{
    public class NoticeWindowViewModel : BaseViewModel
    {
        public NoticeWindowViewModel()
        {

        }
        public bool ShowIcon
        {
            get { return false; }
        }

        private bool m_showYesNoButton;
        public bool ShowYesNoButton
        {
            get { return m_showYesNoButton; }
            set { m_showYesNoButton = value; NotifyPropertyChange("ShowYesNoButton"); }
        }

        private string m_content;
        public string Content
        {
            get { return m_content; }
            set { m_content = value; NotifyPropertyChange("Content"); }
        }
    }
}
