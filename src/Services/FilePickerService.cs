/*
 * Shows the WinForms FolderBrowserDialog for folders and the Microsoft.Win32 OpenFileDialog for
 * files, returning the chosen path or null when the user cancels. Each dialog opens at the given
 * path when it exists and at the desktop otherwise.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows.Forms;

namespace FenriTra.App.Services;

public sealed class FilePickerService : IFilePickerService
{
    public string? PickFolder(string title, string initialPath)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = title,
            SelectedPath = Directory.Exists(initialPath)
                ? initialPath
                : Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            ShowNewFolderButton = false
        };

        // Only OK counts as a choice; any other dialog result gives null.
        return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : null;
    }

    public string? PickFile(string title, string filter, string initialPath)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = title,
            Filter = filter,
            CheckFileExists = true,
            InitialDirectory = File.Exists(initialPath)
                ? Path.GetDirectoryName(initialPath)
                : Directory.Exists(initialPath)
                    ? initialPath
                    : Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
