/*
 * Describes one register access on a Dynamixel device: servo id, protocol version, memory address,
 * data width and, for writes, the value to write. The constructor chosen sets the read flag: with
 * outData it is a write, without it a read. Dump builds a readable text summary on each access.
 * MakeRelay does nothing and ChildController is always null, so these commands are never relayed.
 */
using BotTangoSerial;
using static ExecutableCommand_Dynamixel;

public class ExecutableCommand_Dynamixel : IExecutableCommand
{
    private string name;
    public bool read;

    public string Name { get { return name; } }

    public string Dump { get { return GenerateDump(); } }

    public int protocol_version { get; }
    public byte id { get; }
    public ushort mem_address { get; }

    /// <summary>
    /// The enum values 0 to 2 are codes only; DataLengthToShort turns them into byte counts of 1, 2
    /// and 4.
    /// </summary>
    public enum DataLength
    {
        len1 = 0,
        len2 = 1,
        len4 = 2
    }



    static public ushort DataLengthToShort(DataLength dataLength)
    {
        switch (dataLength)
        {
            case DataLength.len1:
                return 1;

            case DataLength.len2:
                return 2;

            case DataLength.len4:
            // Any value outside the enum also maps to 4.
            default:
                return 4;
        }
    }

    public DataLength dataLength { get; }
    public uint outData { get; }

    private ICommandIntent originatingIntent;
    public SerialController ChildController { get { return null; } }
    ICommandIntent IExecutableCommand.OriginatingIntent => originatingIntent;



    public ExecutableCommand_Dynamixel(string name, ICommandIntent originatingIntent, byte id, int protocol_version, ushort mem_address, DataLength dataLength, uint outData)
    {
        this.name = name;
        this.id = id;
        this.mem_address = mem_address;
        this.protocol_version = protocol_version;
        this.dataLength = dataLength;
        this.outData = outData;
        this.originatingIntent = originatingIntent;
        this.read = false;
    }

    /// <summary>
    /// The read constructor leaves outData at 0, which still appears in Dump.
    /// </summary>
    public ExecutableCommand_Dynamixel(string name, ICommandIntent originatingIntent, byte id, int protocol_version, ushort mem_address, DataLength dataLength)
    {
        this.name = name;
        this.id = id;
        this.mem_address = mem_address;
        this.protocol_version = protocol_version;
        this.dataLength = dataLength;
        this.originatingIntent = originatingIntent;
        this.read = true;
    }

    /// <summary>
    /// A write with id 1, protocol 2, address 116, len4 and data 2048 gives "id: 1 protocol: 2
    /// address: 116 lenData: len4 data: 2048 WRITE". The width is shown by its enum name.
    /// </summary>
    private string GenerateDump()
    {
        string returnString = "id: ";
        returnString += id.ToString();
        returnString += " protocol: ";
        returnString += protocol_version.ToString();
        returnString += " address: ";
        returnString += mem_address.ToString();
        returnString += " lenData: ";
        returnString += dataLength.ToString();
        returnString += " data: ";
        returnString += outData.ToString();
        if (read)
        {
            returnString += " READ";
        }
        else
        {
            returnString += " WRITE";
        }

        return returnString;
    }

    /// <summary>
    /// Does nothing, so Dynamixel commands keep no child controller.
    /// </summary>
    public void MakeRelay(SerialController childController)
    {

    }
}
