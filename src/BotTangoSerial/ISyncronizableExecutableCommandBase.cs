using System.Collections.Generic;

namespace BotTangoSerial
{
    /// <summary>
    /// A batch of commands sent together, split into packets under a length limit.
    /// </summary>
    public interface ISyncronizableExecutableCommandBase : IExecutableCommand
    {
        int GetUniqueCommandTypesCount();
        List<IExecutableCommand> GetSingleTypeWrappedCommands();
        void AddCommand(IExecutableCommand command);
        List<ISyncronizableExecutableCommandBase> Split(int maxLength);
    }
}
