/*
 * Routes a WPF command's Execute and CanExecute to delegates given at construction. WPF's
 * CommandManager decides when CanExecute is asked again.
 */
using System;
using System.Windows.Input;

namespace NorvaVan.Dialog.UI.Helpers
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// Handlers go to CommandManager.RequerySuggested, so WPF re-queries on its own triggers.
        /// Callers can force a re-query with CommandManager.InvalidateRequerySuggested.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// With no predicate, the command can always execute.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;

        /// <summary>
        /// Execute does not check CanExecute itself; WPF controls do that before they call it.
        /// </summary>
        public void Execute(object parameter) => _execute(parameter);
    }

    /// <summary>
    /// One line of a details list: key, value, its background and whether it offers a copy button.
    /// </summary>
    public class ConfigItem
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public System.Windows.Media.Brush Background { get; set; } = System.Windows.Media.Brushes.White;
        public bool ShowCopyButton { get; set; }
    }
}
