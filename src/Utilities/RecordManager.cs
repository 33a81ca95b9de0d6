/*
 * Keeps one shared recorder that saves frames pushed in by the caller as numbered PNG files under
 * temp\record, using background tasks. RequestRecord empties the folder, makes a new cancellation
 * source and starts a worker that keeps taking frames off a locked queue and saving them.
 * RequestEndRecord cancels that source. The worker then drains what is left with two parallel
 * tasks, sets IsFinished and raises Finished. Enqueue stores a 24bpp copy of each frame, and
 * AddFrame disposes that copy once it has been written.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CaptureMe.View;

namespace CaptureMe.Utilities
{
    public class RecordManager
    {
        private static RecordManager Instance = new RecordManager();

        public static RecordManager Current
        {
            get { return Instance; }
        }

        /// <summary>
        /// Index of the last queued frame. RequestRecord resets it to 0 and Enqueue increments it
        /// before use, so the first file of each recording is record_1.png.
        /// </summary>
        private int _count = 1;
        internal string RecordFolderPath
        {
            // The path is relative, so it resolves against the process's current directory, not
            // the application folder.
            get { return Path.Combine("temp", "record"); }
        }

        public CancellationTokenSource RecordCancellationToken
        {
            get;
            set;
        }

        public bool IsRecording
        {
            // False before the first RequestRecord and again once the worker has cleared the token
            // after cancellation.
            get { return RecordCancellationToken != null && !RecordCancellationToken.IsCancellationRequested; }
        }

        private Queue<RecordItem> _imageQueue = new Queue<RecordItem>();
        /// <summary>
        /// Enqueue and every Dequeue take this lock, because the caller's thread and the worker
        /// tasks share the queue.
        /// </summary>
        private object _syncLock = new object();

        public bool IsFinished { get; set; }
        public event EventHandler Finished;

        private RecordManager()
        {
        }

        public void RequestRecord()
        {
            _count = 0;
            IsFinished = false;
            // Removes the previous run's frames so the folder holds only this recording.
            if (Directory.Exists(RecordFolderPath))
            {
                Directory.Delete(RecordFolderPath, true);
            }
            Directory.CreateDirectory(RecordFolderPath);

            RecordCancellationToken = new CancellationTokenSource();

            Task.Factory.StartNew(() =>
            {
                // Polls the queue without waiting until RequestEndRecord cancels the source.
                while (!RecordCancellationToken.IsCancellationRequested)
                {
                    RecordItem item = null;
                    lock (_syncLock)
                    {
                        if (_imageQueue.Count > 0)
                        {
                            item = _imageQueue.Dequeue();
                        }
                    }
                    if (item != null)
                    {
                        AddFrame(item);
                    }
                }

                RecordCancellationToken = null;

                // Frames still queued at cancellation are saved by two tasks at once. They may
                // finish out of order, but each file name carries its own index. WaitAll holds
                // back Finished until both tasks are done.
                List<Task> tasks = new List<Task>(2);
                tasks.Add(Task.Run(new Action(DequeueImage)));
                tasks.Add(Task.Run(new Action(DequeueImage)));
                Task.WaitAll(tasks.ToArray());

                RecordCancellationToken = null;
                IsFinished = true;
                if (Finished != null)
                {
                    // Raised on the background task's thread, so handlers that touch UI must
                    // marshal to it.
                    Finished(this, EventArgs.Empty);
                }
            });
        }

        public void Enqueue(Bitmap bitmap)
        {
            _count++;

            // The queue owns this copy, so the caller may dispose or reuse its bitmap. Converting
            // to 24bpp RGB drops any alpha channel.
            var clone = bitmap.Clone(new Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            lock (_syncLock)
            {
                _imageQueue.Enqueue(new RecordItem { Index = _count, Bitmap = clone });
            }
        }

        private void DequeueImage()
        {
            while (_imageQueue.Count > 0)
            {
                try
                {
                    RecordItem recordItem;
                    lock (_syncLock)
                    {
                        // The other worker may have taken the last item since the count was read.
                        recordItem = _imageQueue.Count > 0 ? _imageQueue.Dequeue() : null;
                    }
                    if (recordItem != null)
                    {
                        AddFrame(recordItem);
                    }
                }
                catch (Exception ex)
                {
                    LogManager.Current.Log(LogLevel.Error, "Failed to dequeue image due to {0}.", ex);
                }
            }
        }

        public void RequestEndRecord()
        {
            // The token is null before RequestRecord and after the worker finishes, and calling
            // Cancel then throws.
            RecordCancellationToken.Cancel();
        }

        private void AddFrame(RecordItem recordItem)
        {
            try
            {
                // For example, index 7 gives temp\record\record_7.png.
                var fileName = Path.Combine(RecordFolderPath, string.Format("{0}_{1}.png", "record", recordItem.Index));
                recordItem.Bitmap.Save(fileName, System.Drawing.Imaging.ImageFormat.Png);
            }
            catch (Exception ex)
            {
                LogManager.Current.Log(LogLevel.Debug, "Failed to save record file {0} due to {1}.", recordItem.Index, ex);
            }
            finally
            {
                // In finally, so each clone is released whether the save succeeds or fails.
                recordItem.Bitmap.Dispose();
            }
        }
    }
}
