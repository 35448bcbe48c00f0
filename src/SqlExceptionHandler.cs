/*
 * Decides which exceptions get a quit-the-app warning, and supplies the summary and detail text
 * shown for them. It is registered with ExceptionHandler the first time SqlAccessProvider is used.
 * A SqlException is judged by the numbers of its errors, and any other exception falls back to the
 * base handler's rules.
 */
using System;
using System.Data.SqlClient;
using Sage.Diagnostics;

namespace Sage.Data.Sql
{
    [Serializable]
    class SqlExceptionHandler : ReportErrorExceptionHandler
    {
        protected override bool CanHandleException(Exception ex, ref ExceptionHandler.Action action, ref ExceptionHandler.CustomHandler customHandler)
        {
            bool handled = false;
            // These defaults mean "not handled", so a SqlException whose errors are all outside
            // the list is returned as ignored, with no handler.
            action = ExceptionHandler.Action.Ignored;
            customHandler = null;

            var sqlException = ex as SqlException;
            if (sqlException != null)
            {
                foreach (SqlError sqlError in sqlException.Errors)
                {
                    switch (sqlError.Number)
                    {
                        case 207:
                        case 233:
                        case 2745:
                        case 4060:
                        case 8152:
                        case 10061:
                        case 18456:
                            {
                                handled = true;
                                action = ExceptionHandler.Action.HandledQuitAppWarning;
                                customHandler = new ExceptionHandler.CustomHandler(this.ReportException);
                                ErrorTrace.WriteLine(this,"{0} error number ",sqlError.Number);
                                break;
                            }

                        default:
                            ErrorTrace.WriteLine(this,"SQL Error {0} is not handled.",sqlError.Number);
                            break;
                    }

                    // The break inside the switch only leaves the switch, so this second break
                    // stops the scan at the first listed error, and later errors are not traced.
                    if (handled)
                    {
                        break;
                    }
                }
            }
            else
            {
                handled = base.CanHandleException(ex, ref action, ref customHandler);
            }
            return handled;
        }

        protected override void TranslateExceptionToErrorInfo(Exception e, ref ExceptionErrorInfo errorInfo)
        {
            var sqlException = e as SqlException;
            if (sqlException != null)
            {
                // There is no break after a match, so when several listed errors appear, the last
                // one sets the text. For example, errors 233 then 18456 give the user-account
                // detail. Numbers 207, 2745 and 8152 are handled but leave errorInfo unchanged.
                foreach (SqlError sqlError in sqlException.Errors)
                {
                    switch (sqlError.Number)
                    {
                        case 233:
                        case 10061:
                            errorInfo.ErrorSummary = StringResources.UnableToConnectToTheDatabase;
                            errorInfo.ErrorDetails = StringResources.TheSQLDatabaseIsUnavailableContactYourDatabaseAdministrator;
                            break;
                        case 4060:
                        case 18456:
                            errorInfo.ErrorSummary = StringResources.UnableToConnectToTheDatabase;
                            errorInfo.ErrorDetails = StringResources.YouMustHaveAUserAccountToConnectToTheSQLDatabase;
                            break;
                    }
                }
            }
        }

    }
}
