/*
 * Declares the dialog operations that view-models call without touching windows: message boxes
 * that report a WinForms DialogResult through a callback, dialogs and forms that host an
 * IDialogViewModel, a question with up to three buttons, and file and folder pickers that answer
 * through OK and cancel callbacks.
 */
using System;
using System.Windows.Forms;

namespace Zalvario.Common.WPF.ViewModelBase.Interfaces
{
    public interface IDialogService
    {
        void Show(string title, string message, Action<DialogResult> onClosedCallback);
        void OpenDialog(IDialogViewModel viewModel, int width = -1, int height = -1);
        AskDialogResult Ask(string question, string button1, string button2 = null, string button3 = null);
        void OpenForm(IDialogViewModel viewModel, int width = 800, int height = 570);
        void GetFileName(string title, Action<string> onOkCallback, Action onCancelCallback, string initialPath = null, string filter = "");
        void GetFolderName(string title, Action<string> onOkCallback, Action onCancelCallback, string initialPath = null);
    }
}
