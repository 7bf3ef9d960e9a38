/*
 * Code-behind that builds the edit view from its XAML markup.
 */
namespace cer_component.views
{
    public partial class EditView : System.Windows.Controls.UserControl
    {
        public EditView()
        {
            InitializeComponent();
        }
    }
}
