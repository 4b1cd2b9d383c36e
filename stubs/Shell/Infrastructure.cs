// Stand-in for the host's infrastructure helpers: memory info, error reporter, temp files, file/stream helpers, assembly helper.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Valdano.DradaRio.Common.Infrastructure.TempFiles;
using Valdano.DradaRio.Common.InfrastructureInterface;
using Valdano.DradaRio.Common.InfrastructureInterface.Exceptions;
using Valdano.DradaRio.Common.InfrastructureInterface.MemoryInformation;

namespace Valdano.DradaRio.Common.InfrastructureInterface.MemoryInformation
{
    public interface TiMemoryInfo
    {
        bool IsSystemMemoryLow(uint lowMemoryPercent);
        ulong GetFreeRAMInMBytes();
        ulong GetRAMShareInMBytesForCurrentProcess();
    }
}

namespace Valdano.DradaRio.Common.Infrastructure.MemoryInformation
{
    // Reads MemTotal and MemAvailable (or MemFree) from /proc/meminfo.
    public class TcMemoryInfo : TiMemoryInfo
    {
        private const string MemInfoPath = "/proc/meminfo";

        public bool IsSystemMemoryLow(uint lowMemoryPercent)
        {
            ulong total = ReadKiloBytes("MemTotal");
            return ReadAvailableKiloBytes() * 100 < total * lowMemoryPercent;
        }

        public ulong GetFreeRAMInMBytes()
        {
            return ReadAvailableKiloBytes() / 1024;
        }

        public ulong GetRAMShareInMBytesForCurrentProcess()
        {
            using (Process process = Process.GetCurrentProcess())
            {
                return (ulong)process.WorkingSet64 / (1024 * 1024);
            }
        }

        private ulong ReadAvailableKiloBytes()
        {
            Dictionary<string, ulong> values = Read();
            return values.ContainsKey("MemAvailable") ? values["MemAvailable"] : ReadKiloBytes("MemFree");
        }

        private ulong ReadKiloBytes(string key)
        {
            Dictionary<string, ulong> values = Read();
            if (!values.ContainsKey(key))
            {
                throw new InvalidOperationException(key + " is missing in " + MemInfoPath);
            }
            return values[key];
        }

        private Dictionary<string, ulong> Read()
        {
            var values = new Dictionary<string, ulong>();
            foreach (string line in File.ReadAllLines(MemInfoPath))
            {
                string[] parts = line.Split(new[] { ':', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                ulong value;
                if (parts.Length >= 2 && ulong.TryParse(parts[1], out value))
                {
                    values[parts[0]] = value;
                }
            }
            return values;
        }
    }
}

namespace Valdano.DradaRio.Common.InfrastructureInterface.Exceptions
{
    public interface TiErrorReporter
    {
        string FormatError(Exception exception);
    }
}

namespace Valdano.DradaRio.Common.Infrastructure.Exceptions
{
    public class TcErrorReporter : TiErrorReporter
    {
        public TcErrorReporter(TiInteractionService interactionService)
        {
        }

        // The messages of the exception and of all its inner exceptions, outermost first.
        public string FormatError(Exception exception)
        {
            var messages = new List<string>();
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                if (!(current is AggregateException) || current.InnerException == null)
                {
                    messages.Add(current.Message);
                }
            }
            return string.Join(" -> ", messages);
        }
    }
}

namespace Valdano.DradaRio.Common.Infrastructure.TempFiles
{
    public class TcTempFile
    {
        public TcTempFile(string path)
        {
            Path = path;
        }

        public string Path { get; }
        public bool KeepFile { get; set; }
    }

    public interface TiTempFileFactory
    {
        TcTempFile CreateTempFile(string extension);
        TcTempFile CreateTempFile(string baseName, string extension);
    }

    public class TcTempFileFactory : TiTempFileFactory
    {
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "LanmeVikTemp");

        public TcTempFile CreateTempFile(string extension)
        {
            Directory.CreateDirectory(mFolder);
            return new TcTempFile(Path.Combine(mFolder, Guid.NewGuid().ToString("N") + extension));
        }

        // The file keeps its base name, so it lives in a folder of its own.
        public TcTempFile CreateTempFile(string baseName, string extension)
        {
            string folder = Path.Combine(mFolder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return new TcTempFile(Path.Combine(folder, baseName + extension));
        }
    }

    public class TcTempFileFactoryProxy : TiTempFileFactory
    {
        private static TiTempFileFactory Factory =>
            SystemFW.TcComponentRegistry.Instance.GetRegisteredComponent<Infrastructure.IO.TcTempFileFactoryProvider>()?.TempFileFactory
            ?? new TcTempFileFactory();

        public TcTempFile CreateTempFile(string extension)
        {
            return Factory.CreateTempFile(extension);
        }

        public TcTempFile CreateTempFile(string baseName, string extension)
        {
            return Factory.CreateTempFile(baseName, extension);
        }
    }
}

namespace Valdano.DradaRio.Common.Infrastructure.IO
{
    public class TcTempFileFactoryProvider
    {
        public TiTempFileFactory TempFileFactory { get; } = new TcTempFileFactory();
    }

    public static class TcFileProcessor
    {
        public static MemoryStream FileToStream(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            return new MemoryStream(bytes, 0, bytes.Length, false, true);
        }
    }

    public static class TcStreamExtensions
    {
        public static byte[] ToByteArray(this Stream stream)
        {
            var memoryStream = stream as MemoryStream;
            if (memoryStream != null)
            {
                return memoryStream.ToArray();
            }
            using (var copy = new MemoryStream())
            {
                if (stream.CanSeek)
                {
                    stream.Position = 0;
                }
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}

namespace Valdano.DradaRio.Common.Infrastructure.Collections
{
    public static class TcEnumerableExtensions
    {
        public static List<T> ToList<T>(IEnumerable<T> items)
        {
            return items == null ? new List<T>() : new List<T>(items);
        }
    }
}

namespace Valdano.DradaRio.SystemFW.Helper
{
    public static class TcAssemblyHelper
    {
        // The version of the assembly whose code asks for it.
        public static string AssemblyVersion
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                Assembly assembly = Assembly.GetCallingAssembly();
                return (assembly.GetName().Version ?? new Version(0, 0, 0, 0)).ToString();
            }
        }
    }
}
