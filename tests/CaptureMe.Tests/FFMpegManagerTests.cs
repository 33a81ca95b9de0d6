/*
 * Checks FFMpegManager's clip jobs end to end by running them and checking what they write to
 * disk. Each test builds its inputs: numbered PNG frames in RecordManager's record folder, a PNG
 * overlay, a JPEG still, or a GIF that ffmpeg makes. It then starts a job and blocks on the job's
 * completion callback. Finally it checks the written clip with ffprobe, and once by reading a
 * pixel from the first frame. The constructor writes the settings file before it reads the record
 * folder path, then empties that folder, so frames never carry over from one test to the next.
 */
using CaptureMe.Utilities;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace CaptureMe.Tests
{
    /// <summary>
    /// Each job renders from frames, a PNG and a GIF made here; ffprobe reads the clip.
    /// </summary>
    public class FFMpegManagerTests : IDisposable
    {
        /// <summary>
        /// The number of frames MakeFrames writes, named record_1.png to record_10.png.
        /// </summary>
        private const int FrameCount = 10;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own uniquely named
        /// scratch folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "ffmpeg_" + Guid.NewGuid().ToString("N"));
        private readonly string _outputPath;

        public FFMpegManagerTests()
        {
            SettingFile.Write();
            Directory.CreateDirectory(_folder);
            _outputPath = Path.Combine(_folder, "clip.mp4");

            // The record folder is shared by all tests, so it is wiped and recreated here;
            // NoFramesCallsBackFalse depends on it starting empty.
            var recordFolder = RecordManager.Current.RecordFolderPath;
            if (Directory.Exists(recordFolder))
            {
                Directory.Delete(recordFolder, true);
            }
            Directory.CreateDirectory(recordFolder);
        }

        /// <summary>
        /// Only the scratch folder is removed; frames left in the record folder are cleared by the
        /// next test's constructor.
        /// </summary>
        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private static void MakeFrames()
        {
            // The red channel is i * 20, from 20 up to 200, so each frame has a different colour
            // and every value stays within the byte range that FromArgb accepts.
            for (var i = 1; i <= FrameCount; i++)
            {
                using (var frame = new Bitmap(160, 120))
                using (var graphics = Graphics.FromImage(frame))
                {
                    graphics.Clear(Color.FromArgb(i * 20, 80, 160));
                    frame.Save(Path.Combine(RecordManager.Current.RecordFolderPath, string.Format("record_{0}.png", i)), ImageFormat.Png);
                }
            }
        }

        private string MakeOverlay()
        {
            var path = Path.Combine(_folder, "frame.png");
            using (var overlay = new Bitmap(40, 30))
            using (var graphics = Graphics.FromImage(overlay))
            {
                // A half-transparent red band over the top 10 of 30 rows; stretched to 160x120 it
                // spans rows 0 to 40, so row 20 falls inside it and row 100 below it.
                graphics.FillRectangle(new SolidBrush(Color.FromArgb(128, 255, 0, 0)), 0, 0, 40, 10);
                overlay.Save(path, ImageFormat.Png);
            }
            return path;
        }

        private string MakeStill()
        {
            var path = Path.Combine(_folder, "snapshot.jpg");
            using (var still = new Bitmap(160, 120))
            using (var graphics = Graphics.FromImage(still))
            {
                graphics.Clear(Color.SteelBlue);
                still.Save(path, ImageFormat.Jpeg);
            }
            return path;
        }

        private string MakeAnimation()
        {
            var path = Path.Combine(_folder, "animation.gif");
            // The testsrc source at 10 frames a second for 1 second gives a 64x48 GIF of about 10
            // frames; -v error keeps stdout empty on success.
            Assert.Equal(string.Empty, Run("ffmpeg", string.Format("-v error -f lavfi -i testsrc=size=64x48:rate=10 -t 1 -y \"{0}\"", path)));
            return path;
        }

        private static string Run(string fileName, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            }))
            {
                // Standard output is read asynchronously while standard error is read to the end,
                // so neither pipe can fill up and block the child before it exits.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit code fails the test with ffmpeg's or ffprobe's error text as the
                // message.
                Assert.True(process.ExitCode == 0, error);
                return output.Result.Trim();
            }
        }

        private static bool Wait(Action<Action<bool>> job)
        {
            // The job's callback completes the task; calling it a second time would throw from
            // SetResult, and no call within 120 seconds fails the assert.
            var result = new TaskCompletionSource<bool>();
            job(isSuccessful => result.SetResult(isSuccessful));
            Assert.True(result.Task.Wait(TimeSpan.FromSeconds(120)));
            return result.Task.Result;
        }

        /// <summary>
        /// A 160x120 H.264 yuv420p clip as long as the recording time.
        /// </summary>
        private void AssertClip()
        {
            // csv=p=0 prints the stream's values in ffprobe's own field order and then the
            // duration on its own line; splitting on newlines and commas gives five values.
            var probe = Run("ffprobe", string.Format("-v error -select_streams v:0 -show_entries stream=codec_name,pix_fmt,width,height:format=duration -of csv=p=0 \"{0}\"", _outputPath))
                .Split(new[] { '\n', ',' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[] { "h264", "160", "120", "yuv420p" }, new[] { probe[0], probe[1], probe[2], probe[3] });
            var seconds = SettingManager.Current.RecordingTimeMillisecond / 1000.0;
            // For example, a 5000 ms recording time requires a duration between 4.7 and 5.3
            // seconds; the invariant culture reads the point that ffprobe writes as the decimal
            // separator.
            Assert.InRange(double.Parse(probe[4], CultureInfo.InvariantCulture), seconds - 0.3, seconds + 0.3);
        }

        [Fact]
        public void RecordedFramesMakeAClipOverTheRecordingTime()
        {
            MakeFrames();

            Assert.True(Wait(done => FFMpegManager.Current.MakeClipWithImages(_outputPath, done)));
            AssertClip();
        }

        [Fact]
        public void PictureOverlayIsScaledOverTheFrames()
        {
            MakeFrames();
            var overlay = MakeOverlay();

            Assert.True(Wait(done => FFMpegManager.Current.MakeClipWithImages(overlay, _outputPath, done)));
            AssertClip();

            var firstFrame = Path.Combine(_folder, "first.png");
            // Writes the clip's first frame to a PNG so its pixels can be sampled.
            Run("ffmpeg", string.Format("-v error -i \"{0}\" -frames:v 1 -y \"{1}\"", _outputPath, firstFrame));
            using (var frame = new Bitmap(firstFrame))
            {
                // The overlay's red band covers the top quarter of the whole picture, not only its
                // own 40x10 pixels.
                Assert.True(frame.GetPixel(150, 20).R > frame.GetPixel(150, 100).R + 40);
            }
        }

        [Fact]
        public void StillUnderAnimationLastsTheRecordingTime()
        {
            var still = MakeStill();
            var animation = MakeAnimation();

            Assert.True(Wait(done => FFMpegManager.Current.MakeAnimatedClip(still, animation, _outputPath, done)));
            AssertClip();
        }

        [Fact]
        public void AnimationOverFramesEndsWithTheFrames()
        {
            MakeFrames();
            var animation = MakeAnimation();

            Assert.True(Wait(done => FFMpegManager.Current.MakeAnimatedClipWithImages(animation, _outputPath, done)));
            AssertClip();
        }

        [Fact]
        public void NoFramesCallsBackFalse()
        {
            // The constructor left the record folder empty, so the job must report false and write
            // no clip.
            Assert.False(Wait(done => FFMpegManager.Current.MakeClipWithImages(_outputPath, done)));
            Assert.False(File.Exists(_outputPath));
        }
    }
}
