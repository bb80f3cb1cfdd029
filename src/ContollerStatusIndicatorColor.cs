/*
 * Maps each serial controller status to an indicator colour. Port and query errors give Red;
 * waiting, resetting, version and not-accepting states give Yellow; only Connected gives Green.
 */
using JalveVio.Bottango.UI;
using JalveVio.Core.Events;
using UnityEngine;
using BotTangoSerial;

public static class ContollerStatusIndicatorColor
{
    public static StatusIndicatiorColor GetColorForStatus(SerialControllerStatus status)
    {
        switch (status)
        {
            case SerialControllerStatus.BadExactPort:
            case SerialControllerStatus.EmptyQuery:
            case SerialControllerStatus.CollidedQuery:
            case SerialControllerStatus.MultipleQueryHits:
            case SerialControllerStatus.NoPort:
            case SerialControllerStatus.CantOpenPort:
            case SerialControllerStatus.PortIsBusy:
            case SerialControllerStatus.CollidedController:
            case SerialControllerStatus.PortStillClosing:
            case SerialControllerStatus.MiscError:

                return StatusIndicatiorColor.Red;

            case SerialControllerStatus.WaitingForNetworkConnection:
            case SerialControllerStatus.WaitingForHandshake:
            // A timed-out handshake or a bad version counts as Yellow here, not Red.
            case SerialControllerStatus.HandshakeTimedOut:
            case SerialControllerStatus.BadVersion:
            case SerialControllerStatus.NotAcceptingCommands:
            case SerialControllerStatus.Resetting:

                return StatusIndicatiorColor.Yellow;

            case SerialControllerStatus.Connected:

                return StatusIndicatiorColor.Green;

            // Any status not listed, such as Uploading, falls back to Red.
            default:

                return StatusIndicatiorColor.Red;
        }
    }
}
