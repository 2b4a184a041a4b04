using System.Windows;

namespace ServeToMe_App
{
    /// <summary>
    /// Shown while the service restarts; the caller closes it.
    /// </summary>
    public partial class ProgressWindow : Window
    {
        public ProgressWindow(string message)
        {
            InitializeComponent();
            messageLabel.Text = message;
        }
    }
}
