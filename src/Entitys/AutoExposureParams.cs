/*
 * Declares an internal class with no fields, properties or methods.
 */
namespace FS2XCameras.Entitys
{
    class AutoExposureParams
    {
    }
}
