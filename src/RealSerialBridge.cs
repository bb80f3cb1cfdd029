/*
 * Sends commands to a driver over a serial port and reads its replies back a line at a time. The
 * port opens in the constructor, and a failure is logged and rethrown as a SerialDeviceException,
 * so no bridge is built for a port that did not open. Read moves whatever bytes have arrived into
 * a buffer that lasts between calls, and it gives out text only once that buffer holds a newline.
 */
using System;
using System.IO.Ports;
using System.Text;
using BotTangoSerial;

/// <summary>
/// A driver on a USB serial port. Lines go out as "&lt;command&gt;,h&lt;hash&gt;\n", as on the
/// networked link, and replies are read a line at a time.
/// </summary>
public class RealSerialBridge : ISerialBridge
{
    private readonly SerialPort serialPort;
    private readonly string controllerName;
    private readonly StringBuilder incoming = new StringBuilder();

    public string PortName => serialPort.PortName;

    public bool IsOpen => serialPort.IsOpen;

    public bool Blocked => false;

    public RealSerialBridge(BridgeStartArguments_Serial args, string controllerName)
    {
        this.controllerName = controllerName;
        serialPort = new SerialPort(args.portName, args.baudRate);
        // A 1 ms read timeout keeps reads short, and Read asks only for bytes already reported as
        // available.
        serialPort.ReadTimeout = 1;
        serialPort.WriteTimeout = 1000;
        serialPort.NewLine = "\n";
        try
        {
            serialPort.Open();
        }
        catch (Exception e)
        {
            string message = "Cannot open serial port: " + args.portName + ": " + e.Message;
            Utils.Log("ERR: " + message);
            throw new SerialDeviceException(message);
        }
    }

    public bool SendCommand(IExecutableCommand command)
    {
        // Only the two serial API command kinds are written. Any other command returns false and
        // nothing is sent.
        if (!(command is ExecutableCommand_BottangoSerialAPI) && !(command is ExecutableCommand_BottangoSerialAPISyncWrapper))
        {
            return false;
        }

        string data = command.Dump;
        // The hash covers the command text before the suffix is added, so "abc" goes out as
        // "abc,h" plus the hash of "abc", then a newline.
        data += ",h" + CommandHasher.Hash(data);
        data += "\n";

        Utils.Log("  >> (t" + SerialTime.Now + ") " + controllerName + " \"" + data + "\" (" + command.Name + ")");
        serialPort.Write(data);
        return true;
    }

    public bool SendStopCommand(IExecutableCommand command)
    {
        return SendCommand(command);
    }

    /// <summary>
    /// Returns one whole line without its ending, or null while no whole line has arrived.
    /// </summary>
    public object Read()
    {
        int available = serialPort.BytesToRead;
        if (available > 0)
        {
            byte[] buffer = new byte[available];
            int read = serialPort.Read(buffer, 0, available);
            incoming.Append(Encoding.ASCII.GetString(buffer, 0, read));
        }

        string text = incoming.ToString();
        int lineEnd = text.IndexOf('\n');
        if (lineEnd < 0)
        {
            return null;
        }
        // Example: a buffer of "OK\r\nX" returns "OK" and leaves "X" for the next call.
        incoming.Remove(0, lineEnd + 1);
        return text.Substring(0, lineEnd).TrimEnd('\r');
    }

    public void ClearIncomingBuffer()
    {
        incoming.Clear();
        serialPort.DiscardInBuffer();
    }

    public void ClosePort()
    {
        try
        {
            serialPort.Close();
        }
        catch (Exception e)
        {
            Utils.Log("WARN: closing serial port " + PortName + ": " + e.Message);
        }
    }
}
