using System;

namespace Sage.Diagnostics
{
    /// <summary>
    ///   The summary and details of an error report.
    /// </summary>
    public class ExceptionErrorInfo
    {
        public string ErrorSummary { get; set; }

        public string ErrorDetails { get; set; }
    }

    /// <summary>
    ///   An exception handler that reports the exceptions it handles on standard error.
    /// </summary>
    public class ReportErrorExceptionHandler : ExceptionHandler
    {
        /// <summary>
        ///   Lets a derived handler change the report of an exception.
        /// </summary>
        protected virtual void TranslateExceptionToErrorInfo(Exception e, ref ExceptionErrorInfo errorInfo)
        {
        }

        /// <summary>
        ///   Writes the summary and details of the exception to standard error.
        /// </summary>
        protected void ReportException(Exception ex)
        {
            ExceptionErrorInfo errorInfo = new ExceptionErrorInfo { ErrorSummary = ex.Message, ErrorDetails = ex.ToString() };
            TranslateExceptionToErrorInfo(ex, ref errorInfo);
            Console.Error.WriteLine(errorInfo.ErrorSummary);
            Console.Error.WriteLine(errorInfo.ErrorDetails);
        }
    }

    /// <summary>
    ///   Writes error trace messages to <see cref="System.Diagnostics.Trace" />.
    /// </summary>
    public static class ErrorTrace
    {
        public static void WriteLine(object source, string format, params object[] args)
        {
            System.Diagnostics.Trace.WriteLine(String.Format(format, args), source.GetType().FullName);
        }
    }
}
