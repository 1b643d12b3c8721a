// Stand-in types for the WIA interop assemblies that the Webcam Server names, for the build only:
// nothing in the program creates a WiaVideo object or starts the timer that would use it.
namespace WIA
{
    public interface Device
    {
    }
}

namespace WIAVIDEOLib
{
    public interface IWiaVideo
    {
        void TakePicture(ref string pbstrNewImageFilename);
    }

    public interface WiaVideo : IWiaVideo
    {
    }
}
