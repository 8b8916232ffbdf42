/*
 * These are the shapes of device commands fetched from the server. A DeviceCommand names its
 * device and its creator, and carries a loosely typed Data payload. Arrays of DeviceCommand are
 * returned by the getAllActive call.
 */
namespace Calmezo.Connector.ServerApi.V1.Commands
{
    public class Creator
    {
        public string FirstName { get; set; }
        public string ImageUrl { get; set; }
        public string LastName { get; set; }
    }

    public class Device
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
    }

    public class DeviceCommand
    {
        public string Id { get; set; }
        public string State { get; set; }
        /// <summary>
        /// The creation time is kept as the raw string from the server and is not parsed into a
        /// DateTime.
        /// </summary>
        public string CreatedUtc { get; set; }
        public Creator Creator { get; set; }
        public Device Device { get; set; }
        /// <summary>
        /// Data is dynamic, so its members are bound at run time and the compiler does not check
        /// them.
        /// </summary>
        public dynamic Data { get; set; }
    }

    public class GetAllUndoneParameters
    {
        public string AccessToken { get; set; }
        public DeviceCommand[] Commands { get; set; }
    }
}
