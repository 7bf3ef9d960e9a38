/*
 * Code-behind that builds the loading view from its XAML markup.
 */
namespace cer_component.views
{
    public partial class LoadingView : System.Windows.Controls.UserControl
    {
        public LoadingView()
        {
            InitializeComponent();
        }
    }
}
