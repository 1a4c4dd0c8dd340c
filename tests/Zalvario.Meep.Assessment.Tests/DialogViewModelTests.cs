/*
 * Tests how DialogViewModel lays out its buttons. With n labels, label k sits on button n+1−k, and
 * pressing that button answers Button k. So with Left, Middle, Right, Left sits on button 3, and
 * pressing button 3 answers Button1. Press runs one button's command, requires RequestClose to
 * fire and returns Result.
 */
using Xunit;
using Zalvario.Common.WPF.DialogService;
using Zalvario.Common.WPF.ViewModelBase.Interfaces;

namespace Zalvario.Meep.Assessment.Tests
{
    public class DialogViewModelTests
    {
        /// <summary>
        /// Each call adds another RequestClose handler, so every press here uses a fresh
        /// view-model.
        /// </summary>
        private static AskDialogResult Press(DialogViewModel viewModel, int button)
        {
            var closed = false;
            viewModel.RequestClose += (o, e) => closed = true;
            (button == 1 ? viewModel.Button1Command : button == 2 ? viewModel.Button2Command : viewModel.Button3Command).Execute(null);
            Assert.True(closed);
            return viewModel.Result;
        }

        [Fact]
        public void OneLabelStandsOnButton1()
        {
            var viewModel = new DialogViewModel("title", "message", "OK", null, null);
            Assert.Equal("OK", viewModel.LabelButton1);
            Assert.Null(viewModel.LabelButton2);
            Assert.False(viewModel.Button3Command.CanExecute(null));
            Assert.Equal(AskDialogResult.Button1, Press(viewModel, 1));
        }

        [Fact]
        public void TwoLabelsSwapSoTheFirstStandsLeft()
        {
            var viewModel = new DialogViewModel("title", "message", "Yes", "No", null);
            Assert.Equal("Yes", viewModel.LabelButton2);
            Assert.Equal("No", viewModel.LabelButton1);
            Assert.Equal(AskDialogResult.Button1, Press(viewModel, 2));
            // A new view-model, so this press's result and close event stay apart from the
            // previous press.
            Assert.Equal(AskDialogResult.Button2, Press(new DialogViewModel("title", "message", "Yes", "No", null), 1));
        }

        [Fact]
        public void ThreeLabelsAnswerInTheOrderTheyWereGiven()
        {
            Assert.Equal(AskDialogResult.Button1, Press(new DialogViewModel("t", "m", "Left", "Middle", "Right"), 3));
            Assert.Equal(AskDialogResult.Button2, Press(new DialogViewModel("t", "m", "Left", "Middle", "Right"), 2));
            Assert.Equal(AskDialogResult.Button3, Press(new DialogViewModel("t", "m", "Left", "Middle", "Right"), 1));
            Assert.Equal("Left", new DialogViewModel("t", "m", "Left", "Middle", "Right").LabelButton3);
        }
    }
}
