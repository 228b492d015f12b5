/*
 * Opens a loading dialog over an optional owner window and closes it on request.
 */
using System.Windows;
using BrivaNex.Controls;

namespace BrivaNex.Helpers
{
    public static class LoadingManager
    {
        public static LoadingDialog ShowModalLoading(Window owner, string message = "Processing...")
        {
            var dialog = new LoadingDialog(message);
            if (owner != null) dialog.Owner = owner;
            // Show returns at once, so the caller keeps running and must later pass the returned
            // dialog to HideModalLoading. A null dialog passed there is ignored.
            dialog.Show();
            return dialog;
        }

        public static void HideModalLoading(LoadingDialog dialog)
        {
            dialog?.ForceClose();
        }
    }
}
