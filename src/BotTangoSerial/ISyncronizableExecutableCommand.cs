/*
 * A batch of commands whose wrapped commands can be read grouped by a key of type T.
 */
using System.Collections.Generic;

namespace BotTangoSerial
{
    public interface ISyncronizableExecutableCommand<T> : ISyncronizableExecutableCommandBase
    {
        Dictionary<T, List<IExecutableCommand>> GetAllWrappedCommandsById();
    }
}
