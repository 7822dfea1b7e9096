/*
 * Runs the app as a tray program. On startup it exits if another process with the same name is
 * already running; otherwise it builds a hidden main window and a notify icon with a two-item
 * menu. It then wires the pipe connection's events to the model singleton and to the popup
 * handler, and finally asks the service for its custom command. Closing the window only hides it
 * unless ExitApplication has set _isExit first, so the process stays alive in the tray. Popups
 * arrive through showPopupNotifi, which runs them on the UI dispatcher.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using Application = System.Windows.Application;
using System.Diagnostics;
using System.Windows.Threading;
using Tulpep.NotificationWindow;
using ixdaTia.Properties;


namespace ixdaTia
{
    public partial class App : Application
    {
        /// <summary>
        /// Tray icon shown for the whole run; ExitApplication disposes it and sets it to null.
        /// </summary>
        private NotifyIcon _notifyIcon;
        private System.Drawing.Icon favicon;
        private System.Drawing.Icon faviconGray;
        /// <summary>
        /// Set only by ExitApplication, so MainWindow_Closing can tell a real exit from the user
        /// closing the window.
        /// </summary>
        private bool _isExit;

        public delegate void NextPrimeDelegate();

        protected override void OnStartup(StartupEventArgs e)
        {
            // Counts every running process that shares this one's name, this one included, so a
            // count above 1 means another copy is already running. Example: a second launch sees
            // count 2 and shuts down before any window or icon exists.
            Process proc = Process.GetCurrentProcess();
            int count = Process.GetProcesses().Where(p =>
                p.ProcessName == proc.ProcessName).Count();

            if (count > 1)
            {
                Current.Shutdown();
                return;
            }

            base.OnStartup(e);

            // Create the main window but do not display it
            MainWindow = new MainWindow();
            MainWindow.Closing += MainWindow_Closing;
            _notifyIcon = new NotifyIcon();
            _notifyIcon.DoubleClick += (s, args) => ShowMainWindow();
            _notifyIcon.Icon = ixdaTia.Properties.Resources.favicon;
            _notifyIcon.Visible = true;

            CreateContextMenu();

            // The first touch of ZentavikConnect.Instance constructs it, which creates and starts
            // the named pipe server; the auth flag is then reset to "false".
            ZentavikConnect.Instance.isAuth = "false";


            ZentavikService.Instance.zentavikStatus = "bax";
            // AddLine raises these events directly, so the handlers are attached here before
            // sendCustom prompts any pipe traffic.
            ZentavikConnect.Instance.CountComp += ZentavikModel.Instance.CountShow;
            ZentavikConnect.Instance.StartConnect += ZentavikModel.Instance.StartConnectZentavik;
            ZentavikConnect.Instance.StartAuth += ZentavikModel.Instance.StartAuth;
            ZentavikConnect.Instance.AuthComplite += ZentavikModel.Instance.AuthComplite;
            ZentavikConnect.Instance.SendNotifi += showPopupNotifi;
            ZentavikService.Instance.sendCustom();
        }

        public void ZentavikAuth()
        {
        }

        public void notifyIconActive()
        {
            // Loads the colour icon into the field on the first call and reuses the field after
            // that.
            if (favicon == null)
            {

                favicon = ixdaTia.Properties.Resources.favicon;

                _notifyIcon.Icon = favicon;
            }
            else
            {
                _notifyIcon.Icon = favicon;
            }
        }

        public void notifyIconOff()
        {
            // Same caching as notifyIconActive, for the gray icon.
            if (faviconGray == null)
            {
                faviconGray = ixdaTia.Properties.Resources.favicon_gray;

                _notifyIcon.Icon = faviconGray;
            }
            else
            {
                _notifyIcon.Icon = faviconGray;
            }
        }

        private void CreateContextMenu()
        {
            _notifyIcon.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip();
            // The first item opens the main window or brings it forward; the second exits the app.
            _notifyIcon.ContextMenuStrip.Items.Add("Статус").Click += (s, e) => ShowMainWindow();
            _notifyIcon.ContextMenuStrip.Items.Add("Выход").Click += (s, e) => ExitApplication();
        }

        /// <summary>
        /// Order matters here. _isExit must be true before Close, so MainWindow_Closing lets the
        /// window close instead of hiding it. Disposing the icon removes it from the tray.
        /// </summary>
        private void ExitApplication()
        {
            Current.Shutdown();
            _isExit = true;
            MainWindow.Close();
            _notifyIcon.Dispose();
            _notifyIcon = null;
        }

        private void ShowMainWindow()
        {
            // A visible but minimized window is restored and activated. A hidden window, which is
            // what a user close produces, is shown again.
            if (MainWindow.IsVisible)
            {
                if (MainWindow.WindowState == WindowState.Minimized)
                {
                    MainWindow.WindowState = WindowState.Normal;
                }
                MainWindow.Activate();
            }
            else
            {
                MainWindow.Show();
            }
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!_isExit)
            {
                // Cancelling the close keeps the window object alive, so ShowMainWindow can show
                // it again later.
                e.Cancel = true;
                MainWindow.Hide();
            }
        }

        /// <summary>
        /// Raised from the pipe connection's SendNotifi event, which may fire off the UI thread, so
        /// the popup is built inside Dispatcher.Invoke. Any exception from dispatch or the popup is
        /// discarded, so a failed notification never reaches the caller.
        /// </summary>
        public static void showPopupNotifi(string notifi)
        {
            try
            {
                Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    var popupNotifier = new Tulpep.NotificationWindow.PopupNotifier();
                    popupNotifier.TitleText = "Zentavik";
                    popupNotifier.ContentText = notifi;
                    popupNotifier.IsRightToLeft = false;
                    popupNotifier.Popup();
                }));
            }
            catch (Exception)
            {

            }
        }
    }


}
