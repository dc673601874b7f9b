/*
 * Holds fixed setup constants: a version string, two braced GUID strings, a hex digest and two
 * sizes.
 */
namespace SolvaTec.Setup
{
    internal static class Metadata
    {
        public const string Version = "1.14.8";
        public const string ProductCode = "{4E7E09F6-F98B-4C87-A7DE-801A5690F70F}";
        public const string UpgradeCode = "{BB722825-799E-5400-A6F9-3CC6E58790C7}";
        /// <summary>
        /// Sixty-four hex characters, the length of a SHA-256 digest.
        /// </summary>
        public const string Sha256 = "b088fc461e11104d1e002a8027c9cba1a9810493a2106bea3255ae4d7540d094";
        public const long PackageBytes = 28164096L;
        public const long InstalledBytes = 66875436L;
    }
}
