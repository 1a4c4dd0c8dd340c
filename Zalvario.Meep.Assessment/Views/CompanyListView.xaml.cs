/*
 * Code-behind for the company list view; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace Zalvario.Meep.Assessment.Views
{
    public partial class CompanyListView : UserControl
    {
        public CompanyListView()
        {
            InitializeComponent();
        }
    }
}
