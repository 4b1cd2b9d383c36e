using System.Globalization;
using System.Resources;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.Properties
{
    /// <summary>
    /// Strongly typed access to the strings in WorkFacadeResource.resx.
    /// </summary>
    internal static class WorkFacadeResource
    {
        private static ResourceManager mResourceManager;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (mResourceManager == null)
                {
                    mResourceManager = new ResourceManager(
                        "Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.Properties.WorkFacadeResource",
                        typeof(WorkFacadeResource).Assembly);
                }

                return mResourceManager;
            }
        }

        internal static CultureInfo Culture { get; set; }

        internal static string ShutdownAfterCalculationFinishedDialogTitle => ResourceManager.GetString("ShutdownAfterCalculationFinishedDialogTitle", Culture);

        internal static string ShutdownAfterCalculationFinished => ResourceManager.GetString("ShutdownAfterCalculationFinished", Culture);

        internal static string SAVE_ON_WORK_ABOUT_TO_CLOSE_MSG => ResourceManager.GetString("SAVE_ON_WORK_ABOUT_TO_CLOSE_MSG", Culture);

        internal static string FileSaveExceptionReason => ResourceManager.GetString("FileSaveExceptionReason", Culture);
    }
}
