/*
 * Serves the Bottango serial text protocol over TCP, with a listener on every local interface
 * accepting any number of clients. Each connection gets a StateObject whose ASCII text builds up
 * as thread-pool read callbacks complete. Read takes one newline-terminated line from the first
 * client that has one. SendCommand appends a hash and a newline to a command's text and writes it
 * asynchronously to every connected client. The volatile closing flag set by ClosePort makes
 * pending callbacks stop, and the stopping flag lets SendStopCommand wait briefly for a write to
 * finish.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.Text;
using BotTangoSerial;

public class NetworkedSerialBridge : ISerialBridge
{
    /// <summary>
    /// Per-connection state shared between its read callback and Read; both lock the object itself
    /// while touching dataString.
    /// </summary>
    public class StateObject
    {
        // Client  socket.  
        public TcpClient tcpClient = null;
        // Size of receive buffer.  
        public const int BufferSize = 1024;
        // Receive buffer.  
        public byte[] buffer = new byte[BufferSize];
        // Received data string.  
        public string dataString = string.Empty;
    }

    int networkPort;
    /// <summary>
    /// Set on the first accepted client and never reset; from then on, Read throws once no clients
    /// remain.
    /// </summary>
    volatile bool readStarted = false;

    /// <summary>
    /// Never cleared, so a closed bridge does not reopen; callbacks, Read and ClearIncomingBuffer
    /// check it to stop early.
    /// </summary>
    volatile bool closing = false;
    volatile bool stopping = false;

    private List<StateObject> stateObjects = new List<StateObject>();
    TcpListener listener;
    string controllerName;

    public string PortName
    {
        get
        {
            return "network port: " + networkPort;
        }
    }

    public bool IsOpen
    {
        get
        {
            // Open means at least one client is connected, so it is false while the listener waits
            // for the first one.
            return stateObjects.Count > 0;
        }
    }

    public bool Blocked
    {
        get
        {
            // Writes are started asynchronously, so commands are never held back.
            return false;
        }
    }

    public NetworkedSerialBridge(BridgeStartArguments_Networked args, string controllerName) 
    {
        this.networkPort = args.port;
        this.controllerName = controllerName;

        // IPAddress.Any accepts connections on every local interface at the configured port.
        IPEndPoint ep = new IPEndPoint(IPAddress.Any, networkPort);
        listener = new TcpListener(ep);

        try
        {
            listener.Start();

            Utils.Log("Waiting for incoming network connection on port " + PortName);

            listener.BeginAcceptTcpClient(
                new AsyncCallback(AcceptCallback), listener);
        }
        catch (Exception e)
        {
            closing = true;
            string message = "Cannot open networked port: " + PortName + ": " + e.Message;
            Utils.Log("ERR: " + message + e.StackTrace);
            throw new SerialDeviceException(message);
        }
    }

    /// <summary>
    /// Registers the new client, starts its read loop, then arms the next accept. The listener
    /// keeps taking clients one after another, and the loop ends at the first exception.
    /// </summary>
    private void AcceptCallback(IAsyncResult ar)
    {
        TcpListener listener = (TcpListener)ar.AsyncState;

        // A closed port still completes its pending accept, on a stopped listener; whatever was
        // accepted goes with it.
        try
        {
            TcpClient client = listener.EndAcceptTcpClient(ar);

            // Create the state object.  
            StateObject state = new StateObject();
            state.tcpClient = client;

            stateObjects.Add(state);
            readStarted = true;

            NetworkStream stream = client.GetStream();

            // begin
            stream.BeginRead(state.buffer, 0, StateObject.BufferSize,
                new AsyncCallback(ReadCallback), state);

            listener.BeginAcceptTcpClient(
                new AsyncCallback(AcceptCallback), listener);
        }
        catch (Exception e) when (e is ObjectDisposedException || e is SocketException || e is InvalidOperationException)
        {
            Utils.Log("Network port " + networkPort + " closed while accepting: " + e.Message);
        }
    }

    /// <summary>
    /// Each completion appends the bytes to dataString and arms the next read into the same buffer.
    /// Zero bytes or a stream exception count as the client going away, so only that client is
    /// closed and removed.
    /// </summary>
    private void ReadCallback(IAsyncResult ar)
    {
        // Retrieve the state object and the handler socket  
        // from the asynchronous state object.  
        StateObject state = (StateObject)ar.AsyncState;
        TcpClient client = state.tcpClient;

        // A read pending when the port closed completes on a closed client; a dropped connection
        // counts as a closed socket.
        if (closing)
        {
            return;
        }
        NetworkStream stream = null;

        // Read data from the client socket.   
        int bytesRead;
        try
        {
            stream = client.GetStream();
            bytesRead = stream.EndRead(ar);
        }
        catch (Exception e) when (e is System.IO.IOException || e is ObjectDisposedException || e is InvalidOperationException)
        {
            bytesRead = 0;
        }

        if (bytesRead > 0)
        {
            // There  might be more data, so store the data received so far.  
            string input = Encoding.ASCII.GetString(
                state.buffer, 0, bytesRead);
            // Read takes lines off the same string on the loop thread.
            lock (state)
            {
                state.dataString += input;
            }

            // continue, unless the port closed meanwhile
            try
            {
                stream.BeginRead(state.buffer, 0, StateObject.BufferSize,
                    new AsyncCallback(ReadCallback), state);
            }
            catch (Exception e) when (e is System.IO.IOException || e is ObjectDisposedException)
            {
                Utils.Log("Network port " + networkPort + " closed while reading: " + e.Message);
            }
        }
        else
        {
            // Only this client goes; the others keep reading.
            Utils.Log("Network driver recieved socket closed signal on port :" + networkPort);

            try
            {
                client.Close();
            }
            catch
            {
                //ignored
            }

            stateObjects.Remove(state);
        }
    }

    /// <summary>
    /// Returns at most one line per call, without its '\n', from the first client in list order
    /// that has a full line; partial text stays for later. For example, dataString "a\nb\nc"
    /// returns "a" and keeps "b\nc".
    /// </summary>
    public object Read()
    {
        // Reports a lost connection once every client that had connected is gone.
        if(readStarted && stateObjects.Count == 0)
        {
            throw new Exception("Socket client closed connection");
        }

        try
        {
            // A copy, as connections come and go on the thread pool.
            foreach (StateObject state in stateObjects.ToArray())
            {
                if (closing)
                {
                    return null;
                }

                if (state == null)
                {
                    Utils.Log("WARN: null state object state");
                    continue;
                }

                lock (state)
                {
                    if (state.dataString.IndexOf('\n') > -1)
                    {
                        // copy everything up to the index
                        string[] split = state.dataString.Split(new char[] { '\n' }, 2);
                        state.dataString = split[1];
                        return split[0];
                    }
                }
            }
        }catch
        {
            Utils.Log("WARN: caught read exception");

            return null;
        }

        return null;
    }

    /// <summary>
    /// Discards both partial and complete lines for every client.
    /// </summary>
    public void ClearIncomingBuffer()
    {
        if(closing)
        {
            return;
        }

        foreach (StateObject state in stateObjects.ToArray())
        {
            lock (state)
            {
                state.dataString = "";
            }
        }
    }

    /// <summary>
    /// Setting closing first makes read callbacks that complete during shutdown return without
    /// touching the closed clients.
    /// </summary>
    public void ClosePort()
    {
        closing = true;

        // A copy, as a connection accepted on the thread pool may still be joining the list.
        foreach (StateObject state in stateObjects.ToArray())
        {
            try
            {
                if(state.tcpClient != null)
                {
                    state.tcpClient.Close();
                }
            }
            catch
            {
                //ignored
            }
        }

        stateObjects = new List<StateObject>();

        try
        {
            if (listener != null)
            {
                listener.Stop();
            }
        }
        catch
        {
            //ignored
        }
    }

    /// <summary>
    /// Spins for up to 500 units of SerialTime.Now until SendCallback clears stopping after the
    /// first write completes. A rejected command clears the flag inside SendCommand, so there is no
    /// wait. With no connected clients no callback runs, and the full time passes. The result is
    /// SendCommand's, not the write's.
    /// </summary>
    public bool SendStopCommand(IExecutableCommand command)
    {
        stopping = true;
        bool ret = SendCommand(command);

        long now = SerialTime.Now;

        while(stopping && SerialTime.Now - now < 500)
        {
            //wait for stopping to be called back in SendCallback
        }

        return ret;
    }

    /// <summary>
    /// Returns true once the writes are started, even when no client is connected; write failures
    /// are only logged in SendCallback.
    /// </summary>
    public bool SendCommand(IExecutableCommand command)
    {
        if (command == null)
        {
            if(stopping)
            {
                stopping = false;
            }

            return false;
        }
        else if (!(command is ExecutableCommand_BottangoSerialAPI) && !(command is ExecutableCommand_BottangoSerialAPISyncWrapper))
        {
            if (stopping)
            {
                stopping = false;
            }

            return false;
        }

        string data = command.Dump;

        // The hash covers the command text alone; for example, Dump "x" goes out as "x,h", the
        // hash of "x", and a newline.
        data += ",h" + CommandHasher.Hash(data);
        data += "\n";

        string time = "(t" + SerialTime.Now + ")";
        string name = "(" + command.Name + ")";

        Utils.Log("  >> " + time + " " + controllerName + " \"" + data + "\" " + name);

        byte [] byte_data = Encoding.ASCII.GetBytes(data);

        foreach (StateObject state in stateObjects.ToArray())
        {
            if (state.tcpClient.Connected == false)
            {
                continue;
            }

            NetworkStream stream = state.tcpClient.GetStream();

            stream.BeginWrite(byte_data, 0, byte_data.Length,
                new AsyncCallback(SendCallback), state);
        }

        return true;
    }

    /// <summary>
    /// Runs once per client write; the first one to finish ends a SendStopCommand wait, whether the
    /// write succeeded or not.
    /// </summary>
    private void SendCallback(IAsyncResult ar)
    {
        // Retrieve the state object and the handler socket  
        // from the asynchronous state object.  
        StateObject state = (StateObject)ar.AsyncState;

        try
        {
            NetworkStream stream = state.tcpClient.GetStream();

            stream.EndWrite(ar);
        } catch(Exception e)
        {
            Utils.Log(e.ToString());
        }

        if (stopping)
        {
            stopping = false;
        }
    }
}
