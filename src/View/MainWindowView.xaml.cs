/*
 * Code-behind for the main window: it creates the view model, makes it the data context, and keeps
 * the two password boxes in step with it by hand. Each password change checks the pair again and
 * sets the view model's failure flag, which the save command checks before writing anything.
 */
using System.Windows;
using System.Windows.Controls;
using ServerConfigurator.Util;
using ServerConfigurator.ViewModel;

namespace ServerConfigurator.View
{
    /// <summary>
    /// Interaction logic for MainWindowView.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MainWindowViewModel mainWindowViewModel;

        public MainWindow()
        {
            InitializeComponent();
            mainWindowViewModel = new MainWindowViewModel();
            DataContext = mainWindowViewModel;
            // The chained assignment fills both boxes with the stored password, so a loaded
            // password starts out as a matching pair.
            Password.Password = ConfirmPassword.Password = mainWindowViewModel.DatabasePassword;
        }

        private void PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Whitespace-only input counts as empty, so two identical blank entries land here and
            // not in the match branch.
            if (string.IsNullOrWhiteSpace(Password.Password) && string.IsNullOrWhiteSpace(ConfirmPassword.Password))
            {
                Password.ToolTip = ConfirmPassword.ToolTip = Constants.PasswordEmptyMessage;
                mainWindowViewModel.IsPasswordValidationFailed = true;
            }
            else if (Password.Password != ConfirmPassword.Password)
            {
                Password.ToolTip = ConfirmPassword.ToolTip = Constants.PasswordAndConfirmPasswordSame;
                mainWindowViewModel.IsPasswordValidationFailed = true;
            }
            else
            {
                mainWindowViewModel.IsPasswordValidationFailed = false;
                Password.ToolTip = ConfirmPassword.ToolTip = Constants.ValidPassword;
                // The view model only gets the password once both boxes agree and are not blank,
                // so a half-typed or mismatched entry never replaces the stored one.
                mainWindowViewModel.DatabasePassword = Password.Password;
            }
        }
    }
}
