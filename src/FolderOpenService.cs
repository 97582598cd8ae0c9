/*
 * Opens Windows Explorer on a folder, or on an item selected inside it, and reports failures
 * through CustomMsgBox owned by the main window. The combined path is tried first, then the first
 * path alone. Any exception from building the path or starting explorer.exe is shown as a message
 * rather than thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace EasyScreenRectCapture
{
    internal class FolderOpenService
    {
        public static void OpenFolder(MainWindow mainWindow, string _path1, string _path2)
        {
            // The first path is checked before Trim so that a null value never reaches it.
            if (string.IsNullOrWhiteSpace(_path1))
            {
                CustomMsgBox.Show(mainWindow, 
                    "フォルダーが存在しません",
                    "EasyScreenRectCapture",
                    MessageBoxButton.OK,
                    MessageBoxImage.None);
                return;
            }

            string path1 = _path1.Trim();
            // A missing second path becomes "", and Path.Combine then returns path1 unchanged, so
            // the same code handles a folder alone.
            string path2 = (string.IsNullOrEmpty(_path2)) ? "" : _path2.Trim();
            try
            {
                string path = Path.Combine(path1, path2);

                if (File.Exists(path) || Directory.Exists(path))
                {
                    // Quoting keeps a path with spaces as one explorer argument.
                    if (path.Contains(" "))
                    {
                        path = "\"" + path + "\"";
                    }

                    // With a second path, "/select," opens the parent folder with the item
                    // highlighted, e.g. "C:\shots" and "a.png" give "/select,C:\shots\a.png".
                    if (path2 != "")
                    {
                        Process.Start("explorer.exe",
                            "/select," + path);
                    }
                    else
                    {
                        Process.Start("explorer.exe",
                            path);
                    }
                }
                else if (Directory.Exists(path1))
                {
                    // The combined path is absent but the folder exists, so the folder is opened
                    // without selecting anything.
                    if (path1.Contains(" "))
                    {
                        path1 = "\"" + path1 + "\"";
                    }

                    Process.Start("explorer.exe",
                        path1);
                }
                else
                {
                    CustomMsgBox.Show(mainWindow, 
                        "フォルダーが存在しません",
                        "EasyScreenRectCapture",
                        MessageBoxButton.OK,
                        MessageBoxImage.None);
                    return;
                }
            }
            catch (Exception ex)
            {
                // This catches errors such as invalid path characters in Path.Combine or a failed
                // Process.Start, and appends the exception text to the message.
                CustomMsgBox.Show(mainWindow, 
                    "フォルダーが開けません" + "\n\n" + ex.Message,
                    "EasyScreenRectCapture",
                    MessageBoxButton.OK,
                    MessageBoxImage.None);
            }
        }
    }
}
