/*
 * Keeps a WPF window's state in dependency properties that the view binds to: text labels, hex
 * colour strings and Visibility flags. A DispatcherTimer fires every 1.8 s and drives all of it.
 * On selected ticks it polls the online state through ZentavikModel, and on every tick it checks
 * the local connection through ZentavikConnect, triggering ZentavikService calls on a fixed
 * cadence. It then uses a status string to choose which one of five panels (loading, auth form,
 * auth error, auth in progress, status) is visible. Button clicks reach AuthUser and CloseError
 * through CommandHandler instances. The timer's Dispatcher and the DependencyObject both belong to
 * the constructing thread, so an instance must be created and used on the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ixdaTia
{
    /// <summary>
    /// All state lives in dependency properties so bindings update when values change. Each
    /// property is a thin GetValue/SetValue wrapper around the static field registered for it
    /// below.
    /// </summary>
    class ZentavikViewModel : DependencyObject
    {
        /// <summary>
        /// Every string property defaults to an empty string rather than null. The tick compares
        /// several of them against exact literals, so a default that matches no literal simply
        /// forces the first assignment.
        /// </summary>
        public static readonly DependencyProperty ZentavikLoginProperty = DependencyProperty.Register("ZentavikLogin", typeof(string), typeof(ZentavikViewModel), new PropertyMetadata(""));
        public static readonly DependencyProperty ZentavikUserNameProperty = DependencyProperty.Register("ZentavikUserName", typeof(string), typeof(ZentavikViewModel), new PropertyMetadata(""));
        public static readonly DependencyProperty ZentavikBlockModeProperty = DependencyProperty.Register("ZentavikBlockMode", typeof(string), typeof(ZentavikViewModel), new PropertyMetadata(""));
        public static readonly DependencyProperty ZentavikProfileNameProperty = DependencyProperty.Register("ZentavikProfileName", typeof(string), typeof(ZentavikViewModel), new PropertyMetadata(""));
        public static readonly DependencyProperty ZentavikProfileAgeProperty = DependencyProperty.Register("ZentavikProfileAge", typeof(string), typeof(ZentavikViewModel), new PropertyMetadata(""));
        public static readonly DependencyProperty ZentavikDeviceNameProperty = DependencyProperty.Register("ZentavikDeviceName", typeof(string), typeof(ZentavikViewModel), new PropertyMetadata(""));
        /// <summary>
        /// The default colour pairs with the default online title. The tick rewrites a colour only
        /// when the matching title actually changes, so a title and its colour must always be set
        /// together.
        /// </summary>
        public static readonly DependencyProperty statusSiteColorProperty = DependencyProperty.Register("statusSiteColor", typeof(string), typeof(ZentavikViewModel), new PropertyMetadata("#1B5E20"));
        public static readonly DependencyProperty ZentavikSubscriptionTillColorProperty = DependencyProperty.Register("ZentavikSubscriptionTillColor", typeof(string), typeof(ZentavikViewModel), new PropertyMetadata("#666"));
        public static readonly DependencyProperty statusServiceColorProperty = DependencyProperty.Register("statusServiceColor", typeof(string), typeof(ZentavikViewModel), new PropertyMetadata("#FF0000"));
        /// <summary>
        /// These title defaults are the same literals that the tick's guards test against. If a
        /// default were edited without changing the matching literal, the first tick's compare
        /// would not match and the title would be reassigned.
        /// </summary>
        public static readonly DependencyProperty statusSiteTitleProperty = DependencyProperty.Register("statusSiteTitle", typeof(string), typeof(ZentavikViewModel), new PropertyMetadata("онлайн"));
        public static readonly DependencyProperty ZentavikSubscriptionTillProperty = DependencyProperty.Register("ZentavikSubscriptionTill", typeof(string), typeof(ZentavikViewModel), new PropertyMetadata(""));
        public static readonly DependencyProperty mainStatusTitleProperty = DependencyProperty.Register("mainStatusTitle", typeof(string), typeof(ZentavikViewModel), new PropertyMetadata("Устройство не защищено"));
        public static readonly DependencyProperty statusServiceTitleProperty = DependencyProperty.Register("statusServiceTitle", typeof(string), typeof(ZentavikViewModel), new PropertyMetadata("не работает"));
        /// <summary>
        /// This holds a string rather than a number because it is copied directly from
        /// ZentavikModel.getProp("counter") each time the status panel is applied.
        /// </summary>
        public static readonly DependencyProperty wCounterProperty = DependencyProperty.Register("wCounter", typeof(string), typeof(ZentavikViewModel), new PropertyMetadata("0"));
        /// <summary>
        /// This placeholder is replaced with the loading text by the constructor and again on every
        /// tick.
        /// </summary>
        public static readonly DependencyProperty loadingTitleProperty = DependencyProperty.Register("loadingTitle", typeof(string), typeof(ZentavikViewModel), new PropertyMetadata("T"));
        /// <summary>
        /// The starting visibilities describe a disconnected, unauthenticated state: the loading
        /// panel, the unprotected mark, the service-not-working icon and the link-off icon are
        /// shown, and everything else is hidden.
        /// </summary>
        public static readonly DependencyProperty showLoadingProperty = DependencyProperty.Register("showLoading", typeof(Visibility), typeof(ZentavikViewModel), new PropertyMetadata(Visibility.Visible));
        public static readonly DependencyProperty showAuthProperty = DependencyProperty.Register("showAuth", typeof(Visibility), typeof(ZentavikViewModel), new PropertyMetadata(Visibility.Hidden));
        public static readonly DependencyProperty showStatusProperty = DependencyProperty.Register("showStatus", typeof(Visibility), typeof(ZentavikViewModel), new PropertyMetadata(Visibility.Hidden));
        public static readonly DependencyProperty showProtectedProperty = DependencyProperty.Register("showProtected", typeof(Visibility), typeof(ZentavikViewModel), new PropertyMetadata(Visibility.Hidden));
        public static readonly DependencyProperty showUnProtectedProperty = DependencyProperty.Register("showUnProtected", typeof(Visibility), typeof(ZentavikViewModel), new PropertyMetadata(Visibility.Visible));
        public static readonly DependencyProperty showServiceWorkingProperty = DependencyProperty.Register("showServiceWorking", typeof(Visibility), typeof(ZentavikViewModel), new PropertyMetadata(Visibility.Hidden));
        public static readonly DependencyProperty showServiceNotWorkingProperty = DependencyProperty.Register("showServiceNotWorking", typeof(Visibility), typeof(ZentavikViewModel), new PropertyMetadata(Visibility.Visible));
        public static readonly DependencyProperty showLinkOnProperty = DependencyProperty.Register("showLinkOn", typeof(Visibility), typeof(ZentavikViewModel), new PropertyMetadata(Visibility.Hidden));
        public static readonly DependencyProperty showLinkOffProperty = DependencyProperty.Register("showLinkOff", typeof(Visibility), typeof(ZentavikViewModel), new PropertyMetadata(Visibility.Visible));
        public static readonly DependencyProperty showLinkYellowProperty = DependencyProperty.Register("showLinkYellow", typeof(Visibility), typeof(ZentavikViewModel), new PropertyMetadata(Visibility.Hidden));
        public static readonly DependencyProperty showAuthErrorProperty = DependencyProperty.Register("showAuthError", typeof(Visibility), typeof(ZentavikViewModel), new PropertyMetadata(Visibility.Hidden));
        public static readonly DependencyProperty showAuthProccessProperty = DependencyProperty.Register("showAuthProccess", typeof(Visibility), typeof(ZentavikViewModel), new PropertyMetadata(Visibility.Hidden));
        public static readonly DependencyProperty showProfileDefaultProperty = DependencyProperty.Register("showProfileDefault", typeof(Visibility), typeof(ZentavikViewModel), new PropertyMetadata(Visibility.Hidden));
        public static readonly DependencyProperty showProfileTimeTableProperty = DependencyProperty.Register("showProfileTimeTable", typeof(Visibility), typeof(ZentavikViewModel), new PropertyMetadata(Visibility.Hidden));
        public static readonly DependencyProperty showProfileDeviceProperty = DependencyProperty.Register("showProfileDevice", typeof(Visibility), typeof(ZentavikViewModel), new PropertyMetadata(Visibility.Hidden));
        public static readonly DependencyProperty showProfileGroupProperty = DependencyProperty.Register("showProfileGroup", typeof(Visibility), typeof(ZentavikViewModel), new PropertyMetadata(Visibility.Hidden));
        /// <summary>
        /// Starts false, and AuthUser sets it false again after submitting. No code in this class
        /// ever sets it to true.
        /// </summary>
        public static readonly DependencyProperty IsAuthButtonEnabledProperty = DependencyProperty.Register("IsAuthButtonEnabled", typeof(bool), typeof(ZentavikViewModel), new PropertyMetadata(false));
        public static readonly DependencyProperty ZentavikCounterProperty = DependencyProperty.Register("ZentavikCounter", typeof(int), typeof(ZentavikViewModel), new PropertyMetadata(0));
        public static readonly DependencyProperty ZentavikTitleProperty = DependencyProperty.Register("ZentavikTitle", typeof(string), typeof(ZentavikViewModel), new PropertyMetadata("", ZentavikTitle_Changed));
        /// <summary>
        /// The login and device-name boxes are bound to the auth form and read by AuthUser. The
        /// device-name box is also pre-filled when the auth panel is shown.
        /// </summary>
        public static readonly DependencyProperty ZentavikLoginBoxProperty = DependencyProperty.Register("ZentavikLoginBox", typeof(string), typeof(ZentavikViewModel), new PropertyMetadata("", ZentavikLoginBox_Changed));
        public static readonly DependencyProperty ZentavikDeviceNameBoxProperty = DependencyProperty.Register("ZentavikDeviceNameBox", typeof(string), typeof(ZentavikViewModel), new PropertyMetadata("", ZentavikDeviceNameBox_Changed));
        public string ZentavikLogin
        {
            get { return (string)GetValue(ZentavikLoginProperty); }
            set { SetValue(ZentavikLoginProperty, value); }
        }
        public string ZentavikUserName
        {
            get { return (string)GetValue(ZentavikUserNameProperty); }
            set { SetValue(ZentavikUserNameProperty, value); }
        }
        public string ZentavikBlockMode
        {
            get { return (string)GetValue(ZentavikBlockModeProperty); }
            set { SetValue(ZentavikBlockModeProperty, value); }
        }
        public string ZentavikProfileName
        {
            get { return (string)GetValue(ZentavikProfileNameProperty); }
            set { SetValue(ZentavikProfileNameProperty, value); }
        }
        public string ZentavikProfileAge
        {
            get { return (string)GetValue(ZentavikProfileAgeProperty); }
            set { SetValue(ZentavikProfileAgeProperty, value); }
        }
        public string ZentavikDeviceName
        {
            get { return (string)GetValue(ZentavikDeviceNameProperty); }
            set { SetValue(ZentavikDeviceNameProperty, value); }
        }
        public string statusSiteColor //#FFFF00 yelow
        {
            get { return (string)GetValue(statusSiteColorProperty); }
            set { SetValue(statusSiteColorProperty, value); }
        }
        public string ZentavikSubscriptionTillColor
        {
            get { return (string)GetValue(ZentavikSubscriptionTillColorProperty); }
            set { SetValue(ZentavikSubscriptionTillColorProperty, value); }
        }
        public string statusServiceColor
        {
            get { return (string)GetValue(statusServiceColorProperty); }
            set { SetValue(statusServiceColorProperty, value); }
        }
        public string statusSiteTitle
        {
            get { return (string)GetValue(statusSiteTitleProperty); }
            set { SetValue(statusSiteTitleProperty, value); }
        }
        public string ZentavikSubscriptionTill
        {
            get { return (string)GetValue(ZentavikSubscriptionTillProperty); }
            set { SetValue(ZentavikSubscriptionTillProperty, value); }
        }
        public string mainStatusTitle
        {
            get { return (string)GetValue(mainStatusTitleProperty); }
            set { SetValue(mainStatusTitleProperty, value); }
        }
        public string statusServiceTitle
        {
            get { return (string)GetValue(statusServiceTitleProperty); }
            set { SetValue(statusServiceTitleProperty, value); }
        }
        public string wCounter
        {
            get { return (string)GetValue(wCounterProperty); }
            set { SetValue(wCounterProperty, value); }
        }
        public string loadingTitle
        {
            get { return (string)GetValue(loadingTitleProperty); }
            set { SetValue(loadingTitleProperty, value); }
        }
        /// <summary>
        /// showLoading, showAuth, showAuthError, showAuthProccess and showStatus form one group.
        /// Each case of the tick's panel switch writes all five, leaving exactly one of them
        /// Visible.
        /// </summary>
        public Visibility showLoading
        {
            get { return (Visibility)GetValue(showLoadingProperty); }
            set { SetValue(showLoadingProperty, value); }
        }
        public Visibility showAuth
        {
            get { return (Visibility)GetValue(showAuthProperty); }
            set { SetValue(showAuthProperty, value); }
        }
        public Visibility showStatus
        {
            get { return (Visibility)GetValue(showStatusProperty); }
            set { SetValue(showStatusProperty, value); }
        }
        /// <summary>
        /// The tick flips this pair only when it finds them in exactly the opposite arrangement.
        /// Any other code that sets them must keep one Visible and one Hidden, or the tick will
        /// stop toggling them.
        /// </summary>
        public Visibility showProtected
        {
            get { return (Visibility)GetValue(showProtectedProperty); }
            set { SetValue(showProtectedProperty, value); }
        }
        public Visibility showUnProtected
        {
            get { return (Visibility)GetValue(showUnProtectedProperty); }
            set { SetValue(showUnProtectedProperty, value); }
        }
        /// <summary>
        /// setIconServiceStatus rewrites this pair on every tick, so a value set from elsewhere
        /// lasts at most 1.8 s.
        /// </summary>
        public Visibility showServiceWorking
        {
            get { return (Visibility)GetValue(showServiceWorkingProperty); }
            set { SetValue(showServiceWorkingProperty, value); }
        }
        public Visibility showServiceNotWorking
        {
            get { return (Visibility)GetValue(showServiceNotWorkingProperty); }
            set { SetValue(showServiceNotWorkingProperty, value); }
        }
        /// <summary>
        /// Each online check sets all three link icons, leaving one Visible: on for HTTPS, yellow
        /// for non-HTTPS, off when offline. Between checks they keep their last values.
        /// </summary>
        public Visibility showLinkOn
        {
            get { return (Visibility)GetValue(showLinkOnProperty); }
            set { SetValue(showLinkOnProperty, value); }
        }
        public Visibility showLinkOff
        {
            get { return (Visibility)GetValue(showLinkOffProperty); }
            set { SetValue(showLinkOffProperty, value); }
        }
        public Visibility showLinkYellow
        {
            get { return (Visibility)GetValue(showLinkYellowProperty); }
            set { SetValue(showLinkYellowProperty, value); }
        }
        public Visibility showAuthError
        {
            get { return (Visibility)GetValue(showAuthErrorProperty); }
            set { SetValue(showAuthErrorProperty, value); }
        }
        public Visibility showAuthProccess
        {
            get { return (Visibility)GetValue(showAuthProccessProperty); }
            set { SetValue(showAuthProccessProperty, value); }
        }
        /// <summary>
        /// Set from ZentavikConnect.Instance.ZentavikProfileSrc while the status panel is applied.
        /// Both "timetable" and "groupTimetable" select the timetable icon. Any other value leaves
        /// all four flags unchanged.
        /// </summary>
        public Visibility showProfileDefault
        {
            get { return (Visibility)GetValue(showProfileDefaultProperty); }
            set { SetValue(showProfileDefaultProperty, value); }
        }
        public Visibility showProfileTimeTable
        {
            get { return (Visibility)GetValue(showProfileTimeTableProperty); }
            set { SetValue(showProfileTimeTableProperty, value); }
        }
        public Visibility showProfileDevice
        {
            get { return (Visibility)GetValue(showProfileDeviceProperty); }
            set { SetValue(showProfileDeviceProperty, value); }
        }
        public Visibility showProfileGroup
        {
            get { return (Visibility)GetValue(showProfileGroupProperty); }
            set { SetValue(showProfileGroupProperty, value); }
        }
        public bool IsAuthButtonEnabled
        {
            get { return (bool)GetValue(IsAuthButtonEnabledProperty); }
            set { SetValue(IsAuthButtonEnabledProperty, value); }
        }
        public int ZentavikCounter
        {
            get { return (int)GetValue(ZentavikCounterProperty); }
            set { SetValue(ZentavikCounterProperty, value); }
        }
        /// <summary>
        /// Holds the result of the most recent online check. It persists between checks and decides
        /// whether the panel status comes from ZentavikModel.getStatus or is forced to "status".
        /// </summary>
        private bool isOnline = false;
        private ICommand _closeErrorCommand;
        private ICommand _clickCommand;
        /// <summary>
        /// Set to true in the constructor before either command is created. CommandHandler copies
        /// the bool when it is built, so changing this field later has no effect on a command that
        /// already exists.
        /// </summary>
        private bool _canExecute;
        /// <summary>
        /// Created on first read and cached, so every binding receives the same instance. Its
        /// CanExecute result is fixed at the _canExecute value at that moment.
        /// </summary>
        public ICommand CloseErrorCommand
        {
            get
            {
                return _closeErrorCommand
                    ?? (_closeErrorCommand = new CommandHandler(param => this.CloseError(param),
                        _canExecute));
            }
        }
        public ICommand ClickCommand
        {
            get
            {
                return _clickCommand
                    ?? (_clickCommand = new CommandHandler(param => this.AuthUser(param),
                        _canExecute));
            }
        }
        /// <summary>
        /// First asks the model to restart authentication with "reauth", then shows only the auth
        /// form. The next tick can replace these panels: while offline it forces the status panel,
        /// and when getStatus returns something other than currentStatus, the switch rewrites all
        /// five flags.
        /// </summary>
        public void CloseError(object parameter)
        {

            ZentavikModel.Instance.StartAuth("reauth");
            showLoading = Visibility.Hidden;
            showStatus = Visibility.Hidden;
            this.showAuth = Visibility.Visible;
            this.showAuthError = Visibility.Hidden;
        }
        /// <summary>
        /// The command parameter must be the PasswordBox itself, because its Password is read
        /// directly. Any other type makes the cast throw, and a null parameter fails when Password
        /// is read. The login and device name come from the bound box properties, not from the
        /// parameter.
        /// </summary>
        public void AuthUser(object parameter)
        {
            var pwd = ((PasswordBox)parameter).Password;
            ZentavikModel.auth(this.ZentavikLoginBox, pwd, this.ZentavikDeviceNameBox);
            // Clearing the enabled flag and the box happens after ZentavikModel.auth returns. If
            // auth throws, the button state and the typed password are left as they were.
            this.IsAuthButtonEnabled = false;
            ((PasswordBox)parameter).Password = "";
            pwd = null;
        }
        public string ZentavikTitle
        {
            get { return (string)GetValue(ZentavikTitleProperty); }
            set { SetValue(ZentavikTitleProperty, value); }
        }
        private static void ZentavikTitle_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

        }
        public string ZentavikLoginBox
        {
            get { return (string)GetValue(ZentavikLoginBoxProperty); }
            set { SetValue(ZentavikLoginBoxProperty, value); }
        }
        private static void ZentavikLoginBox_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

        }
        public string ZentavikDeviceNameBox
        {
            get { return (string)GetValue(ZentavikDeviceNameBoxProperty); }
            set { SetValue(ZentavikDeviceNameBoxProperty, value); }
        }
        private static void ZentavikDeviceNameBox_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

        }
        public void ProcessingReview(object source, EventArgs e)
        {
        }
        /// <summary>
        /// This is the only driver of view refreshes. ProcessingReview, which is subscribed to
        /// ModelChange, has an empty body, so the view follows the model only through this timer.
        /// </summary>
        DispatcherTimer dispatcherTimer = new DispatcherTimer();
        /// <summary>
        /// This tick counter starts at 1 rather than 0, so the first tick does not satisfy every
        /// modulo test at once. Checks land on multiples of each divisor, not at fixed gaps after
        /// the last check: a successful check at tick 3 sets the interval to 40, so the next check
        /// comes at tick 40, 37 ticks later.
        /// </summary>
        int ZentavikTime = 1;
        /// <summary>
        /// This starts at 10 for the first profile fetch. Once the first fetch has happened it is
        /// 50 from then on.
        /// </summary>
        int diviser = 10;
        /// <summary>
        /// Because ticks 1 and 2 are not multiples of 3, the first online check happens on the
        /// third tick, about 5.4 s after the timer starts.
        /// </summary>
        int onlineCheckInterval = 3;
        /// <summary>
        /// An empty start can never equal a real status. As a result, the first tick always applies
        /// a panel.
        /// </summary>
        string currentStatus = "";
        public ZentavikViewModel()
        {
            _canExecute = true;
            // The model is a shared singleton. This subscription ties the model's event to this
            // instance for as long as the model lives.
            ZentavikModel.Instance.ModelChange += ProcessingReview;
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            // The five-argument TimeSpan is days, hours, minutes, seconds, milliseconds, so 1800
            // ms gives 1.8 s per tick. The first tick fires one interval after Start, and until
            // then the default loading panel is shown.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 1800);
            dispatcherTimer.Start();
            loadingTitle = "Загрузка";
        }
        void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // The online check runs every onlineCheckInterval ticks, and that gap changes with the
            // result. After a success it becomes 40 ticks, about 72 s at 1.8 s per tick. After a
            // failure it becomes 5 ticks, about 9 s, so a lost connection is checked again sooner
            // than a working one.
            if (ZentavikTime % onlineCheckInterval == 0)
            {
                // getOnline is read right after zentavikOnline returns, so this tick decides using
                // whatever online state the model holds at that moment.
                ZentavikModel.zentavikOnline();
                if (ZentavikModel.Instance.getOnline())
                {
                    onlineCheckInterval = 40;
                    isOnline = true;
                    // For a non-HTTPS connection, this guard resets the title to plain online, and
                    // the branch below sets it back to limited on every check. That produces two
                    // change notifications even though the final title stays the same.
                    if (this.statusSiteTitle != "онлайн") {
                        this.statusSiteTitle = "онлайн";
                        this.statusSiteColor = "#1B5E20";
                    }
                    // The HTTPS test runs only after a successful online check. A limited
                    // connection therefore still counts as online for isOnline and for the status
                    // switch.
                    if (!ZentavikModel.Instance.getIsHTTPS()) {
                        if (this.statusSiteTitle != "онлайн подключение ограничено") {
                            this.statusSiteTitle = "онлайн подключение ограничено";
                            this.statusSiteColor = "#ffff00";
                        }
             
                        this.showLinkOn = Visibility.Hidden;
                        this.showLinkOff = Visibility.Hidden;
                        this.showLinkYellow = Visibility.Visible;
                    }
                    else
                    {
                        this.showLinkOn = Visibility.Visible;
                        this.showLinkOff = Visibility.Hidden;
                        this.showLinkYellow = Visibility.Hidden;
                    }
                } else
                {
                    onlineCheckInterval = 5;
                    isOnline = false;
                    if (this.statusSiteTitle != "нет подключения")
                    {
                        this.statusSiteTitle = "нет подключения";
                        this.statusSiteColor = "#FF0000";
                    }
                    this.showLinkOn = Visibility.Hidden;
                    this.showLinkOff = Visibility.Visible;
                    this.showLinkYellow = Visibility.Hidden;
                }
            }
            // This is evaluated on every tick, independent of the online check. The service icons
            // and protection labels can therefore change even while the site is offline.
            if (ZentavikConnect.Instance.isConnect() == false)
            {
                setIconServiceStatus(false);
                // While the local service is unreachable, sendCustom runs on ticks where
                // ZentavikTime is a multiple of 10. That is about every 18 s, and it also fires on
                // a tick with ZentavikTime 0.
                if (ZentavikTime % 10 == 0)
                {
                    ZentavikService.Instance.sendCustom();
                }
                // The title guard makes the label writes and notifyIconOff run only on the
                // transition into the not-working state, not on every tick while disconnected.
                if (this.statusServiceTitle != "не работает") { 
                    this.statusServiceTitle = "не работает";
                    this.mainStatusTitle = "Устройство не защищено";
                    this.statusServiceColor = "#FF0000";
                    ((App)System.Windows.Application.Current).notifyIconOff();
                }
                if (this.showProtected == Visibility.Visible && this.showUnProtected == Visibility.Hidden)
                {
                    this.showProtected = Visibility.Hidden;
                    this.showUnProtected = Visibility.Visible;
                }
                
            } else
            {
                // The working icons are set before ZentavikStatus is examined. When ZentavikStatus
                // is null, neither branch below runs, so the icons can show working while the
                // title still says not working.
                setIconServiceStatus(true);
                // The profile is first fetched on tick 10 while connected, then diviser stays at
                // 50. Because ZentavikTime wraps after 200, fetches then happen at 50, 100, 150
                // and 200, and again after each wrap.
                if (ZentavikTime % diviser == 0)
                {
                    diviser = 50;
                    ZentavikService.Instance.getProfile();
                }
                // Any non-null status other than "0" counts as protected. The title guard limits
                // notifyIconActive to the moment the title changes.
                if (ZentavikConnect.Instance.ZentavikStatus != null && ZentavikConnect.Instance.ZentavikStatus != "0" && statusServiceTitle != "работает") { 
                    this.statusServiceTitle = "работает";
                    this.statusServiceColor = "#1B5E20";
                    this.mainStatusTitle = "Устройство защищено";
                    if (this.showProtected == Visibility.Hidden && this.showUnProtected == Visibility.Visible)
                    {
                        this.showProtected = Visibility.Visible;
                        this.showUnProtected = Visibility.Hidden;
                    }
                    ((App)System.Windows.Application.Current).notifyIconActive();
                }
                // Only the exact value "0" means the connected service is not protecting the
                // device. The title guard again keeps notifyIconOff from repeating on later ticks.
                if (ZentavikConnect.Instance.ZentavikStatus != null && ZentavikConnect.Instance.ZentavikStatus == "0" && statusServiceTitle != "не работает")
                { 
                    this.statusServiceTitle = "не работает";
                    this.mainStatusTitle = "Устройство не защищено";
                    this.statusServiceColor = "#FF0000";
                    if (this.showProtected == Visibility.Visible && this.showUnProtected == Visibility.Hidden)
                    {
                        this.showProtected = Visibility.Hidden;
                        this.showUnProtected = Visibility.Visible;
                    }
                    ((App)System.Windows.Application.Current).notifyIconOff();
                }
            }
            // ZentavikTime runs 1..200, then is reset to 0 and counts up again. A tick at 0
            // satisfies every modulo test above, so a wrap can trigger the online check,
            // sendCustom and getProfile together.
            ZentavikTime++;
            if (ZentavikTime > 200)
            {
                ZentavikTime = 0;
            }
            // The loading text is written on every tick, so any other value assigned to
            // loadingTitle is overwritten within 1.8 s.
            loadingTitle = "Загрузка";
            // The initial "loading" is replaced in both branches below. The loading case runs only
            // when ZentavikModel.getStatus itself returns "loading".
            string newStatus = "loading";
            if (this.isOnline)
            {
                newStatus = ZentavikModel.getStatus();
            }
            else
            {
                newStatus = "status";
            }
            // Most panels are reapplied only when the status changes, but "status" is reapplied on
            // every tick so its counter, profile and subscription text stay current. While offline
            // the status is always "status", so the status panel replaces any auth form.
            if (currentStatus != newStatus || newStatus == "status")
            {
                currentStatus = newStatus;
                switch (newStatus)
                {
                    case "loading":
                        this.showLoading = Visibility.Visible;
                        this.showStatus = Visibility.Hidden;
                        this.showAuth = Visibility.Hidden;
                        this.showAuthError = Visibility.Hidden;
                        this.showAuthProccess = Visibility.Hidden;
                        break;
                    case "auth":
                        this.showLoading = Visibility.Hidden;
                        this.showStatus = Visibility.Hidden;
                        this.showAuth = Visibility.Visible;
                        this.showAuthError = Visibility.Hidden;
                        this.showAuthProccess = Visibility.Hidden;
                        // Pre-fills the device-name box from the model. The status case copies
                        // that name into the model from ZentavikConnect when a login is present.
                        this.ZentavikDeviceNameBox = ZentavikModel.Instance.deviceName;
                        break;
                    case "authError":
                        this.showLoading = Visibility.Hidden;
                        this.showStatus = Visibility.Hidden;
                        this.showAuth = Visibility.Hidden;
                        this.showAuthError = Visibility.Visible;
                        this.showAuthProccess = Visibility.Hidden;
                        break;
                    case "authProccess":
                        this.showLoading = Visibility.Hidden;
                        this.showStatus = Visibility.Hidden;
                        this.showAuth = Visibility.Hidden;
                        this.showAuthError = Visibility.Hidden;
                        this.showAuthProccess = Visibility.Visible;
                        break;
                    case "status":
                        this.showStatus = Visibility.Visible;
                        this.showLoading = Visibility.Hidden;
                        this.showAuth = Visibility.Hidden;
                        this.showAuthError = Visibility.Hidden;
                        this.showAuthProccess = Visibility.Hidden;
                        this.wCounter = ZentavikModel.getProp("counter");
                        // An unknown or null block mode matches no case, so the previous label
                        // stays on screen.
                        switch (ZentavikConnect.Instance.ZentavikBlockMode)
                        {
                            case "allow":
                                this.ZentavikBlockMode = "белый список";
                                break;
                            case "deny":
                                this.ZentavikBlockMode = "черный список";
                                break;
                            case "info":
                                this.ZentavikBlockMode = "информационный";
                                break;
                            case "bypass":
                                this.ZentavikBlockMode = "без фильтрации";
                                break;
                            default:
                                break;
                        }
                        // An empty login means no account data is available. In that case the
                        // profile, device and subscription fields keep their previous values.
                        if (ZentavikConnect.Instance.ZentavikLogin != "")
                        {
                            // The default-profile label is written back into the shared
                            // ZentavikConnect instance. Later ticks, and any other reader of that
                            // instance, see the label instead of an empty name.
                            if (ZentavikConnect.Instance.ProfileName.Length == 0)
                            {
                                ZentavikConnect.Instance.ProfileName = "По умолчанию";
                            }
                            this.ZentavikDeviceName = ZentavikConnect.Instance.DeviceName;
                            // Storing the device name in the model means a later switch to the
                            // auth panel pre-fills the box with the last known name.
                            ZentavikModel.Instance.deviceName = ZentavikConnect.Instance.DeviceName;
                            this.ZentavikProfileAge = ZentavikConnect.Instance.ZentavikAge;
                            this.ZentavikUserName = ZentavikConnect.Instance.ZentavikUserName;
                            this.ZentavikLogin = ZentavikConnect.Instance.ZentavikLogin;
                            this.ZentavikProfileName = ZentavikConnect.Instance.ProfileName;
                            // Only the exact server text is replaced with the localised notice.
                            // Any other profile name is shown as received.
                            if (this.ZentavikProfileName == "Subscription required")
                            {
                                this.ZentavikProfileName = "Необходимо продлить подписку";
                            }
                            if (ZentavikConnect.Instance.ZentavikProfileSrc == "default")
                            {
                                this.showProfileDefault = Visibility.Visible;
                                this.showProfileGroup = Visibility.Hidden;
                                this.showProfileDevice = Visibility.Hidden;
                                this.showProfileTimeTable = Visibility.Hidden;
                            }
                            if (ZentavikConnect.Instance.ZentavikProfileSrc == "group")
                            {
                                this.showProfileDefault = Visibility.Hidden;
                                this.showProfileGroup = Visibility.Visible;
                                this.showProfileDevice = Visibility.Hidden;
                                this.showProfileTimeTable = Visibility.Hidden;
                            }
                            if (ZentavikConnect.Instance.ZentavikProfileSrc == "device")
                            {
                                this.showProfileDefault = Visibility.Hidden;
                                this.showProfileGroup = Visibility.Hidden;
                                this.showProfileDevice = Visibility.Visible;
                                this.showProfileTimeTable = Visibility.Hidden;
                            }
                            if (ZentavikConnect.Instance.ZentavikProfileSrc == "timetable")
                            {
                                this.showProfileDefault = Visibility.Hidden;
                                this.showProfileGroup = Visibility.Hidden;
                                this.showProfileDevice = Visibility.Hidden;
                                this.showProfileTimeTable = Visibility.Visible;
                            }
                            if (ZentavikConnect.Instance.ZentavikProfileSrc == "groupTimetable")
                            {
                                this.showProfileDefault = Visibility.Hidden;
                                this.showProfileGroup = Visibility.Hidden;
                                this.showProfileDevice = Visibility.Hidden;
                                this.showProfileTimeTable = Visibility.Visible;
                            }
                            // An empty or null date shows the not-subscribed notice in the alert
                            // colour.
                            if (ZentavikConnect.Instance.ZentavikSubscriptionTill != null && ZentavikConnect.Instance.ZentavikSubscriptionTill != "")
                            {
                                try
                                {
                                    // DateTime.Parse uses the current culture. If parsing fails,
                                    // the empty catch leaves both subscription properties at their
                                    // previous values.
                                    DateTime tillDate = DateTime.Parse(ZentavikConnect.Instance.ZentavikSubscriptionTill);
                                    DateTime now = DateTime.Now;
                                    // Math.Round uses banker's rounding, so 0.5 days rounds to 0
                                    // and counts as ended. For example, 0.6 days rounds to 1 and
                                    // counts as active, and 1.5 days rounds to 2 and also counts
                                    // as active.
                                    if (Math.Round((tillDate - now).TotalDays) > 0)
                                    {
                                        // The date is shown in day.month.year form. Only the time
                                        // difference decides whether the active or the ended text
                                        // is used.
                                        this.ZentavikSubscriptionTill = "Подписка действует до " + tillDate.ToString("dd.MM.yyyy");
                                        this.ZentavikSubscriptionTillColor = "#666";
                                    }
                                    else
                                    {
                                        this.ZentavikSubscriptionTill = "Подписка закончилась " + tillDate.ToString("dd.MM.yyyy");
                                        this.ZentavikSubscriptionTillColor = "#d64c44";
                                    }

                                }
                                catch
                                {

                                }

                            } else
                            {
                                this.ZentavikSubscriptionTill = "Подписка не оформлена";
                                this.ZentavikSubscriptionTillColor = "#d64c44";
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Keeps exactly one of the two service icons visible. It is called on every tick with the
        /// result of ZentavikConnect.isConnect.
        /// </summary>
        public void setIconServiceStatus(bool status)
        {
            if (status) {
                showServiceWorking = Visibility.Visible;
                showServiceNotWorking = Visibility.Hidden;
            } else {
                showServiceWorking = Visibility.Hidden;
                showServiceNotWorking = Visibility.Visible;
            }
            
        }
    }
    /// <summary>
    /// An ICommand whose enabled state is fixed when it is constructed. CanExecuteChanged is never
    /// raised, so WPF never re-queries CanExecute, and a bound button's enabled state cannot change
    /// through this command.
    /// </summary>
    public class CommandHandler : ICommand
    {
        private Action<object> _action;
        private bool _canExecute;
        public CommandHandler(Action<object> action, bool canExecute)
        {
            _action = action;
            _canExecute = canExecute;
        }
        public bool CanExecute(object parameter)
        {
            return _canExecute;
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Passes the binding's CommandParameter straight to the delegate. For ClickCommand, that
        /// parameter has to be the PasswordBox.
        /// </summary>
        public void Execute(object parameter)
        {
            _action(parameter);
        }
    }

}
