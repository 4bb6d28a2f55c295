// Stand-in for the maker's it.seneca.ui: plain WPF message boxes and the WinForms folder dialog.
using System;
using System.Windows;
using Forms = System.Windows.Forms;

namespace it.seneca.ui
{
    public static class HelperDialog
    {
        public static void ErrorDialog(string message, Exception exception = null)
        {
            MessageBox.Show(exception == null ? message : message + "\n" + exception.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static bool YesNoDialog(string message)
        {
            return MessageBox.Show(message, "Question", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        public static string SelectFolder(string startFolder)
        {
            using (var dialog = new Forms.FolderBrowserDialog { SelectedPath = startFolder })
                return dialog.ShowDialog() == Forms.DialogResult.OK ? dialog.SelectedPath : null;
        }
    }
}
