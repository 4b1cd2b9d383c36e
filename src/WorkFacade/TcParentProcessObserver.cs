using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.Remoting.Contexts;
using Valdano.DradaRio.Common.Infrastructure.Logging;
using Valdano.DradaRio.SystemFW.Helper;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.CADCAMService;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade
{
	/// <summary>
	/// Closes this application when the process that launched it exits.
	/// </summary>
	public class TcParentProcessObserver : IDisposable
	{
		private TiShutdownHandler mShutdownHandler;//<- Nothing Critical if its changed/modified in multi-threaded environment
		private readonly Process mParentProc;
		private readonly string mParentProcessName = string.Empty;

		public TcParentProcessObserver(int parentPid)
		{
			try
			{
				// A parent id of -1 means no parent is observed and no exit event is ever raised.
				if (parentPid != -1)
				{
					mParentProc = Process.GetProcessById(parentPid);
					// Without this, the Exited event is never raised.
					mParentProc.EnableRaisingEvents = true;
					mParentProc.Exited += OnParentProcExited;
					// The name is the parent's process name and is only used in messages.
					mParentProcessName = mParentProc.ProcessName;
				}
			}
			catch (ArgumentException)
			{
				TcMessageUtility.LogMessageInEnglish(
					MessageResources.NoParentProcess,
					Common.Infrastructure.Logging.TeLoggingLevel.Error,
					parentPid.ToString(CultureInfo.InvariantCulture));
				//We are killing current process to ensure that will never call for kill parent process afterterms it's already died. 
				//This scenario will never come but to be on safer side kill the process by ourself
				Process.GetCurrentProcess().Kill();
			}
		}

		public void SetShutdownHandler(TiShutdownHandler shutdownHandler)
		{
			mShutdownHandler = shutdownHandler;
			// Unhooks the exit handler when shutdown starts, so a parent exit during shutdown does
			// not force a second close.
			mShutdownHandler.TecZoneShuttingDown += UnregisterObserver;
		}

		private void UnregisterObserver(object sender, EventArgs e)
		{
			if (mParentProc != null)
			{
				mParentProc.Exited -= OnParentProcExited;
			}
			mShutdownHandler.TecZoneShuttingDown -= UnregisterObserver;
		}

		private void OnParentProcExited(object sender, EventArgs e)
		{
			TcMessageUtility.ReportStatus(MessageResources.ParentProcessDied, Common.Infrastructure.Logging.TeMessageType.Initial, mParentProcessName);
			TcMessageUtility.LogMessageInEnglish(MessageResources.ParentProcessDied, Common.Infrastructure.Logging.TeLoggingLevel.Information, mParentProcessName);
			var message = TcMessageUtility.GetMessageInEnglish(MessageResources.ParentProcessDied, mParentProcessName);
			// With no shutdown handler registered yet, the process exits directly instead.
			if (mShutdownHandler != null)
			{
				mShutdownHandler.ForceCloseTecZone(message);
			}
			else
			{
				//There can be case that parent process terminates before regitering the shutdown so lets kill TecZone process
				Environment.Exit(MessageResources.ParentProcessDied);
			}
		}

		public void Dispose()
		{
			if (mParentProc != null)
			{
				mParentProc.Exited -= OnParentProcExited;
				mParentProc.Dispose();
			}

			if (mShutdownHandler != null)
			{
				mShutdownHandler.TecZoneShuttingDown -= UnregisterObserver;
			}

			// There is no finalizer; this only marks the object as cleaned up.
			GC.SuppressFinalize(this);
		}
	}
}
