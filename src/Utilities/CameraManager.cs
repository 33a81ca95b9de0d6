/*
 * Builds and drives a DirectShow capture graph for one camera. The camera's capture stream passes
 * through a sample grabber that accepts RGB24 video, then into a null renderer, so samples reach a
 * callback without being displayed. One shared instance keeps the graph, the grabber and the
 * playback state between calls. Init must run first: it stops and releases any earlier graph,
 * picks a 1920x1080 capability and raises Initialized. Start then attaches the callback and runs
 * the graph, and Stop halts it.
 */
using CaptureMe.Win32.DShow;
using DirectShowLib;
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

namespace CaptureMe.Utilities
{
    /// <summary>
    /// Runs the capture graph: camera, then a SampleGrabber that hands 1920x1080 RGB24 frames to a
    /// SampleGrabberCallback, then a null renderer.
    /// </summary>
    public class CameraManager
    {
        internal const int FrameWidth = 1920;
        internal const int FrameHeight = 1080;

        /// <summary>
        /// Created eagerly, and the constructor is private, so Current is the only way to reach the
        /// manager.
        /// </summary>
        private static readonly CameraManager Instance = new CameraManager();

        public static CameraManager Current
        {
            get { return Instance; }
        }

        private IFilterGraph2 _graph;
        private ISampleGrabber _sampleGrabber;
        /// <summary>
        /// Records whether Run was last called, so Stop only calls IMediaControl.Stop on a running
        /// graph.
        /// </summary>
        private PlaybackState _state;

        public event EventHandler Initialized;

        public bool IsInitialized { get; private set; }

        public string RawSnapshotPath
        {
            // Rebuilt on every read, so a change to the temp folder setting takes effect at once.
            get { return Path.Combine(SettingManager.Current.TempFolderPath, "snapshot.jpg"); }
        }

        private CameraManager()
        {
        }

        public DsDevice[] GetDevices()
        {
            return DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
        }

        /// <summary>
        /// Builds the graph for the device, replacing any earlier one. A camera without a 1920x1080
        /// format, the only size SampleGrabberCallback reads, calls unsupportedAction and stays
        /// uninitialized.
        /// </summary>
        public void Init(DsDevice device, Action unsupportedAction)
        {
            // The old graph is stopped before it is released. Clearing IsInitialized makes Start
            // return early while the graph is rebuilt, and it stays false if the camera turns out
            // to be unsupported.
            Stop();
            IsInitialized = false;
            Release(_graph);

            var captureGraphBuilder = (ICaptureGraphBuilder2)new CaptureGraphBuilder2();
            _graph = (IFilterGraph2)new FilterGraph();
            DsError.ThrowExceptionForHR(captureGraphBuilder.SetFiltergraph(_graph));

            IBaseFilter source;
            DsError.ThrowExceptionForHR(_graph.AddSourceFilterForMoniker(device.Mon, null, device.Name, out source));

            _sampleGrabber = (ISampleGrabber)new SampleGrabber();
            var mediaType = new AMMediaType
            {
                majorType = MediaType.Video,
                subType = MediaSubType.RGB24,
                formatType = FormatType.VideoInfo,
            };
            DsError.ThrowExceptionForHR(_sampleGrabber.SetMediaType(mediaType));
            DsUtils.FreeAMMediaType(mediaType);
            DsError.ThrowExceptionForHR(_graph.AddFilter((IBaseFilter)_sampleGrabber, "Sample Grabber"));

            // The size must be chosen before RenderStream connects the pins, because connecting
            // the pins fixes the format.
            if (!SetFrameSize(captureGraphBuilder, source))
            {
                Release(captureGraphBuilder);
                unsupportedAction();
                return;
            }

            var renderer = (IBaseFilter)new NullRenderer();
            DsError.ThrowExceptionForHR(_graph.AddFilter(renderer, "Null Renderer"));
            // Connects the source's capture pin to the grabber and the grabber to the null
            // renderer, adding intermediate filters if the formats need them.
            DsError.ThrowExceptionForHR(captureGraphBuilder.RenderStream(PinCategory.Capture, MediaType.Video, source, (IBaseFilter)_sampleGrabber, renderer));
            Release(captureGraphBuilder);

            _state = PlaybackState.STATE_STOPPED;
            IsInitialized = true;
            Initialized?.Invoke(this, EventArgs.Empty);
        }

        private bool SetFrameSize(ICaptureGraphBuilder2 captureGraphBuilder, IBaseFilter source)
        {
            object config;
            // A negative HRESULT means the capture pin offers no IAMStreamConfig, which counts as
            // unsupported.
            if (captureGraphBuilder.FindInterface(PinCategory.Capture, MediaType.Video, source, typeof(IAMStreamConfig).GUID, out config) < 0)
            {
                return false;
            }

            var streamConfig = (IAMStreamConfig)config;
            int count, size;
            DsError.ThrowExceptionForHR(streamConfig.GetNumberOfCapabilities(out count, out size));
            // size is the byte size of one capability structure, so the same buffer is reused for
            // every index.
            var caps = Marshal.AllocCoTaskMem(size);
            try
            {
                for (var i = 0; i < count; i++)
                {
                    AMMediaType mediaType;
                    DsError.ThrowExceptionForHR(streamConfig.GetStreamCaps(i, out mediaType, caps));
                    try
                    {
                        // Only VideoInfo format blocks can be read as a VideoInfoHeader; other
                        // format types are skipped.
                        if (mediaType.formatType != FormatType.VideoInfo)
                        {
                            continue;
                        }
                        var header = (VideoInfoHeader)Marshal.PtrToStructure(mediaType.formatPtr, typeof(VideoInfoHeader));
                        // The match must be exact, and the first matching entry wins. For example,
                        // a 1280x720 entry is skipped and the loop moves on.
                        if (header.BmiHeader.Width == FrameWidth && header.BmiHeader.Height == FrameHeight)
                        {
                            // The result of SetFormat decides success, and the inner finally still
                            // frees this media type after the value is computed.
                            return streamConfig.SetFormat(mediaType) >= 0;
                        }
                    }
                    finally
                    {
                        DsUtils.FreeAMMediaType(mediaType);
                    }
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(caps);
            }
            return false;
        }

        public void Start(Action<Bitmap> grabCallback)
        {
            if (!IsInitialized)
            {
                return;
            }
            Stop();
            // Each Start installs a new callback wrapper in place of the last one; the 1 selects
            // buffer-copy callbacks instead of sample callbacks.
            DsError.ThrowExceptionForHR(_sampleGrabber.SetCallback(new SampleGrabberCallback(grabCallback), 1));
            DsError.ThrowExceptionForHR(((IMediaControl)_graph).Run());
            _state = PlaybackState.STATE_RUNNING;
        }

        public void Stop()
        {
            // Does nothing before Init or when the graph is already stopped, so Init and Start can
            // call it unconditionally.
            if (_state == PlaybackState.STATE_RUNNING)
            {
                ((IMediaControl)_graph).Stop();
                _state = PlaybackState.STATE_STOPPED;
            }
        }

        private static void Release(object comObject)
        {
            // Null and non-COM values are ignored, so the first Init can pass _graph before any
            // graph exists.
            if (comObject != null && Marshal.IsComObject(comObject))
            {
                Marshal.ReleaseComObject(comObject);
            }
        }
    }
}
