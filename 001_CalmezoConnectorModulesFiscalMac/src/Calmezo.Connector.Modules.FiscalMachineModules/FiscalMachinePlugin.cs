/*
 * Base for fiscal-machine plugins, each bound to a single device type string. Command handling
 * runs in a fixed order: the base plugin processes the command first, then the subclass's
 * ProcessFiscalMachineCommand runs. Subclasses unpack input in layers: GetFiscalMachineCommand
 * yields the command data, and that object's FiscalMachineData string and bill sub-objects feed
 * the other three helpers.
 */
namespace Calmezo.Connector.Modules.FiscalMachineModules
{
    using System.Collections.Generic;
    using Linq;
    using Modularity;
    using Modularity.Commands;
    using Newtonsoft.Json;

    public abstract class FiscalMachinePlugin : PluginBase
    {
        protected FiscalMachinePlugin(string deviceType, string uniqueIdentifier)
            : base(uniqueIdentifier)
        {
            DeviceType = deviceType;
        }

        public string DeviceType { get; }

        public override IEnumerable<string> SupportedDeviceTypes => DeviceType.ToEnumerable();

        /// <summary>
        /// Sealed so subclasses can neither skip base processing nor change its order.
        /// </summary>
        protected sealed override void ProcessCommand(PluginCommand command)
        {
            base.ProcessCommand(command);
            ProcessFiscalMachineCommand(command);
        }

        protected abstract void ProcessFiscalMachineCommand(PluginCommand command);

        protected FiscalMachineCommandData GetFiscalMachineCommand(PluginCommand command)
        {
            // InputData is read dynamically, so a missing Data member fails only at runtime, not
            // at compile time.
            return JsonConvert.DeserializeObject<FiscalMachineCommandData>(((dynamic)command.InputData).Data.ToString());
        }

        protected FiscalMachineData GetFiscalMachineData(FiscalMachineCommandData commandData)
        {
            return JsonConvert.DeserializeObject<FiscalMachineData>(commandData.FiscalMachineData);
        }

        protected ItalianFiscalMachineData GetBillFiscalMachineData(BillFiscalMachineData billFiscalMachineData)
        {
            return JsonConvert.DeserializeObject<ItalianFiscalMachineData>(billFiscalMachineData.Value.ToString());
        }

        protected BillCustomerData GetBillCustomerData(BillAssigneeData data)
        {
            return JsonConvert.DeserializeObject<BillCustomerData>(data.Value.ToString());
        }
    }
}
