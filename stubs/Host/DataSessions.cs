// Stand-in for the host's data sessions: one order data session per order, its manager, the order processor, load/close handlers.
using System;
using System.Collections.Generic;
using System.Linq;
using Valdano.DradaRio.AppFW.DocumentManagement;
using Valdano.DradaRio.ApplicationDataSessionInfra;
using Valdano.DradaRio.CoreComponents.Interface.PersistenceInterface;
using Valdano.DradaRio.CoreComponents.Interface.TaskFramework;
using Valdano.DradaRio.CoreComponents.TaskFramework;
using Valdano.DradaRio.FadInterface;
using Valdano.DradaRio.FadInterface.Design;
using Valdano.DradaRio.Interface.AppFW.AppFWInterface;
using Valdano.DradaRio.SystemFW;
using Valdano.DradaRio.TaskFramework;

namespace Valdano.DradaRio.Interface.AppFW.AppFWInterface
{
    public enum TeTechnologyContext
    {
        INVALIDTECHNOLOGY,
        TOP,
        System,
        Design
    }
}

namespace Valdano.DradaRio.CoreComponents.Interface.PersistenceInterface
{
    // Hands out the data-model objects of a session by type (null when the session has none of that type).
    public class TcDataScope
    {
        private readonly Func<Type, object> mProvider;

        public TcDataScope(Func<Type, object> provider)
        {
            mProvider = provider;
        }

        public T GetPDMObject<T>() where T : class
        {
            return mProvider(typeof(T)) as T;
        }
    }

    public interface TiDataSession
    {
        Guid OrderId { get; }

        IEnumerable<Uri> DocumentUris { get; }

        TiTaskFactory TaskFactory { get; }

        TcDataScope DataScope { get; }
    }

    // One session per order serves every technology context.
    public interface TiDataSessionManager
    {
        TiDataSession GetDataSession(Guid orderId, TeTechnologyContext context);

        TiDataSession GetDataSession(Uri documentUri, TeTechnologyContext context);

        void Register(TiDataSession session);

        void Unregister(Guid orderId);
    }
}

namespace Valdano.DradaRio.AppFW.MVVM.ViewModel
{
    public interface TiContextManager
    {
    }

    public class TcContextManager : TiContextManager
    {
    }
}

namespace Valdano.DradaRio.ApplicationDataSessionInfra
{
    public class TcDataSessionManager : TiDataSessionManager
    {
        private readonly object mLock = new object();
        private readonly List<TiDataSession> mSessions = new List<TiDataSession>();

        public TiDataSession GetDataSession(Guid orderId, TeTechnologyContext context)
        {
            lock (mLock)
            {
                return mSessions.FirstOrDefault(s => s.OrderId == orderId);
            }
        }

        public TiDataSession GetDataSession(Uri documentUri, TeTechnologyContext context)
        {
            lock (mLock)
            {
                return mSessions.FirstOrDefault(s => s.DocumentUris.Contains(documentUri));
            }
        }

        public void Register(TiDataSession session)
        {
            lock (mLock)
            {
                mSessions.RemoveAll(s => s.OrderId == session.OrderId);
                mSessions.Add(session);
            }
        }

        public void Unregister(Guid orderId)
        {
            lock (mLock)
            {
                mSessions.RemoveAll(s => s.OrderId == orderId);
            }
        }
    }

    public class TcOrderInfo
    {
        public TcOrderInfo(Guid orderId)
        {
            OrderId = orderId;
        }

        public Guid OrderId { get; }
    }

    // What the host asks the plug-in about the FAB part (TcFabPartHandler implements it).
    public interface TiLoadHandler
    {
        TcFileContent GetOriginalGeoFile(long documentID);

        bool IsImportDataAvailable(long documentID);

        TcFileContent LoadOriginalFile(long documentID);

        string GetOriginalFileName(long documentID);

        TiPartDesignLabelling GetPartLabellingData(long documentID);

        TiPartDesign GetDesignPart(long documentID);

        byte[] GetPartFromFab(long fabDocumentId);

        bool IsAssembly(long fabDocumentId);

        IEnumerable<Valdano.DradaRio.FadInterface.TiPart> GetSubParts(long fabDocumentId);

        long GetRevisionNumber(long documentID);

        IEnumerable<string> GetBendSolutionNames(long documentID);

        TcFileContent GetBendMetaData(long documentID, Guid alternativeID);

        TsPartMappingAttributes GetMappingAttributes(long documentID);
    }

    public class TcCloseHandler
    {
        // The host forgets the order's data session once its document is closed.
        public virtual void PostClosing(Guid orderId, long fabDocumentId)
        {
            TcComponentRegistry.Instance.GetRegisteredComponent<TiDataSessionManager>()?.Unregister(orderId);
        }
    }

    public class TcOrderProcessor
    {
        private readonly TiLoadHandler mLoadHandler;
        private readonly TiSaveHandler mSaveHandler;
        private readonly TcCloseHandler mCloseHandler;
        private TcOrderDataSession mSession;

