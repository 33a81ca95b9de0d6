using PublicUtility;
using System.Timers;

namespace CaptureMe.Utilities
{
    /// <summary>
    /// The message the main window shows above every screen. Show may be called from any thread;
    /// the message goes away a few seconds later.
    /// </summary>
    public class MessageManager : ViewModelBase
    {
        private static readonly MessageManager Instance = new MessageManager();

        public static MessageManager Current
        {
            get { return Instance; }
        }

        private readonly Timer _hideTimer = new Timer(3000) { AutoReset = false };
        private string _message;

        private MessageManager()
        {
            _hideTimer.Elapsed += (sender, e) => Message = null;
        }

        public string Message
        {
            get { return _message; }
            private set
            {
                _message = value;
                OnPropertyChanged("Message");
            }
        }

        public void Show(string message)
        {
            _hideTimer.Stop();
            Message = message;
            _hideTimer.Start();
        }
    }
}
