/*
 * Base for view models. Each one must supply a cleanup method and a build-specific hook, and this
 * constructor runs the hook before the derived constructor body.
 */
using NorvaVan.Bamboo.Logs;
using NorvaVan.Dialog.UI.Messages;

namespace NorvaVan.Dialog.UI.Viewmodels
{
    public abstract class ViewmodelBase : PropertyChangeNotificationBase
    {
        #region Constructor
        public abstract void CleanUpResources();

        public abstract void PerformBuildSpecificOperations();

        public ViewmodelBase()
        {
            PerformBuildSpecificOperations();
        }
        #endregion
    }
}
