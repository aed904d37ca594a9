using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace EldaRen.App
{
    /// <summary>
    /// Ekranın sağ alt köşesinde açılan, 10 sn sonra kendi kendine kapanan (veya tıklayınca) bildirim.
    /// </summary>
    public partial class BalloonWindow : Window
    {
        /// <summary>
        /// Closes the balloon after 10 seconds and is stopped when the window closes.
        /// </summary>
        private readonly DispatcherTimer _timer;

        public BalloonWindow(string message)
        {
            InitializeComponent();
            Body.Text = message;

            // Balonun konumu
            Loaded += (_, _) =>
            {
                // Balon sağ alt köşe
                var workArea = SystemParameters.WorkArea;
                // The position uses the XAML size and a 16 px gap from the work area. With a right
                // edge of 1920, Left = 1920 - 340 - 16 = 1564.
                Left = workArea.Right - Width - 16;
                Top = workArea.Bottom - Height - 16;
            };

            // 10 sn sonra balonu kapatma
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            _timer.Tick += (_, _) => { Close(); };
            _timer.Start();
        }

        // Tıklayınca hemen kapanma
        private void Close_Mouse(object sender, MouseButtonEventArgs e) => Close();

        protected override void OnClosed(EventArgs e)
        {
            // Stopped so a pending tick does not call Close on a closed window.
            _timer.Stop();
            base.OnClosed(e);
        }
    }
}
