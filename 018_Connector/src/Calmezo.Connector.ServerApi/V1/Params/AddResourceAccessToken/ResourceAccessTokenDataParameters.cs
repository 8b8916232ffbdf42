/*
 * Carries the data for one access token: its service order, kind, value, validity window as UTC
 * strings and permissions, all set once in the constructor.
 */
using System;

namespace Calmezo.Connector.ServerApi.V1.Params.AddResourceAccessToken
{
    public sealed class ResourceAccessTokenDataParameters
    {
        public ResourceAccessTokenDataParameters(
            Guid serviceOrderId,
            ResourceAccessTokenType type,
            string value,
            string validityStartUtc,
            string validityEndUtc,
            PermissionsParameters permissions)
        {
            ServiceOrderId = serviceOrderId;
            // The enum is stored by name, so PinCode becomes the string "PinCode" and renaming a
            // member changes this value.
            Type = type.ToString();
            Value = value;
            ValidityStartUtc = validityStartUtc;
            ValidityEndUtc = validityEndUtc;
            Permissions = permissions;
        }

        public Guid ServiceOrderId { get; }

        public string Type { get; }

        public string Value { get; } // PIN code or RFID tag value

        /// <summary>
        /// Validity times stay plain strings; the constructor does no parsing or range checks.
        /// </summary>
        public string ValidityStartUtc { get; }

        public string ValidityEndUtc { get; }

        public PermissionsParameters Permissions { get; }
    }
    
    public enum ResourceAccessTokenType
    {
        PinCode,
        RfidTag
    }
}
