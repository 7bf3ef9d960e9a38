/*
 * Code-behind that builds the details view from its XAML markup.
 */
namespace cer_component.views
{
    public partial class DetailsView : System.Windows.Controls.UserControl
    {
        public DetailsView()
        {
            InitializeComponent();
        }
    }
}
