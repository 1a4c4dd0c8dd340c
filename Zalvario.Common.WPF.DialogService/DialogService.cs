/*
 * Shows yes/no message boxes, ConfirmationDialog windows bound to a dialog view model, and
 * save-file and folder pickers that report back through callbacks. It is exported through MEF as
 * IDialogService. Each window path collapses Button3 and Button2 when their labels are blank, sets
 * the DataContext, and closes the window when the view model raises RequestClose. Ask builds its
 * own DialogViewModel and reads its Result after the modal window closes.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Windows;
using Zalvario.Common.WPF.ViewModelBase.Interfaces;
using MessageBox = System.Windows.Forms.MessageBox;

namespace Zalvario.Common.WPF.DialogService
{
    [Export(typeof(IDialogService))]
    public class DialogService : IDialogService
    {
        public int Width { get; set; }
        public int Height { get; set; }

        public void Show(string title, string message, Action<System.Windows.Forms.DialogResult> onClosedCallback)
        {
            // With YesNo buttons, the callback receives either Yes or No.
            var result = MessageBox.Show(message, title, System.Windows.Forms.MessageBoxButtons.YesNo);
            // The callback is optional, and a null callback is skipped.
            if (onClosedCallback != null) onClosedCallback(result);
        }

        public void OpenDialog(IDialogViewModel viewModel, int width = -1, int height = -1)
        {
            ConfirmationDialog w;
            // A value of -1 means "size to content" on that axis. For example, width -1 and height
            // 300 give SizeToContent.Width with a fixed Height of 300.
            if (width == -1 && height == -1)
            {
                w = new ConfirmationDialog { SizeToContent = SizeToContent.WidthAndHeight };
            }
            else if (width == -1)
            {
                w = new ConfirmationDialog { SizeToContent = SizeToContent.Width, Height = height };
            }
            else if (height == -1)
            {
                w = new ConfirmationDialog { Width = width, SizeToContent = SizeToContent.Height };
            }
            else
            {
                w = new ConfirmationDialog { Width = width, Height = height };
            }
            // A blank label collapses its button. Button1 is never hidden here.
            if (string.IsNullOrWhiteSpace(viewModel.LabelButton3))
            {
                w.Button3.Visibility = Visibility.Collapsed;
            }
            if (string.IsNullOrWhiteSpace(viewModel.LabelButton2))
            {
                w.Button2.Visibility = Visibility.Collapsed;
            }
            w.DataContext = viewModel;
            // The window is closed from the view model's RequestClose event. ShowDialog blocks
            // until that happens or the user closes the window.
            viewModel.RequestClose += (o, e) => w.Close();
            w.ShowDialog();
        }

        public AskDialogResult Ask(string question, string button1, string button2 = null, string button3 = null)
        {
            // Ask always sizes the window to its content and uses an empty title.
            var w = new ConfirmationDialog { SizeToContent = SizeToContent.WidthAndHeight };
            if (string.IsNullOrWhiteSpace(button3))
            {
                w.Button3.Visibility = Visibility.Collapsed;
            }
            if (string.IsNullOrWhiteSpace(button2))
            {
                w.Button2.Visibility = Visibility.Collapsed;
            }
            var vm = new DialogViewModel("", question, button1, button2, button3);
            w.DataContext = vm;
            vm.RequestClose += (o, e) => w.Close();
            w.ShowDialog();
            // If the window closes without a button click, this returns the view model's initial
            // Result, which is Button1's response.
            return vm.Result;
        }

        public void OpenForm(IDialogViewModel viewModel, int width = 800, int height = 570)
        {
            // Unlike OpenDialog, the size is always fixed and defaults to 800 by 570.
            var w = new ConfirmationDialog { Width = width, Height = height };
            if (string.IsNullOrWhiteSpace(viewModel.LabelButton3))
            {
                w.Button3.Visibility = Visibility.Collapsed;
            }
            if (string.IsNullOrWhiteSpace(viewModel.LabelButton2))
            {
                w.Button2.Visibility = Visibility.Collapsed;
            }
            w.DataContext = viewModel;
            viewModel.RequestClose += (o, e) => w.Close();
            // Show is modeless and returns at once, so the caller cannot read a result here.
            w.Show();
        }

        public void GetFileName(string title, Action<string> onOkCallback, Action onCancelCallback, string initialPath = null, string filter = "")
        {
            var dlg = new System.Windows.Forms.SaveFileDialog();
            dlg.Filter = filter;
            dlg.InitialDirectory = initialPath;
            // The file-name part of initialPath becomes the suggested name. A null initialPath
            // presets no name.
            dlg.FileName = Path.GetFileName(initialPath);
            dlg.OverwritePrompt = true;
            dlg.Title = title;
            // Any outcome other than OK, such as Cancel, goes to onCancelCallback.
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                onOkCallback(dlg.FileName);
            }
            else
            {
                onCancelCallback();
            }
        }

        public void GetFolderName(string title, Action<string> onOkCallback, Action onCancelCallback, string initialPath = null)
        {
            var dlg = new System.Windows.Forms.FolderBrowserDialog();
            dlg.SelectedPath = initialPath;
            dlg.Description = title;
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                onOkCallback(dlg.SelectedPath);
            }
            else
            {
                onCancelCallback();
            }
        }
    }
}
