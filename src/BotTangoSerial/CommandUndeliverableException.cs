/*
 * Carries the command that could not be delivered, so a handler can reach it and its originating
 * intent.
 */
using System;

namespace BotTangoSerial
{
    public class CommandUndeliverableException : Exception
    {
        public readonly IExecutableCommand command;

        public CommandUndeliverableException(IExecutableCommand command, string message) : base(message)
        {
            this.command = command;
        }
    }
}
