// Stand-in for the host's documents and windows: a solution document per order (design + alternative documents), document and window managers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Valdano.DradaRio.AppFW.DocumentManagement;
using Valdano.DradaRio.ApplicationDataSessionInfra;
using Valdano.DradaRio.SystemFW;

namespace Valdano.DradaRio.AppFW.DocumentManagement
{
    public interface TiDocument
    {
        Guid Id { get; }

        Uri Uri { get; }

        string Name { get; set; }

        bool IsModified { get; set; }

        bool IsClosed { get; }

        TcRootPart RootPart { get; }
    }

    public interface TiSolutionDocument : TiDocument
    {
        TiDocument GetDesignDocument();

        IEnumerable<TiDocument> GetAlternativeDocuments();
    }

    public class TcSCDocObject
    {
        private readonly SpaceClaim.Api.V16.Part mPart = new SpaceClaim.Api.V16.Part();

        public SpaceClaim.Api.V16.Part GetDocObject()
        {
            return mPart;
        }
    }

    public class TcRootPart
    {
        public TcSCDocObject SCDocObject { get; } = new TcSCDocObject();
    }

    public class TcDocument : TiDocument
    {
        public TcDocument(Guid id, Uri uri, string name)
        {
            Id = id;
            Uri = uri;
            Name = name;
        }

        public Guid Id { get; }

        public Uri Uri { get; }

        public string Name { get; set; }

        public virtual bool IsModified { get; set; }

        public bool IsClosed { get; internal set; }

        public TcRootPart RootPart { get; } = new TcRootPart();

        public override string ToString()
        {
            return $"{Name} <{Uri}>";
        }
    }

    // The document of one order: a design document and one document per bend alternative (its Id is the alternative id).
    public class TcSolutionDocument : TcDocument, TiSolutionDocument
    {
        private readonly TcDocument mDesignDocument;
        private readonly List<TcDocument> mAlternativeDocuments = new List<TcDocument>();

        public TcSolutionDocument(Guid orderId, string name, TcOrderDataSession session)
            : base(orderId, new Uri($"order://{orderId:N}/"), name)
        {
            Session = session;
            mDesignDocument = new TcDocument(Guid.NewGuid(), new Uri(Uri, "design"), name);
        }

        public TcOrderDataSession Session { get; }

        // Modified when the solution or any of its documents is; clearing it clears them all.
        public override bool IsModified
        {
            get { return base.IsModified || GetDocuments().Skip(1).Any(d => d.IsModified); }
            set
            {
                base.IsModified = value;
                if (!value)
                {
                    GetDocuments().Skip(1).ToList().ForEach(d => d.IsModified = false);
                }
            }
        }

        public TiDocument GetDesignDocument()
        {
            return mDesignDocument;
        }

        public IEnumerable<TiDocument> GetAlternativeDocuments()
        {
            lock (mAlternativeDocuments)
            {
                return mAlternativeDocuments.ToList();
            }
        }

        // The solution itself, its design document and its alternative documents.
        public IEnumerable<TcDocument> GetDocuments()
        {
            lock (mAlternativeDocuments)
            {
                return new TcDocument[] { this, mDesignDocument }.Concat(mAlternativeDocuments).ToList();
            }
        }

        // Keeps one alternative document per alternative of the order model.
        public void SyncAlternatives(TcOrderModel model)
        {
            lock (mAlternativeDocuments)
            {
                SyncAlternativesCore(model);
            }
        }

        private void SyncAlternativesCore(TcOrderModel model)
        {
            mAlternativeDocuments.RemoveAll(d => model.Alternatives.All(a => a.Id != d.Id));
            foreach (var alternative in model.Alternatives)
            {
                var document = mAlternativeDocuments.FirstOrDefault(d => d.Id == alternative.Id);
                if (document == null)
                {
                    document = new TcDocument(alternative.Id, new Uri(Uri, $"alternative/{alternative.Id:N}"), alternative.Name);
                    mAlternativeDocuments.Add(document);
                }

                document.Name = alternative.Name;
            }
        }

        internal void MarkClosed()
        {
            foreach (var document in GetDocuments())
            {
                document.IsClosed = true;
            }
        }
    }

