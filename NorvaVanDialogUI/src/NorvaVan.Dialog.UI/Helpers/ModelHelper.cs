/*
 * Groups configuration items in an observable collection, so bound views see additions and
 * removals.
 */
using System.Collections.ObjectModel;

namespace NorvaVan.Dialog.UI.Helpers
{
    public class ModelHelper
    {
    }

    public class ConfigSection
    {
        public ObservableCollection<ConfigItem> Items { get; set; }
    }
}
