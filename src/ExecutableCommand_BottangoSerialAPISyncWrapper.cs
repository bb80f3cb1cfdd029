/*
 * Gathers many commands into one synchronized packet. Commands are grouped by their intent's
 * unique command ID, or by runtime type when both IDs are empty. Split serializes the groups as
 * "sSY," followed by each group's ID once, then each command's arguments ended by ';', with '*'
 * between groups. It starts a new packet whenever the length limit would be passed. The commands
 * are added to one wrapper, and Split then creates new wrappers that hold only the finished text.
 * GetAllWrappedCommandsById regroups Bezier curve commands by effector. MakeRelay's child
 * controller is used only for the packet prefix.
 */
using BotTangoSerial;
using System;
using System.Collections.Generic;

public class ExecutableCommand_BottangoSerialAPISyncWrapper : ISyncronizableExecutableCommand<string>
{
    private const string SYNC_PREFIX = "sSY";
    private const string SYNC_CMD_DELINIATOR = ";";
    private const string SYNC_CMD_TYPE_DELINIATOR = "*";


    /// <summary>
    /// Filled only by Split on the wrappers it creates; on the wrapper that commands were added to
    /// it stays empty, so that wrapper's Dump is empty.
    /// </summary>
    public string postSplitRaw = string.Empty;

    private string name;
    public string Name
    {
        get
        {
            return name;
        }
    }

    public string Dump
    {
        get
        {
            return postSplitRaw;
        }
    }


    private List<UniqueCommandWrapper> commandWrappers = new List<UniqueCommandWrapper>();

    private ICommandIntent originatingIntent;
    private SerialController childController;
    /// <summary>
    /// Returns null even after MakeRelay; the relay only shows up as the text prefix built by
    /// GetRawStringStart.
    /// </summary>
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
    /// Commands from intents other than Bezier curves are skipped. Each effector's list keeps the
    /// order of the groups and of the commands inside them.
    /// </summary>
    public Dictionary<string, List<IExecutableCommand>> GetAllWrappedCommandsById()
    {
        Dictionary<string, List<IExecutableCommand>> wrappedCommandsById = new Dictionary<string, List<IExecutableCommand>>();

        foreach (UniqueCommandWrapper wrapper in commandWrappers)
        {
            foreach (IExecutableCommand cmd in wrapper.commands)
            {
                if (!(cmd.OriginatingIntent is CommandIntent_SetBezierCurve)) { continue; }
                string effectorIdentifier = (cmd.OriginatingIntent as CommandIntent_SetBezierCurve).GetEffectorIdentifier();
                if (!wrappedCommandsById.ContainsKey(effectorIdentifier))
                {
                    wrappedCommandsById.Add(effectorIdentifier, new List<IExecutableCommand>());
                }
                wrappedCommandsById[effectorIdentifier].Add(cmd);
            }
        }

        return wrappedCommandsById;
    }

