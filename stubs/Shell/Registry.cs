// Stand-in for the host application's component registry and framework interface provider, which builds the in-process host.
using System;
using System.Collections.Generic;
using Valdano.DradaRio.AppFW.BaseFramework.AppFWInterface;
using Valdano.DradaRio.AppFW.BaseFramework.ApplicationSettings;
using Valdano.DradaRio.AppFW.BaseFramework.UndoRedo;
using Valdano.DradaRio.AppFW.DocumentManagement;
using Valdano.DradaRio.AppFW.MVVM.ViewModel;
using Valdano.DradaRio.AppFW.ViewManagement;
using Valdano.DradaRio.ApplicationDataSessionInfra;
using Valdano.DradaRio.Common.Infrastructure.IO;
using Valdano.DradaRio.Common.ServiceFacadeInterface;
using Valdano.DradaRio.CoreComponents.Interface.PDMManager;
using Valdano.DradaRio.CoreComponents.Interface.PersistenceInterface;
using Valdano.DradaRio.CoreComponents.Interface.TaskFramework;
using Valdano.DradaRio.CoreComponents.TaskFramework;
using Valdano.DradaRio.FadInterface.PartsLabelling;
using Valdano.DradaRio.Frameworkinterfaceproviders.Interface;
using Valdano.DradaRio.SystemFW;
using Valdano.DradaRio.UndoRedoClientFramework;

namespace Valdano.DradaRio.SystemFW
{
    public sealed class TcComponentRegistry
    {
        private readonly Dictionary<Type, object> mComponents = new Dictionary<Type, object>();

        public static TcComponentRegistry Instance { get; } = new TcComponentRegistry();

        public void Register<T>(T instance)
        {
            lock (mComponents)
            {
                mComponents[typeof(T)] = instance;
            }
        }

        public T GetRegisteredComponent<T>()
        {
            lock (mComponents)
            {
                object component;
                return mComponents.TryGetValue(typeof(T), out component) ? (T)component : default(T);
            }
        }
    }
}

namespace Valdano.DradaRio.AppFW.BaseFramework
{
    public enum TeInputProcessorType
    {
        eDesign,
        eBend
    }

    public interface TiTechZoneServiceLauncher
    {
        void InitializeStartupComponent();
        void RegisterProcessor(TeInputProcessorType inputProcessor);
        void StartInteractiveService(int parentPid, string serviceUri);
        void StartAutoWorkService(int parentPid, string announcementAddress, string poolname, uint lowMemoryPercentSettings);
        void StopServices();
        void CleanupStartupComponent();
    }
}

namespace Valdano.DradaRio.Common.InfrastructureInterface
{
    public interface TiAppRegistry
    {
        TiPartFacade PartFacade { get; }
        TiCutJobFacade CutJobFacade { get; }
    }
}

namespace Valdano.DradaRio.Frameworkinterfaceproviders.Interface
{
    public interface TiAppFrameworkInterfaceProvider
    {
        TiApplicationSettingsManager ApplicationSettingsManager { get; }
        TiDocumentManager DocumentManager { get; }
        TiWindowManager WindowManager { get; }
        TiDataSessionManager DataSessionManager { get; }
        TiContextManager ContextManager { get; }
        TiApplication Application { get; }
    }

    public interface TiCoreComponentInterfaceProvider
    {
        TiTaskBulletin TaskBulletin { get; }
    }

    public interface TiFrameworkInterfaceprovider
    {
        TiAppFrameworkInterfaceProvider AppFrameworkInterfaceProvider { get; }
        TiCoreComponentInterfaceProvider CoreComponentInterfaceProvider { get; }
    }
}

namespace Valdano.DradaRio.Frameworkinterfaceproviders.Implementation
{
    public class TcAppFrameworkInterfaceProvider : TiAppFrameworkInterfaceProvider
    {
        public TiApplicationSettingsManager ApplicationSettingsManager { get; set; }
        public TiDocumentManager DocumentManager { get; set; }
        public TiWindowManager WindowManager { get; set; }
        public TiDataSessionManager DataSessionManager { get; set; }
        public TiContextManager ContextManager { get; set; }
        public TiApplication Application { get; set; }
    }

    public class TcCoreComponentInterfaceProvider : TiCoreComponentInterfaceProvider
    {
        public TiTaskBulletin TaskBulletin { get; set; }
    }

    // Builds one in-process host and registers its parts in TcComponentRegistry.Instance (a later provider replaces them).
    public class TcFrameworkInterfaceprovider : TiFrameworkInterfaceprovider
    {
        public TcFrameworkInterfaceprovider()
        {
            TcComponentRegistry registry = TcComponentRegistry.Instance;
            var app = new TcAppFrameworkInterfaceProvider
            {
                ApplicationSettingsManager = Register<TiApplicationSettingsManager>(new TcApplicationSettingsManager()),
                Application = Register<TiApplication>(new TcApplication())
            };
            registry.Register(new TcTempFileFactoryProvider());
            app.DocumentManager = Register<TiDocumentManager>(new TcDocumentManager());
            app.WindowManager = Register<TiWindowManager>(new TcWindowManager());
            app.DataSessionManager = Register<TiDataSessionManager>(new TcDataSessionManager());
            app.ContextManager = Register<TiContextManager>(new TcContextManager());
            var core = new TcCoreComponentInterfaceProvider { TaskBulletin = Register<TiTaskBulletin>(new TcTaskBulletin()) };
            Register<TiUndoRedoClientManager>(new TcUndoRedoClientManager());
            Register<TiUndoStackCleaner>(new TcUndoStackCleaner());
            Register<TiPDMManager>(new TcPDMManager());
            Register<TiPartLabellingDataProvider>(new TcPartLabellingDataProvider());
            AppFrameworkInterfaceProvider = app;
            CoreComponentInterfaceProvider = core;
        }

        public TiAppFrameworkInterfaceProvider AppFrameworkInterfaceProvider { get; }
        public TiCoreComponentInterfaceProvider CoreComponentInterfaceProvider { get; }

        private static T Register<T>(T instance)
        {
            TcComponentRegistry.Instance.Register(instance);
            return instance;
        }
    }
}
