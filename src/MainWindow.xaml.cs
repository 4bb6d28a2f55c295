/*
 * Runs the card-creation window. It loads or generates a 256-bit AES key, gathers account, device,
 * APN and target-folder input through a bound ViewModel, and hands the work to a BackgroundWorker.
 * Create_Click validates and stores the key, copies the password boxes into the view model, then
 * starts Run on a worker thread. Run drives MkCard through Prepare, credentials, Content and
 * Configuration in that order. Progress relays step text to the UI, and Complete shows any
 * exception that Run stored as its result.
 */
using it.seneca.helpers;
using it.seneca.logger;
using it.seneca.ui;
using MahApps.Metro.Controls;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using static My3SCD.MkCard;

namespace My3SCD
{
    /// <summary>
    /// Logica di interazione per MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        private const string SOURCE_MKSD_V2 = @"Vendor\SD Card Content Generator V2";

        private string sourceDocRoot = HelperWorkspace.Folder(WorkspaceDirectory.RootDocument);
        private string defaultSdCardRoot = HelperWorkspace.Folder(WorkspaceDirectory.Desktop);
        private string sourceKeyRoot = HelperWorkspace.Folder(WorkspaceDirectory.Desktop);
        private string source;

        private ViewModel view;
        private BackgroundWorker worker;
        private const string AESKEY_FILE = "aeskey.txt";
        private string aesFilePath = string.Empty;
        public MainWindow()
        {
            InitializeComponent();

            source = Path.Combine(sourceDocRoot, SOURCE_MKSD_V2);

            view = new ViewModel();
            DataContext = view;

            view.Path = Path.Combine(defaultSdCardRoot, "New MyAlarm Card");
            view.Ready = "Ready";
            // The key file sits on the desktop, and a stored value is kept only if it decodes to
            // exactly 32 bytes; otherwise a freshly generated key is shown. Nothing is written
            // back until Create is clicked.
            aesFilePath = Path.Combine(sourceKeyRoot, AESKEY_FILE);
            if (File.Exists(aesFilePath))
            {
                var aesBase64 = File.ReadAllText(aesFilePath);
                var aes = Convert.FromBase64String(aesBase64);
                if (aes != null && aes.Length == 32)
                    view.Aeskey = aesBase64;
                else
                {
                    var crypto = Aes.Create();
                    crypto.GenerateKey();
                    view.Aeskey = Convert.ToBase64String(crypto.Key);
                }
            }
            else
            {
                var crypto = Aes.Create();
                crypto.GenerateKey();
                view.Aeskey = Convert.ToBase64String(crypto.Key);
            }

            // Only progress reporting is enabled. Because Run catches its own exceptions, failures
            // reach Complete through e.Result rather than e.Error.
            worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += Run;
            worker.ProgressChanged += Progress;
            worker.RunWorkerCompleted += Complete;
            version.Content = string.Format("Version {0}", HelperWorkspace.Version(Assembly.GetExecutingAssembly()));
        }

