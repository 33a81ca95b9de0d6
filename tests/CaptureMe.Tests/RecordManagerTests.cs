/*
 * Drives one recording through the RecordManager singleton: RequestRecord, three Enqueue calls,
 * RequestEndRecord, then a wait on Finished. Each frame stores its index in the red channel of
 * pixel (0,0), so the files record_1 to record_3 under temp/record show both the count and the
 * order.
 */
using CaptureMe.Utilities;
using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;

namespace CaptureMe.Tests
{
    public class RecordManagerTests
    {
        [Fact]
        public void QueuedFramesAreSavedInOrderAndFinishedIsRaised()
        {
            var finished = new ManualResetEventSlim();
            // The handler is attached before recording starts, so a quick finish still sets the
            // event waited on below.
            RecordManager.Current.Finished += (sender, e) => finished.Set();

            RecordManager.Current.RequestRecord();
            Assert.True(RecordManager.Current.IsRecording);
            for (var i = 1; i <= 3; i++)
            {
                using (var frame = new Bitmap(32, 24))
                {
                    // i * 50 gives red values 50, 100 and 150, all inside the 0 to 255 range.
                    frame.SetPixel(0, 0, Color.FromArgb(i * 50, 0, 0));
                    RecordManager.Current.Enqueue(frame);
                }
            }
            RecordManager.Current.RequestEndRecord();

            // Wait returns false after ten seconds, so a missing Finished fails the test instead
            // of hanging it.
            Assert.True(finished.Wait(10000));
            Assert.True(RecordManager.Current.IsFinished);
            Assert.False(RecordManager.Current.IsRecording);
            var folder = Path.Combine("temp", "record");
            Assert.Equal(3, Directory.GetFiles(folder, "*.png").Length);
            for (var i = 1; i <= 3; i++)
            {
                using (var saved = new Bitmap(Path.Combine(folder, string.Format("record_{0}.png", i))))
                {
                    Assert.Equal(new Size(32, 24), saved.Size);
                    Assert.Equal(i * 50, saved.GetPixel(0, 0).R);
                }
            }
        }
    }
}
