/*
 * Runs a login dialog. Connect disables both buttons and awaits the auth service's login, relaying
 * its progress messages to the status line. On success it builds a SubscriptionInfo from the
 * service's current user and closes with DialogResult true. A failed login or an exception
 * re-enables the buttons so the user can retry or skip. Skip closes with a null Result and
 * DialogResult false.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using MosaicCensorSystem.Models;
using MosaicCensorSystem.Services;
using MosaicCensorSystem.Properties;

namespace MosaicCensorSystem.UI.Wpf
{
    /// <summary>
    /// Patreon 로그인 윈도우
    /// </summary>
    public partial class PatreonLoginWindow : Window
    {
        /// <summary>
        /// Stays null unless a login succeeds; Skip sets it back to null.
        /// </summary>
        public SubscriptionInfo? Result { get; private set; }

        private readonly AuthService _auth;

        public PatreonLoginWindow(AuthService auth)
        {
            InitializeComponent();
            _auth = auth;
        }

        private async void ConnectBtn_Click(object sender, RoutedEventArgs e)
        {
            ConnectBtn.IsEnabled = false;
            SkipBtn.IsEnabled = false;
            UpdateStatus("브라우저에서 Patreon 로그인을 완료해주세요...", StatusKind.Info);

            try
            {
                // The callback goes through Dispatcher.Invoke, so status updates run on the UI
                // thread from whichever thread the service calls it.
                bool ok = await _auth.LoginAsync(msg =>
                    Dispatcher.Invoke(() => UpdateStatus(msg, StatusKind.Info)));

                // A false return and a missing current user are both handled as failure.
                if (!ok || _auth.Current is null)
                {
                    UpdateStatus("연결에 실패했습니다. 앱 하단 로그의 인증 진단을 확인해주세요.", StatusKind.Error);
                    ConnectBtn.IsEnabled = true;
                    SkipBtn.IsEnabled = true;
                    return;
                }

                var stored = _auth.Current;

                // A null tier becomes "free", and the expiry is set locally to 30 days from now
                // instead of being read from the stored data.
                Result = new SubscriptionInfo
                {
                    Id = stored.UserId,
                    Email = stored.Email,
                    Tier = stored.Tier ?? "free",
                    ExpiresAt = DateTime.Now.AddDays(30)
                };
                UpdateStatus($"✅ 연결 완료! {Result.Email} ({Result.Tier.ToUpper()})", StatusKind.Success);

                // A one-second pause keeps the success message visible before the dialog closes.
                await Task.Delay(1000);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // The inner try stops a throwing logger from skipping the status update and button
                // re-enable; a null logger is skipped by the ?. call.
                try { _auth.Log?.Invoke("⚠️ Patreon 로그인 실패: " + ex.Message); } catch { }
                UpdateStatus("연결에 실패했습니다. 다시 시도하거나 건너뛰세요.", StatusKind.Error);
                ConnectBtn.IsEnabled = true;
                SkipBtn.IsEnabled = true;
            }
        }

        private void SkipBtn_Click(object sender, RoutedEventArgs e)
        {
            Result = null;
            DialogResult = false;
            Close();
        }

        private void UpdateStatus(string text, StatusKind kind)
        {
            StatusText.Text = text;
            // Info, and any other value, falls to the neutral color.
            Color color = kind switch
            {
                StatusKind.Success => Color.FromRgb(48, 209, 88),
                StatusKind.Error => Color.FromRgb(255, 69, 58),
                _ => Color.FromRgb(142, 142, 147)
            };
            StatusText.Foreground = new SolidColorBrush(color);
        }

        private enum StatusKind { Info, Success, Error }
    }
}
