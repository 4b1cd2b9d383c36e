/*
 * Passes an exception to the first registered handler whose type it matches, in registration
 * order. Each registration wraps a typed action in a handler that tries an as-cast.
 * TryHandleException reports whether any handler ran.
 */
using System;
using System.Collections.Generic;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.CADCAMService
{
    public class TcErrorHandler           
    {
        private readonly List<TcExceptionHandlerBase> mHandlers = new List<TcExceptionHandlerBase>();

        /// <summary>
        /// At most one handler runs. If a handler for Exception is registered first, more specific
        /// handlers registered later never run.
        /// </summary>
        public bool TryHandleException(Exception exception)
        {
            bool wasHandled = false;

            foreach (TcExceptionHandlerBase handler in mHandlers)
            {
                if (!handler.TryHandle(exception)) continue;

                wasHandled = true;

                break;
            }

            return wasHandled;
        }

        public void RegisterExceptionHandler<TExceptionType>(Action<TExceptionType> handler)
            where TExceptionType : class
        {
            mHandlers.Add(new TcExceptionHandler<TExceptionType>(handler));
        }


        protected abstract class TcExceptionHandlerBase
        {
            public abstract bool TryHandle(Exception exception);
        }

        protected class TcExceptionHandler<TException> : TcExceptionHandlerBase where TException : class
        {
            private readonly Action<TException> mHandler;

            public TcExceptionHandler(Action<TException> handler)
            {
                mHandler = handler;
            }

            public override bool TryHandle(Exception exception)
            {
                // The as-cast also matches subclasses of TException. A null exception matches
                // nothing, so it is reported as unhandled.
                var castedException = exception as TException;
                if (castedException == null) return false;

                mHandler.Invoke(castedException);
                return true;
            }
        }
    }
}
