/*
 * Code-behind that builds the result view from its XAML markup.
 */
namespace cer_component.views
{
    public partial class ResultView : System.Windows.Controls.UserControl
    {
        public ResultView()
        {
            InitializeComponent();
        }
    }
}
