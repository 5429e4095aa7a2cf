// Stand-in for the SolidWorks interop (SolidWorks.Interop.swpublished), written for flat2dxf from
// the members its code implements (see shared/solidworks-api.md, section 1).
namespace SolidWorks.Interop.swpublished
{
    public interface ISwAddin
    {
        bool ConnectToSW(object ThisSW, int Cookie);
        bool DisconnectFromSW();
    }
}
