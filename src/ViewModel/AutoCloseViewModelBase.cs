using CaptureMe.Properties;
using CaptureMe.Utilities;
using PublicUtility;
using System;
using System.Timers;
using System.Windows;

namespace CaptureMe.ViewModel
{
    public abstract class AutoCloseViewModelBase : ViewModelBase
    {
        /// <summary>
        /// Ticks once a second on a thread-pool thread. TimeLeftSecond counts whole seconds down
        /// from the configured restart time.
        /// </summary>
        private readonly Timer _restartTimer = new Timer(1000);

        private int _timeLeftSecond;

        internal AutoCloseViewModelBase(Action returnAction)
        {
            ReturnAction = returnAction;
            _restartTimer.Elapsed += OnRestartTimerElapsed;
        }

        protected Action ReturnAction { get; set; }

        public int TimeLeftSecond
        {
            get => _timeLeftSecond;
            private set
            {
                _timeLeftSecond = value;
                OnPropertyChanged(nameof(TimeLeftSecond));
            }
        }

        /// <summary>
        /// Warns at 10 and 5 seconds left. At 0 the timer is stopped before the return and Close
        /// are marshalled to the UI thread.
        /// </summary>
        private void OnRestartTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // One atomic step, so a Ping from the UI thread in between is not overwritten, and the
            // checks below see the value this tick made.
            var timeLeftSecond = System.Threading.Interlocked.Decrement(ref _timeLeftSecond);
            OnPropertyChanged(nameof(TimeLeftSecond));
            if (timeLeftSecond == 10 || timeLeftSecond == 5)
            {
                MessageManager.Current.Show(string.Format(Resources.TimeLeft, timeLeftSecond));
            }
            if (timeLeftSecond <= 0)
            {
                StopTimer();

                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ReturnAction.Invoke();
                    Close();
                }));
            }
        }

        protected virtual void Close()
        {
            StopTimer();
        }

        internal void RestartTimer()
        {
            // Integer division: 30500 ms gives 30 seconds. A setting under 1000 gives 0, so the
            // first tick reaches -1, which ends the countdown.
            TimeLeftSecond = SettingManager.Current.RestartTimeMillisecond / 1000;
            _restartTimer.Start();
        }

        /// <summary>
        /// Resets the remaining time without touching the timer, so a running countdown starts over
        /// and a stopped one stays stopped.
        /// </summary>
        internal void Ping()
        {
            TimeLeftSecond = SettingManager.Current.RestartTimeMillisecond / 1000;
        }

        protected void StopTimer()
        {
            _restartTimer.Stop();
        }
    }
}
