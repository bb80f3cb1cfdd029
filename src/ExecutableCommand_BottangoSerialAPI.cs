/*
 * Holds one text command for the serial API, built by joining its tokens with commas. Floats are
 * written with '.' and at most three decimals unless Float_32 precision is asked for, and bools
 * are written as 1 or 0. Equality and hashing go by the resulting Raw text only. MakeRelay
 * prefixes the text once with the relay marker and the child controller's relay identifier.
 */
using BotTangoSerial;
using System;
using System.Globalization;

public class ExecutableCommand_BottangoSerialAPI : IExecutableCommand
{
    public string Raw { get; private set; }

    public string Name { get; }

    public string Dump
    {
        get
        {
            return Raw;
        }
    }

    private ICommandIntent originatingIntent;
    ICommandIntent IExecutableCommand.OriginatingIntent => originatingIntent;


    private SerialController childController;
    public SerialController ChildController
    {
        get
        {
            return childController;
        }
    }


    public const string RELAY_PREFIX = "sR";

    public ExecutableCommand_BottangoSerialAPI(string name, ICommandIntent originatingIntent, params object[] tokens)
    {
        this.Name = name;
        this.originatingIntent = originatingIntent;
        this.Raw = CreateRaw(tokens);
    }

    /// <summary>
    /// Precision affects float tokens only; other token types are written the same as with the
    /// first constructor.
    /// </summary>
    public ExecutableCommand_BottangoSerialAPI(string name, ICommandIntent originatingIntent, DriverSignalPrecision signalPrecision, params object[] tokens)
    {
        this.Name = name;
        this.Raw = CreateRaw(tokens, signalPrecision);
        this.originatingIntent = originatingIntent;
    }

    /// <summary>
    /// tokens[0] must exist, so an empty array throws. The middle tokens and the last one are
    /// appended separately, which gives the same text as a plain join. For example, ["upE", 3,
    /// 1.5f, true] becomes "upE,3,1.5,1".
    /// </summary>
    protected string CreateRaw(object[] tokens, DriverSignalPrecision signalPrecision = DriverSignalPrecision.Default)
    {
        string raw = Stringify(tokens[0], signalPrecision);
        for (int i = 1; i <= tokens.Length - 2; i++)
        {
            raw += "," + Stringify(tokens[i], signalPrecision);
        }
        if (tokens.Length > 1)
        {
            raw += "," + Stringify(tokens[tokens.Length - 1], signalPrecision);
        }
        return raw;
    }

    private string Stringify(object token, DriverSignalPrecision signalPrecision)
    {
        if (token is float)
        {
            if (signalPrecision == DriverSignalPrecision.Float_32)
            {
                return ((float)token).ToString(CultureInfo.InvariantCulture);
            }
            // "0.###" rounds to at most three decimals and drops trailing zeros, so 0.12345f gives
            // "0.123" and 2.0f gives "2".
            return ((float)token).ToString("0.###", CultureInfo.InvariantCulture);
        }
        else if (token is bool)
        {
            return ((bool)token ? 1 : 0).ToString(CultureInfo.InvariantCulture);
        }
        else
        {
            // Invariant culture keeps '.' as the decimal separator for doubles and decimals
            // regardless of machine locale.
            return Convert.ToString(token, CultureInfo.InvariantCulture);
        }
    }

    public override bool Equals(object obj)
    {
        ExecutableCommand_BottangoSerialAPI other = obj as ExecutableCommand_BottangoSerialAPI;
        // Only the text is compared, so commands from different intents with identical Raw are
        // equal, and a relayed copy differs from an unrelayed one.
        return other != null && Raw.Equals(other.Raw);
    }

    public override int GetHashCode()
    {
        if (Raw == null)
        {
            return 0;
        }
        return Raw.GetHashCode();
    }

    /// <summary>
    /// The static object.Equals handles null operands before it reaches the override, so two nulls
    /// compare equal.
    /// </summary>
    public static bool operator ==(ExecutableCommand_BottangoSerialAPI left, ExecutableCommand_BottangoSerialAPI right)
    {
        return Equals(left, right);
    }

    public static bool operator !=(ExecutableCommand_BottangoSerialAPI left, ExecutableCommand_BottangoSerialAPI right)
    {
        return !Equals(left, right);
    }

    public override string ToString()
    {
        return Raw + " (" + GetType().Name + ")";
    }

    public void MakeRelay(SerialController childController)
    {
        // Only the first child controller takes effect, so the relay prefix is never stacked
        // twice.
        if (this.childController != null)
        {
            // already a relay command
            return;
        }

        this.childController = childController;
        // For example, Raw "upE,9,500,2500,100" with relay identifier "2" becomes
        // "sR,2,upE,9,500,2500,100".
        Raw = "sR," + childController.GetRelayIdentifier() + "," + Raw;
    }
}
