/*
 * Lists license check outcomes; Unknown is value zero, so an unset LicenseStatus reads as Unknown.
 */
namespace SheetMetalDxfExporter.Licensing
{
    public enum LicenseStatus
    {
        Unknown,
        Valid,
        Trial,
        Expired,
        InvalidSignature,
        WrongMachine,
        NotFound
    }
}
