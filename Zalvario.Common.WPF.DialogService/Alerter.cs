/*
 * Reports exceptions and errors to the user in Windows Forms message boxes, and writes exception
 * text to the Windows event log. It is exported through MEF as IAlerter. Both exception paths
 * first reduce the exception to the message of its deepest inner exception.
 */
using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Windows.Forms;
using Application = System.Windows.Forms.Application;
using MessageBox = System.Windows.Forms.MessageBox;

using Zalvario.Common.WPF.ViewModelBase.Interfaces;

namespace Zalvario.Common.WPF.DialogService
{
    [Export(typeof(IAlerter))]
    public class Alerter : IAlerter
    {
        /// <summary>
        /// Recurses down the InnerException chain and returns the message of the last exception,
        /// which has no inner exception.
        /// </summary>
        private string InnermostMessage(Exception ex)
        {
            return ex.InnerException == null ? ex.Message : InnermostMessage(ex.InnerException);
        }

        public void ReportException(Exception ex)
        {
            // A UserCancelledException is dropped silently, so a user's cancellation never shows a
            // message box.
            if (!(ex is UserCancelledException)) MessageBox.Show(InnermostMessage(ex));
        }

        public void LogException(Exception ex)
        {
            WriteLog(InnermostMessage(ex), EventLogEntryType.Error);
        }

        private void WriteLog(string text, EventLogEntryType type)
        {
            // The log is named by Application.CompanyName, and entries are written under a source
            // named by Application.ProductName.
            var appLog = new EventLog(Application.CompanyName);
            var sourceName = Application.ProductName;
            appLog.Source = sourceName;
            appLog.WriteEntry(text, type);
        }

        public void ReportError(string msg)
        {
            MessageBox.Show(msg);
        }
    }
}
