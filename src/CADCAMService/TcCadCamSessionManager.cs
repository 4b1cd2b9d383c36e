/*
 * Keeps the open CAD/CAM sessions keyed by fab document id, creating them through the session
 * factory and removing them when their part closes. It is passed to each session as its close-part
 * callback. NotifyPartClosed therefore removes the session and, unless it was canceled, informs
 * the part state notifier. mLock guards creation, removal, saving and the shutdown flag. Once
 * WaitForAllCalculationsToComplete sets that flag, CreateSession always throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valdano.DradaRio.Common.Infrastructure.Logging;
using Valdano.DradaRio.Common.Infrastructure.Logging.Extensions;
using Valdano.DradaRio.Common.Infrastructure.Threading.Tasks;
using Valdano.DradaRio.SystemFW.Helper;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.SaveCloseHandlers;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.CADCAMService
{
    public sealed class TcCadCamSessionManager : TiLoggerMixin, TiClosePartCallback
    {
        private readonly TcCadCamSessionFactoryBase mCadCamSessionFactory;
        private readonly TcPartStateNotifier mPartStateNotifier;
        /// <summary>
        /// At most one session per fab document id; Add in CreateSession throws ArgumentException
        /// for a duplicate id.
        /// </summary>
        private readonly Dictionary<long, TcCadCamSession> mCadCamSessions = new Dictionary<long, TcCadCamSession>();
        private readonly object mLock = new object();
        /// <summary>
        /// Set only by WaitForAllCalculationsToComplete and never cleared.
        /// </summary>
        private bool mPreventNewSession;

        public TcCadCamSessionManager(TcCadCamSessionFactoryBase cadCamSessionFactory,
                                      TcPartStateNotifier partStateNotifier)
        {
            mCadCamSessionFactory = cadCamSessionFactory;
            mPartStateNotifier = partStateNotifier;
        }

        /// <summary>
        /// Saves every session under the lock and continues past failures, reporting each one. With
        /// three sessions where one save throws, one error is reported and the method returns
        /// false.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public bool SaveAllSessions()
        {
            bool result = true;
            lock (mLock)
            foreach (TcCadCamSession session in mCadCamSessions.Values)
            {
                try
                {
                    session.Save();
                }
                catch (Exception ex)
                {
                    TcMessageUtility.ReportStatus(23310002, TeMessageType.Error, session.PartName, ex.Message);
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Loops over a copy so sessions can leave the dictionary while the loop runs. The loop
        /// takes no lock.
        /// </summary>
        public void CloseAllSessions()
        {
            foreach (TcCadCamSession session in mCadCamSessions.Values.ToList())
            {
                session.Close();
            }
        }

        public void RemoveSession(long fabDocumentId)
        {
            lock (mLock)
            {
                // The indexer throws KeyNotFoundException for an unknown id. The finally removes
                // the entry even when Cleanup throws.
                TcCadCamSession cadCamSession = mCadCamSessions[fabDocumentId];
                try
                {
                    cadCamSession.Cleanup();
                }
                finally
                {
                    mCadCamSessions.Remove(fabDocumentId);
                }
            }
        }

        public TcCadCamSession CreateSession(long fabDocumentId, Guid sessionId, CancellationTokenSource cancellationTokenSource)
        {
            lock (mLock)
            {
                // Refused once shutdown has begun, so no session can appear after the running
                // tasks were collected.
                if (mPreventNewSession)
                {
                    throw new InvalidOperationException("Session is closing");
                }

                // Passes itself as the session's close callback, which later leads to
                // NotifyPartClosed.
                TcCadCamSession cadCamSession = mCadCamSessionFactory.CreateSession(fabDocumentId, this, sessionId, cancellationTokenSource);
                mCadCamSessions.Add(fabDocumentId, cadCamSession);
                return cadCamSession;
            }
        }

        public TcCadCamSession GetSession(long fabDocumentId)
        {
            // Throws KeyNotFoundException for an unknown id, and reads without taking the lock.
            return mCadCamSessions[fabDocumentId];
        }

        /// <summary>
        /// Returns null when no session exists for the id.
        /// </summary>
        public TcCadCamSession TryGetSession(long fabDocumentId)
        {
            TcCadCamSession cadCamSession;
            mCadCamSessions.TryGetValue(fabDocumentId, out cadCamSession);
            return cadCamSession;
        }

        /// <summary>
        /// Fetches the session before removing it so its SessionCanceled flag can still be read
        /// afterwards. A canceled session is removed without notifying anyone.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification =
            "All types of exceptions are handled here")]
        public void NotifyPartClosed(long fabDocumentId)
        {
            TcCadCamSession cadCamSession = this.GetSession(fabDocumentId);
            this.RemoveSession(fabDocumentId);
            if (!cadCamSession.SessionCanceled)
            {
                mPartStateNotifier.NotifyPartClosed(fabDocumentId);
            }
        }

        /// <summary>
        /// Always null.
        /// </summary>
        public TiLogManager LogManager => null;

        public bool IsAnySessionOpen()
        {
            return mCadCamSessions.Any();
        }

        /// <summary>
        /// True only when no session is open and shutdown has not started, so this check admits one
        /// session at a time.
        /// </summary>
        public bool CanProcessNewRequest()
        {
            bool canProcessNewRequest;
            lock (mLock)
            {
                canProcessNewRequest = !IsAnySessionOpen() && !mPreventNewSession;
            }

            return canProcessNewRequest;
        }

        /// <summary>
        /// Blocks new sessions first, then collects the running tasks under the lock and waits
        /// outside it, so sessions can still be removed during the wait.
        /// </summary>
        public void WaitForAllCalculationsToComplete()
        {
            var tasksToWaitFor = new List<Task>();
            lock (mLock)
            {
                mPreventNewSession = true;

                if (mCadCamSessions.Any())
                {
                    tasksToWaitFor.AddRange(mCadCamSessions.Values.Select(cadCamSession => cadCamSession.RunningTask));
                }
            }

            tasksToWaitFor.WhenAll().Wait();
        }
    }
}
