using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace CaptureMe.Utilities
{
    /// <summary>
    /// Renders the share clip with ffmpeg (found on PATH) off the UI thread. Each job calls back, on
    /// a worker thread, true once the H.264 clip is at the output path, or false after logging why
    /// not.
    /// </summary>
    public class FFMpegManager
    {
        /// <summary>
        /// Scales the overlay (input 1) to the size of the picture (input 0: scale2ref's iw and ih are
        /// the reference's) and lays it on top; the clip ends with the shorter of the two.
        /// </summary>
        private const string OverlayFilter = "\"[1:v][0:v]scale2ref=w=iw:h=ih[overlay][base];[base][overlay]overlay=shortest=1\"";

        private static readonly FFMpegManager Instance = new FFMpegManager();

        public static FFMpegManager Current
        {
            get { return Instance; }
        }

        public string EditVideoPath
        {
            get { return Path.Combine(SettingManager.Current.TempFolderPath, "edit.mp4"); }
        }

        private FFMpegManager()
        {
        }

        /// <summary>
        /// The recorded frames alone.
        /// </summary>
        public void MakeClipWithImages(string outputPath, Action<bool> callback)
        {
            RunWithFrames(string.Empty, outputPath, callback);
        }

        /// <summary>
        /// The recorded frames under a picture overlay.
        /// </summary>
        public void MakeClipWithImages(string foregroundPath, string outputPath, Action<bool> callback)
        {
            RunWithFrames(string.Format("-loop 1 -i \"{0}\" -filter_complex {1}", foregroundPath, OverlayFilter), outputPath, callback);
        }

        /// <summary>
        /// A still picture under a looping animation, as long as a recording.
        /// </summary>
        public void MakeAnimatedClip(string imagePath, string gifPath, string outputPath, Action<bool> callback)
        {
            Run(string.Format("-loop 1 -i \"{0}\" -ignore_loop 0 -i \"{1}\" -filter_complex {2} -t {3}ms",
                imagePath, gifPath, OverlayFilter, SettingManager.Current.RecordingTimeMillisecond), outputPath, callback);
        }

        /// <summary>
        /// The recorded frames under a looping animation.
        /// </summary>
        public void MakeAnimatedClipWithImages(string gifPath, string outputPath, Action<bool> callback)
        {
            RunWithFrames(string.Format("-ignore_loop 0 -i \"{0}\" -filter_complex {1}", gifPath, OverlayFilter), outputPath, callback);
        }

        /// <summary>
        /// The frames RecordManager saved play over the recording time: their count over its seconds
        /// is the frame rate.
        /// </summary>
        private void RunWithFrames(string overlayArguments, string outputPath, Action<bool> callback)
        {
            var folder = RecordManager.Current.RecordFolderPath;
            var count = Directory.Exists(folder) ? Directory.GetFiles(folder, "record_*.png").Length : 0;
            var arguments = count == 0 ? null : string.Format("-framerate {0}/{1} -i \"{2}\" {3}",
                count * 1000, SettingManager.Current.RecordingTimeMillisecond, Path.Combine(folder, "record_%d.png"), overlayArguments);
            Run(arguments, outputPath, callback);
        }

        private void Run(string inputArguments, string outputPath, Action<bool> callback)
        {
            Task.Run(() =>
            {
                var isSuccessful = false;
                try
                {
                    if (inputArguments == null)
                    {
                        LogManager.Current.Log(LogLevel.Error, "Failed to make clip {0}: no recorded frames.", outputPath);
                    }
                    else
                    {
                        if (File.Exists(outputPath))
                        {
                            File.Delete(outputPath);
                        }
                        var startInfo = new ProcessStartInfo("ffmpeg", string.Format("{0} -an -c:v libx264 -pix_fmt yuv420p -y \"{1}\"", inputArguments, outputPath))
                        {
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            RedirectStandardError = true,
                        };
                        using (var process = Process.Start(startInfo))
                        {
                            var error = process.StandardError.ReadToEnd();
                            process.WaitForExit();
                            isSuccessful = process.ExitCode == 0 && File.Exists(outputPath);
                            if (!isSuccessful)
                            {
                                LogManager.Current.Log(LogLevel.Error, "Failed to make clip {0}: ffmpeg {1} exited with {2}: {3}", outputPath, startInfo.Arguments, process.ExitCode, error);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogManager.Current.Log(LogLevel.Error, "Failed to make clip {0} due to {1}.", outputPath, ex);
                }
                callback(isSuccessful);
            });
        }
    }
}
