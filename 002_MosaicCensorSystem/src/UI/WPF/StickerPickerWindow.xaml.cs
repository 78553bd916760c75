/*
 * Lets the user pick sticker image files for one target. Construction scans a sticker folder,
 * builds a clickable card per image and pre-selects files the caller passed in. The _selected set
 * is the record of the choice: each card click toggles its path there, restyles the card and
 * refreshes the count. Confirm copies the set into SelectedFiles and sets Confirmed, while cancel
 * closes with Confirmed false. When no folder or no images are found, a message fills the grid
 * instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MosaicCensorSystem.Properties;

namespace MosaicCensorSystem.UI.Wpf
{
    public partial class StickerPickerWindow : Window
    {
        /// <summary>
        /// Full paths of the chosen files; changed only by LoadStickers, the card click handler and
        /// the unreadable-image branch.
        /// </summary>
        private readonly HashSet<string> _selected = new HashSet<string>();
        /// <summary>
        /// Uses the default case-sensitive string comparer, so a caller's path must match the
        /// Directory.GetFiles output exactly to pre-select a card.
        /// </summary>
        private readonly HashSet<string> _preSelected;

        public List<string> SelectedFiles { get; private set; } = new List<string>();
        /// <summary>
        /// Stays false when the window is closed any way other than Confirm.
        /// </summary>
        public bool Confirmed { get; private set; } = false;

        public StickerPickerWindow(string targetName, IEnumerable<string>? alreadySelected = null)
        {
            InitializeComponent();
            _preSelected = new HashSet<string>(alreadySelected ?? Array.Empty<string>());
            // An unchanged name from Oriented is taken as no entry there, so Standard is tried
            // next.
            string displayName = ModelRegistry.Oriented.GetDisplayName(targetName);
            if (displayName == targetName) displayName = ModelRegistry.Standard.GetDisplayName(targetName);

            HeaderText.Text = $"'{displayName}' 부위에 사용할 스티커를 골라주세요";
            // LoadStickers must run first so the count includes pre-selected files.
            LoadStickers();
            UpdateCount();
        }

        private void LoadStickers()
        {
            // The Stickers folder next to the executable is tried first, then Resources/Stickers.
            string stickerDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Stickers");
            if (!Directory.Exists(stickerDir))
                stickerDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "Stickers");

            if (!Directory.Exists(stickerDir))
            {
                StickerGrid.Children.Add(new TextBlock
                {
                    Text = "Stickers 폴더를 찾을 수 없습니다.\n프로그램 폴더에 Stickers 폴더를 만들고\nPNG 이미지를 넣어주세요.",
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8E8E93")),
                    FontSize = 13,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(20)
                });
                return;
            }

            // Each extension is searched separately and concatenated, so cards show PNGs first,
            // then .jpg, then .jpeg files.
            var files = Directory.GetFiles(stickerDir, "*.png")
                .Concat(Directory.GetFiles(stickerDir, "*.jpg"))
                .Concat(Directory.GetFiles(stickerDir, "*.jpeg"))
                .ToArray();

            if (files.Length == 0)
            {
                StickerGrid.Children.Add(new TextBlock
                {
                    Text = "Stickers 폴더에 이미지가 없습니다.\nPNG 파일을 추가해주세요.",
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8E8E93")),
                    FontSize = 13,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(20)
                });
                return;
            }

            foreach (var file in files)
            {
                // Only pre-selected paths found in the folder enter _selected, so paths that are
                // no longer there drop out of the result.
                bool preChecked = _preSelected.Contains(file);
                if (preChecked) _selected.Add(file);
                var card = CreateStickerCard(file, preChecked);
                StickerGrid.Children.Add(card);
            }
        }

        /// <summary>
        /// The selected flag sets only the initial look; later toggles are driven by _selected and
        /// the path kept in Tag.
        /// </summary>
        private Border CreateStickerCard(string filePath, bool selected)
        {
            var card = new Border
            {
                Width = 100,
                Height = 120,
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(4),
                Cursor = Cursors.Hand,
                ClipToBounds = true,
                Tag = filePath,
                BorderThickness = new Thickness(3),
                BorderBrush = selected ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0A84FF")) : Brushes.Transparent,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2C2C2E"))
            };

            var grid = new Grid();

            // 이미지
            var img = new Image
            {
                Stretch = Stretch.Uniform,
                Margin = new Thickness(4, 4, 4, 20)
            };
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(filePath);
                // Decoding at 150 pixels wide keeps memory low, and OnLoad reads the whole file
                // during EndInit, so decode failures are caught here and the file is not held open
                // afterwards.
                bmp.DecodePixelWidth = 150;
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                img.Source = bmp;
            }
            catch
            {
                // 읽을 수 없는 이미지는 고를 수 없게 함
                card.IsEnabled = false;
                card.BorderBrush = Brushes.Transparent;
                // Clearing selected keeps the check mark hidden, and removing the path undoes any
                // pre-selection LoadStickers added before this card was built.
                selected = false;
                _selected.Remove(filePath);
            }

            // 파일명
            var label = new TextBlock
            {
                Text = Path.GetFileNameWithoutExtension(filePath),
                FontSize = 9,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#AAAAAA")),
                TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(2, 0, 2, 3)
            };

            // 체크 표시
            var check = new TextBlock
            {
                Text = "✔",
                FontSize = 18,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0A84FF")),
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 6, 0),
                Visibility = selected ? Visibility.Visible : Visibility.Collapsed
            };

            grid.Children.Add(img);
            grid.Children.Add(label);
            grid.Children.Add(check);

            card.Child = grid;

            // Each click flips membership in _selected and restyles the card to match; a disabled
            // card gets no mouse input, so unreadable images can't be toggled.
            card.MouseLeftButtonDown += (s, e) =>
            {
                var path = (string)card.Tag;
                if (_selected.Contains(path))
                {
                    _selected.Remove(path);
                    card.BorderBrush = Brushes.Transparent;
                    check.Visibility = Visibility.Collapsed;
                }
                else
                {
                    _selected.Add(path);
                    card.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0A84FF"));
                    check.Visibility = Visibility.Visible;
                }
                UpdateCount();
            };

            return card;
        }

        private void UpdateCount()
        {
            CountText.Text = $"{_selected.Count}개 선택됨";
        }

        private void ConfirmBtn_Click(object sender, RoutedEventArgs e)
        {
            // A snapshot list is taken, so later changes to _selected don't alter it; its order
            // follows the hash set, not the grid.
            SelectedFiles = _selected.ToList();
            Confirmed = true;
            Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // SelectedFiles stays the empty list it was created with.
            Confirmed = false;
            Close();
        }
    }
}
