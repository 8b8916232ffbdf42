/*
 * Builds the 62-byte register request carrying a license and an application name, each stored as
 * ASCII text in its own 20-byte slot after the header.
 */
using System;
using System.Dynamic;

namespace Calmezo.Connector.Modules.KeyCutterModules.AssaAbloyVision.Messages
{
    public class RegisterMessage : VisionMessage
    {
        private static readonly int MaxLicenseAndApplicationNameLength = 19;
        private static readonly int RegisterCommand = 1;

        public RegisterMessage(string license, string applicationName)
        {
            License = license;
            ApplicationName = applicationName;
        }

        public override int MessageSize => 62;

        private string License { get; }

        private string ApplicationName { get; }

        public override System.IO.MemoryStream GetValue()
        {
            var message = CreateHeader(RegisterCommand, MessageSize);

            var licenseBytes = System.Text.Encoding.ASCII.GetBytes(License);
            // At most 19 bytes are copied so the following zero still fits the 20-byte slot,
            // meaning a 25-character license keeps only its first 19. A null License makes
            // GetBytes throw ArgumentNullException.
            message.Write(licenseBytes, 0, Math.Min(licenseBytes.Length, MaxLicenseAndApplicationNameLength));
            message.Write(0);

            message.Position = HeaderLength + 20;
            var applicationNameBytes = System.Text.Encoding.ASCII.GetBytes(ApplicationName);
            message.Write(applicationNameBytes, 0, Math.Min(applicationNameBytes.Length, MaxLicenseAndApplicationNameLength));
            message.Write(0);

            // Writes a zero after both slots, at header plus 40, and the bytes up to 62 stay zero
            // from the pre-sized stream.
            message.Position = HeaderLength + 40;
            message.Write(0);
            return message;
        }
    }
}
