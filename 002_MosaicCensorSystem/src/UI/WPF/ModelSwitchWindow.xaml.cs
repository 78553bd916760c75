/*
 * A status window shown while a model is switched: the constructor sets default texts, and
 * UpdateStatus lets any thread replace them later.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using MosaicCensorSystem.Properties;

namespace MosaicCensorSystem.UI.Wpf
{
    public partial class ModelSwitchWindow : Window
    {
        public ModelSwitchWindow(string chipName)
        {
            InitializeComponent();
            StatusText.Text = Strings.ModelSwitchStatus;
            // A null or empty chip name gets the generic subtext; otherwise the name is formatted
            // into the template.
            SubText.Text = string.IsNullOrEmpty(chipName)
                ? Strings.ModelSwitchSubtext
                : string.Format(Strings.ModelSwitchSubtextFmt, chipName);
        }

        public void UpdateStatus(string status, string sub = null)
        {
            // From another thread the call is queued on the window's dispatcher and returns at
            // once, so the text changes later.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => UpdateStatus(status, sub)));
                return;
            }
            StatusText.Text = status;
            // A null sub keeps the current subtext, while an empty string clears it.
            if (sub != null) SubText.Text = sub;
        }
    }
}
