// Replaces the outside library Racelogic.Core.Win: the WPF command that src/ builds its buttons on.
namespace Racelogic.Core.Win
{
    using System;
    using System.Windows.Input;

    public class RacelogicCommand : ICommand
    {
        private readonly Action<object> execute;

        private readonly Func<object, bool> canExecute;

        public RacelogicCommand(Action<object> execute, Func<object, bool> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        // src/ refreshes its buttons with CommandManager.InvalidateRequerySuggested, so the
        // command listens where that call is heard.
        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => this.canExecute == null || this.canExecute(parameter);

        public void Execute(object parameter) => this.execute(parameter);
    }
}
