// Stand-in for the TTNG job document: work part, control tasks and work results, stored as JSON (TtngJson.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using Valdano.DradaRio.Common.TtngDocumentUtility;
using Valdano.DradaRio.Common.TtngReadWriteImpl;
using Valdano.DradaRio.Common.TtngReadWriteInterface.ControlTasks;

namespace Valdano.DradaRio.Common.TtngReadWriteInterface
{
    public interface TiTtngDocument
    {
        TcWorkPart WorkPart { get; }
        IList<TcControlTask> Tasks { get; }
        TcWorkResults WorkResults { get; set; }
        void SynchInputAndResults();
        byte[] Save();
    }

    public class TcWorkPart
    {
        public string Name { get; set; }
    }

    public class TcControlTask
    {
        public string TaskTypeID { get; set; }
        public TcControlTaskParam TaskParam { get; set; }
    }

    public class TcWorkResults
    {
        public TcGeometryResult GeometryAsDesignedResult { get; set; }
        public IList<TcAlternativeResult> AlternativeResults { get; } = new List<TcAlternativeResult>();
    }

    public class TcGeometryResult
    {
        public IDictionary<string, string> Values { get; } = new Dictionary<string, string>();
    }

    public class TcResultFile
    {
        public string FileName { get; set; }
        public byte[] Content { get; set; }
    }

    public class TcAlternativeResult
    {
        public Guid Id { get; set; }
        public IDictionary<string, string> Values { get; } = new Dictionary<string, string>();
        public IList<TcResultFile> NcFiles { get; } = new List<TcResultFile>();
        public IList<TcResultFile> SetupReports { get; } = new List<TcResultFile>();

        public IList<TcResultFile> GetNcFileResources()
        {
            return NcFiles;
        }

        public IList<TcResultFile> GetSetupReports()
        {
            return SetupReports;
        }
    }

    public class TcTTNGFileReader
    {
        private readonly byte[] mFile;

        public TcTTNGFileReader(byte[] file)
        {
            mFile = file;
        }

        // A fresh document on each call; throws InvalidDataException on unreadable bytes.
        public TiTtngDocument ReadDocument()
        {
            return new TcTtngDocumentResourceFactory().OpenTtngFile(mFile);
        }
    }
}

namespace Valdano.DradaRio.Common.TtngReadWriteImpl
{
    using Valdano.DradaRio.Common.TtngReadWriteInterface;

    public class TcTtngDocument : TiTtngDocument
    {
        public TcTtngDocument(string workPartName)
        {
            WorkPart = new TcWorkPart { Name = workPartName };
        }

        public TcWorkPart WorkPart { get; }
        public IList<TcControlTask> Tasks { get; } = new List<TcControlTask>();
        public TcWorkResults WorkResults { get; set; }

        // With results present, the control tasks are taken as applied (the results stand for them) and are
        // removed, so loading the document again does not run them twice; of alternative results sharing an
        // id only the last is kept. Without results nothing changes.
        public void SynchInputAndResults()
        {
            if (WorkResults == null)
            {
                return;
            }

            Tasks.Clear();
            var alternatives = WorkResults.AlternativeResults.GroupBy(result => result.Id).Select(group => group.Last()).ToList();
            WorkResults.AlternativeResults.Clear();
            foreach (var alternative in alternatives)
            {
                WorkResults.AlternativeResults.Add(alternative);
            }
        }

        public byte[] Save()
        {
            return TcTtngJson.Write(this);
        }
    }

    public class TcTtngDocumentResourceFactory
    {
        public TiTtngDocument OpenTtngFile(byte[] file)
        {
            if (file == null || file.Length == 0)
            {
                throw new System.IO.InvalidDataException("The data is not a readable TTNG document: no bytes");
            }

            return TcTtngJson.Read(file);
        }

        public TiTtngDocument CreateTtngDocument(string workPartName)
        {
            return new TcTtngDocument(workPartName);
        }

        public IList<TcControlTask> ReadActionStream(string json)
        {
            return TcTtngJson.ReadActionStream(json);
        }

        public TcCellInfo CreateCellInfo(int cellId, string machineName)
        {
            return new TcCellInfo { CellId = cellId, MachineName = machineName };
        }
    }
}