        public TcOrderProcessor(TiLoadHandler loadHandler, TiSaveHandler saveHandler, TcCloseHandler closeHandler)
        {
            mLoadHandler = loadHandler;
            mSaveHandler = saveHandler;
            mCloseHandler = closeHandler;
        }

        // Creates the session and its solution document and registers both with the host.
        public TcOrderDataSession CreateOrderDataSessionOnUIThread(TcOrderInfo orderInfo, long fabDocumentId, string fabDocumentName)
        {
            mSession = new TcOrderDataSession(orderInfo, mLoadHandler, mSaveHandler, mCloseHandler, fabDocumentId, fabDocumentName);
            TcComponentRegistry.Instance.GetRegisteredComponent<TiDocumentManager>().AddSolutionDocument(mSession.SolutionDocument);
            TcComponentRegistry.Instance.GetRegisteredComponent<TiDataSessionManager>().Register(mSession);
            return mSession;
        }

        // Unregisters the session this processor created; its document stays open until the session closes it.
        public void Cleanup()
        {
            if (mSession != null)
            {
                TcComponentRegistry.Instance.GetRegisteredComponent<TiDataSessionManager>().Unregister(mSession.OrderId);
                mSession = null;
            }
        }
    }

    public class TcOrderDataSession : TiDataSession
    {
        private readonly TiLoadHandler mLoadHandler;
        private readonly TiSaveHandler mSaveHandler;
        private readonly Dictionary<Type, object> mPdmObjects = new Dictionary<Type, object>();

        public TcOrderDataSession(TcOrderInfo orderInfo, TiLoadHandler loadHandler, TiSaveHandler saveHandler,
            TcCloseHandler closeHandler, long documentId, string documentName)
        {
            OrderId = orderInfo.OrderId;
            mLoadHandler = loadHandler;
            mSaveHandler = saveHandler;
            CloseHandler = closeHandler;
            DocumentId = documentId;
            DocumentName = documentName;
            Model = new TcOrderModel { PartName = documentName, FabId = documentId };
            SolutionDocument = new TcSolutionDocument(OrderId, documentName, this);
            var bulletin = TcComponentRegistry.Instance.GetRegisteredComponent<TiTaskBulletin>() as TcTaskBulletin;
            if (bulletin == null)
            {
                bulletin = new TcTaskBulletin();
                TcComponentRegistry.Instance.Register<TiTaskBulletin>(bulletin);
            }

            TaskFactory = new TcTaskFactory(bulletin, RunTask);
            DataScope = new TcDataScope(GetPDMObject);
        }

        public Guid OrderId { get; }

        public long DocumentId { get; }

        public string DocumentName { get; }

        // The order's data: what the tasks build and what the save handler writes.
        public TcOrderModel Model { get; }

        public TcSolutionDocument SolutionDocument { get; }

        public TcCloseHandler CloseHandler { get; }

        public TiTaskFactory TaskFactory { get; }

        public TcDataScope DataScope { get; }

        public IEnumerable<Uri> DocumentUris => SolutionDocument.GetDocuments().Select(d => d.Uri).ToList();

        public Uri GetRootPartUri()
        {
            return SolutionDocument.Uri;
        }

        public void Save(TiSolutionDocument solutionDocument)
        {
            mSaveHandler.SaveDocument(solutionDocument, this);
            solutionDocument.IsModified = false;
        }

        public void CloseSolutionDocument(TiSolutionDocument solutionDocument)
        {
            TcComponentRegistry.Instance.GetRegisteredComponent<TiDocumentManager>().CloseSolutionDocument(solutionDocument);
            CloseHandler?.PostClosing(OrderId, DocumentId);
        }

        public TsPartMappingAttributes GetMappingAttributes()
        {
            return mLoadHandler.GetMappingAttributes(DocumentId);
        }

        public TiPartDesignLabelling GetPartLabellingData()
        {
            return mLoadHandler.GetPartLabellingData(DocumentId);
        }

        private void RunTask(TcTaskTypeIdentification taskId, TcTaskParam taskParam)
        {
            lock (Model)
            {
                Model.Apply(taskId?.TaskTypeID, taskParam);
                SolutionDocument.SyncAlternatives(Model);
            }
        }

        private object GetPDMObject(Type type)
        {
            lock (mPdmObjects)
            {
                object pdmObject;
                if (!mPdmObjects.TryGetValue(type, out pdmObject))
                {
                    if (type == typeof(Valdano.DradaRio.ValdanoTechnologyInfra.ProcessDataModel.TcCADPart))
                    {
                        pdmObject = new Valdano.DradaRio.ValdanoTechnologyInfra.ProcessDataModel.TcCADPart(Model);
                    }
                    else if (type == typeof(Valdano.DradaRio.ValdanoTechnologyInfra.ProcessDataModel.TcDesignedPart))
                    {
                        pdmObject = new Valdano.DradaRio.ValdanoTechnologyInfra.ProcessDataModel.TcDesignedPart(Model);
                    }

                    mPdmObjects[type] = pdmObject;
                }

                return pdmObject;
            }
        }
    }
}
