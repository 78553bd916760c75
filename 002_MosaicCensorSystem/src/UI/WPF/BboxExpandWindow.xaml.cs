/*
 * Builds a window with one card per target class, each holding horizontal and vertical percentage
 * sliders (0 to 100) and a sync checkbox, and reports every change through the onLiveUpdate
 * callback as (class, h, v). The _rows dictionary keeps each card's controls by class name so the
 * reset button can reach all of them. The slider and checkbox handlers also write to the paired
 * slider, so they share the _suppress flag. It is raised around those programmatic writes so the
 * other slider's handler returns early instead of echoing the change back.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MosaicCensorSystem.UI.Wpf
{
    public partial class BboxExpandWindow : Window
    {
        /// <summary>
        /// Receives (class, horizontal percent, vertical percent) after every slider, sync or reset
        /// change, called from the UI event handlers below.
        /// </summary>
        private readonly Action<string, int, int> _onLiveUpdate;
        /// <summary>
        /// Keyed by class name; a duplicate name in the class list overwrites the earlier entry, so
        /// reset would reach only the last card built for it.
        /// </summary>
        private readonly Dictionary<string, (Slider h, Slider v, TextBlock hVal, TextBlock vVal, CheckBox sync)> _rows
            = new();

        // 슬라이더에서 프로그램적으로 변경할 때 ValueChanged 핸들러를 한 번 우회하기 위한 플래그.
        private bool _suppress;

        /// <summary>
        /// getInitial is called once per class to seed both sliders; nothing is pushed during
        /// construction because the handlers are attached after the initial values are set.
        /// </summary>
        public BboxExpandWindow(
            string[] targetClasses,
            Func<string, (int h, int v)> getInitial,
            Action<string, int, int> onLiveUpdate)
        {
            InitializeComponent();
            _onLiveUpdate = onLiveUpdate;
            BuildTargetRows(targetClasses, getInitial);
        }

        // 타깃별 동적으로 카드 생성 (클래스명 / 가로 슬라이더 / 세로 슬라이더 / 동기화 체크박스).
        private void BuildTargetRows(string[] classes, Func<string, (int h, int v)> getInitial)
        {
            // Only the first class decides the naming scheme: a list starting with "Face_Female"
            // takes display names from ModelRegistry.Oriented, any other list, including an empty
            // one, from ModelRegistry.Standard.
            var def = (classes.Length > 0 && classes[0] == "Face_Female")
                      ? ModelRegistry.Oriented
                      : ModelRegistry.Standard;

            foreach (var cls in classes)
            {
                var (initH, initV) = getInitial(cls);
                var card = BuildCard(cls, def.GetDisplayName(cls), initH, initV);
                TargetListPanel.Children.Add(card);
            }
        }

        private Border BuildCard(string cls, string displayName, int initH, int initV)
        {
            var border = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2C2C2E")),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 10, 14, 12),
                Margin = new Thickness(0, 3, 0, 3)
            };

            var stack = new StackPanel();
            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var title = new TextBlock
            {
                Text = displayName,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(title, 0);

            // Sync starts on only when both initial values are equal, e.g. 20/20 on, 20/35 off; it
            // is set before the Checked handler is attached, so no event fires here.
            var sync = new CheckBox
            {
                Content = "🔗 가로/세로 동기화",
                FontSize = 11,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#AAAAAA")),
                VerticalAlignment = VerticalAlignment.Center,
                IsChecked = (initH == initV)
            };
            Grid.SetColumn(sync, 1);

            header.Children.Add(title);
            header.Children.Add(sync);
            stack.Children.Add(header);

            var hRow = BuildSliderRow("가로 (H)", initH);
            var hSlider = hRow.slider;
            var hVal = hRow.value;
            stack.Children.Add(hRow.grid);

            var vRow = BuildSliderRow("세로 (V)", initV);
            var vSlider = vRow.slider;
            var vVal = vRow.value;
            stack.Children.Add(vRow.grid);

            // 가로 슬라이더 → 동기화 켜져 있으면 세로도 따라 움직임.
            hSlider.ValueChanged += (s, e) =>
            {
                if (_suppress) return;
                // The slider is continuous with no snapping, so the value is rounded: 37.6 shows
                // and pushes as 38.
                int hp = (int)Math.Round(hSlider.Value);
                hVal.Text = $"{hp}%";
                // The 0.5 tolerance skips the mirror write when the two sliders already agree to
                // within rounding.
                if (sync.IsChecked == true && Math.Abs(vSlider.Value - hSlider.Value) > 0.5)
                {
                    // Raising _suppress makes the vertical slider's own ValueChanged return at
                    // once, so it neither mirrors back nor pushes; the single push follows below.
                    _suppress = true;
                    vSlider.Value = hp;
                    vVal.Text = $"{hp}%";
                    _suppress = false;
                }
                // The vertical value is read after any mirroring, so with sync on both numbers
                // sent are equal.
                PushLiveUpdate(cls, hp, (int)Math.Round(vSlider.Value));
            };

            // 세로 슬라이더 → 동기화 켜져 있으면 가로도 따라 움직임.
            vSlider.ValueChanged += (s, e) =>
            {
                // Mirror of the horizontal handler with the roles swapped: same rounding,
                // tolerance and suppression.
                if (_suppress) return;
                int vp = (int)Math.Round(vSlider.Value);
                vVal.Text = $"{vp}%";
                if (sync.IsChecked == true && Math.Abs(hSlider.Value - vSlider.Value) > 0.5)
                {
                    _suppress = true;
                    hSlider.Value = vp;
                    hVal.Text = $"{vp}%";
                    _suppress = false;
                }
                PushLiveUpdate(cls, (int)Math.Round(hSlider.Value), vp);
            };

            // 동기화 체크박스를 막 켰을 때 현재 두 값 중 큰 쪽으로 통일.
            sync.Checked += (s, e) =>
            {
                // Runs only when the box turns on; both sliders move to the larger value, e.g. 30
                // and 45 become 45 and 45, followed by one push.
                int v = (int)Math.Max(hSlider.Value, vSlider.Value);
                _suppress = true;
                hSlider.Value = v; hVal.Text = $"{v}%";
                vSlider.Value = v; vVal.Text = $"{v}%";
                _suppress = false;
                PushLiveUpdate(cls, v, v);
            };

            _rows[cls] = (hSlider, vSlider, hVal, vVal, sync);
            border.Child = stack;
            return border;
        }

        /// <summary>라벨(70px) + 슬라이더(1fr) + % 텍스트(48px) 3열 행.</summary>
        private (Grid grid, Slider slider, TextBlock value) BuildSliderRow(string caption, int initialPercent)
        {
            var grid = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });

            var lbl = new TextBlock
            {
                Text = caption,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#AAAAAA")),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12
            };
            Grid.SetColumn(lbl, 0);

            var slider = new Slider
            {
                Minimum = 0,
                Maximum = 100,
                Value = initialPercent,
                TickFrequency = 10,
                IsSnapToTickEnabled = false,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(slider, 1);

            var val = new TextBlock
            {
                Text = $"{initialPercent}%",
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
                Foreground = Brushes.White
            };
            Grid.SetColumn(val, 2);

            grid.Children.Add(lbl);
            grid.Children.Add(slider);
            grid.Children.Add(val);

            return (grid, slider, val);
        }

        private void PushLiveUpdate(string cls, int h, int v)
        {
            // An exception from the preview callback is swallowed, so slider movement never throws
            // out of a UI handler; the next change calls it again with new values.
            try { _onLiveUpdate?.Invoke(cls, h, v); }
            catch { /* 미리보기 갱신 실패는 무시 — 기존 값을 유지. */ }
        }

        // 모든 타깃을 기본값(0,0) + 동기화 ON 으로 일괄 초기화한다.
        // 미리보기에 즉시 반영해 사용자가 차이를 바로 확인할 수 있게.
        private void ResetAllBtn_Click(object sender, RoutedEventArgs e)
        {
            foreach (var kv in _rows)
            {
                var (h, v, hVal, vVal, sync) = kv.Value;
                _suppress = true;
                h.Value = 0; hVal.Text = "0%";
                v.Value = 0; vVal.Text = "0%";
                // Checking a box that was off still raises its Checked handler, which does not
                // test _suppress; with both sliders already at 0 it sets 0/0 again and pushes an
                // extra (class, 0, 0).
                sync.IsChecked = true;
                _suppress = false;
                PushLiveUpdate(kv.Key, 0, 0);
            }
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            // Closing keeps whatever was last pushed; this window has no separate apply or revert
            // step.
            Close();
        }
    }
}