        private void Create_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // **** Aes key
                var aes = Convert.FromBase64String(view.Aeskey);
                // The key is saved to aeskey.txt only after it decodes to exactly 32 bytes, so
                // this path never stores a key of another length.
                if (aes != null && aes.Length == 32)
                {
                    File.WriteAllText(aesFilePath, view.Aeskey);
                    // ****

                    view.Password = password.Password;

                    // The password fields are copied into the view model here, on the UI thread,
                    // before the worker reads them. The APN credentials are copied only when an
                    // APN is set; otherwise ApnInfo keeps whatever it already held.
                    if (!string.IsNullOrEmpty(view.Apn))
                    {
                        view.ApnUsername = apn_username.Text.Trim();
                        view.ApnPassword = apn_password.Password.Trim();
                    }

                    // RunWorkerAsync throws InvalidOperationException while a previous run is
                    // still busy, and the catch below logs that like any other failure.
                    worker.RunWorkerAsync();
                }
                else
                    HelperDialog.ErrorDialog("The Crypto Key is invalid", null);
            }
            catch (Exception ex)
            {
                Logger.Add(LogLevel.ERROR, "Error creating the SD card", ex);
                Logger.Add(LogLevel.TRACE, ex.StackTrace);
                // The log name comes from the current local time with spaces removed and ':' and
                // '/' turned into '_', keeping it a legal file name. The exact text depends on the
                // culture's date format.
                var now = DateTime.Now.ToString().Replace(" ", "").Replace(":", "_").Replace("/", "_");
                Logger.ToFile(string.Format("SDCC_V2_{0}.log", now));
                HelperDialog.ErrorDialog(ex.Message);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Select_Click(object sender, RoutedEventArgs e)
        {
            var path = HelperDialog.SelectFolder(HelperWorkspace.Folder(WorkspaceDirectory.Desktop));
            if (path == null)
                return;

            // Only files are counted, so a folder holding just subfolders is accepted.
            var files = Directory.GetFiles(path);
            if (files.Length > 0)
            {
                HelperDialog.ErrorDialog("The folder must be empty!");
                return;
            }

            view.Path = path;
        }

        private void New_key_Click(object sender, RoutedEventArgs e)
        {
            if (HelperDialog.YesNoDialog("Are you sure to generate a new key?"))
            {
                var aes = Aes.Create();
                aes.GenerateKey();
                view.Aeskey = Convert.ToBase64String(aes.Key);
            }
        }

        /// <summary>
        /// Runs on the worker thread, and the steps must stay in this order. Prepare sets MkCard's
        /// target path, and credentials loads the device that Configuration needs. Content copies
        /// fwupdt.tag and setup.tag, which Configuration then reads back and encrypts.
        /// </summary>
        private void Run(object sender, DoWorkEventArgs e)
        {
            try
            {
                var cardwriter = new MkCard(source);

                worker.ReportProgress(1, "Prepare...");
                cardwriter.Prepare(view.Path);
                // The emptiness check repeats here because the default path set in the constructor
                // never went through Select_Click's check.
                var files = Directory.GetFiles(view.Path);
                if (files.Length > 0)
                    throw new Exception("The folder must be empty!");

                worker.ReportProgress(2, "Login...");
                cardwriter.credentials(view.Username, view.Password, view.IMEI, view.Code);

                worker.ReportProgress(3, "Content...");
                cardwriter.Content();

                worker.ReportProgress(4, "Configuration...");
                // ***************  AES KEY   ***************
                var aesCode = Convert.FromBase64String(view.Aeskey);
                // **** F I N E ****

                cardwriter.Configuration(view.ApnInfo, aesCode);
                worker.ReportProgress(5, "Done.");
            }
            catch (Exception ex)
            {
                // Any failure ends the run early and becomes the result for Complete; a null
                // result means every step finished.
                e.Result = ex;
            }
        }

        private void Progress(object sender, ProgressChangedEventArgs e)
        {
            // The values 1 to 5 are step numbers, not percentages, and are passed through
            // unchanged.
            view.Progress = e.ProgressPercentage;
            view.Ready = e.UserState as string;
        }

        private void Complete(object sender, RunWorkerCompletedEventArgs e)
        {
            // On success the last reported state, step 5 with "Done.", stays shown. On failure the
            // progress is forced to 5 and the label reset to "Ready".
            if (e.Result == null)
                return;

            HelperDialog.ErrorDialog((e.Result as Exception).Message);
            view.Progress = 5;
            view.Ready = "Ready";
        }

        private class ViewModel : INotifyPropertyChanged
        {
            private string username;
            public string Username
            {
                get { return username; }
                set { username = value; OnPropertyChanged(); }
            }

            private string password;
            public string Password
            {
                get { return password; }
                set { password = value; OnPropertyChanged(); }
            }

            private string imei;
            public string IMEI
            {
                get { return imei; }
                set { imei = value; OnPropertyChanged(); }
            }

            private string code;
            public string Code
            {
                get { return code; }
                set { code = value; OnPropertyChanged(); }
            }

            private string path;
            public string Path
            {
                get { return path; }
                set { path = value; OnPropertyChanged(); }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            private int progress;
            public int Progress
            {
                get { return progress; }
                set { progress = value; OnPropertyChanged(); }
            }

            private string ready;
            public string Ready
            {
                get { return ready; }
                set { ready = value; OnPropertyChanged(); }
            }

            /// <summary>
            /// This is a mutable struct field. The Apn properties below change its members in
            /// place, which works only because it is a field and not a property returning a copy.
            /// </summary>
            public ApnInfo ApnInfo;

            public string Apn
            {
                get { return ApnInfo.Apn; }
                set { ApnInfo.Apn = value; OnPropertyChanged(); }
            }

            public string ApnUsername
            {
                get { return ApnInfo.Username; }
                set { ApnInfo.Username = value; OnPropertyChanged(); }
            }

            public string ApnPassword
            {
                get { return ApnInfo.Password; }
                set { ApnInfo.Password = value; OnPropertyChanged(); }
            }

            private string aeskey;
            public string Aeskey
            {
                get { return aeskey; }
                set { aeskey = value; OnPropertyChanged(); }
            }

            /// <summary>
            /// CallerMemberName supplies the calling property's name. The handler is copied to a
            /// local first so that a subscriber removed between the null check and the call cannot
            /// cause a null dereference.
            /// </summary>
            protected void OnPropertyChanged([CallerMemberName] string name = null)
            {
                var handle = PropertyChanged;
                if (handle != null)
                    handle.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
