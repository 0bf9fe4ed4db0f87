/*
 * Wraps delegates as a WPF command; whether it is enabled is re-checked through CommandManager
 * rather than announced by the command itself.
 */
using System;
using System.Windows.Input;

namespace SelreVia.ViewModels
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Predicate<object?>? _canExecute;

        public event EventHandler? CanExecuteChanged
        {
            // Handlers are forwarded to RequerySuggested, so bound controls re-check CanExecute
            // whenever WPF suggests a requery.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// Adapts parameterless delegates by ignoring the parameter; a null canExecute stays null,
        /// so CanExecute then returns true.
        /// </summary>
        public RelayCommand(Action execute, Func<bool>? canExecute = null)
            : this(_ => execute(), canExecute == null ? null : _ => canExecute())
        {
        }

        public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object? parameter) => _execute(parameter);
    }
}
