/*
 * Builds one checkbox per target class, labelled with the registry's display name and pre-checked
 * when the class is in the current set. On save it passes the checked class names to the callback
 * and closes; closing any other way calls nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MosaicCensorSystem.Properties;

namespace MosaicCensorSystem.UI.Wpf
{
    public partial class SafeZoneSetupWindow : Window
    {
        private readonly Dictionary<string, CheckBox> _checks = new();
        private readonly Action<HashSet<string>> _onSave;

        public SafeZoneSetupWindow(string[] targetClasses, HashSet<string>? currentTargets, Action<HashSet<string>> onSave)
        {
            InitializeComponent();
            _onSave = onSave;
            
            // The registry is chosen from the first class alone: "Face_Female" there selects
            // Oriented, and anything else, including an empty array, selects Standard.
            var definition = (targetClasses.Length > 0 && targetClasses[0] == "Face_Female") 
                ? ModelRegistry.Oriented 
                : ModelRegistry.Standard;

            foreach (var target in targetClasses)
            {
                var cb = new CheckBox
                {
                    Content = definition.GetDisplayName(target),
                    IsChecked = currentTargets?.Contains(target) ?? false,
                    Foreground = System.Windows.Media.Brushes.White,
                    Margin = new Thickness(0, 4, 24, 4),
                    MinWidth = 130,
                    Tag = target
                };
                // Keyed by class name, so a repeated name keeps only its last checkbox here even
                // though both are shown.
                _checks[target] = cb;
                TargetsPanel.Children.Add(cb);
            }
        }

        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so only an explicit true counts as selected.
            var selected = new HashSet<string>(
                _checks.Where(kvp => kvp.Value.IsChecked == true).Select(kvp => kvp.Key)
            );
            _onSave?.Invoke(selected);
            Close();
        }
    }
}
