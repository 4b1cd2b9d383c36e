/*
 * Starts the plug-in from the command line in auto work or interactive mode, with the design and
 * bend input processors registered, then blocks until the registered application signals Exited or
 * standard input ends. Depending on the ConsoleChannel setting, standard input is watched either
 * by the CAD/CAM service, through TcCadCamService.ConsoleInputEnded, or by a reader thread of this
 * program. Afterwards it stops and cleans up the launcher and returns 0. Bad arguments return 2
 * before anything starts.
 */
using System;
using System.Threading;
using Valdano.DradaRio.AppFW.BaseFramework;
using Valdano.DradaRio.AppFW.BaseFramework.AppFWInterface;
using Valdano.DradaRio.AppFW.BaseFramework.ApplicationSettings;
using Valdano.DradaRio.Common.CadCamConnector.CadCamService;
using Valdano.DradaRio.SystemFW;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik;

namespace Valdano.DradaRio.Examples.Host
{
    /// <summary>
    /// Plays the host application's part: starts the plug-in, waits until the application shuts down or
    /// standard input ends, then stops it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool auto = false;
            // address also marks the mode. It stays null when neither --auto nor --interactive is
            // given.
            string address = null;
            string pool = null;
            uint lowMemoryPercent = 0;
            int parentPid = -1;
            try
            {
                // Each option takes its values with args[++i]. A missing value therefore throws
                // IndexOutOfRangeException, which the catch turns into the usage message; for
                // example, "--auto" alone fails on args[1].
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--auto":
                            auto = true;
                            address = args[++i];
                            pool = args[++i];
                            lowMemoryPercent = uint.Parse(args[++i]);
                            break;
                        case "--interactive":
                            address = args[++i];
                            break;
                        case "--parent":
                            parentPid = int.Parse(args[++i]);
                            break;
                        default:
                            // Any unrecognised argument, including a stray value, ends in the
                            // usage message.
                            throw new ArgumentException(args[i]);
                    }
                }

                if (address == null)
                {
                    throw new ArgumentException("no mode");
                }
            }
            catch (Exception)
            {
                Console.Error.WriteLine("usage: Host.exe (--auto <announcementAddress> <pool> <lowMemoryPercent> | " +
                                        "--interactive <serviceUri>) [--parent <pid>]");
                // Exit code 2 marks a usage error. Nothing has been started yet, so there is
                // nothing to clean up.
                return 2;
            }

            var launcher = new TcTechZoneServiceLauncher();
            launcher.InitializeStartupComponent();
            launcher.RegisterProcessor(TeInputProcessorType.eDesign);
            launcher.RegisterProcessor(TeInputProcessorType.eBend);
            if (auto)
            {
                launcher.StartAutoWorkService(parentPid, address, pool, lowMemoryPercent);
            }
            else
            {
                launcher.StartInteractiveService(parentPid, address);
            }

            // With the console channel on, the connector reads standard input; otherwise this program does.
            WaitHandle inputEnded = TcCadCamService.ConsoleInputEnded;
            // It starts false, so it stays false unless TryGetValue writes the setting into it.
            bool consoleChannel = false;
            TcComponentRegistry.Instance.GetRegisteredComponent<TiApplicationSettingsManager>()
                .TryGetValue("ConsoleChannel", ref consoleChannel);
            // An empty address also makes this program read standard input, even when the console
            // channel is on.
            if (!consoleChannel || address.Length == 0)
            {
                var ended = new ManualResetEvent(false);
                // IsBackground keeps a thread still blocked in ReadLine from holding the process
                // open after Main returns.
                new Thread(() =>
                {
                    while (Console.In.ReadLine() != null)
                    {
                    }

                    ended.Set();
                }) { IsBackground = true }.Start();
                inputEnded = ended;
            }

            // The cast throws InvalidCastException if the registered TiApplication is not a
            // TcApplication.
            var application = (TcApplication)TcComponentRegistry.Instance.GetRegisteredComponent<TiApplication>();
            WaitHandle.WaitAny(new[] { application.Exited, inputEnded });

            // Teardown runs in reverse of startup, and the startup component is cleaned up last.
            launcher.StopServices();
            launcher.Dispose();
            launcher.CleanupStartupComponent();
            return 0;
        }
    }
}
