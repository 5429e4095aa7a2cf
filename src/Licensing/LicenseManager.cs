using System;
using System.Threading.Tasks;

namespace SheetMetalDxfExporter.Licensing
{
    public static class LicenseManager
    {
        public static void Initialize()
        {
        }

        public static Task<(bool ok, string message)> ActivateAsync(string key, string email)
        {
            return Task.FromResult((false, "SKELETON"));
        }

        public static (bool ok, string message) ImportLicense(string licenseText)
        {
            return (false, "SKELETON");
        }

        public static bool IsActive()
        {
            return false;
        }
    }

    public static class HardwareFingerprint
    {
        public static string Get()
        {
            return "SKELETON";
        }
    }
}
