// Stand-in for the Windows API Code Pack's CommonOpenFileDialog, which no package registry
// serves here. It picks a folder by handing on to WPF's own Microsoft.Win32.OpenFolderDialog.
using System.Windows;
using Microsoft.Win32;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        Ok,
        Cancel,
    }

    public class CommonOpenFileDialog
    {
        public bool IsFolderPicker { get; set; }
        public bool EnsurePathExists { get; set; }
        public bool EnsureValidNames { get; set; }
        public string DefaultDirectory { get; set; }
        public string Title { get; set; }
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog(Window Owner)
        {
            OpenFolderDialog Dialog = new OpenFolderDialog
            {
                Title = Title,
                DefaultDirectory = DefaultDirectory,
                ValidateNames = EnsureValidNames,
            };
            if (Dialog.ShowDialog(Owner) == true)
            {
                FileName = Dialog.FolderName;
                return CommonFileDialogResult.Ok;
            }
            return CommonFileDialogResult.Cancel;
        }
    }
}
