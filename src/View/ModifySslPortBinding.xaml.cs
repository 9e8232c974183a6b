/*
 * Dialog window for a port's certificate binding; the constructor that takes a port supplies a
 * view model that loads certificates at once, while the parameterless one leaves DataContext
 * unset.
 */
using ServerConfigurator.ViewModel;
using System.Security.Cryptography.X509Certificates;
using System.Windows;

namespace ServerConfigurator.View
{
    /// <summary>
    /// Interaction logic for ModifySslPortBinding.xaml
    /// </summary>
    public partial class ModifySslPortBinding : Window
    {
        public ModifySslPortBinding()
        {
            InitializeComponent();
        }

        public ModifySslPortBinding(int portNumber)
        {
            InitializeComponent();
            DataContext = new ModifySslPortBindingViewModel(portNumber);
        }
    }
}
