/*
 * Builds and runs a CAD/CAM service host in one of two modes: interactive, bound to a given URI,
 * or automatic, pool-based and opened as a discoverable host. InitializeStartupComponent must run
 * first, because RegisterProcessor and both start methods dereference the interface provider and
 * builder it creates. Registered input processors go into one shared list, which the built service
 * reads through a delegate. StopServices detaches and closes the host, and disposal releases the
 * service and the parent-process observer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using Valdano.DradaRio.Common.CadCamConnector.CadCamService;
using Valdano.DradaRio.Common.InfrastructureInterface;
using Valdano.DradaRio.Common.ServiceFacadeInterface;
using Valdano.DradaRio.Frameworkinterfaceproviders.Implementation;
using Valdano.DradaRio.SystemFW;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.CADCAMService;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.InputProcessing;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik
{
	public class TcTechZoneServiceLauncher : Valdano.DradaRio.AppFW.BaseFramework.TiTechZoneServiceLauncher, IDisposable, TiAppRegistry
	{
		private bool mDisposed = false;
		private TcCadCamService mCadCamService;
		private TcParentProcessObserver mParentProcessObserver;
		private TcCadCamServiceBuilder mCadCamServiceBuilder;
		private TcFrameworkInterfaceprovider mFrameworkInterfaceprovider;
		/// <summary>
		/// Order matters: design processors are inserted at the front and bend processors appended.
		/// </summary>
		private readonly List<TcInputProcessorBase> mInputProcessors =
			new List<TcInputProcessorBase>();

		public TcBendServiceFacadeFactory BendServiceFacadeFactory
		{ get; private set; }

		public void RegisterProcessor(Valdano.DradaRio.AppFW.BaseFramework.TeInputProcessorType inputProcessor)
		{
			switch (inputProcessor)
			{
				case Valdano.DradaRio.AppFW.BaseFramework.TeInputProcessorType.eDesign:
					// Insert at index 0 puts this ahead of every earlier registration, so
					// registering bend then design yields [design, bend].
					mInputProcessors.Insert(0, new TcDesignInputProcessor(mFrameworkInterfaceprovider.AppFrameworkInterfaceProvider.ApplicationSettingsManager, mFrameworkInterfaceprovider.AppFrameworkInterfaceProvider.DocumentManager, mFrameworkInterfaceprovider.AppFrameworkInterfaceProvider.WindowManager, mFrameworkInterfaceprovider.AppFrameworkInterfaceProvider.DataSessionManager, mFrameworkInterfaceprovider.AppFrameworkInterfaceProvider.ContextManager, mFrameworkInterfaceprovider.CoreComponentInterfaceProvider.TaskBulletin));
					break;
				case Valdano.DradaRio.AppFW.BaseFramework.TeInputProcessorType.eBend:
					mInputProcessors.Add(new TcBendInputProcessor(mFrameworkInterfaceprovider.AppFrameworkInterfaceProvider.ApplicationSettingsManager, mFrameworkInterfaceprovider.AppFrameworkInterfaceProvider.DocumentManager, mFrameworkInterfaceprovider.AppFrameworkInterfaceProvider.WindowManager, mFrameworkInterfaceprovider.AppFrameworkInterfaceProvider.DataSessionManager, mFrameworkInterfaceprovider.AppFrameworkInterfaceProvider.ContextManager, mFrameworkInterfaceprovider.CoreComponentInterfaceProvider.TaskBulletin));
					break;
				default:
					// Any enum value other than the two handled ones is rejected here.
					throw new ArgumentOutOfRangeException(nameof(inputProcessor), inputProcessor, null);
			}
		}

		public void StartInteractiveService(int parentPid, string serviceUri)
		{
			// The observer is created even when no URI is given, so Dispose still has one to
			// release.
			mParentProcessObserver = new TcParentProcessObserver(parentPid);
			// With a null or empty URI no service is built, and StopServices later does nothing.
			if (!string.IsNullOrEmpty(serviceUri))
			{
				// GetInputProcessors returns the live list, so the service sees whatever the list
				// holds each time it calls the delegate.
				mCadCamService = mCadCamServiceBuilder.UsingInteractivePartLoadStrategy().WithInteractiveApplicationForeGroundHandler().UsingParentProcessObserver(mParentProcessObserver).UsingInputProcessors(GetInputProcessors).Produce();
				mCadCamService.OpenServiceHost(new Uri(serviceUri));
			}
		}

		public void StartAutoWorkService(int parentPid, string announcementAddress, string poolname, uint lowMemoryPercentSettings)
		{
			mParentProcessObserver = new TcParentProcessObserver(parentPid);
			mCadCamService = mCadCamServiceBuilder.UsingAutomaticPartLoadStrategy().ForPools(poolname).WithMemoryCheck(lowMemoryPercentSettings).AsAutomaticInstance().UsingParentProcessObserver(mParentProcessObserver).UsingInputProcessors(GetInputProcessors).Produce();
			mCadCamService.OpenDiscoverableServiceHost(new Uri(announcementAddress));
		}

		public void StopServices()
		{
			// Guards against StopServices being called before any start method, or after an
			// interactive start with no URI.
			if (mCadCamService != null)
			{
				// The service is detached before its host is closed.
				mCadCamService.Detach();
				mCadCamService.CloseServiceHost(true);
			}
		}
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private IEnumerable<TcInputProcessorBase> GetInputProcessors()
		{
			return mInputProcessors;
		}

		/// <summary>
		/// When called from the finalizer (disposing false), managed members are left alone and
		/// only the flag is set; the flag also makes repeated calls no-ops.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (!mDisposed)
			{
				if (disposing)
				{
					if (mCadCamService != null)
					{
						mCadCamService.Dispose();
					}

					if (mParentProcessObserver != null)
					{
						mParentProcessObserver.Dispose();
					}
				}

				mDisposed = true;
			}
		}
		~TcTechZoneServiceLauncher()
		{
			Dispose(false);
		}
		public void CleanupStartupComponent()
		{
		}

		public void InitializeStartupComponent()
		{
			mFrameworkInterfaceprovider = new Valdano.DradaRio.Frameworkinterfaceproviders.Implementation.TcFrameworkInterfaceprovider();
			// The resolver is attached only while the facade factory and facades are created, and
			// is removed again at the end of this method.
			AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver;
			BendServiceFacadeFactory = new TcBendServiceFacadeFactory();
			PartFacade = BendServiceFacadeFactory.GetPartFacade();
			CutJobFacade = BendServiceFacadeFactory.GetCutJobFacade();
			// The builder receives the facade references held at this point; assigning PartFacade
			// or CutJobFacade later does not change what the builder was given.
			mCadCamServiceBuilder = new TcCadCamServiceBuilder(mFrameworkInterfaceprovider, PartFacade, CutJobFacade);
			AppDomain.CurrentDomain.AssemblyResolve -= AssemblyResolver;
		}

		[SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", Justification = "Needed by design.")]
		private Assembly AssemblyResolver(object sender, ResolveEventArgs args)
		{
			// Loaded assemblies are matched first, by substring of their full name against the
			// requested name.
			Assembly retAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(asm => asm.FullName.Contains(args.Name));
			if (null == retAssembly)
			{
				string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				var assemblyName = new AssemblyName(args.Name);
				string assemblyFileName = assemblyName.Name + ".dll";
				if (path != null)
				{
					var assemblyFile = Path.Combine(path, assemblyFileName);
					if (File.Exists(assemblyFile))
					{
						retAssembly = Assembly.LoadFrom(assemblyFile);
					}
				}
			}

			// Null is returned when neither lookup succeeds, leaving resolution to fail as usual.
			return retAssembly;
		}

		#region Properties
		public TiPartFacade PartFacade { get; set; }
		public TiCutJobFacade CutJobFacade { get; set; }
		#endregion
	}
}
