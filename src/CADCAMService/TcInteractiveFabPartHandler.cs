using System;
using System.Linq;
using System.ServiceModel;
using Valdano.DradaRio.Common.ServiceFacadeInterface;
using Valdano.DradaRio.FadInterface;
using Valdano.DradaRio.FadInterface.Bend;
using Valdano.DradaRio.SystemFW.Helper;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.CADCAMService
{
	/// <summary>
	/// Handles Fab Part in interactive Mode.
	/// </summary>
	public class TcInteractiveFabPartHandler : TcFabPartHandler
	{
		/// <summary>
		/// The lease runs for 10000 ms and the timer renews it every 5000 ms, so one missed renewal
		/// does not yet let the claim expire.
		/// </summary>
		private const int LEASE_TIMEOUT = 10 * 1000;
		private SystemFW.TcNonReentrantTimer mPartActionStateUpdateTimer;
		private bool mConnectedToFab;


		/// <summary>
		/// Initializes a new instance of the <see cref="TcInteractiveFabPartHandler"/> class.
		/// </summary>
		/// <param name="partFacade">The part facade.</param>
		public TcInteractiveFabPartHandler(TiPartFacade partFacade)
			: base(partFacade)
		{

		}

		/// <summary>
		/// Loads TTNG file for interactive partHandler.
		/// </summary>
		/// <param name="part">The part.</param>
		/// <param name="actionStream">The action stream.</param>
		/// <returns></returns>
		protected override byte[] LoadTTNGFileFromFabCore(TiPart part, string actionStream)
		{
			// Set before the first update so a failure there is reported as a lost connection and
			// a success does not report a restored one.
			mConnectedToFab = true;
			UpdateActionState(TeActionState.InWork);
			// The first claim is made synchronously above; the timer only keeps renewing it, and a
			// renewal that finds the timer already disposed claims nothing.
			mPartActionStateUpdateTimer = new SystemFW.TcNonReentrantTimer(() => { lock (PartLock) if (mPartActionStateUpdateTimer != null) UpdateActionState(TeActionState.InWork); }, LEASE_TIMEOUT / 2d);
			return PartFacade.LoadSynchronizedTtngDocument(part.Id);
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "All types of exceptions have to be handled here")]
		private void UpdateActionState(TeActionState actionState)
		{
			// Renewals from the timer and the release from ReleasePartCore share this lock, so
			// they never overlap on the part.
			lock (PartLock)
			{
				try
				{
					// Only bend solutions programmed with the fab technology are included in the
					// claim.
					var selection = PartFacade.PartEntityFactory.CreatePartComponentSelection(true, Part.Details.BendSolutions.Where(o => o.BendProgrammingType == TeBendProgrammingType.FabTechnology).Select(bs => bs.SolutionGuid), Enumerable.Empty<string>());
					PartFacade.UpdateActionState(Part, selection, actionState, TimeSpan.FromMilliseconds(LEASE_TIMEOUT));
					// Reports a restored connection only once, on the first success after a
					// failure.
					if (!mConnectedToFab)
					{
						TcMessageUtility.LogMessageInEnglish(MessageResources.ConnectionEstablished, Common.Infrastructure.Logging.TeLoggingLevel.Information);
						TcMessageUtility.ReportStatus(MessageResources.ConnectionEstablished, Common.Infrastructure.Logging.TeMessageType.Initial);
						mConnectedToFab = true;
					}
				}
				catch (Exception ex)
				{
					// Failures are swallowed so the timer keeps retrying; the loss is reported
					// only once until the next success.
					if (mConnectedToFab)
					{
						mConnectedToFab = false;
						TcMessageUtility.LogMessageInEnglish(MessageResources.ConnectionLost, Common.Infrastructure.Logging.TeLoggingLevel.Error, ex);
						TcMessageUtility.ReportStatus(MessageResources.ConnectionLost, Common.Infrastructure.Logging.TeMessageType.Error);
					}
				}
			}
		}

		/// <summary>
		/// Releases the part.
		/// </summary>
		protected override void ReleasePartCore()
		{
			// Disposes the timer before the claim is cleared, so no renewal claims the part again
			// after the release; the part is released at the service rather than left to expire.
			Dispose(true);
			UpdateActionState(TeActionState.Null);
		}

		public override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The timer is stopped before base cleanup, so no renewal runs against a disposed
				// handler.
				if (mPartActionStateUpdateTimer != null)
				{
					mPartActionStateUpdateTimer.Dispose();
					mPartActionStateUpdateTimer = null;
				}
				base.Dispose(true);
			}
		}
	}
}
