/*
 * Backs the dialog that binds a server certificate to one port. On construction it lists the
 * certificates in the local machine's personal store that have a friendly name. It preselects the
 * one whose thumbprint matches the hash reported by a query command for that port. Bind and remove
 * run the executable named by Constants.NetshExeName with argument strings built from constants,
 * the port and, for binding, the selected thumbprint, then show that program's standard output in
 * a message box.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using ServerConfigurator.Command;
using ServerConfigurator.Util;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Input;

namespace ServerConfigurator.ViewModel
{
    public class ModifySslPortBindingViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Fixed for the dialog's lifetime; the initial query and every command target this port.
        /// </summary>
        private readonly int portNumber;
        private X509Certificate2 selectedCertificate;
        public ICommand BindCommand { get; set; }
        public ICommand RemoveCommand { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<X509Certificate2> InstalledCertificates { get; set; }

        public X509Certificate2 SelectedCertificate
        {
            get => selectedCertificate;
            set
            {
                selectedCertificate = value; OnPropertyChanged(nameof(SelectedCertificate));
            }
        }

        public ModifySslPortBindingViewModel(int portNumber)
        {
            this.portNumber = portNumber;
            BindCommand = new RelayCommand(BindCommandExecute);
            RemoveCommand = new RelayCommand(RemoveCommandExecute);
            InstalledCertificates = new ObservableCollection<X509Certificate2>();
            LoadCertificates();
        }

        private void RemoveCommandExecute(object obj)
        {
            // Remove requires a selected certificate even though only the port goes into its
            // arguments.
            if (SelectedCertificate != null && !string.IsNullOrEmpty(SelectedCertificate.Thumbprint))
            {
                var process = new Process();
                var arguments = Constants.PortBindRemoveCommand + portNumber;
                // Redirecting standard output requires UseShellExecute to be false.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.FileName = Constants.NetshExeName;
                process.StartInfo.Arguments = arguments;
                process.Start();
                // The output is read to the end before WaitForExit, so a full output pipe cannot
                // block the child while this thread waits for it.
                var message = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                process.Dispose();
                // The output is shown as it is, whether it reports success or an error; the exit
                // code is not read.
                MessageBox.Show(message);
            }
        }

        private void BindCommandExecute(object obj)
        {
            if (SelectedCertificate != null && !string.IsNullOrEmpty(SelectedCertificate.Thumbprint))
            {
                var process = new Process();
                // Example layout: PortBindCommandPart1 + 8443 + PortBindCommandPart2 + thumbprint
                // + PortBindCommandPart3, with the thumbprint in the casing that
                // X509Certificate2.Thumbprint returns.
                var arguments = Constants.PortBindCommandPart1 + portNumber + Constants.PortBindCommandPart2 + SelectedCertificate.Thumbprint + Constants.PortBindCommandPart3;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.FileName = Constants.NetshExeName;
                process.StartInfo.Arguments = arguments;
                process.Start();
                var message = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                process.Dispose();
                MessageBox.Show(message);
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void LoadCertificates()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            var boundThumbprint = GetBoundCertificateThumbprint();
            foreach (var certificate in store.Certificates)
            {
                // Certificates without a friendly name are left out of the list, even if one of
                // them is the bound certificate.
                if (!string.IsNullOrEmpty(certificate.FriendlyName))
                {
                    InstalledCertificates.Add(certificate);
                    // The thumbprint is lowercased to match the already lowercased value from
                    // GetBoundCertificateThumbprint; an empty result matches no certificate, so
                    // nothing is preselected.
                    if (certificate.Thumbprint.ToLower() == boundThumbprint)
                    {
                        SelectedCertificate = certificate;
                    }
                }
            }
        }

        /// <summary>
        /// Runs the show command for the port and scans its output for the line that holds the
        /// certificate hash key, comparing without regard to case.
        /// </summary>
        private string GetBoundCertificateThumbprint()
        {
            string thumbprint = string.Empty;
            var process = new Process();
            var arguments = Constants.ShowSslBindCommand + portNumber;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.FileName = Constants.NetshExeName;
            process.StartInfo.Arguments = arguments;
            process.Start();
            var message = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            process.Dispose();
            if (!string.IsNullOrEmpty(message))
            {
                string[] messageArray = null;
                // Line endings are normalised: when LF is present, CRs become spaces and lines are
                // split at LF; with only CR, lines are split at CR. Output on a single line leaves
                // messageArray null, and the result stays empty.
                if (message.Contains(Convert.ToString(Constants.LF)))
                {
                    message = message.Replace(Constants.CR, ' ');
                    messageArray = message.Split(Constants.LF);
                }
                else if (message.Contains(Convert.ToString(Constants.CR)))
                {
                    messageArray = message.Split(Constants.CR);
                }

                if (messageArray != null)
                {
                    foreach (var str in messageArray)
                    {
                        if (str.ToLower().Contains(Constants.CertificateHashKey.ToLower()))
                        {
                            // The text after the first colon is trimmed and lowercased; for
                            // example, a matching line "<key> : AB12 " gives "ab12".
                            var splitArray = str.Split(':');
                            if (splitArray.Length > 1)
                            {
                                thumbprint = splitArray[1].Trim().ToLower();
                                break;
                            }
                        }
                    }
                }
            }

            return thumbprint;
        }
    }
}
