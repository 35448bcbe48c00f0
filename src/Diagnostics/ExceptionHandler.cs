using System;
using System.Collections.Generic;

namespace Sage.Diagnostics
{
    /// <summary>
    ///   Decides what an exception means to the application. Registered handlers are asked in
    ///   turn by <see cref="Handle" />.
    /// </summary>
    public class ExceptionHandler
    {
        public enum Action
        {
            Ignored,
            HandledQuitAppWarning
        }

        public delegate void CustomHandler(Exception ex);

        static List<ExceptionHandler> handlers = new List<ExceptionHandler>();

        public static void Register(ExceptionHandler handler)
        {
            lock (handlers)
            {
                handlers.Add(handler);
            }
        }

        /// <summary>
        ///   Runs the custom handler of the first registered handler that can handle the
        ///   exception and returns its action; <see cref="Action.Ignored" /> when none can.
        /// </summary>
        public static Action Handle(Exception ex)
        {
            lock (handlers)
            {
                foreach (ExceptionHandler handler in handlers)
                {
                    Action action = Action.Ignored;
                    CustomHandler customHandler = null;
                    if (handler.CanHandleException(ex, ref action, ref customHandler))
                    {
                        if (customHandler != null)
                        {
                            customHandler(ex);
                        }
                        return action;
                    }
                }
            }
            return Action.Ignored;
        }

        protected virtual bool CanHandleException(Exception ex, ref Action action, ref CustomHandler customHandler)
        {
            return false;
        }
    }
}
