/*
 * Shows a loading status message and a seconds counter that a one-second DispatcherTimer refreshes
 * from a Stopwatch started at construction; pressing Escape shuts down the whole application.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;

namespace MosaicCensorSystem.UI.Wpf
{
    public partial class LoadingWindow : Window
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private readonly DispatcherTimer _timer;

        public LoadingWindow()
        {
            InitializeComponent();

            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (s, e) =>
            {
                // Whole seconds, truncated: 2.9 s shows as 2.
                int sec = (int)_stopwatch.Elapsed.TotalSeconds;
                ElapsedText.Text = $"경과: {sec}초";
            };
            _timer.Start();
        }

        public void UpdateStatus(string message)
        {
            // Callable from any thread: off the UI thread it queues itself on the dispatcher and
            // returns without waiting.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => UpdateStatus(message)));
                return;
            }
            StatusText.Text = message;
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                _timer.Stop();
                Application.Current.Shutdown();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            _timer.Stop();
            base.OnClosed(e);
        }
    }
}
