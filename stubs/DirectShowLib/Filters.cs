// Stand-in for DirectShowLib (not served by any registry here): a filter graph whose only source is
// a virtual camera. While the graph runs, the camera hands the sample grabber's BufferCB a
// 1920x1080 RGB24 frame about 30 times a second, a moving colour pattern, until Stop.
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;

namespace DirectShowLib
{
    internal class VirtualCamera : IBaseFilter, IAMStreamConfig
    {
        internal const string FriendlyName = "Virtual Camera";
        internal static readonly Guid ClassId = new Guid("6c1e3a52-7a0e-4d7b-9a55-2f0c6d1b8e11");
        internal const int Width = 1920;
        internal const int Height = 1080;

        /// <summary>
        /// SetFormat ignores the type and reports success, so the output stays 1920x1080 RGB24,
        /// whereas DirectShow applies the given format to the pin.
        /// </summary>
        public int SetFormat(AMMediaType pmt)
        {
            return 0;
        }

        public int GetNumberOfCapabilities(out int piCount, out int piSize)
        {
            piCount = 1;
            piSize = 128;
            return 0;
        }

        /// <summary>
        /// Every index gives the same type and pSCC is left unwritten, whereas DirectShow fills the
        /// capability structure for the index asked for.
        /// </summary>
        public int GetStreamCaps(int iIndex, out AMMediaType ppmt, IntPtr pSCC)
        {
            var header = new VideoInfoHeader { AvgTimePerFrame = 333333 };
            header.BmiHeader.Size = Marshal.SizeOf(typeof(BitmapInfoHeader));
            header.BmiHeader.Width = Width;
            header.BmiHeader.Height = Height;
            header.BmiHeader.Planes = 1;
            header.BmiHeader.BitCount = 24;

            ppmt = new AMMediaType
            {
                majorType = MediaType.Video,
                subType = MediaSubType.RGB24,
                formatType = FormatType.VideoInfo,
                formatSize = Marshal.SizeOf(typeof(VideoInfoHeader)),
            };
            ppmt.formatPtr = Marshal.AllocCoTaskMem(ppmt.formatSize);
            Marshal.StructureToPtr(header, ppmt.formatPtr, false);
            return 0;
        }

        /// <summary>
        /// Diagonal colour bands that shift with the frame number.
        /// </summary>
        internal void FillFrame(byte[] buffer, int frameNumber)
        {
            var offset = frameNumber * 8;
            for (var y = 0; y < Height; y++)
            {
                var row = y * Width * 3;
                for (var x = 0; x < Width; x++)
                {
                    var value = (byte)(x + y + offset);
                    buffer[row + x * 3] = value;
                    buffer[row + x * 3 + 1] = (byte)(255 - value);
                    buffer[row + x * 3 + 2] = (byte)(y * 255 / Height);
                }
            }
        }
    }

    public class SampleGrabber : IBaseFilter, ISampleGrabber
    {
        internal ISampleGrabberCB Callback { get; private set; }

        public int SetMediaType(AMMediaType pmt)
        {
            return pmt.subType == MediaSubType.RGB24 ? 0 : unchecked((int)0x80040200);
        }

        /// <summary>
        /// WhichMethodToCallback is ignored and frames always go to BufferCB, whereas DirectShow
        /// calls SampleCB for 0 and BufferCB for 1.
        /// </summary>
        public int SetCallback(ISampleGrabberCB pCallback, int WhichMethodToCallback)
        {
            Callback = pCallback;
            return 0;
        }
    }

    public class NullRenderer : IBaseFilter
    {
    }

    public class FilterGraph : IFilterGraph2, IMediaControl
    {
        private Thread _thread;
        private volatile bool _running;

        internal VirtualCamera Source { get; set; }
        internal SampleGrabber Grabber { get; set; }

        /// <summary>
        /// The filter is not added here; this graph learns its filters only from RenderStream,
        /// whereas DirectShow adds the filter to the graph.
        /// </summary>
        public int AddFilter(IBaseFilter pFilter, string pName)
        {
            return 0;
        }

        /// <summary>
        /// The moniker is ignored and the camera is chosen by filter name, whereas DirectShow binds
        /// the moniker to create the filter.
        /// </summary>
        public int AddSourceFilterForMoniker(IMoniker pMoniker, IBindCtx pCtx, string lpcwstrFilterName, out IBaseFilter ppFilter)
        {
            ppFilter = lpcwstrFilterName == VirtualCamera.FriendlyName ? new VirtualCamera() : null;
            return ppFilter != null ? 0 : unchecked((int)0x80004005);
        }

        public int Run()
        {
            if (_running)
            {
                return 0;
            }
            if (Source == null || Grabber == null)
            {
                return unchecked((int)0x80040209);
            }
            _running = true;
            _thread = new Thread(Stream) { IsBackground = true };
            _thread.Start();
            return 0;
        }

        public int Stop()
        {
            _running = false;
            if (_thread != null && _thread != Thread.CurrentThread)
            {
                _thread.Join();
            }
            _thread = null;
            return 0;
        }

        private void Stream()
        {
            var buffer = new byte[VirtualCamera.Width * VirtualCamera.Height * 3];
            var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                for (var frame = 0; _running; frame++)
                {
                    Source.FillFrame(buffer, frame);
                    var callback = Grabber.Callback;
                    if (callback != null)
                    {
                        callback.BufferCB(frame / 30.0, handle.AddrOfPinnedObject(), buffer.Length);
                    }
                    Thread.Sleep(33);
                }
            }
            finally
            {
                handle.Free();
            }
        }
    }

    public class CaptureGraphBuilder2 : ICaptureGraphBuilder2
    {
        private FilterGraph _graph;

        public int SetFiltergraph(IGraphBuilder pfg)
        {
            _graph = pfg as FilterGraph;
            return 0;
        }

        public int FindInterface(Guid pCategory, Guid pType, IBaseFilter pf, Guid riid, out object ppint)
        {
            ppint = riid == typeof(IAMStreamConfig).GUID ? pf as IAMStreamConfig : null;
            return ppint != null ? 0 : unchecked((int)0x80004002);
        }

        /// <summary>
        /// Joins the camera to the sample grabber; the renderer only ends the stream.
        /// </summary>
        public int RenderStream(Guid PinCategory, Guid MediaType, object pSource, IBaseFilter pfCompressor, IBaseFilter pfRenderer)
        {
            if (_graph == null || !(pSource is VirtualCamera) || !(pfCompressor is SampleGrabber))
            {
                return unchecked((int)0x80004005);
            }
            _graph.Source = (VirtualCamera)pSource;
            _graph.Grabber = (SampleGrabber)pfCompressor;
            return 0;
        }
    }
}
