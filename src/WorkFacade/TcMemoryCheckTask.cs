/*
 * Checks system memory each time a part is closed and asks the shutdown service for a normal
 * shutdown when memory is low. The low-memory threshold is a percentage passed unchanged to the
 * memory info object, which decides what "low" means. If the check itself throws, the error is
 * logged as a warning and a normal shutdown is also requested.
 */
using System;
using Valdano.DradaRio.AppFW.BaseFramework.AppFWInterface;
using Valdano.DradaRio.Common.InfrastructureInterface.MemoryInformation;
using Valdano.DradaRio.Common.Infrastructure.Logging;
using System.Diagnostics.CodeAnalysis;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.SaveCloseHandlers;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade
{
	public class TcMemoryCheckTask : TiClosePartCallback
	{
		#region Private data members

		private readonly TiMemoryInfo mMemoryInfo;
		private readonly TiApplicationShutdownService mApplicationShutdownService;
		/// <summary>
		/// Given once at construction and passed unchanged on every check.
		/// </summary>
		private readonly UInt32 mLowMemoryPercentSettings;

		#endregion

		#region Constructor

		public TcMemoryCheckTask(TiMemoryInfo memoryInfo, TiApplicationShutdownService applicationShutdownService, UInt32 lowMemoryPercentSettings)
		{
			mMemoryInfo = memoryInfo;
			mApplicationShutdownService = applicationShutdownService;
			mLowMemoryPercentSettings = lowMemoryPercentSettings;
		}

		#endregion

		#region Private methods

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Is a must here.")]
		private void CheckMemory()
		{
			try
			{
				if (mMemoryInfo.IsSystemMemoryLow(mLowMemoryPercentSettings))
				{
					// These figures are read after the low-memory test, so they may differ
					// slightly from what that test saw.
					String applicationShutDownMessage = String.Format("Shutting down on low memory - Available RAM is {0} MB, Application RAM is {1} MB", mMemoryInfo.GetFreeRAMInMBytes(), mMemoryInfo.GetRAMShareInMBytesForCurrentProcess());
					mApplicationShutdownService.ShutdownNormally(applicationShutDownMessage);
				}
			}
			catch (Exception e)
			{
				TcLogger.LogMessage(e, TeLoggingLevel.Warning);
				mApplicationShutdownService.ShutdownNormally("Shutting down due to Error in determining low memory condition.\nThis can happen if system file, PerfStringBackup.INI is corrupt\nPlease contact administrator for further help.\n");
			}
		}

		#endregion

		#region TiClosePartCallback implementation

		/// <summary>
		/// This is the event handler for handling part close. 
		/// </summary>
		/// <param name="fabDocumentId">Fab Document id of the session when the part was closed.</param>
		public void NotifyPartClosed(long fabDocumentId)
		{
			// Runs on the caller's thread for each closed part; the document id is not used.
			CheckMemory();
		}


		#endregion
	}
}
