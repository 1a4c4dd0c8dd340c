/*
 * Base for view-models. SetProperty stores a new value in a backing field and raises
 * PropertyChanged with the calling property's name only when the value differs. RaiseCloseRequest
 * fires RequestClose for whichever view listens. DialogService and Alerter read and write static
 * fields, so setting them on any instance changes them for every view-model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Zalvario.Common.WPF.ViewModelBase.Interfaces;

namespace Zalvario.Common.WPF.ViewModelBase.Classes
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        // One dialog service and one alerter for all the view-models: the main window's view-model sets them.
        private static IDialogService _dialogService;
        private static IAlerter _alerter;

        public ViewModelBase(ViewModelBase parent)
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler RequestClose;

        public IDialogService DialogService
        {
            get => _dialogService;
            set => _dialogService = value;
        }

        public IAlerter Alerter
        {
            get => _alerter;
            set => _alerter = value;
        }

        protected void SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // The comparison uses EqualityComparer<T>.Default. For reference types that don't
            // override Equals, a different object with the same contents still counts as a change.
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void RaiseCloseRequest()
        {
            RequestClose?.Invoke(this, EventArgs.Empty);
        }
    }
}
