/*
 * Backs ConfirmationDialog with a title, a message and up to three button labels. Each button has
 * a command that records a result and raises a close request. The constructor maps the caller's
 * left, middle and right labels onto Button3, Button2 and Button1 according to how many are given.
 * It also fills _responses so that each button yields the AskDialogResult that names the caller's
 * argument position.
 */
using System.Windows.Input;
using Zalvario.Common.WPF.ViewModelBase.Classes;
using Zalvario.Common.WPF.ViewModelBase.Interfaces;

namespace Zalvario.Common.WPF.DialogService
{
    public class DialogViewModel : ViewModelBase.Classes.ViewModelBase, IDialogViewModel
    {
        public string Title { get; set; }
        public string LabelButton3 { get; set; }
        public string LabelButton2 { get; set; }
        public string LabelButton1 { get; set; }

        private RelayCommand _button3Command;
        public ICommand Button3Command
        {
            get
            {
                // The command is created on first access and then cached.
                return _button3Command ?? (_button3Command = new RelayCommand(
                    param => CanDoButton3(),
                    param => DoButton3()));
            }
        }

        private bool CanDoButton3()
        {
            // Button3 is enabled only when it has a label, while Buttons 1 and 2 are always
            // enabled.
            return !string.IsNullOrWhiteSpace(LabelButton3);
        }

        private void DoButton3()
        {
            Result = _responses[3];
            RaiseCloseRequest();
        }

        private RelayCommand _button2Command;
        public ICommand Button2Command
        {
            get
            {
                return _button2Command ?? (_button2Command = new RelayCommand(
                    param => CanDoButton2(),
                    param => DoButton2()));
            }
        }

        private bool CanDoButton2()
        {
            return true;
        }

        private void DoButton2()
        {
            Result = _responses[2];
            RaiseCloseRequest();
        }

        private RelayCommand _button1Command;
        public ICommand Button1Command
        {
            get
            {
                return _button1Command ?? (_button1Command = new RelayCommand(
                    param => CanDoButton1(),
                    param => DoButton1()));
            }
        }

        private bool CanDoButton1()
        {
            return true;
        }

        private void DoButton1()
        {
            Result = _responses[1];
            RaiseCloseRequest();
        }

        /// <summary>
        /// This is indexed by button number 1 to 3, and index 0 is never read. Entries left unset
        /// keep the enum's default value.
        /// </summary>
        private readonly AskDialogResult[] _responses = new AskDialogResult[4];
        public AskDialogResult Result { get; set; }

        public DialogViewModel(string title, string message, string labelLeft, string labelMiddle, string labelRight) : base(null)
        {
            // Given three labels "Yes", "No", "Cancel", Button3 shows "Yes" and returns Button1,
            // while Button1 shows "Cancel" and returns Button3. A right label with a blank middle
            // label still takes this branch.
            if (!string.IsNullOrWhiteSpace(labelRight))
            {
                LabelButton3 = labelLeft;
                LabelButton2 = labelMiddle;
                LabelButton1 = labelRight;
                _responses[1] = AskDialogResult.Button3;
                _responses[2] = AskDialogResult.Button2;
                _responses[3] = AskDialogResult.Button1;
            }
            else if (!string.IsNullOrWhiteSpace(labelMiddle))
            {
                LabelButton3 = null;
                LabelButton2 = labelLeft;
                LabelButton1 = labelMiddle;
                _responses[2] = AskDialogResult.Button1;
                _responses[1] = AskDialogResult.Button2;
            }
            else
            {
                LabelButton3 = null;
                LabelButton2 = null;
                LabelButton1 = labelLeft;
                _responses[1] = AskDialogResult.Button1;
            }
            Title = title;
            Message = message;
            // Result starts as Button1's response, so a window closed without a click reports that
            // value.
            Result = _responses[1];
        }
        public string Message { get; set; }

        public override string ToString()
        {
            return Message;
        }
    }
}