    public interface TiDocumentManager
    {
        TiSolutionDocument GetSolutionDocument(Uri uri);

        TiDocument GetDocument(Guid documentId);

        IEnumerable<TiSolutionDocument> SolutionDocuments { get; }

        void AddSolutionDocument(TiSolutionDocument solutionDocument);

        void CloseSolutionDocument(TiSolutionDocument solutionDocument);
    }

    public class TcDocumentManager : TiDocumentManager
    {
        private readonly object mLock = new object();
        private readonly List<TcSolutionDocument> mSolutions = new List<TcSolutionDocument>();

        public IEnumerable<TiSolutionDocument> SolutionDocuments
        {
            get
            {
                lock (mLock)
                {
                    return mSolutions.ToList();
                }
            }
        }

        // Finds the open solution document that is, or holds, the document with this Uri; null when closed.
        public TiSolutionDocument GetSolutionDocument(Uri uri)
        {
            lock (mLock)
            {
                return mSolutions.FirstOrDefault(s => s.GetDocuments().Any(d => d.Uri == uri));
            }
        }

        public TiDocument GetDocument(Guid documentId)
        {
            lock (mLock)
            {
                return mSolutions.SelectMany(s => s.GetDocuments().Skip(1).Concat(new[] { s }))
                    .FirstOrDefault(d => d.Id == documentId);
            }
        }

        public void AddSolutionDocument(TiSolutionDocument solutionDocument)
        {
            lock (mLock)
            {
                mSolutions.Add((TcSolutionDocument)solutionDocument);
            }
        }

        public void CloseSolutionDocument(TiSolutionDocument solutionDocument)
        {
            var solution = solutionDocument as TcSolutionDocument;
            lock (mLock)
            {
                mSolutions.Remove(solution);
            }

            solution?.MarkClosed();
            var windowManager = TcComponentRegistry.Instance.GetRegisteredComponent<Valdano.DradaRio.AppFW.ViewManagement.TiWindowManager>()
                as Valdano.DradaRio.AppFW.ViewManagement.TcWindowManager;
            windowManager?.OnDocumentClosed(solution);
        }
    }
}

namespace Valdano.DradaRio.AppFW.ViewManagement
{
    public interface TiWindowManager
    {
        bool IsAnyWindowModifiedAndVisible();

        void CloseAllNativeWindows();

        void SetActiveWindow(TiDocument document);
    }

    public class TcWindowManager : TiWindowManager
    {
        public TiDocument ActiveWindow { get; private set; }

        private static TiDocumentManager Documents => TcComponentRegistry.Instance.GetRegisteredComponent<TiDocumentManager>();

        public bool IsAnyWindowModifiedAndVisible()
        {
            return Documents != null && Documents.SolutionDocuments.Any(s => s.IsModified);
        }

        public void CloseAllNativeWindows()
        {
            if (Documents != null)
            {
                foreach (var solution in Documents.SolutionDocuments)
                {
                    Documents.CloseSolutionDocument(solution);
                }
            }

            ActiveWindow = null;
        }

        // A missing or closed document leaves the active window as it is.
        public void SetActiveWindow(TiDocument document)
        {
            if (document != null && !document.IsClosed)
            {
                ActiveWindow = document;
                Console.Error.WriteLine($"Active window: {document}");
            }
        }

        internal void OnDocumentClosed(TcSolutionDocument solution)
        {
            if (solution != null && ActiveWindow != null && solution.GetDocuments().Contains(ActiveWindow))
            {
                ActiveWindow = null;
            }
        }
    }
}

namespace Valdano.DradaRio.AppFW.PersistenceUtility
{
    public static class TcDocumentHelper
    {
        public static void LinkDocuments(TiDocument first, TiDocument second)
        {
            // The stand-in keeps no links between documents.
        }
    }

    public static class TcPersistenceClientHelper
    {
        public static Stream GetImportedFileData(string path)
        {
            return File.Exists(path) ? new MemoryStream(File.ReadAllBytes(path)) : null;
        }

        public static void SetModified(TiDocument document)
        {
            document.IsModified = true;
        }

        public static void SetModified(IEnumerable<TiDocument> documents)
        {
            foreach (var document in documents)
            {
                document.IsModified = true;
            }
        }
    }
}
