/*
 * Gives the window a view model and docks it to the bottom-right of the screen work area once
 * loaded. It enables the auth button only while both login and password are longer than three
 * characters.
 */
using System;
using System.Windows;
using System.Windows.Navigation;

namespace ixdaTia
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
			DataContext = new ZentavikViewModel();
            this.mainWindows.Loaded += new System.Windows.RoutedEventHandler(this.MainWindows_Loaded);
        }

		public void MainWindows_Loaded(Object sender, RoutedEventArgs e)
		{
			// WorkArea leaves out the taskbar, so the window sits 5 px from its right edge and 1
			// px from its bottom.
			Rect r = SystemParameters.WorkArea;
			this.Left = r.Right - this.Width - 5;
			this.Top = r.Bottom - this.Height - 1;
			this.ResizeMode = ResizeMode.NoResize;
		}

		private void hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
			// Handled stops the navigation event from routing any further.
			e.Handled = true;
		}

		private void passBox_PasswordChanged(object sender, RoutedEventArgs e)
		{
			// Both fields need at least 4 characters, so login "abcd" with password "abc" leaves
			// the button disabled.
			if (this.passBox.Password.Length > 3 && this.loginBox.Text.Length > 3)
			{
				this.AuthButton.IsEnabled = true;
			}
			else
			{
				this.AuthButton.IsEnabled = false;
			}
		}

		private void loginBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			// Repeats the password check so editing either field re-evaluates the button.
			if (this.passBox.Password.Length > 3 && this.loginBox.Text.Length > 3)
			{
				this.AuthButton.IsEnabled = true;
			}
			else
			{
				this.AuthButton.IsEnabled = false;
			}
		}
	}
}
