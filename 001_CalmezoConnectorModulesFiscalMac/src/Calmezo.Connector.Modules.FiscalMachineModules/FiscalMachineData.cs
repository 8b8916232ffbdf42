/*
 * Machine settings parsed from the command's JSON string: a device type and the counter ids to
 * ignore.
 */
namespace Calmezo.Connector.Modules.FiscalMachineModules
{
    using System;
    using System.Collections.Generic;

    public sealed class FiscalMachineData
    {
        public string Type { get; set; }
        public IEnumerable<Guid> IgnoredCounterIds { get; set; }
    }
}
