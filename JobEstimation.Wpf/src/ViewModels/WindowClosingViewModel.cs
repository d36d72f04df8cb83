/*
 * Backs a Prism dialog shown while a window is closing, offering close, cancel or return to the
 * start page. Each command raises RequestClose with a DialogResult whose parameters hold an
 * "Action" entry set to a CloseOrSaveAction value. Close and return-to-start report
 * ButtonResult.OK, and cancel reports ButtonResult.Cancel, so the caller must read "Action" to
 * tell the two OK choices apart. The title is replaced from the "Title" parameter when the dialog
 * opens.
 */
using System;
using JobEstimation.ApiClient;
using JobEstimation.Wpf.Framework;
using Prism.Commands;
using Prism.Services.Dialogs;

namespace JobEstimation.Wpf.ViewModels
{
    public class WindowClosingViewModel : ViewModelBase, IDialogAware
    {
        public string Title { get; set; } = "Closing Window";

        public WindowClosingViewModel()
        {
            SetupCommands();
        }

        private void SetupCommands()
        {
            ReturnToStartCommand = new DelegateCommand(OnReturnToStart);
            CancelCommand = new DelegateCommand(OnCancel);
            CloseCommand = new DelegateCommand(OnClose);
        }

        public DelegateCommand CloseCommand { get; set; }
        private void OnClose()
        {
            DialogParameters parameters = new DialogParameters()
                { { "Action", CloseOrSaveAction.Close } };

            RaiseRequestClose(new DialogResult(ButtonResult.OK, parameters));
        }

        public DelegateCommand CancelCommand { get; set; }
        private void OnCancel()
        {
            DialogParameters parameters = new DialogParameters()
                { { "Action", CloseOrSaveAction.Cancel } };

            RaiseRequestClose(new DialogResult(ButtonResult.Cancel, parameters));
        }

        public DelegateCommand ReturnToStartCommand { get; set; }
        private void OnReturnToStart()
        {
            DialogParameters parameters = new DialogParameters()
                { { "Action", CloseOrSaveAction.ReturnToStartPage } };

            RaiseRequestClose(new DialogResult(ButtonResult.OK, parameters));
        }

        #region IDialogAware

        /// <summary>
        /// The dialog never vetoes closing, so a RequestClose raised by any command takes effect.
        /// </summary>
        public bool CanCloseDialog() => true;
        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // The "Title" parameter overwrites the initial "Closing Window" text each time the
            // dialog opens.
            Title = parameters.GetValue<String>("Title");
        }
        public event Action<IDialogResult> RequestClose;

        protected virtual void RaiseRequestClose(IDialogResult dialogResult)
        {
            // The null check makes this a no-op if nothing has subscribed to RequestClose yet.
            RequestClose?.Invoke(dialogResult);
        }

        #endregion
    }
}
