/*
 * Lets the user choose a folder in the Windows Forms folder browser, starting at the given folder
 * if it exists, and returns the chosen path, or an empty string when cancelled.
 */
using System.IO;
using System.Windows.Forms;

namespace EasyScreenRectCapture
{
    internal class FolderPickService
    {
        public static string PickFolder(string foldername)
        {
            using var folderBrowserDialog1 = new FolderBrowserDialog();
            folderBrowserDialog1.Description = "フォルダーを選択してください。";
            folderBrowserDialog1.SelectedPath = Directory.Exists(foldername) ? foldername : ConfigService.foldernameDefault;
            if (folderBrowserDialog1.ShowDialog() == DialogResult.OK)
            {
                return folderBrowserDialog1.SelectedPath;
            }
            else
            {
                return "";
            }
        }
    }
}
