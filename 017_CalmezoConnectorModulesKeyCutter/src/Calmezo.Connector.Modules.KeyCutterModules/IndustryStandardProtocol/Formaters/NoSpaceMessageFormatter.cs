/*
 * Removes every space character, though not other whitespace, from a message, applied through
 * IfDefined.
 */
using System;

namespace Calmezo.Connector.Modules.KeyCutterModules.IndustryStandardProtocol.Formaters
{
    public sealed class NoSpaceMessageFormatter : IMessageFormatter
    {
        public string Format(string message)
        {
            return message.IfDefined(m => m.Replace(" ", ""));
        }
    }
}
