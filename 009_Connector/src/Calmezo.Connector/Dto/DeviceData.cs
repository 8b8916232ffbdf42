/*
 * Carries a single settable string with no validation.
 */
using NodaTime;
using System;

namespace Calmezo.Connector.Dto
{
    public sealed class DeviceData
    {
        /// <summary>
        /// Stays null until assigned.
        /// </summary>
        public string Type { get; set; }
    }
}
