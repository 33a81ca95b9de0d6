// Stand-in for DirectShowLib (not served by any registry here): the types, GUIDs and helpers that
// CameraManager and SampleGrabberCallback use, under the library's names.
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DirectShowLib
{
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860bb310-5d01-11d0-bd3b-00a0c911ce86");
    }

    public static class PinCategory
    {
        public static readonly Guid Capture = new Guid("fb6c4281-0353-11d1-905f-0000c0cc16ba");
    }

    public static class MediaType
    {
        public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00aa00389b71");
    }

    public static class MediaSubType
    {
        public static readonly Guid RGB24 = new Guid("e436eb7d-524f-11ce-9f53-0020af0ba770");
    }

    public static class FormatType
    {
        public static readonly Guid VideoInfo = new Guid("05589f80-c356-11ce-bf01-00aa0055595a");
    }

    /// <summary>
    /// A video input device. The stand-in lists one virtual camera.
    /// </summary>
    public class DsDevice
    {
        internal DsDevice(string name, Guid classId)
        {
            Name = name;
            ClassID = classId;
        }

        public string Name { get; private set; }
        public Guid ClassID { get; private set; }
        /// <summary>
        /// Mon is always null here, whereas DirectShowLib gives the device's moniker; this graph's
        /// AddSourceFilterForMoniker picks the camera by name instead.
        /// </summary>
        public IMoniker Mon { get { return null; } }

        /// <summary>
        /// Only the video input category gives a device here, and it is always the one virtual
        /// camera, whatever is attached; DirectShowLib lists the system's devices.
        /// </summary>
        public static DsDevice[] GetDevicesOfCat(Guid filterCategory)
        {
            return filterCategory == FilterCategory.VideoInputDevice
                ? new[] { new DsDevice(VirtualCamera.FriendlyName, VirtualCamera.ClassId) }
                : new DsDevice[0];
        }
    }

    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        public Guid formatType;
        public int formatSize;
        public IntPtr formatPtr;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader
    {
        public long AvgTimePerFrame;
        public BitmapInfoHeader BmiHeader = new BitmapInfoHeader();
    }

    public static class DsUtils
    {
        public static void FreeAMMediaType(AMMediaType mediaType)
        {
            if (mediaType.formatPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(mediaType.formatPtr);
                mediaType.formatPtr = IntPtr.Zero;
                mediaType.formatSize = 0;
            }
        }
    }

    public static class DsError
    {
        public static void ThrowExceptionForHR(int hr)
        {
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }
        }
    }

    public interface IMediaSample
    {
    }

    public interface ISampleGrabberCB
    {
        int SampleCB(double SampleTime, IMediaSample pSample);
        int BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen);
    }

    public interface IBaseFilter
    {
    }

    public interface IGraphBuilder
    {
        int AddFilter(IBaseFilter pFilter, string pName);
    }

    public interface IFilterGraph2 : IGraphBuilder
    {
        int AddSourceFilterForMoniker(IMoniker pMoniker, IBindCtx pCtx, string lpcwstrFilterName, out IBaseFilter ppFilter);
    }

    public interface IMediaControl
    {
        int Run();
        int Stop();
    }

    public interface ICaptureGraphBuilder2
    {
        int SetFiltergraph(IGraphBuilder pfg);
        int FindInterface(Guid pCategory, Guid pType, IBaseFilter pf, Guid riid, out object ppint);
        int RenderStream(Guid PinCategory, Guid MediaType, object pSource, IBaseFilter pfCompressor, IBaseFilter pfRenderer);
    }

    public interface IAMStreamConfig
    {
        int SetFormat(AMMediaType pmt);
        int GetNumberOfCapabilities(out int piCount, out int piSize);
        int GetStreamCaps(int iIndex, out AMMediaType ppmt, IntPtr pSCC);
    }

    public interface ISampleGrabber
    {
        int SetMediaType(AMMediaType pmt);
        int SetCallback(ISampleGrabberCB pCallback, int WhichMethodToCallback);
    }
}
