/*
 * Loads the login view and copies every password change into the LoginViewModel in its
 * DataContext, which must already be set when the user first types.
 */
using System.Windows;
using System.Windows.Controls;
using Zalvario.Meep.Assessment.ViewModels;

namespace Zalvario.Meep.Assessment.Views
{
    public partial class LoginView : UserControl
    {
        public LoginView()
        {
            InitializeComponent();
        }

        // A PasswordBox can't bind its password
        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            ((LoginViewModel)DataContext).Password = ((PasswordBox)sender).Password;
        }
    }
}
