// Stand-in for Microsoft.WindowsAPICodePack.Dialogs (the Windows API Code Pack's common file dialogs),
// which NuGet does not serve. Only the members QualeTro calls (a folder picker); the choice itself
// is made by WPF's Microsoft.Win32.OpenFolderDialog.
using Microsoft.Win32;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        Ok = 1,
        Cancel = 2
    }

    public abstract class CommonFileDialog
    {
        /// <summary> The folder dialog of WPF is there on every Windows it runs on. </summary>
        public static bool IsPlatformSupported
        {
            get { return true; }
        }
    }

    public class CommonOpenFileDialog : CommonFileDialog
    {
        public bool EnsureReadOnly { get; set; }
        public bool IsFolderPicker { get; set; }
        public bool AllowNonFileSystemItems { get; set; }
        public bool Multiselect { get; set; }
        public string InitialDirectory { get; set; }
        public string Title { get; set; }
        public string FileName { get; private set; }

        /// <summary> Shows the folder choice; FileName is the chosen folder. </summary>
        public CommonFileDialogResult ShowDialog()
        {
            OpenFolderDialog dialog = new OpenFolderDialog { Title = Title, Multiselect = Multiselect };
            if (!string.IsNullOrEmpty(InitialDirectory))
                dialog.InitialDirectory = InitialDirectory;
            if (dialog.ShowDialog() != true)
                return CommonFileDialogResult.Cancel;
            FileName = dialog.FolderName;
            return CommonFileDialogResult.Ok;
        }
    }
}
