using Microsoft.VisualStudio.Shell;

namespace WellaVik.Options
{
    /// <summary>
    /// Gives the options page of the package. Instance stays null until Initialize runs.
    /// </summary>
    public class ExtensionOptionsService
    {
        public static ExtensionOptionsService Instance { get; private set; }
        private readonly AsyncPackage _package;

        private ExtensionOptionsService(AsyncPackage package)
        {
            _package = package;
        }

        /// <summary>
        /// The page is asked for on every call, so values edited in Tools > Options are seen at
        /// once.
        /// </summary>
        public LanviFenAIGeneral GetOptions()
        {
            return (LanviFenAIGeneral)_package.GetDialogPage(typeof(LanviFenAIGeneral));
        }

        public static void Initialize(AsyncPackage package)
        {
            Instance = new ExtensionOptionsService(package);
        }
    }
}
