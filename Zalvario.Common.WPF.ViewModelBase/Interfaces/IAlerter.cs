/*
 * A contract for reporting exceptions or error messages and for logging exceptions; the tests
 * implement it to record each call.
 */
using System;

namespace Zalvario.Common.WPF.ViewModelBase.Interfaces
{
    public interface IAlerter
    {
        void ReportException(Exception ex);
        void ReportError(string msg);
        void LogException(Exception ex);
    }
}
