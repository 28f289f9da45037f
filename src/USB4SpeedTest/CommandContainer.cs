using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace USB4SpeedTest
{
    /// <summary>
    /// Keeps the view model's commands by name, so each is created once.
    /// </summary>
    public class CommandContainer
    {
        private readonly Dictionary<string, ICommand> mCommands = new Dictionary<string, ICommand>();

        public ICommand GetOrCreateCommand(string name, Action<object> execute)
        {
            if (!mCommands.TryGetValue(name, out ICommand command))
            {
                command = new RelayCommand<object>(execute);
                mCommands[name] = command;
            }
            return command;
        }
    }
}
