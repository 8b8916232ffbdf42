/*
 * Holds four boolean permission flags for a resource access token, each wrapped in an UpdateValue
 * by the constructor.
 */
namespace Calmezo.Connector.ServerApi.V1.Params.AddResourceAccessToken
{
    public sealed class PermissionsParameters
    {
        public PermissionsParameters(bool bed, bool room, bool floor, bool building)
        {
            // All four flags are always wrapped, so no property is ever null.
            Bed = bed.ToUpdateValue();
            Room = room.ToUpdateValue();
            Floor = floor.ToUpdateValue();
            Building = building.ToUpdateValue();
        }

        public UpdateValue<bool> Bed { get; }

        public UpdateValue<bool> Room { get; }

        public UpdateValue<bool> Floor { get; }

        public UpdateValue<bool> Building { get; }
    }
}
