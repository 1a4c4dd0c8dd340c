/*
 * Declares what a dialog view-model exposes (labels for its second and third buttons and a close
 * request), the answers Ask can give, and a cancellation exception.
 */
using System;

namespace Zalvario.Common.WPF.ViewModelBase.Interfaces
{
    public interface IDialogViewModel
    {
        string LabelButton2 { get; }
        string LabelButton3 { get; }
        event EventHandler RequestClose;
    }

    public enum AskDialogResult
    {
        Button1,
        Button2,
        Button3
    }

    public class UserCancelledException : Exception
    {
    }
}
