/*
 * Playback states of a filter graph: none built, running, paused or stopped.
 */
namespace CaptureMe.Win32.DShow
{
    internal enum PlaybackState
    {
        STATE_NO_GRAPH, STATE_RUNNING, STATE_PAUSED, STATE_STOPPED,
    };
}
