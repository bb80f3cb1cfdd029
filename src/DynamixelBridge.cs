/*
 * Drives DYNAMIXEL servos through the dynamixel_sdk port, packet and group functions behind the
 * ISerialBridge interface. The constructor opens the port and sets the baud rate. SendCommand then
 * turns a single command into one read or write transfer. A sync wrapper becomes either one group
 * sync read/write or, for mixed command types, per-servo single transfers plus a protocol 2 bulk
 * write. SendCommand never returns read values: a single read parks its value in readBuffer, a
 * sync read parks its group handle and command list, and the next Read call hands back the value
 * or an int array and clears that pending state. Every transfer stamps lastSendTime, which Blocked
 * uses to space commands.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BotTangoSerial;
using dynamixel_sdk;

public class DynamixelBridge : ISerialBridge
{
    private string portName;
    /// <summary>
    /// Handle returned by dynamixel.portHandler; every SDK call on this bridge passes it.
    /// </summary>
    private int port_num;
    /// <summary>
    /// Set true only after the port opened and the baud rate was accepted; SendCommand refuses
    /// everything while it is false.
    /// </summary>
    private bool isOpen = false;

    public string PortName
    {
        get
        {
            return this.portName;
        }
    }

    public const int COMM_SUCCESS = 0x0000;                // tx or rx packet communication success
    /// <summary>
    /// Used only as the starting value of the result variables before the SDK reports the real
    /// result.
    /// </summary>
    public const int COMM_TX_FAIL = -1001;

    /// <summary>
    /// True when a single read fully succeeded and its value sits in readBuffer waiting for Read; a
    /// failed read sets it false.
    /// </summary>
    private bool readInBuffer = false;
    private int readBuffer;

    /// <summary>
    /// Set by a successful sync read transfer. The fields that follow hold what Read needs to pull
    /// each servo's value out of the group afterwards: the commands in order, the byte width, the
    /// group handle, and a result array with one slot per command.
    /// </summary>
    private bool waitingForSyncRead = false;
    private int[] syncReadBuffer;

    private List<IExecutableCommand> syncReadCommands;
    private ushort cachedSyncCommandDataLength;
    private int cachedGroupReadNumber;

    /// <summary>
    /// Turns on logging of each outgoing command and each read result.
    /// </summary>
    bool verboseLog;

    public bool IsOpen
    {
        get
        {
            return this.isOpen;
        }
    }

    /// <summary>
    /// Either failure logs a warning and leaves isOpen false, so the object exists but rejects all
    /// commands; a baud-rate failure also closes the port that was just opened.
    /// </summary>
    public DynamixelBridge(BridgeStartArguments_Dynamixel args, string controllerName)
    {
        this.verboseLog = args.verbose;

        this.portName = args.portName;

        this.port_num = dynamixel.portHandler(args.portName);
        int packetHandler = dynamixel.packetHandler();

        if (dynamixel.openPort(port_num))
        {
            Utils.Log("Successfully opened DYNAMIXEL port: " + this.portName);
        }
        else
        {
            Utils.Log("WARN: Failed to opened DYNAMIXEL port: " + this.portName);
            return;
        }

        if (dynamixel.setBaudRate(port_num, args.baudRate))
        {
            Utils.Log("Successfully set DYNAMIXEL baud rate: " + args.baudRate + " on port " + this.portName);
        }
        else
        {
            Utils.Log("WARN: Failed set DYNAMIXEL baud rate: " + args.baudRate + " on port " + this.portName);
            dynamixel.closePort(port_num);
            return;
        }

        this.isOpen = true;
    }

    long lastSendTime;
    const int minTimeBetweenCommands = 10;
    /// <summary>
    /// True until minTimeBetweenCommands units of SerialTime.Now have passed since the last
    /// transfer. For example, with lastSendTime 1000 it is true up to 1009 and false from 1010.
    /// </summary>
    public bool Blocked
    {
        get
        {
            return SerialTime.Now < lastSendTime + minTimeBetweenCommands;
        }
    }

    /// <summary>
    /// No-op for this bridge; pending single or sync read results are not cleared here.
    /// </summary>
    public void ClearIncomingBuffer()
    {
        //Do nothing
    }

    /// <summary>
    /// Closes the SDK port and marks the bridge closed, after which SendCommand returns false.
    /// </summary>
    public void ClosePort()
    {
        dynamixel.closePort(this.port_num);
        this.isOpen = false;
    }

    /// <summary>
    /// Returns null when nothing is pending, a boxed int for a single read, or the int[] of a sync
    /// read in the order the commands were given. A pending sync read takes precedence; a
    /// single-read value stored alongside it stays flagged and comes back on a later call.
    /// </summary>
    public object Read()
    {
        if (!readInBuffer && !waitingForSyncRead)
        {
            return null;
        }
        else if (readInBuffer && !waitingForSyncRead)
        {
            readInBuffer = false;
            return readBuffer;
        }
        else if (waitingForSyncRead)
        {
            // Values are fetched in command order. The first servo whose data is not available
            // aborts the whole result and drops the pending state, so values already fetched are
            // lost and null is returned.
            for (int i = 0; i < syncReadCommands.Count; i++)
            {
                ExecutableCommand_Dynamixel syncDevice = syncReadCommands[i] as ExecutableCommand_Dynamixel;

                if (dynamixel.groupSyncReadIsAvailable(cachedGroupReadNumber, syncDevice.id, syncDevice.mem_address,
                    cachedSyncCommandDataLength) == false)
                {
                    Utils.Log("[ID: " + syncDevice.id + " + ] groupSyncRead getdata failed");
                    waitingForSyncRead = false;
                    syncReadCommands = null;
                    return null;
                }

                syncReadBuffer[i] = (int)dynamixel.groupSyncReadGetData(cachedGroupReadNumber, syncDevice.id, syncDevice.mem_address,
                    cachedSyncCommandDataLength);
            }

            if (verboseLog)
            {
                string data = "sync read result: ";
                foreach (int i in syncReadBuffer)
                {
                    data += i;
                    data += ", ";
                }

                Utils.Log("<<" + data);
            }

            // Clearing the pending state makes each sync result readable only once.
            waitingForSyncRead = false;
            syncReadCommands = null;
            return syncReadBuffer;
        }

        return null;
    }

    /// <summary>
    /// A stop command takes the same path as any other command.
    /// </summary>
    public bool SendStopCommand(IExecutableCommand command)
    {
        return SendCommand(command);
    }

    public bool SendCommand(IExecutableCommand command)
    {
        // Null, a command of another bridge's type, or a closed port all return false without
        // touching the bus.
        if (command == null)
        {
            return false;
        }
        else if (!(command is ExecutableCommand_Dynamixel) && !(command is ExecutableCommand_DynamixelSyncWrapper))
        {
            return false;
        }

        if (isOpen == false)
        {
            return false;
        }

        // A single-read value has not yet been collected by Read; a new read will overwrite it.
        if (readInBuffer)
        {
            Utils.Log("WARN: Reading from DYNAMIXEL buffer while not responded to...");
        }

        if (command is ExecutableCommand_Dynamixel)
        {
            return SingleTxRx(command as ExecutableCommand_Dynamixel);
        }
        else if (command is ExecutableCommand_DynamixelSyncWrapper)
        {
            return SyncronizedTxRx(command as ExecutableCommand_DynamixelSyncWrapper);
        }
        else
        {

            return false;
        }
    }

    /// <summary>
    /// Performs one blocking write or read of 1, 2 or 4 bytes at mem_address on servo id. It
    /// returns true only if the SDK reports communication success and the servo's status carries no
    /// error byte. Write data is narrowed to the register width; for example, outData 300 sent as
    /// len1 becomes (byte)300 = 44.
    /// </summary>
    private bool SingleTxRx(ExecutableCommand_Dynamixel exe)
    {
        int dxl_comm_result = COMM_TX_FAIL;               // Communication result
        byte dxl_error = 0;                          // Dynamixel error

        if (verboseLog)
        {
            if (exe.read)
            {
                Utils.Log("  >> single read request: " + exe.Dump);
            }
            else
            {
                Utils.Log("  >> single write: " + exe.Dump);
            }
        }

        switch (exe.dataLength)
        {
            case ExecutableCommand_Dynamixel.DataLength.len1:
                if (exe.read == false)
                {
                    dynamixel.write1ByteTxRx(port_num, exe.protocol_version, exe.id, exe.mem_address,
                        (byte)exe.outData);
                }
                else
                {
                    this.readBuffer = dynamixel.read1ByteTxRx(port_num, exe.protocol_version, exe.id, exe.mem_address);
                }
                break;
            case ExecutableCommand_Dynamixel.DataLength.len2:
                if (exe.read == false)
                {
                    dynamixel.write2ByteTxRx(port_num, exe.protocol_version, exe.id, exe.mem_address,
                        (ushort)exe.outData);
                }
                else
                {
                    this.readBuffer = dynamixel.read2ByteTxRx(port_num, exe.protocol_version, exe.id, exe.mem_address);
                }
                break;
            case ExecutableCommand_Dynamixel.DataLength.len4:
                if (exe.read == false)
                {
                    dynamixel.write4ByteTxRx(port_num, exe.protocol_version, exe.id, exe.mem_address, exe.outData);
                }
                else
                {
                    this.readBuffer = (int)dynamixel.read4ByteTxRx(port_num, exe.protocol_version, exe.id, exe.mem_address);
                }
                break;
        }

        // Stamped before the result check, so a failed transfer still holds Blocked for the full
        // interval.
        lastSendTime = SerialTime.Now;

        // readInBuffer is decided from the same two checks used below, so Read only ever sees a
        // value from a read that fully succeeded.
        if (exe.read)
        {
            this.readInBuffer = dynamixel.getLastTxRxResult(port_num, exe.protocol_version) == COMM_SUCCESS
                && dynamixel.getLastRxPacketError(port_num, exe.protocol_version) == 0;
        }

        // The communication result is checked before the servo-reported error byte, and each is
        // turned into the SDK's text for the log.
        if ((dxl_comm_result = dynamixel.getLastTxRxResult(port_num, exe.protocol_version)) != COMM_SUCCESS)
        {
            Utils.Log("Single RXTX DYNAMIXEL TX Failed: " + Marshal.PtrToStringAnsi(
                dynamixel.getTxRxResult(exe.protocol_version, dxl_comm_result)));
            return false;
        }
        else if ((dxl_error = dynamixel.getLastRxPacketError(port_num, exe.protocol_version)) != 0)
        {
            Utils.Log("Single RXTX DYNAMIXEL RX Failed: " + Marshal.PtrToStringAnsi(
                dynamixel.getRxPacketError(exe.protocol_version, dxl_error)));
            return false;
        }

        if (verboseLog)
        {
            if (readInBuffer)
            {
                Utils.Log("<< single read result: " + readBuffer.ToString());
            }
        }

        return true;
    }

    /// <summary>
    /// When the wrapper holds one command type, the whole list goes out as a single group sync
    /// transfer. Otherwise commands are grouped by servo id and split by the protocol_version of
    /// each id's first command: version 1 ids get single transfers, and every other version joins
    /// one protocol 2 bulk write. Protocol 1 commands go first, and the first failure returns
    /// false, so nothing after it, including the bulk write, is sent.
    /// </summary>
    private bool SyncronizedTxRx(ExecutableCommand_DynamixelSyncWrapper syncWrapper)
    {
        int count = syncWrapper.GetUniqueCommandTypesCount();

        if (count <= 0)
        {
            Utils.Log("0 length sync wrapper recieved");
            return false;
        }

        if (count == 1)
        {
            List<IExecutableCommand> commands = syncWrapper.GetSingleTypeWrappedCommands();
            return SyncTxRx(commands);
        }

        Dictionary<int, List<IExecutableCommand>> allCommands =
                syncWrapper.GetAllWrappedCommandsById();

        Dictionary<int, List<IExecutableCommand>> protocol1Commands = null;
        Dictionary<int, List<IExecutableCommand>> protocol2Commands = null;

        // Each id's whole command list is classified by its first command only.
        foreach (int i in allCommands.Keys)
        {
            if (((ExecutableCommand_Dynamixel)allCommands[i][0]).protocol_version == 1)
            {
                if (protocol1Commands == null)
                {
                    protocol1Commands = new Dictionary<int, List<IExecutableCommand>>();
                }

                protocol1Commands.Add(i, allCommands[i]);
            }
            else
            {
                if (protocol2Commands == null)
                {
                    protocol2Commands = new Dictionary<int, List<IExecutableCommand>>();
                }

                protocol2Commands.Add(i, allCommands[i]);
            }
        }

        // Bulk write is a protocol 2.0 instruction: protocol 1.0 servos get single writes.
        if (protocol1Commands != null)
        {
            foreach (List<IExecutableCommand> deviceCommands in protocol1Commands.Values)
            {
                foreach (IExecutableCommand command in deviceCommands)
                {
                    if (!SingleTxRx(command as ExecutableCommand_Dynamixel))
                    {
                        return false;
                    }
                }
            }
        }

        if (protocol2Commands != null)
        {
            if (!BulkTxRx(protocol2Commands, 2))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Builds one bulk-write packet holding the first command of each servo id, with that command's
    /// address, width and data. Any further command for the same id is sent at once as a single
    /// transfer, so those registers are written before the bulk packet goes out. An add-parameter
    /// or single-transfer failure clears the group and returns false.
    /// </summary>
    private bool BulkTxRx(Dictionary<int, List<IExecutableCommand>> commands, int protocol)
    {
        bool dxl_addparam_result = false;
        int dxl_comm_result = COMM_TX_FAIL;               // Communication result

        int writeId = dynamixel.groupBulkWrite(port_num, protocol);

        string dataString = null;
        if (verboseLog)
        {
            dataString = "  >> Bulk Write: ";
            foreach (int i in commands.Keys)
            {
                foreach (IExecutableCommand command in commands[i])
                {
                    dataString += command.Dump;
                    dataString += ", ";
                }
            }

            Utils.Log(dataString);
        }

        foreach (int id in commands.Keys)
        {
            foreach (IExecutableCommand anyCommand in commands[id])
            {
                // Later entries of an id are recognised by comparing references with the list's
                // first element.
                ExecutableCommand_Dynamixel exe = anyCommand as ExecutableCommand_Dynamixel;

                // A bulk write holds one register range per servo: a servo's further registers get single writes.
                if (anyCommand != commands[id][0])
                {
                    if (!SingleTxRx(exe))
                    {
                        dynamixel.groupBulkWriteClearParam(writeId);
                        return false;
                    }
                    continue;
                }

                ushort outDataLength = ExecutableCommand_Dynamixel.DataLengthToShort(exe.dataLength);

                switch (exe.dataLength)
                {
                    case ExecutableCommand_Dynamixel.DataLength.len1:
                        // The servo id comes from the dictionary key, cast to byte; the value is
                        // narrowed as in SingleTxRx, and both length arguments carry the same
                        // width.
                        dxl_addparam_result = dynamixel.groupBulkWriteAddParam(writeId, (byte)id,
                            exe.mem_address, ExecutableCommand_Dynamixel.DataLengthToShort(exe.dataLength),
                            (byte)exe.outData, outDataLength);
                        break;
                    case ExecutableCommand_Dynamixel.DataLength.len2:
                        dxl_addparam_result = dynamixel.groupBulkWriteAddParam(writeId, (byte)id,
                            exe.mem_address, ExecutableCommand_Dynamixel.DataLengthToShort(exe.dataLength),
                            (ushort)exe.outData, outDataLength);
                        break;
                    case ExecutableCommand_Dynamixel.DataLength.len4:
                        dxl_addparam_result = dynamixel.groupBulkWriteAddParam(writeId, (byte)id,
                            exe.mem_address, ExecutableCommand_Dynamixel.DataLengthToShort(exe.dataLength),
                            exe.outData, outDataLength);
                        break;
                }

                if (dxl_addparam_result != true)
                {
                    Utils.Log("[ID: " + exe.id + " + ] bulkSyncWrite addparam failed");
                    dynamixel.groupBulkWriteClearParam(writeId);
                    return false;
                }
            }
        }

        // Only the transmit result is checked; no per-servo error byte is read for a bulk write.
        dynamixel.groupBulkWriteTxPacket(writeId);

        lastSendTime = SerialTime.Now;

        if ((dxl_comm_result = dynamixel.getLastTxRxResult(port_num, protocol)) != COMM_SUCCESS)
        {
            Utils.Log("DYNAMIXEL Bulk TX Failed: " + Marshal.PtrToStringAnsi(
                dynamixel.getTxRxResult(protocol, dxl_comm_result)));
            return false;
        }

        dynamixel.groupBulkWriteClearParam(writeId);

        return true;
    }

    /// <summary>
    /// Treats the list as one group: the first command fixes read or write, protocol version, start
    /// address and byte width for every servo. Commands that differ in those are sent with the
    /// first one's settings. A group write and a group read handle are both created on each call,
    /// and only one of them is used.
    /// </summary>
    private bool SyncTxRx(List<IExecutableCommand> commands)
    {
        if (commands.Count == 0)
        {
            Utils.Log("0 length sync list recieved");
            return false;
        }

        ExecutableCommand_Dynamixel exeFirst = commands[0] as ExecutableCommand_Dynamixel;

        bool read = exeFirst.read;

        ushort outDataLength = ExecutableCommand_Dynamixel.DataLengthToShort(exeFirst.dataLength);
        int synWriteId = dynamixel.groupSyncWrite(port_num, exeFirst.protocol_version, exeFirst.mem_address,
            outDataLength);
        int synReadId = dynamixel.groupSyncRead(port_num, exeFirst.protocol_version, exeFirst.mem_address,
            outDataLength);

        bool dxl_addparam_result = false;                // addParam result
        int dxl_comm_result = COMM_TX_FAIL;               // Communication result

        foreach (IExecutableCommand command in commands)
        {
            ExecutableCommand_Dynamixel exe = command as ExecutableCommand_Dynamixel;

            // For a read only the servo id is registered; address and width were fixed when the
            // group was created.
            if (read)
            {
                dxl_addparam_result = dynamixel.groupSyncReadAddParam(synReadId, exe.id);
                if (dxl_addparam_result != true)
                {
                    Utils.Log("[ID: " + exe.id + " + ] groupSyncRead addparam failed");
                    return false;
                }
                continue;
            }

            // Each value is narrowed by its own dataLength but registered with the first command's
            // width.
            switch (exe.dataLength)
            {
                case ExecutableCommand_Dynamixel.DataLength.len1:
                    dxl_addparam_result = dynamixel.groupSyncWriteAddParam(synWriteId, exe.id,
                        (byte)exe.outData, outDataLength);
                    break;
                case ExecutableCommand_Dynamixel.DataLength.len2:
                    dxl_addparam_result = dynamixel.groupSyncWriteAddParam(synWriteId, exe.id,
                        (ushort)exe.outData, outDataLength);
                    break;
                case ExecutableCommand_Dynamixel.DataLength.len4:
                    dxl_addparam_result = dynamixel.groupSyncWriteAddParam(synWriteId, exe.id,
                        exe.outData, outDataLength);
                    break;
            }

            if (dxl_addparam_result != true)
            {
                Utils.Log("[ID: " + exe.id + " + ] groupSyncWrite addparam failed");
                dynamixel.groupSyncWriteClearParam(synWriteId);
                return false;
            }
        }

        if (read)
        {
            if (verboseLog)
            {
                string requestString = "  >> Sync Read Request: ";
                for (int i = 0; i < commands.Count; i++)
                {
                    requestString += commands[i].Dump;
                    requestString += ", ";
                }

                Utils.Log(requestString);
            }

            // Sends the request and gathers the replies into the group; the values are pulled out
            // later by Read.
            dynamixel.groupSyncReadTxRxPacket(synReadId);
            lastSendTime = SerialTime.Now;
            if ((dxl_comm_result = dynamixel.getLastTxRxResult(port_num, exeFirst.protocol_version)) != COMM_SUCCESS)
            {
                Utils.Log("DYNAMIXEL Sync RX Failed: " + Marshal.PtrToStringAnsi(
                                dynamixel.getTxRxResult(exeFirst.protocol_version, dxl_comm_result)));
                return false;
            }

            // Nothing is returned to the caller here; Read must be called next to collect one int
            // per command from this group.
            waitingForSyncRead = true;
            this.syncReadCommands = commands;
            this.cachedSyncCommandDataLength = outDataLength;
            this.cachedGroupReadNumber = synReadId;
            this.syncReadBuffer = new int[commands.Count];

            return true;
        }

        if (verboseLog)
        {
            string dataString = "  >> Sync Write: ";
            for (int i = 0; i < commands.Count; i++)
            {
                dataString += commands[i].Dump;
                dataString += ", ";
            }

            Utils.Log(dataString);
        }

        // The sync write is sent once and checked only for its transmit result before the group is
        // cleared.
        dynamixel.groupSyncWriteTxPacket(synWriteId);
        lastSendTime = SerialTime.Now;
        if ((dxl_comm_result = dynamixel.getLastTxRxResult(port_num, exeFirst.protocol_version)) != COMM_SUCCESS)
        {
            Utils.Log("DYNAMIXEL Sync TX Failed: " + Marshal.PtrToStringAnsi(
                            dynamixel.getTxRxResult(exeFirst.protocol_version, dxl_comm_result)));
            return false;
        }

        dynamixel.groupSyncWriteClearParam(synWriteId);
        return true;
    }
}
