/*
 * Code-behind for a WPF window; it only loads the window's XAML content and adds no logic.
 */
using System.Windows;

namespace Zalvario.Common.WPF.DialogService
{
    public partial class ConfirmationDialog : Window
    {
        public ConfirmationDialog()
        {
            InitializeComponent();
        }
    }
}
