/*
 * Code-behind that builds the notice window from its XAML markup.
 */
namespace cer_component.views
{
    public partial class NoticeWindow : System.Windows.Window
    {
        public NoticeWindow()
        {
            InitializeComponent();
        }
    }
}