    public ExecutableCommand_BottangoSerialAPISyncWrapper(string name, ICommandIntent originatingIntent)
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
    /// The result has no relay prefix, because the new packets have no childController. The limit
    /// check uses maxLength - 1, so each packet stays at least one character under maxLength. A
    /// single command that alone exceeds the limit goes out in a packet of its own. If every group
    /// is empty, nextCommand stays null and the final assignment throws.
    /// </summary>
    public List<ISyncronizableExecutableCommandBase> Split(int maxLength)
    {
        List<ISyncronizableExecutableCommandBase> output = new List<ISyncronizableExecutableCommandBase>();

        ExecutableCommand_BottangoSerialAPISyncWrapper nextCommand = null;
        // Carried across groups, so several groups can share one packet.
        string workingString = GetRawStringStart();
        for (int i = 0; i < commandWrappers.Count; i++)
        {
            UniqueCommandWrapper commandWrapper = commandWrappers[i];
            if (commandWrapper.commands.Count == 0)
            {
                continue;
            }


            // The first packet is created lazily, at the first group that has commands.
            if (nextCommand == null)
            {
                nextCommand = new ExecutableCommand_BottangoSerialAPISyncWrapper(name, originatingIntent);
            }

            int commandIndex = 0;
            bool includeCommandId = true;
            while (commandIndex < commandWrapper.commands.Count)
            {
                // When a command would overflow, the current packet is closed (without a type
                // separator left at its end) and the same command is retried in a fresh one, with
                // its id written again; in a fresh packet it is taken whatever its length.
                string tempString = AddCommandRaw(commandWrapper, workingString, commandIndex, includeCommandId);
                // Two commands in one group give "sSY,upE,9,500,2500,100;10,500,2500,100;", which
                // is 39 characters. With maxLength 30, adding the second would exceed 29 while the
                // packet already holds one command. The packet closes as
                // "sSY,upE,9,500,2500,100;", and the next starts as "sSY,upE,10,500,2500,100;".
                if (tempString.Length > maxLength - 1 && workingString != GetRawStringStart())
                {
                    nextCommand.postSplitRaw = workingString.TrimEnd(SYNC_CMD_TYPE_DELINIATOR[0]);
                    output.Add(nextCommand);
                    nextCommand = new ExecutableCommand_BottangoSerialAPISyncWrapper(name, originatingIntent);
                    workingString = GetRawStringStart();
                    includeCommandId = true;
                    continue;
                }
                workingString = tempString;
                includeCommandId = false;
                commandIndex++;
            }
            // '*' follows every group except the last one in the list, whether or not later groups
            // have commands.
            if (i < commandWrappers.Count - 1)
            {
                workingString += SYNC_CMD_TYPE_DELINIATOR;
            }
        }
        // The last packet takes whatever text remains, without trimming.
        nextCommand.postSplitRaw = workingString;
        output.Add(nextCommand);

        return output;
    }

    /// <summary>
    /// Returns "sR,&lt;relay identifier&gt;,sSY," once a child controller is set, else "sSY,".
    /// </summary>
    private string GetRawStringStart()
    {
        string output = "";
        if (childController != null)
        {
            output += "sR";
            output += ",";
            output += childController.GetRelayIdentifier();
            output += ",";
        }
        output += SYNC_PREFIX;
        output += ",";
        return output;
    }

    private string AddCommandRaw(UniqueCommandWrapper wrapper, string workingString, int uniqueCommandIdx, bool includeCommandId)
    {
        if (uniqueCommandIdx >= wrapper.commands.Count)
        {
            return workingString;
        }
        if (wrapper.commands.Count == 0)
        {
            return workingString;
        }

        // The ID is taken from the group's first command; MatchesCommand guarantees the others
        // share it, or that all are empty.
        string commandId = wrapper.commands[0].OriginatingIntent.UniqueCommandID;
        if (includeCommandId)
        {
            workingString += commandId + ",";
        }

        // Tokens equal to the command ID are left out because the group writes the ID once at its
        // head. So the dump "upE,9,500,2500,100" contributes "9,500,2500,100;".
        string[] split = wrapper.commands[uniqueCommandIdx].Dump.Split(',');
        string argString = string.Empty;
        for (int i = 0; i < split.Length; i++)
        {
            var value = split[i];
            if (value == commandId)
            {
                continue;
            }

            argString += value;
            if (i < split.Length - 1)
            {
                argString += ",";
            }
        }

        workingString += argString;
        workingString += SYNC_CMD_DELINIATOR;
        return workingString;
    }

    /// <summary>
    /// Only the first child controller is kept; it changes the prefix that GetRawStringStart gives
    /// this wrapper.
    /// </summary>
    public void MakeRelay(SerialController childController)
    {
        if (this.childController != null)
        {
            // already a relay command
            return;
        }

        this.childController = childController;
    }


    /// <summary>
    /// One group of commands that share a unique command ID.
    /// </summary>
    private class UniqueCommandWrapper
    {
        public List<IExecutableCommand> commands;

        public UniqueCommandWrapper(IExecutableCommand initialCommand)
        {
            this.commands = new List<IExecutableCommand>() { initialCommand };
        }

        public bool MatchesCommand(IExecutableCommand command)
        {
            string uniquId1 = commands[0].OriginatingIntent.UniqueCommandID;
            string uniquId2 = command.OriginatingIntent.UniqueCommandID;
            // When both IDs are empty, commands group only if they are of exactly the same runtime
            // type.
            if (uniquId1 == string.Empty && uniquId2 == string.Empty)
            {
                return command.GetType() == commands[0].GetType();
            }
            return uniquId1 == uniquId2;
        }

        public void AddCommand(IExecutableCommand command)
        {
            commands.Add(command);
        }
    }
}
