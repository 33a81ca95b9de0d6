/*
 * Orientation and upload-state values used by the view models.
 */
namespace CaptureMe.ViewModel
{
    public enum Orientation
    {
        Landscape, Portrait
    }

    public enum UploadState
    {
        Waiting, Running, Completed, Failed
    }
}
