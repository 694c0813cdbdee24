using System;
using System.Windows;

namespace HDP135V6.Ver11
{
    /// <summary>
    /// The main window: it holds one MainPanel and starts its device scan once loaded.
    /// </summary>
    public partial class AppWindow : Window
    {
        private static AppWindow appWindow;

        /// <summary>
        /// True until the window closes; the scan loop in MainPanel runs while it holds.
        /// </summary>
        public static bool IsAppContinue { get; private set; } = true;

        public AppWindow()
        {
            InitializeComponent();
            appWindow = this;
        }

        /// <summary>
        /// Called from the scan's thread pool thread, so the title is set on the window's thread.
        /// </summary>
        public static void SetHeadText(string text)
        {
            appWindow.Dispatcher.Invoke(new Action(() => appWindow.Title = text));
        }

        public static void ReSetWidth(int width)
        {
            appWindow.Width = width;
        }

        /// <summary>
        /// Gives the window the whole height of the work area, for the two-row layout.
        /// </summary>
        public static void SetMaxSize()
        {
            appWindow.Top = SystemParameters.WorkArea.Top;
            appWindow.Height = SystemParameters.WorkArea.Height;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            mainPanel.AutoConnectDevice();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            IsAppContinue = false;
        }
    }
}
