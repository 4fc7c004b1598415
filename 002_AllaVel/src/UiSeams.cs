using System.Windows;

namespace AllaVel
{
    /// <summary>任务操作里要用户拍板的几处确认。</summary>
    internal static class UiSeams
    {
        /// <summary>删除本地文件前的二次确认：默认落在「否」，只有点「是」才返回 true。</summary>
        public static bool ConfirmDeleteLocalFiles(Window owner, string body)
        {
            return AppDialog.Show(owner, body, "删除本地文件", MessageBoxButton.YesNo,
                MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
        }
    }
}
