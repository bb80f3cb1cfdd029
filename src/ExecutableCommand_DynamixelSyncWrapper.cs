/*
 * Gathers Dynamixel commands into groups that target the same register, meaning they share a
 * protocol version, memory address and data width, possibly across many servos. The servo id is
 * not part of the match. GetAllWrappedCommandsById regroups all wrapped commands by servo id.
 * Split never divides the wrapper, whatever the length limit, and MakeRelay does nothing. Dump
 * concatenates each wrapped command's own summary.
 */
using BotTangoSerial;
using System.Collections.Generic;

public class ExecutableCommand_DynamixelSyncWrapper : ISyncronizableExecutableCommand<int>
{
    private string name;
    public string Name { get { return name; } }

    public string Dump { get { return GenerateDump(); } }

    private List<UniqueCommandWrapper> commandWrappers = new List<UniqueCommandWrapper>();

    private ICommandIntent originatingIntent;
    public SerialController ChildController { get { return null; } }
    ICommandIntent IExecutableCommand.OriginatingIntent => originatingIntent;

    public int GetUniqueCommandTypesCount()
    {
        return commandWrappers.Count;
    }

    /// <summary>
    /// Returns the first group only, and throws when no command has been added.
    /// </summary>
    public List<IExecutableCommand> GetSingleTypeWrappedCommands()
    {
        List<IExecutableCommand> wrappedCommands = new List<IExecutableCommand>();
        wrappedCommands.AddRange(commandWrappers[0].commands);
        return wrappedCommands;
    }

    /// <summary>
    /// Each command is cast with 'as', so a command that is not a Dynamixel command would be null
    /// here and throw. The byte id is widened to the int key, and every servo's list keeps
    /// insertion order.
    /// </summary>
    public Dictionary<int, List<IExecutableCommand>> GetAllWrappedCommandsById()
    {
        Dictionary<int, List<IExecutableCommand>> wrappedCommandsById = new Dictionary<int, List<IExecutableCommand>>();

        foreach (UniqueCommandWrapper wrapper in commandWrappers)
        {
            foreach (IExecutableCommand cmd in wrapper.commands)
            {
                if (!wrappedCommandsById.ContainsKey((cmd as ExecutableCommand_Dynamixel).id))
                {
                    wrappedCommandsById.Add((cmd as ExecutableCommand_Dynamixel).id, new List<IExecutableCommand>());
                }
                wrappedCommandsById[(cmd as ExecutableCommand_Dynamixel).id].Add(cmd);
            }
        }

        return wrappedCommandsById;
    }

    public ExecutableCommand_DynamixelSyncWrapper(string name, ICommandIntent originatingIntent)
    {
        this.name = name;
        this.originatingIntent = originatingIntent;
    }

    /// <summary>
    /// The first matching group takes the command. Otherwise a new group is appended, so groups
    /// keep the order in which their first command arrived.
    /// </summary>
    public void AddCommand(IExecutableCommand command)
    {
        foreach (UniqueCommandWrapper wrapper in commandWrappers)
        {
            if (wrapper.MatchesCommand(command))
            {
                wrapper.AddCommand(command);
                return;
            }
        }

        commandWrappers.Add(new UniqueCommandWrapper(command));
        return;
    }

    /// <summary>
    /// The index restarts at 0 for each group. Two commands in one group give "Wrapped Commands:
    /// wrapped command 0: ...; wrapped command 1: ...; ".
    /// </summary>
    private string GenerateDump()
    {
        string generatedString = "Wrapped Commands: ";
        foreach (UniqueCommandWrapper wrapper in commandWrappers)
        {
            for (int i = 0; i < wrapper.commands.Count; i++)
            {
                generatedString += "wrapped command " + i + ": ";
                generatedString += (wrapper.commands[i].Dump);
                generatedString += "; ";
            }
        }
        return generatedString;
    }

    public void MakeRelay(SerialController childController)
    {

    }

    /// <summary>
    /// maxLength is ignored; the result is a one-element list holding this same instance.
    /// </summary>
    public List<ISyncronizableExecutableCommandBase> Split(int maxLength)
    {
        return new List< ISyncronizableExecutableCommandBase >() { this };
    }

    private class UniqueCommandWrapper
    {
        public List<IExecutableCommand> commands;

        public UniqueCommandWrapper(IExecutableCommand initialCommand)
        {
            this.commands = new List<IExecutableCommand>() { initialCommand };
        }

        /// <summary>
        /// Both commands must be Dynamixel commands or the casts yield null and the comparison
        /// throws. Neither the id nor the read flag is compared, so reads and writes of the same
        /// register and width from different servos share a group.
        /// </summary>
        public bool MatchesCommand(IExecutableCommand command)
        {
            ExecutableCommand_Dynamixel dynamixel1 = commands[0] as ExecutableCommand_Dynamixel;
            ExecutableCommand_Dynamixel dynamixel2 = command as ExecutableCommand_Dynamixel;

            if (dynamixel1.protocol_version != dynamixel2.protocol_version)
            {
                return false;
            }
            if (dynamixel1.mem_address != dynamixel2.mem_address)
            {
                return false;
            }
            if (dynamixel1.dataLength != dynamixel2.dataLength)
            {
                return false;
            }

            return true;
        }

        public void AddCommand(IExecutableCommand command)
        {
            commands.Add(command);
        }
    }
}
