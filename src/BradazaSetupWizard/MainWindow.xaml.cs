/*
 * Drives an eight-step WPF setup wizard inside one borderless window. Each step's page is built in
 * code when it is shown, then validated and committed when Next is pressed, and the sidebar and
 * navigation bar are redrawn from _currentStep on every move. Choices made on the pages are kept
 * in private fields, which are seeded from RegistryHelper when the window loads and written back
 * through RegistryHelper at the Server Type, Database and Summary steps. The Database and Account
 * Portal pages can run bundled installers for SQL Server Express and Node.js without showing their
 * windows. The Install Services and Account Portal pages run PowerShell scripts through
 * RunScriptWithProgress, which shows a timed checklist followed by the script's output. Building
 * the Summary page marks setup as complete, so the next launch opens a reconfigure landing page
 * instead of step 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Bradaza.Shared;

namespace BradazaSetupWizard
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Number of wizard steps. UpdateSidebar loops over this many dots and labels, UpdateNavBar
        /// labels this step Finish, and BtnNext_Click calls FinishSetup instead of navigating once
        /// _currentStep reaches this value.
        /// </summary>
        private const int TotalSteps = 8;

        /// <summary>
        /// Created in OnLoaded. Every validation, install, copy and finish message goes through it,
        /// so any handler that shows a toast expects the window to have loaded first.
        /// </summary>
        private ToastHost       _toast;
        /// <summary>
        /// 1-based index of the step on screen. ValidateCurrentStep and CommitCurrentStep switch on
        /// it, so it must match the page that was visible when Next was pressed.
        /// </summary>
        private int             _currentStep = 1;
        /// <summary>
        /// ScrollViewer of the current page, set by ShowPage. RunScriptWithProgress scrolls it to
        /// the bottom as checklist rows and output appear. It stays null until ShowPage has shown a
        /// page, because the reconfigure landing sets content without touching it.
        /// </summary>
        private ScrollViewer?   _pageScrollViewer;

        /// <summary>
        /// Static, so every window instance shares one HttpClient for the public address lookup
        /// instead of creating one per request.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient();

        // Sidebar element references
        private Border[]    _stepDots   = Array.Empty<Border>();
        /// <summary>
        /// Both arrays are filled in OnLoaded from the named XAML elements. UpdateSidebar indexes
        /// dots and labels from 0 to TotalSteps-1, so each must hold TotalSteps entries, and the
        /// connector array must hold one fewer.
        /// </summary>
        private Border[]    _connectors = Array.Empty<Border>();
        private TextBlock[] _stepLabels = Array.Empty<TextBlock>();

        // State collected across pages
        private string _installRoot    = @"C:\Bradaza";
        /// <summary>
        /// Holds "solo" or "public". The website bind host, the saved server address and the
        /// Summary page test for "public", while the Firewall page tests for "solo". A value that
        /// is neither therefore gets loopback addresses but the public firewall instructions.
        /// </summary>
        private string _setupMode      = "solo";
        private string _serverIp       = "";
        /// <summary>
        /// Matches the instance name that InstallSqlExpressAsync installs, so a machine set up
        /// through the prerequisite banner can continue without editing this field.
        /// </summary>
        private string _sqlInstance    = @".\SQLEXPRESS";
        /// <summary>
        /// Holds "trusted" or "sql". The Database page's combo box maps index 0 to trusted and any
        /// other index to sql, and TrySqlConnection and CommitCurrentStep branch on the same two
        /// literals.
        /// </summary>
        private string _sqlAuthMode    = "trusted";
        private string _sqlUser        = "";
        /// <summary>
        /// The user name and password stay in memory for the whole session. They are written
        /// through RegistryHelper only when the Database step is committed in sql mode.
        /// </summary>
        private string _sqlPassword    = "";

        // Per-page named element references
        private Border?    _soloCard;
        /// <summary>
        /// These fields point at controls on the most recently built page. Pages are rebuilt on
        /// every visit, so each build replaces them, and handlers test them for null because the
        /// owning page may not have been built yet.
        /// </summary>
        private Border?    _publicCard;
        private StackPanel? _publicIpPanel;
        private TextBox?   _serverIpBox;
        private TextBlock? _detectingLabel;
        private TextBox?   _sqlInstanceBox;
        private ComboBox?  _sqlAuthCombo;
        private StackPanel? _sqlCredPanel;
        private TextBox?   _sqlUserBox;
        private PasswordBox? _sqlPassBox;
        private TextBlock? _sqlStatusLabel;
        private Border?    _sqlStatusBadge;
        private StackPanel? _servicesProgressPanel;
        /// <summary>
        /// Set by the last service check on the Install Services page. It disables that page's run
        /// button when the page is rebuilt. It is not saved, so each new session starts with it
        /// false.
        /// </summary>
        private bool               _servicesInstalled;
        private StackPanel?        _websiteProgressPanel;
        /// <summary>
        /// Set once the start script has run, whether or not the site actually started. It disables
        /// Set Up Website when the page is rebuilt later in the same session.
        /// </summary>
        private bool               _websiteInstalled;

        /// <summary>
        /// Loaded is hooked for any setup that needs the named XAML elements, resources and a real
        /// layout size. SizeChanged is hooked so the rounded clip follows every resize.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            Loaded      += OnLoaded;
            SizeChanged += (_, _) => UpdateRootClip();
        }

        /// <summary>
        /// Clips RootBorder to a rectangle the size of its current layout, with 12-unit corner
        /// radii. The geometry has a fixed size, so it has to be rebuilt on each size change;
        /// otherwise, after a resize, content would be cut at the old bounds or spill past the
        /// rounded corners.
        /// </summary>
        private void UpdateRootClip()
        {
            RootBorder.Clip = new RectangleGeometry(
                new Rect(0, 0, RootBorder.ActualWidth, RootBorder.ActualHeight), 12, 12);
        }

        // ─── INIT ───────────────────────────────────────────────────────────

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Called here again because ActualWidth and ActualHeight only hold the real size once
            // layout has run, which has happened by the time Loaded fires.
            UpdateRootClip();
            _toast = new ToastHost();
            // The toast host fills a Grid that spans both grid rows, so toasts draw above the
            // title bar and the pages.
            ToastLayer.Children.Add(_toast);

            // Index i of the dot and label arrays is step i+1. Connector i sits between dot i and
            // dot i+1.
            _stepDots   = new[] { Step1Dot,   Step2Dot,   Step3Dot,   Step4Dot,
                                  Step5Dot,   Step6Dot,   Step7Dot,   Step8Dot   };
            _connectors = new[] { Conn1, Conn2, Conn3, Conn4, Conn5, Conn6, Conn7 };
            _stepLabels = new[] { Step1Label, Step2Label, Step3Label, Step4Label,
                                  Step5Label, Step6Label, Step7Label, Step8Label  };

            // Saved values replace the field defaults, so a re-run starts from the last committed
            // choices. _serverIp is loaded only in public mode, where it is the public address.
            _installRoot  = RegistryHelper.GetInstallRoot();
            _sqlInstance  = RegistryHelper.GetSqlInstance();
            _sqlAuthMode  = RegistryHelper.GetSqlAuthMode();
            _sqlUser      = RegistryHelper.GetSqlUser();
            _sqlPassword  = RegistryHelper.GetSqlPassword();
            _setupMode    = RegistryHelper.GetSetupMode();
            if (_setupMode == "public") _serverIp = RegistryHelper.GetServerIp();

            // A completed setup skips straight to the landing page. Its two buttons then enter the
            // normal flow through NavigateTo, at step 1 or at the Summary.
            if (RegistryHelper.IsSetupComplete())
            {
                ShowReconfigureLanding();
            }
            else
            {
                NavigateTo(1, forward: true);
            }
        }

        // ─── NAVIGATION ─────────────────────────────────────────────────────

        private void NavigateTo(int step, bool forward = true)
        {
            // The sidebar and nav bar update at once. ShowPage is async and swaps the page content
            // only after its fade-out delay, so for about 130 ms the new step number sits beside
            // the old page.
            _currentStep = step;
            UpdateSidebar();
            UpdateNavBar();
            ShowPage(step);
        }

        /// <summary>
        /// Recolours every dot and label from _currentStep: numbers below it are completed, the
        /// equal number is active, and the rest are upcoming. Example: on step 3, dots 1 and 2 show
        /// a check mark on green, dot 3 shows "3" on the accent gradient, and dots 4 to 8 are muted
        /// with a 1-unit border.
        /// </summary>
        private void UpdateSidebar()
        {
            var accentGrad  = (Brush)FindResource("AccentGradientBrush");
            var surfaceBg   = (Brush)FindResource("BgSurface3Brush");
            var completeGreen = new SolidColorBrush(Color.FromRgb(0, 0xD0, 0x84));
            var borderBrush   = new SolidColorBrush(Color.FromRgb(0x1e, 0x2a, 0x45));

            for (int i = 0; i < TotalSteps; i++)
            {
                int number = i + 1;
                var dot    = _stepDots[i];
                var label  = _stepLabels[i];

                if (number < _currentStep)
                {
                    // Completed — green with checkmark
                    dot.Background = completeGreen;
                    // Completed and active dots set a zero border. An upcoming dot that becomes
                    // active therefore loses its outline, while its BorderBrush stays set for the
                    // next time it becomes upcoming.
                    dot.BorderThickness = new Thickness(0);
                    if (dot.Child is TextBlock dotText) { dotText.Text = "✓"; dotText.Foreground = Brushes.White; }
                    label.Foreground = (Brush)FindResource("TextSecondaryBrush");
                }
                else if (number == _currentStep)
                {
                    // Active — indigo→teal gradient
                    dot.Background = accentGrad;
                    dot.BorderThickness = new Thickness(0);
                    if (dot.Child is TextBlock dotText) { dotText.Text = number.ToString(); dotText.Foreground = Brushes.White; }
                    label.Foreground = (Brush)FindResource("TextPrimaryBrush");
                }
                else
                {
                    // Upcoming — muted surface with border
                    dot.Background = surfaceBg;
                    dot.BorderBrush = borderBrush;
                    dot.BorderThickness = new Thickness(1);
                    if (dot.Child is TextBlock dotText) { dotText.Text = number.ToString(); dotText.Foreground = (Brush)FindResource("TextMutedBrush"); }
                    label.Foreground = (Brush)FindResource("TextMutedBrush");
                }
            }

            // Connector i is filled when i+1 < _currentStep, that is, once dot i+1 is completed.
            // Example: on step 3, connectors 0 and 1 (joining dots 1–2 and 2–3) take the vertical
            // gradient, and connectors 2 to 6 use the plain border brush.
            for (int i = 0; i < _connectors.Length; i++)
            {
                // Connector is filled when both dots flanking it are "done"
                _connectors[i].Background = (i + 1 < _currentStep)
                    ? (Brush)FindResource("AccentGradientVertBrush")
                    : (Brush)FindResource("BorderBrush");
            }
        }

        private void UpdateNavBar()
        {
            // Next is made visible on every call because ShowReconfigureLanding hides both
            // buttons. Back is hidden on step 1 because there is no earlier step.
            StepCounter.Text  = $"Step {_currentStep} of {TotalSteps}";
            BtnNext.Visibility = Visibility.Visible;
            BtnBack.Visibility = _currentStep > 1 ? Visibility.Visible : Visibility.Collapsed;

            // The arms are checked in order, so step 1 and the last step get their own labels.
            // TotalSteps can be used as a pattern because it is a constant. On steps 5 to 7 the
            // scripts run from buttons on those pages; Next only validates and advances.
            BtnNext.Content = _currentStep switch
            {
                1 => "Get Started →",
                TotalSteps => "Finish",
                5 or 6 or 7 => "Run & Continue →",
                _ => "Next →"
            };
        }

        // ─── PAGE TRANSITIONS ────────────────────────────────────────────────

        private async void ShowPage(int step)
        {
            // Fade out current content
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(120));
            // ShowPage is async void so that NavigateTo can start it and return at once. The 130
            // ms wait outlasts the 120 ms fade, so the old page is fully transparent before the
            // content is swapped.
            PageContent.BeginAnimation(OpacityProperty, fadeOut);
            await Task.Delay(130);

            // The page is built after the wait. Side effects of a builder, such as the Summary
            // page's registry writes, therefore happen about 130 ms after the step changed.
            var page = BuildPage(step);
            // Wrap in a styled ScrollViewer so text is always reachable on any screen size
            if (page is ScrollViewer existingSv)
            {
                // A builder that already returns a ScrollViewer is used as is, so a page is never
                // wrapped twice. In both branches the viewer in use is recorded for
                // RunScriptWithProgress.
                _pageScrollViewer = existingSv;
                PageContent.Content = existingSv;
            }
            else
            {
                var sv = new ScrollViewer { Style = (Style)FindResource("MinimalScrollViewer"), Content = page };
                _pageScrollViewer = sv;
                PageContent.Content = sv;
            }

            // Slide in from below + fade in
            var translate = new TranslateTransform(0, 12);
            // A new transform is assigned on every call, so each slide starts 12 units below the
            // final position, whatever the previous page's animation left behind.
            PageContent.RenderTransform = translate;
            var slideIn = new DoubleAnimation(12, 0, TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
            translate.BeginAnimation(TranslateTransform.YProperty, slideIn);
            // BeginAnimation on Opacity replaces the running fade-out. The fade-in holds its end
            // value of 1 after it completes, so the page stays fully visible.
            PageContent.BeginAnimation(OpacityProperty, fadeIn);
        }

        /// <summary>
        /// Maps a 1-based step to its page builder. Every call creates fresh controls, which
        /// replaces the per-page element fields. Any number outside 1 to 8 gets a plain "Unknown
        /// step" text block.
        /// </summary>
        private UIElement BuildPage(int step) => step switch
        {
            1 => BuildPage_Welcome(),
            2 => BuildPage_InstallLocation(),
            3 => BuildPage_ServerType(),
            4 => BuildPage_Database(),
            5 => BuildPage_InstallServices(),
            6 => BuildPage_Website(),
            7 => BuildPage_Firewall(),
            8 => BuildPage_Summary(),
            _ => new TextBlock { Text = "Unknown step" }
        };

        // ─── NAV HANDLERS ────────────────────────────────────────────────────

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            // Validation runs before the commit, so nothing is written through RegistryHelper for
            // a page that fails. Steps without a validator always pass.
            if (!ValidateCurrentStep()) return;
            CommitCurrentStep();

            // On the last step, CommitCurrentStep has no case and writes nothing. FinishSetup then
            // runs instead of a navigation.
            if (_currentStep < TotalSteps)
                NavigateTo(_currentStep + 1, forward: true);
            else
                FinishSetup();
        }

        /// <summary>
        /// Back neither validates nor commits. Edits on the current page stay in the fields, but
        /// they reach the registry only when Next is later pressed on that page.
        /// </summary>
        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            if (_currentStep > 1)
                NavigateTo(_currentStep - 1, forward: true);
        }

        /// <summary>
        /// Only steps 2, 3 and 4 have checks. Each failing check shows its own warning toast and
        /// returns false, which makes BtnNext_Click return before the commit.
        /// </summary>
        private bool ValidateCurrentStep()
        {
            switch (_currentStep)
            {
                case 2:
                    if (!ValidatePage_InstallLocation()) return false;
                    break;
                case 3:
                    if (!ValidatePage_ServerType()) return false;
                    break;
                case 4:
                    if (!ValidatePage_Database()) return false;
                    break;
            }
            return true;
        }

        /// <summary>
        /// Writes the current page's choices through RegistryHelper. Only steps 3 and 4 save
        /// anything here, and the Summary page repeats the step 3 writes when it is built.
        /// </summary>
        private void CommitCurrentStep()
        {
            switch (_currentStep)
            {
                case 3:
                    RegistryHelper.SetSetupMode(_setupMode);
                    RegistryHelper.SetWebsiteBindHost(_setupMode == "public" ? "0.0.0.0" : "127.0.0.1");
                    RegistryHelper.SetServerIp(_setupMode == "public" && !string.IsNullOrWhiteSpace(_serverIp) ? _serverIp : "127.0.0.1");
                    break;
                case 4:
                    RegistryHelper.SetSqlInstance(_sqlInstance);
                    RegistryHelper.SetSqlAuthMode(_sqlAuthMode);
                    // Credentials are written only in sql mode. Switching to trusted leaves any
                    // user and password saved earlier untouched.
                    if (_sqlAuthMode == "sql")
                    {
                        RegistryHelper.SetSqlUser(_sqlUser);
                        RegistryHelper.SetSqlPassword(_sqlPassword);
                    }
                    break;
            }
        }

        /// <summary>
        /// Shows the success toast and starts a 2-second DispatcherTimer that closes the window.
        /// The Tick handler stops the timer before calling Close, so it runs only once.
        /// </summary>
        private void FinishSetup()
        {
            _toast.Show("Setup complete! Your server is ready.", ToastType.Success, 4000);
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            t.Tick += (_, _) => { t.Stop(); Close(); };
            t.Start();
        }

        // ════════════════════════════════════════════════════════════════════
        // PAGE BUILDERS
        // ════════════════════════════════════════════════════════════════════

        // ─── Step 1: Welcome ─────────────────────────────────────────────────

        private UIElement BuildPage_Welcome()
        {
            var isRerun = false;

            // Four rows: the hero title, a divider, the intro text, and a star-sized row that
            // holds the feature list and takes the remaining height.
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var heroPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 32) };
            var greetTb = new TextBlock
            {
                Text = "BRADAZA",
                FontFamily = new FontFamily("Segoe UI Variable, Segoe UI"),
                FontSize = 52,
                FontWeight = FontWeights.Bold
            };
            // A horizontal two-stop gradient running from StartPoint (0,0) to EndPoint (1,0). Used
            // as the title's Foreground, it shifts the brand text across its width from one accent
            // colour to the other.
            var gradient = new LinearGradientBrush();
            gradient.GradientStops.Add(new GradientStop(Color.FromRgb(0x6C, 0x5C, 0xE7), 0.0));
            gradient.GradientStops.Add(new GradientStop(Color.FromRgb(0x00, 0xC9, 0xB1), 1.0));
            gradient.StartPoint = new Point(0, 0);
            gradient.EndPoint   = new Point(1, 0);
            greetTb.Foreground = gradient;
            var subTb = new TextBlock
            {
                Text = "Server Setup Wizard",
                FontFamily = new FontFamily("Segoe UI Variable, Segoe UI"),
                FontSize = 20, FontWeight = FontWeights.Light,
                Foreground = (Brush)FindResource("TextSecondaryBrush"),
                Margin = new Thickness(4, 4, 0, 0)
            };
            heroPanel.Children.Add(greetTb);
            heroPanel.Children.Add(subTb);
            Grid.SetRow(heroPanel, 0);
            grid.Children.Add(heroPanel);

            var divider = new Border { Height = 1, Background = (Brush)FindResource("BorderBrush"), Margin = new Thickness(0, 0, 0, 32) };
            Grid.SetRow(divider, 1);
            grid.Children.Add(divider);

            var introPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 32) };
            var introTb = new TextBlock
            {
                Text = isRerun
                    ? "Your Bradaza server is already configured. You can re-run individual steps below, or click Finish to exit."
                    : "This wizard will walk you through setting up your Fiesta Online private server in a few easy steps.\n\nYou don't need to be technical — just answer a few questions and we'll handle the rest.",
                FontFamily = new FontFamily("Segoe UI Variable, Segoe UI"),
                FontSize = 14, Foreground = (Brush)FindResource("TextSecondaryBrush"),
                TextWrapping = TextWrapping.Wrap, LineHeight = 22
            };
            introPanel.Children.Add(introTb);

            if (isRerun)
            {
                var runBadge = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(0x1E, 0x6C, 0x5C, 0xE7)),
                    BorderBrush = (Brush)FindResource("AccentPurpleBrush"),
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 16, 0, 0)
                };
                runBadge.Child = new TextBlock
                {
                    Text = "Current install: " + RegistryHelper.GetInstallRoot(),
                    FontFamily = new FontFamily("Consolas"), FontSize = 12,
                    Foreground = (Brush)FindResource("AccentPurpleBrush")
                };
                introPanel.Children.Add(runBadge);
            }
            Grid.SetRow(introPanel, 2);
            grid.Children.Add(introPanel);

            if (!isRerun)
            {
                var infoStack = new StackPanel();
                // Each tuple is an icon and a sentence. The loop below draws one horizontal row
                // per tuple, with the icon in the teal accent and the text in the secondary
                // colour.
                var items = new[]
                {
                    ("→", "Choose where to install your server files"),
                    ("→", "Pick solo or public mode (just you, or you + friends)"),
                    ("→", "We'll set up the database, game services, and website"),
                    ("→", "Get a ready-to-share URL for your friends to connect"),
                };
                foreach (var (icon, text) in items)
                {
                    var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
                    row.Children.Add(new TextBlock { Text = icon, Foreground = (Brush)FindResource("AccentTealBrush"), FontSize = 13, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
                    row.Children.Add(new TextBlock { Text = text, FontFamily = new FontFamily("Segoe UI Variable, Segoe UI"), FontSize = 13, Foreground = (Brush)FindResource("TextSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center });
                    infoStack.Children.Add(row);
                }
                Grid.SetRow(infoStack, 3);
                grid.Children.Add(infoStack);
            }

            return grid;
        }

        // ─── Step 2: Install Location ────────────────────────────────────────

        private UIElement BuildPage_InstallLocation()
        {
            // A read-only view of _installRoot. The page offers no way to edit it, so the path
            // shown is the one OnLoaded read through RegistryHelper.
            var panel = new StackPanel();
            panel.Children.Add(MakePageHeader("Install Location", "Server files were installed to this location by the MSI installer."));

            var pathLabel = new TextBlock { Text = "INSTALLATION FOLDER", Style = (Style)FindResource("LabelText"), Margin = new Thickness(0, 24, 0, 6) };
            panel.Children.Add(pathLabel);

            var pathCard = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x1E, 0x6C, 0x5C, 0xE7)),
                BorderBrush = (Brush)FindResource("AccentPurpleBrush"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16, 12, 16, 12)
            };
            pathCard.Child = new TextBlock
            {
                Text = _installRoot,
                FontFamily = new FontFamily("Consolas"), FontSize = 13,
                Foreground = (Brush)FindResource("AccentPurpleBrush")
            };
            panel.Children.Add(pathCard);

            var infoBox = MakeInfoBox("This path was set when the Setup Tool MSI was installed. To change it, re-run the MSI installer and choose a different folder.");
            infoBox.Margin = new Thickness(0, 24, 0, 0);
            panel.Children.Add(infoBox);

            return panel;
        }

        private bool ValidatePage_InstallLocation()
        {
            // Blocks the wizard when no install root is known. Script lookup, the prerequisite
            // installers, the runtime check and the client archive path are all built from this
            // value.
            if (string.IsNullOrWhiteSpace(_installRoot))
            {
                _toast.Show("Installation path not found. Please reinstall the Setup Tool MSI.", ToastType.Warning, 4000);
                return false;
            }
            return true;
        }

        // ─── Step 3: Server Type ─────────────────────────────────────────────

        private bool ValidatePage_ServerType()
        {
            // Public mode needs a non-blank address. Solo mode always passes, because the saved
            // server address then falls back to 127.0.0.1.
            if (_setupMode == "public" && string.IsNullOrWhiteSpace(_serverIp))
            {
                _toast.Show("Public IP could not be detected. Check your internet connection and try again.", ToastType.Warning, 4000);
                return false;
            }
            return true;
        }

        private async Task FetchAndFillPublicIpAsync()
        {
            // Shows the Detecting label, then clears and locks the box before the request.
            // Clearing the text fires TextChanged, which also empties _serverIp, so a stale
            // address never survives a lookup.
            Dispatcher.Invoke(() =>
            {
                if (_detectingLabel != null) _detectingLabel.Visibility = Visibility.Visible;
                if (_serverIpBox != null) { _serverIpBox.Text = ""; _serverIpBox.IsEnabled = false; }
            });

            try
            {
                // Fetches this machine's public address as plain text from a public IP-echo web
                // service, trimming any trailing newline or spaces.
                var ip = (await _http.GetStringAsync("https://api.ipify.org")).Trim();
                // _serverIp is set before the box is updated. The box's TextChanged handler then
                // writes the same trimmed value a second time.
                _serverIp = ip;
                Dispatcher.Invoke(() =>
                {
                    if (_serverIpBox != null) { _serverIpBox.Text = ip; _serverIpBox.IsEnabled = true; }
                    if (_detectingLabel != null) _detectingLabel.Visibility = Visibility.Collapsed;
                });
            }
            catch
            {
                // On any failure the box is unlocked and left empty, and the label stays visible
                // with a manual-entry hint. _serverIp stays blank, so ValidatePage_ServerType
                // keeps blocking Next until an address is typed.
                Dispatcher.Invoke(() =>
                {
                    if (_serverIpBox != null) { _serverIpBox.IsEnabled = true; }
                    if (_detectingLabel != null) _detectingLabel.Text = "Could not detect IP — enter manually.";
                });
            }
        }

        /// <summary>
        /// Builds the two selectable cards and the public-address panel from the current fields.
        /// The panel is created in both modes but is visible only in public mode, so
        /// SelectServerType can show or hide it without rebuilding the page.
        /// </summary>
        private UIElement BuildPage_ServerType()
        {
            var panel = new StackPanel();
            panel.Children.Add(MakePageHeader("Server Type", "How do you want to use your server?"));

            var cardRow = new Grid { Margin = new Thickness(0, 32, 0, 0) };
            cardRow.ColumnDefinitions.Add(new ColumnDefinition());
            cardRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            cardRow.ColumnDefinitions.Add(new ColumnDefinition());

            // Each card's initial look comes from _setupMode, so revisiting the page shows the
            // last choice, including one restored from the registry.
            _soloCard   = MakeTypeCard("Solo",   "Just me",       "Play by yourself on your own machine.\nNo external access needed — everything stays local.",              "🎮", _setupMode == "solo");
            _publicCard = MakeTypeCard("Public", "Me + friends",  "Host a server your friends can join over the internet.\nWe'll configure firewall rules and give you a shareable URL.", "🌐", _setupMode == "public");

            _soloCard.MouseLeftButtonUp   += (_, _) => SelectServerType("solo");
            _publicCard.MouseLeftButtonUp += (_, _) => SelectServerType("public");
            _soloCard.Cursor   = Cursors.Hand;
            _publicCard.Cursor = Cursors.Hand;

            Grid.SetColumn(_soloCard,   0);
            Grid.SetColumn(_publicCard, 2);
            cardRow.Children.Add(_soloCard);
            cardRow.Children.Add(_publicCard);
            panel.Children.Add(cardRow);

            _publicIpPanel = new StackPanel { Margin = new Thickness(0, 24, 0, 0), Visibility = _setupMode == "public" ? Visibility.Visible : Visibility.Collapsed };

            _publicIpPanel.Children.Add(new TextBlock
            {
                Text = "Your Public IP Address",
                FontFamily = new FontFamily("Segoe UI Variable, Segoe UI"),
                FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("TextPrimaryBrush"),
                Margin = new Thickness(0, 0, 0, 6)
            });

            _detectingLabel = new TextBlock
            {
                Text = "Detecting...",
                FontSize = 11,
                Foreground = (Brush)FindResource("TextMutedBrush"),
                Margin = new Thickness(0, 0, 0, 8),
                Visibility = Visibility.Collapsed
            };
            _publicIpPanel.Children.Add(_detectingLabel);

            _serverIpBox = new TextBox { Text = _serverIp, Style = (Style)FindResource("ModernTextBox"), Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
            // Every edit stores a trimmed copy, so spaces typed around the address never reach the
            // registry or the Summary page.
            _serverIpBox.TextChanged += (_, _) => _serverIp = _serverIpBox.Text.Trim();
            _publicIpPanel.Children.Add(_serverIpBox);

            _publicIpPanel.Children.Add(new TextBlock
            {
                Text = "This is the address your friends use to connect. You can correct it if needed.",
                FontSize = 11,
                Foreground = (Brush)FindResource("TextMutedBrush"),
                Margin = new Thickness(0, 6, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });

            panel.Children.Add(_publicIpPanel);

            // Detection starts only when public mode is already chosen and no address is known
            // yet. The returned task is discarded, and the method reports back through the box and
            // the label itself.
            if (_setupMode == "public" && string.IsNullOrWhiteSpace(_serverIp))
                _ = FetchAndFillPublicIpAsync();

            var note = new TextBlock { Text = "You can change this later by re-running the wizard.", FontSize = 12, Foreground = (Brush)FindResource("TextMutedBrush"), Margin = new Thickness(0, 20, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
            panel.Children.Add(note);

            return panel;
        }

        /// <summary>
        /// Stores the mode, restyles both cards and shows or hides the address panel. Nothing is
        /// saved until Next commits step 3. Choosing public while no address is known starts a
        /// detection.
        /// </summary>
        private void SelectServerType(string mode)
        {
            _setupMode = mode;
            var accentGrad  = (Brush)FindResource("AccentGradientBrush");
            var borderBrush = (Brush)FindResource("BorderBrush");
            var selectedBg  = new SolidColorBrush(Color.FromArgb(0x1E, 0x6C, 0x5C, 0xE7));

            if (_soloCard != null)
            {
                _soloCard.BorderBrush = mode == "solo" ? accentGrad : borderBrush;
                _soloCard.Background  = mode == "solo" ? selectedBg : (Brush)FindResource("CardGradientBrush");
            }
            if (_publicCard != null)
            {
                _publicCard.BorderBrush = mode == "public" ? accentGrad : borderBrush;
                _publicCard.Background  = mode == "public" ? selectedBg : (Brush)FindResource("CardGradientBrush");
            }
            if (_publicIpPanel != null)
            {
                _publicIpPanel.Visibility = mode == "public" ? Visibility.Visible : Visibility.Collapsed;
                if (mode == "public" && string.IsNullOrWhiteSpace(_serverIp))
                    _ = FetchAndFillPublicIpAsync();
            }
        }

        /// <summary>
        /// Builds one selectable card. A selected card gets the translucent fill, the gradient
        /// border and a 2-unit border; an unselected card gets the card gradient and a 1-unit
        /// border. The content stacks the emoji, title, subtitle and wrapped description.
        /// </summary>
        private Border MakeTypeCard(string title, string subtitle, string desc, string emoji, bool selected)
        {
            var accentGrad  = (Brush)FindResource("AccentGradientBrush");
            var borderBrush = (Brush)FindResource("BorderBrush");
            var selectedBg  = new SolidColorBrush(Color.FromArgb(0x1E, 0x6C, 0x5C, 0xE7));

            var card = new Border
            {
                Background      = selected ? selectedBg : (Brush)FindResource("CardGradientBrush"),
                BorderBrush     = selected ? accentGrad : borderBrush,
                BorderThickness = new Thickness(selected ? 2 : 1),
                CornerRadius    = new CornerRadius(12),
                Padding         = new Thickness(24)
            };

            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = emoji, FontSize = 36, Margin = new Thickness(0, 0, 0, 12) });
            stack.Children.Add(new TextBlock
            {
                Text = title,
                FontFamily = new FontFamily("Segoe UI Variable, Segoe UI"),
                FontSize = 20, FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource("TextPrimaryBrush")
            });
            stack.Children.Add(new TextBlock { Text = subtitle, FontSize = 12, Foreground = (Brush)FindResource("AccentTealBrush"), Margin = new Thickness(0, 2, 0, 12) });
            stack.Children.Add(new TextBlock
            {
                Text = desc,
                FontFamily = new FontFamily("Segoe UI Variable, Segoe UI"),
                FontSize = 13, Foreground = (Brush)FindResource("TextSecondaryBrush"),
                TextWrapping = TextWrapping.Wrap, LineHeight = 20
            });

            card.Child = stack;
            return card;
        }

        // ─── Step 4: Database ────────────────────────────────────────────────

        private bool IsSqlServerInstalled()
        {
            // Reads the InstalledInstances multi-string value under the SQL Server key in HKLM. A
            // missing key, a missing value or an empty list counts as not installed, and any
            // exception also returns false.
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Microsoft SQL Server");
                var instances = key?.GetValue("InstalledInstances") as string[];
                return instances != null && instances.Length > 0;
            }
            catch { return false; }
        }

        private bool IsNodeInstalled()
        {
            try
            {
                // First asks node on the PATH for its version and treats exit code 0 as installed.
                // If the process cannot start, the empty catch falls through to looking for
                // node.exe in the two usual install folders.
                using var proc = Process.Start(new ProcessStartInfo
                {
                    FileName = "node", Arguments = "--version",
                    RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true
                });
                // Waits at most 3 seconds. Reading ExitCode on a process that is still running
                // throws, and the empty catch turns that into the file check as well.
                proc?.WaitForExit(3000);
                if (proc?.ExitCode == 0) return true;
            }
            catch { }

            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Example: if the Node.js installer has just added its folder to PATH but this process
            // still has the old PATH, the first probe fails, yet node.exe is still found under
            // Program Files.
            return new[]
            {
                Path.Combine(programFiles, "nodejs", "node.exe"),
                Path.Combine(localAppData, "Programs", "nodejs", "node.exe")
            }.Any(File.Exists);
        }

        /// <summary>
        /// Builds the amber prerequisite banner, whose button awaits onInstall. While the install
        /// runs, the button is disabled and reads Installing.... Success leaves it disabled as
        /// Done. Any exception re-enables it as Retry and shows the exception message below it.
        /// </summary>
        private Border MakePrereqBanner(string message, string buttonLabel, Func<Task> onInstall)
        {
            var banner = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x14, 0xF5, 0x9E, 0x0B)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x96, 0xF5, 0x9E, 0x0B)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 0, 0, 24)
            };
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = message,
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            });
            var btn = new Button
            {
                Content = buttonLabel,
                Style = (Style)FindResource("ButtonPrimary"),
                Padding = new Thickness(20, 9, 20, 9),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            var statusTb = new TextBlock
            {
                FontSize = 12,
                Foreground = (Brush)FindResource("TextMutedBrush"),
                Margin = new Thickness(0, 8, 0, 0),
                Visibility = Visibility.Collapsed
            };
            // The handler is async void and runs on the UI thread, so after the await it resumes
            // there and can update the button and status text directly.
            btn.Click += async (_, _) =>
            {
                btn.IsEnabled = false;
                btn.Content = "Installing...";
                statusTb.Visibility = Visibility.Visible;
                statusTb.Text = "Installation in progress — this may take a few minutes...";
                try
                {
                    await onInstall();
                    statusTb.Foreground = (Brush)FindResource("SuccessBrush");
                    statusTb.Text = "Installed successfully. You can continue.";
                    btn.Content = "✓ Done";
                }
                catch (Exception ex)
                {
                    btn.IsEnabled = true;
                    btn.Content = "Retry";
                    statusTb.Foreground = (Brush)FindResource("ErrorBrush");
                    statusTb.Text = $"Failed: {ex.Message}";
                }
            };
            stack.Children.Add(btn);
            stack.Children.Add(statusTb);
            banner.Child = stack;
            return banner;
        }

        /// <summary>
        /// Runs the bundled SQL Server Express installer quietly on a worker thread, so the banner
        /// stays responsive. The instance is named SQLEXPRESS to match the default .\SQLEXPRESS,
        /// and the current user is added as a SQL administrator so Windows Authentication can
        /// connect. A missing installer throws before anything runs.
        /// </summary>
        private async Task InstallSqlExpressAsync()
        {
            var installer = Path.Combine(_installRoot, "prereqs", "sql2022-express.exe");
            if (!File.Exists(installer))
                throw new FileNotFoundException(
                    "SQL Server offline installer not found. The MSI may not have installed correctly — " +
                    "try reinstalling the Setup Tool.");

            await Task.Run(() =>
            {
                var psi = new ProcessStartInfo
                {
                    FileName = installer,
                    Arguments = "/Q /ACTION=Install /FEATURES=SQLEngine /INSTANCENAME=SQLEXPRESS " +
                                "/IACCEPTSQLSERVERLICENSETERMS /ADDCURRENTUSERASSQLADMIN",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var proc = Process.Start(psi);
                // An installer still running after 10 minutes is ended, so Retry cannot start a
                // second one beside it.
                if (proc != null && !proc.WaitForExit(600_000))
                {
                    proc.Kill(true);
                    throw new TimeoutException("SQL Express installer did not finish within 10 minutes");
                }
                // Exit codes 0 and 3010 count as success. If Process.Start returned null, both
                // comparisons see null and the method throws with an empty code in the message.
                if (proc?.ExitCode != 0 && proc?.ExitCode != 3010)
                    throw new Exception($"SQL Express installer exited with code {proc?.ExitCode}");
            });
        }

        /// <summary>
        /// Installs Node.js from the bundled MSI through msiexec, quietly and without a restart,
        /// waiting up to 5 minutes on a worker thread. Exit code 3010, which Windows Installer uses
        /// for success that needs a reboot, is accepted along with 0.
        /// </summary>
        private async Task InstallNodeAsync()
        {
            var installer = Path.Combine(_installRoot, "prereqs", "node-lts.msi");
            if (!File.Exists(installer))
                throw new FileNotFoundException(
                    $"Node.js installer not found at: {installer}");

            await Task.Run(() =>
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "msiexec.exe",
                    Arguments = $"/i \"{installer}\" /quiet /norestart",
                    UseShellExecute = false, CreateNoWindow = true
                };
                using var proc = Process.Start(psi);
                proc?.WaitForExit(300_000);
                if (proc?.ExitCode != 0 && proc?.ExitCode != 3010)
                    throw new Exception($"Node.js installer exited with code {proc?.ExitCode}");
            });
        }

        /// <summary>
        /// Builds the database page from the current fields. SQL Server detection runs once per
        /// build, so the banner stays on screen after its install finishes until the page is
        /// rebuilt. The instance box and the credential boxes update their fields on every
        /// keystroke.
        /// </summary>
        private UIElement BuildPage_Database()
        {
            var panel = new StackPanel();
            panel.Children.Add(MakePageHeader("Database Configuration", "Bradaza uses Microsoft SQL Server to store your accounts and characters. We'll auto-detect your SQL Server instance below."));

            if (!IsSqlServerInstalled())
            {
                panel.Children.Add(MakePrereqBanner(
                    "SQL Server Express is not installed on this machine. Click below to install it automatically — this is required before continuing.",
                    "Install SQL Server Express",
                    InstallSqlExpressAsync));
            }

            var instLabel = new TextBlock { Text = "SQL SERVER INSTANCE", Style = (Style)FindResource("LabelText"), Margin = new Thickness(0, 24, 0, 6) };
            panel.Children.Add(instLabel);

            _sqlInstanceBox = new TextBox { Text = _sqlInstance, Style = (Style)FindResource("ModernTextBox") };
            // Stored untrimmed. Only a blank or whitespace-only value is rejected, by
            // ValidatePage_Database.
            _sqlInstanceBox.TextChanged += (_, _) => _sqlInstance = _sqlInstanceBox.Text;
            panel.Children.Add(_sqlInstanceBox);

            var authLabel = new TextBlock { Text = "AUTHENTICATION", Style = (Style)FindResource("LabelText"), Margin = new Thickness(0, 16, 0, 6) };
            panel.Children.Add(authLabel);

            _sqlAuthCombo = new ComboBox { Style = (Style)FindResource("ModernComboBox") };
            _sqlAuthCombo.Items.Add("Windows Authentication (trusted)");
            _sqlAuthCombo.Items.Add("SQL Server Authentication");
            _sqlAuthCombo.SelectedIndex = _sqlAuthMode == "trusted" ? 0 : 1;
            // Switching the authentication mode updates the field at once and shows the credential
            // panel only for SQL Server Authentication.
            _sqlAuthCombo.SelectionChanged += (_, _) =>
            {
                _sqlAuthMode = _sqlAuthCombo.SelectedIndex == 0 ? "trusted" : "sql";
                if (_sqlCredPanel != null)
                    _sqlCredPanel.Visibility = _sqlAuthMode == "sql" ? Visibility.Visible : Visibility.Collapsed;
            };
            panel.Children.Add(_sqlAuthCombo);

            _sqlCredPanel = new StackPanel { Margin = new Thickness(0, 12, 0, 0), Visibility = _sqlAuthMode == "sql" ? Visibility.Visible : Visibility.Collapsed };
            _sqlCredPanel.Children.Add(new TextBlock { Text = "USERNAME", Style = (Style)FindResource("LabelText"), Margin = new Thickness(0, 0, 0, 6) });
            _sqlUserBox = new TextBox { Text = _sqlUser, Style = (Style)FindResource("ModernTextBox") };
            _sqlUserBox.TextChanged += (_, _) => _sqlUser = _sqlUserBox.Text;
            _sqlCredPanel.Children.Add(_sqlUserBox);
            _sqlCredPanel.Children.Add(new TextBlock { Text = "PASSWORD", Style = (Style)FindResource("LabelText"), Margin = new Thickness(0, 12, 0, 6) });
            // Stores the PasswordBox content as a plain string in _sqlPassword on every change,
            // and that string is what TrySqlConnection and CommitCurrentStep use.
            _sqlPassBox = new PasswordBox { Password = _sqlPassword, Style = (Style)FindResource("ModernPasswordBox") };
            _sqlPassBox.PasswordChanged += (_, _) => _sqlPassword = _sqlPassBox.Password;
            _sqlCredPanel.Children.Add(_sqlPassBox);
            panel.Children.Add(_sqlCredPanel);

            var testPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 20, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            var testBtn   = new Button { Content = "Test Connection", Style = (Style)FindResource("ButtonSecondary"), Padding = new Thickness(16, 9, 16, 9) };
            testBtn.Click += TestSqlConnection_Click;
            testPanel.Children.Add(testBtn);

            // A CornerRadius of 999 exceeds half the badge height, which rounds both ends into a
            // pill.
            _sqlStatusBadge = new Border { Margin = new Thickness(12, 0, 0, 0), Padding = new Thickness(10, 4, 10, 4), CornerRadius = new CornerRadius(999), Visibility = Visibility.Collapsed };
            _sqlStatusLabel = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold };
            _sqlStatusBadge.Child = _sqlStatusLabel;
            testPanel.Children.Add(_sqlStatusBadge);

            panel.Children.Add(testPanel);
            return panel;
        }

        /// <summary>
        /// Hides the previous result and disables the button, then runs TrySqlConnection on a
        /// worker thread so a slow connection attempt does not freeze the window. The boolean
        /// result then picks the badge text, the brushes and the toast.
        /// </summary>
        private async void TestSqlConnection_Click(object sender, RoutedEventArgs e)
        {
            if (_sqlStatusBadge != null) _sqlStatusBadge.Visibility = Visibility.Collapsed;
            var btn = (Button)sender;
            btn.IsEnabled = false;
            btn.Content   = "Testing...";

            var success = await Task.Run(() => TrySqlConnection());

            btn.IsEnabled = true;
            btn.Content   = "Test Connection";
            if (_sqlStatusLabel != null)
            {
                _sqlStatusLabel.Text       = success ? "Connected" : "Failed";
                _sqlStatusLabel.Foreground = success ? (Brush)FindResource("SuccessBrush") : (Brush)FindResource("ErrorBrush");
            }
            if (_sqlStatusBadge != null)
            {
                _sqlStatusBadge.Background     = success
                    ? new SolidColorBrush(Color.FromArgb(0x1E, 0x00, 0xD0, 0x84))
                    : new SolidColorBrush(Color.FromArgb(0x1E, 0xFF, 0x4F, 0x6A));
                _sqlStatusBadge.BorderBrush    = success ? (Brush)FindResource("SuccessBrush") : (Brush)FindResource("ErrorBrush");
                _sqlStatusBadge.BorderThickness = new Thickness(1);
                _sqlStatusBadge.Visibility     = Visibility.Visible;
            }

            if (success) _toast.Show("SQL Server connection successful.", ToastType.Success, 4000);
            else _toast.Show("Could not connect to SQL Server. Check the instance name and credentials.", ToastType.Error, 4000);
        }

        /// <summary>
        /// Opens and disposes one connection to master using the current instance and credentials.
        /// Any exception, including a timeout or a failed login, becomes false, so the caller
        /// learns only success or failure and never the reason.
        /// </summary>
        private bool TrySqlConnection()
        {
            try
            {
                // The test connects to master only, so it checks the server and login but no Bradaza
                // database. TrustServerCertificate is set so local instances with self-signed
                // certificates still connect.
                var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder
                {
                    DataSource       = _sqlInstance,
                    InitialCatalog   = "master",
                    TrustServerCertificate = true
                };
                // Trusted mode connects as the Windows account running the wizard. SQL mode sends
                // the typed user name and password as they are, even when they are blank.
                if (_sqlAuthMode == "trusted")
                {
                    builder.IntegratedSecurity = true;
                }
                else
                {
                    builder.IntegratedSecurity = false;
                    builder.UserID   = _sqlUser;
                    builder.Password = _sqlPassword;
                }
                using var conn = new Microsoft.Data.SqlClient.SqlConnection(builder.ConnectionString);
                conn.Open();
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Only a blank instance is rejected. A failed or untried connection test does not stop
        /// Next.
        /// </summary>
        private bool ValidatePage_Database()
        {
            if (string.IsNullOrWhiteSpace(_sqlInstance))
            {
                _toast.Show("Please enter a SQL Server instance.", ToastType.Warning, 4000);
                return false;
            }
            return true;
        }

        // ─── Step 5: Install Services ────────────────────────────────────────

        private UIElement BuildPage_InstallServices()
        {
            // Checks first for the Login executable under the runtime folder. If it is missing,
            // the page shows only a warning and returns early, so there is no run button, although
            // Next still advances.
            var panel = new StackPanel();
            panel.Children.Add(MakePageHeader("Install Game Services", "We'll install and configure the Fiesta Online server services. This may take a minute."));

            var loginExe = Path.Combine(_installRoot, "apps", "server", "runtime", "Server", "Login", "Login.exe");
            if (!File.Exists(loginExe))
            {
                var errBanner = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(0x14, 0xF5, 0x9E, 0x0B)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(0x96, 0xF5, 0x9E, 0x0B)),
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 24, 0, 0)
                };
                errBanner.Child = new TextBlock
                {
                    Text = $"Server runtime files not found at:\n{loginExe}\n\nThe MSI may not have installed correctly. Try reinstalling the Setup Tool.",
                    FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B)),
                    TextWrapping = TextWrapping.Wrap, LineHeight = 20
                };
                panel.Children.Add(errBanner);
                return panel;
            }

            var warningBanner = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x12, 0x6C, 0x5C, 0xE7)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x3C, 0x6C, 0x5C, 0xE7)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 16, 0, 0)
            };
            warningBanner.Child = new TextBlock
            {
                Text = "During installation, Zone server executables may display Windows dialog boxes on the taskbar. If you see any dialog boxes appear while this step is running, click OK on them to allow the services to finish registering.",
                FontSize = 12,
                Foreground = (Brush)FindResource("TextSecondaryBrush"),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 20
            };
            panel.Children.Add(warningBanner);

            var zoneNote = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x14, 0xF5, 0x9E, 0x0B)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x8C, 0xF5, 0x9E, 0x0B)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 10, 0, 0)
            };
            zoneNote.Child = new TextBlock
            {
                Text = "Zone servers require a one-time reboot to start. They will be registered now and will auto-start after you reboot your machine. All other services (Account, Login, WorldManager, etc.) start immediately. Complete the remaining setup steps, then reboot — zones will come up automatically.",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B)),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 20
            };
            panel.Children.Add(zoneNote);

            // Disabled when the last service check found every expected service, so a rebuilt page
            // does not offer to run the bootstrap again.
            var runBtn = new Button
            {
                Content = "Install Services",
                Style = (Style)FindResource("ButtonPrimary"),
                Padding = new Thickness(24, 11, 24, 11),
                Margin = new Thickness(0, 20, 0, 20),
                HorizontalAlignment = HorizontalAlignment.Left,
                IsEnabled = !_servicesInstalled
            };
            _servicesProgressPanel = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };

            var statusPanel = new StackPanel { Margin = new Thickness(0, 16, 0, 0), Visibility = Visibility.Collapsed };
            // The status list and the Re-check button start hidden and appear only after the first
            // check.
            var recheckBtn = new Button { Content = "Re-check Services", Style = (Style)FindResource("ButtonGhost"), Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Collapsed };

            // Local function that rebuilds the status list from the services registered on this
            // machine. Each of the 11 expected names is matched case-insensitively, and a missing
            // name gets a red cross plus the hint text. The result sets _servicesInstalled, so a
            // complete match disables the run button on later visits.
            void PopulateServiceStatus()
            {
                statusPanel.Children.Clear();
                statusPanel.Children.Add(new TextBlock
                {
                    Text = "SERVICE STATUS", FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = (Brush)FindResource("TextMutedBrush"),
                    Margin = new Thickness(0, 0, 0, 8)
                });
                var expectedServices = new[]
                {
                    ("_Account",       "Account"),
                    ("_AccountLog",    "Account Log"),
                    ("_Login",         "Login"),
                    ("_Character",     "Character"),
                    ("_GameLog",       "Game Log"),
                    ("_WorldManager",  "World Manager"),
                    ("_Zone0",  "Zone 00"), ("_Zone1",  "Zone 01"), ("_Zone2",  "Zone 02"),
                    ("_Zone3",  "Zone 03"), ("_Zone4",  "Zone 04")
                };
                // One snapshot of all services is taken per check, and each expected name is
                // searched for in it.
                var registered = System.ServiceProcess.ServiceController.GetServices();
                bool allPresent = true;
                foreach (var (name, label) in expectedServices)
                {
                    bool found = registered.Any(s => string.Equals(s.ServiceName, name, StringComparison.OrdinalIgnoreCase));
                    if (!found) allPresent = false;
                    var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 0) };
                    row.Children.Add(new TextBlock
                    {
                        Text       = found ? "✓" : "✕",
                        Foreground = found ? (Brush)FindResource("SuccessBrush") : (Brush)FindResource("ErrorBrush"),
                        Margin     = new Thickness(0, 0, 8, 0),
                        FontSize   = 12,
                        VerticalAlignment = VerticalAlignment.Center
                    });
                    row.Children.Add(new TextBlock
                    {
                        Text       = $"{label} ({name})",
                        FontFamily = new FontFamily("Consolas"),
                        FontSize   = 11,
                        Foreground = found ? (Brush)FindResource("TextSecondaryBrush") : (Brush)FindResource("ErrorBrush"),
                        VerticalAlignment = VerticalAlignment.Center
                    });
                    statusPanel.Children.Add(row);
                }
                if (!allPresent)
                {
                    statusPanel.Children.Add(new TextBlock
                    {
                        Text = "Some services were not found. If Zone dialog boxes appeared, click OK on them and then click Re-check.",
                        FontSize = 11,
                        Foreground = new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B)),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 8, 0, 0),
                        LineHeight = 18
                    });
                }
                _servicesInstalled = allPresent;
                statusPanel.Visibility = Visibility.Visible;
                recheckBtn.Visibility  = Visibility.Visible;
            }

            // Re-check repeats the lookup without running the script again, for services that
            // finish registering after the script has returned.
            recheckBtn.Click += (_, _) => PopulateServiceStatus();

            // Disables the button, clears earlier progress and hides the old status before running
            // the bootstrap script. Both outcomes refresh the service status, so even a failed run
            // shows which services were registered. Only failure re-enables the button, as Retry.
            runBtn.Click += async (_, _) =>
            {
                runBtn.IsEnabled = false;
                runBtn.Content   = "Installing...";
                _servicesProgressPanel!.Children.Clear();
                statusPanel.Visibility = Visibility.Collapsed;
                recheckBtn.Visibility  = Visibility.Collapsed;
                // The six labels only pace the timed checklist in RunScriptWithProgress. They are
                // not matched against the script's output.
                await RunScriptWithProgress("bootstrap_admin.ps1",
                    new[] {
                        "Checking administrator privileges",
                        "Restoring databases",
                        "Installing core services (Account, Login, Character)",
                        "Installing WorldManager service",
                        "Installing zone services (Z00–Z06)",
                        "Patching server configuration and IP addresses"
                    },
                    _servicesProgressPanel!,
                    success: () => {
                        runBtn.Content = "✓ Bootstrap Complete";
                        _toast.Show("Bootstrap complete — verifying services...", ToastType.Success, 4000);
                        PopulateServiceStatus();
                    },
                    failure: () => {
                        runBtn.IsEnabled = true;
                        runBtn.Content   = "Retry";
                        _toast.Show("Service installation failed. Check the log below.", ToastType.Error, 4000);
                        PopulateServiceStatus();
                    });
            };

            panel.Children.Add(runBtn);
            panel.Children.Add(_servicesProgressPanel);
            panel.Children.Add(statusPanel);
            panel.Children.Add(recheckBtn);
            return panel;
        }

        // ─── Step 6: Website ─────────────────────────────────────────────────

        private UIElement BuildPage_Website()
        {
            // Builds the account portal page: a Node.js banner when the Node probe fails, a run
            // button that chains a setup script and a start script into one progress panel, and a
            // note about the optional client archive.
            var panel = new StackPanel();
            panel.Children.Add(MakePageHeader("Account Portal Setup", "We'll configure the Bradaza account portal — the website your players use to register and manage their accounts."));

            if (!IsNodeInstalled())
            {
                panel.Children.Add(MakePrereqBanner(
                    "Node.js is not installed on this machine. It is required to run the website. Click below to install it automatically.",
                    "Install Node.js",
                    InstallNodeAsync));
            }

            var runBtn = new Button
            {
                Content = "Set Up Website",
                Style = (Style)FindResource("ButtonPrimary"),
                Padding = new Thickness(24, 11, 24, 11),
                Margin = new Thickness(0, 24, 0, 20),
                HorizontalAlignment = HorizontalAlignment.Left,
                IsEnabled = !_websiteInstalled
            };
            _websiteProgressPanel = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };

            // RunScriptWithProgress reports through callbacks rather than a return value, so the
            // success lambda sets setupOk, and it is read after the await to decide whether to
            // start the site.
            runBtn.Click += async (_, _) =>
            {
                runBtn.IsEnabled = false;
                runBtn.Content   = "Setting up...";
                // Clearing the panel removes both checklists and output boxes from any earlier
                // attempt, so a retry shows only the new run.
                _websiteProgressPanel.Children.Clear();

                bool setupOk = false;
                await RunScriptWithProgress("setup_website.ps1",
                    new[] {
                        "Checking Node.js installation",
                        "Configuring environment",
                        "Writing website configuration",
                        "Setting up Next.js standalone"
                    },
                    _websiteProgressPanel,
                    success: () => { setupOk = true; },
                    failure: () => { runBtn.IsEnabled = true; runBtn.Content = "Retry"; _toast.Show("Website setup failed. Check the output below.", ToastType.Error, 4000); });

                // The start script runs only after a successful setup, and its checklist and
                // output are added below the setup run in the same panel. A failed start still
                // marks the website as installed, because configuration had finished; the button
                // then reads Configured.
                if (setupOk)
                {
                    await RunScriptWithProgress("start_website.ps1",
                        new[] { "Starting website" },
                        _websiteProgressPanel,
                        success: () => { _websiteInstalled = true; runBtn.Content = "✓ Complete"; _toast.Show("Website is running.", ToastType.Success, 4000); },
                        failure: () => { _websiteInstalled = true; runBtn.Content = "✓ Configured"; _toast.Show("Website configured but failed to start. Use Control Center to start it.", ToastType.Warning, 4000); });
                }
            };

            panel.Children.Add(runBtn);
            panel.Children.Add(_websiteProgressPanel);

            // Optional client instructions
            var clientNote = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x12, 0x6C, 0x5C, 0xE7)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x3C, 0x6C, 0x5C, 0xE7)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 28, 0, 0)
            };
            var clientStack = new StackPanel();
            clientStack.Children.Add(new TextBlock
            {
                Text = "OPTIONAL — ENABLE GAME CLIENT DOWNLOAD",
                FontSize = 10, FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("TextMutedBrush"),
                Margin = new Thickness(0, 0, 0, 8)
            });
            clientStack.Children.Add(new TextBlock
            {
                Text = "Players can download the game client directly from the website Downloads page. To enable this, place your client zip file at:",
                FontSize = 12, Foreground = (Brush)FindResource("TextSecondaryBrush"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
            });
            // The displayed path is built from _installRoot, so it follows the install folder read
            // at load.
            clientStack.Children.Add(new TextBlock
            {
                Text = Path.Combine(_installRoot, "apps", "website", "Bradaza_Client_Full.zip"),
                FontFamily = new FontFamily("Consolas"), FontSize = 12,
                Foreground = (Brush)FindResource("AccentPurpleBrush"), TextWrapping = TextWrapping.Wrap
            });
            clientStack.Children.Add(new TextBlock
            {
                Text = "The website detects the file automatically — no configuration needed.",
                FontSize = 11, Foreground = (Brush)FindResource("TextMutedBrush"),
                Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap
            });
            clientNote.Child = clientStack;
            panel.Children.Add(clientNote);

            return panel;
        }

        // ─── Step 7: Firewall ────────────────────────────────────────────────

        private UIElement BuildPage_Firewall()
        {
            // Purely informational. Solo mode explains that no firewall changes are made; any
            // other mode shows the router steps and the port table. Nothing on this page runs or
            // saves anything.
            var panel = new StackPanel();

            if (_setupMode == "solo")
            {
                panel.Children.Add(MakePageHeader("Firewall", "You selected Solo mode — no firewall changes are needed. Your server is only accessible from this machine."));
                var info = MakeInfoBox("Firewall rules will NOT be added in solo mode. Click Next to continue.");
                info.Margin = new Thickness(0, 24, 0, 0);
                panel.Children.Add(info);
            }
            else
            {
                panel.Children.Add(MakePageHeader("Port Forwarding", "Windows Firewall rules were already opened automatically during Install Services. Configure your router so players can connect from the internet."));

                var windowsFwInfo = MakeInfoBox(
                    "Windows Firewall inbound rules for all game ports were created automatically when you ran Install Services.\n\n" +
                    "For players outside your local network (internet), you also need to forward these ports on your router to this PC's local IP. Players on the same network as this PC also need NAT loopback (hairpin NAT) enabled on the router to reach the public IP from inside.");
                windowsFwInfo.Margin = new Thickness(0, 20, 0, 24);
                panel.Children.Add(windowsFwInfo);

                var portFwCard = MakePortForwardingCard();
                portFwCard.Margin = new Thickness(0, 0, 0, 28);
                panel.Children.Add(portFwCard);

                panel.Children.Add(new TextBlock { Text = "PORTS", FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TextMutedBrush"), Margin = new Thickness(0, 0, 0, 10) });
                panel.Children.Add(MakeFirewallPortsTable());
            }

            return panel;
        }

        // ─── Step 8: Summary ─────────────────────────────────────────────────

        private UIElement BuildPage_Summary()
        {
            // Building this page repeats the step 3 writes and marks setup complete. That happens
            // whenever step 8 is shown, including through Jump to Summary, and before Finish is
            // pressed. On the next launch, OnLoaded then opens the reconfigure landing.
            RegistryHelper.SetSetupMode(_setupMode);
            RegistryHelper.SetWebsiteBindHost(_setupMode == "public" ? "0.0.0.0" : "127.0.0.1");
            RegistryHelper.SetServerIp(_setupMode == "public" && !string.IsNullOrWhiteSpace(_serverIp) ? _serverIp : "127.0.0.1");
            RegistryHelper.SetSetupComplete(true);

            var panel = new StackPanel();
            panel.Children.Add(MakePageHeader("You're All Set!", "Your Bradaza server is configured and ready to go."));

            // All addresses come from RegistryHelper. The LAN values may be null, and each one
            // falls back to angle-bracket text with the port filled in, plus a hint about the
            // network adapter.
            var localUrl = RegistryHelper.GetLocalWebsiteUrl();
            var lanIp    = RegistryHelper.GetLanIp();
            var lanUrl   = RegistryHelper.GetLanWebsiteUrl();
            var port     = RegistryHelper.GetWebsitePort();
            bool isPublic = _setupMode == "public";

            // ── Website ──────────────────────────────────────────────────────
            var webSection = new StackPanel { Margin = new Thickness(0, 28, 0, 0) };
            webSection.Children.Add(MakeSectionLabel("WEBSITE"));

            // Public mode lists the local, LAN and internet website addresses; solo mode lists
            // only the local one.
            if (isPublic)
            {
                webSection.Children.Add(MakeUrlCard("On this computer", localUrl, "Open from this machine"));
                var lanDisplay = lanUrl ?? $"http://<your-lan-ip>:{port}";
                var lanHint    = lanUrl != null ? "Share with players on the same local network" : "LAN IP not detected — check your network adapter";
                webSection.Children.Add(MakeUrlCard("On your network", lanDisplay, lanHint));
                webSection.Children.Add(MakeInfoCard("From the internet", $"http://<your-public-ip>:{port}", "Find your public IP at whatismyip.com — requires port forwarding on your router"));
            }
            else
            {
                webSection.Children.Add(MakeUrlCard("On this computer", localUrl, "Open from this machine only (solo mode)"));
            }

            // ── Game server IP ────────────────────────────────────────────────
            webSection.Children.Add(MakeSectionLabel("GAME SERVER IP"));

            webSection.Children.Add(MakeUrlCard("On this computer", "127.0.0.1", "Enter this in the launcher when playing on this machine"));

            if (isPublic)
            {
                var gameLanDisplay = lanIp ?? "<your-lan-ip>";
                var gameLanHint    = lanIp != null ? "Share with players on the same local network" : "LAN IP not detected — check your network adapter";
                webSection.Children.Add(MakeUrlCard("On your network", gameLanDisplay, gameLanHint));

                // The internet address comes from _serverIp, which OnLoaded reads back from the
                // registry in public mode or the Server Type page detects or receives.
                var gamePubDisplay = !string.IsNullOrWhiteSpace(_serverIp) ? _serverIp : "<your-public-ip>";
                webSection.Children.Add(MakeUrlCard("From the internet", gamePubDisplay, "Requires port forwarding — TCP 9010, 9110, 9112, 9116 on your router"));
            }

            panel.Children.Add(webSection);

            // The port-forwarding warning repeats the four game ports and fills in the website
            // port and the LAN address read above.
            if (isPublic)
            {
                var note = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(0x14, 0xF5, 0x9E, 0x0B)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(0x50, 0xF5, 0x9E, 0x0B)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(14, 10, 14, 10),
                    Margin = new Thickness(0, 4, 0, 0)
                };
                note.Child = new TextBlock
                {
                    Text = $"⚠  Router Port Forwarding Required — Forward TCP 9010, 9110, 9112, 9116 (game) and port {port} (website) to this PC's local IP ({lanIp ?? "your LAN IP"}) on your router. Share your public IP (whatismyip.com) with internet players.",
                    FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B)),
                    TextWrapping = TextWrapping.Wrap, LineHeight = 20
                };
                panel.Children.Add(note);
            }

            var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 28, 0, 0) };
            var btnOpen   = new Button { Content = "Open Website", Style = (Style)FindResource("ButtonSecondary"), Padding = new Thickness(20, 10, 20, 10), Margin = new Thickness(0, 0, 12, 0) };
            // UseShellExecute hands the URL to the shell, which opens it with the default handler
            // for web addresses.
            btnOpen.Click += (_, _) => Process.Start(new ProcessStartInfo(localUrl) { UseShellExecute = true });
            var btnCC = new Button { Content = "Open Control Center", Style = (Style)FindResource("ButtonPrimary"), Padding = new Thickness(20, 10, 20, 10) };
            btnCC.Click += (_, _) =>
            {
                // Uses the saved path when there is one, otherwise a default under Program Files.
                // A missing file shows the expected path in a warning toast instead of starting a
                // process.
                var cc = RegistryHelper.GetControlCenterPath();
                if (string.IsNullOrWhiteSpace(cc))
                    cc = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                        "Bradaza", "Control Center", "FenveRio.exe");
                if (File.Exists(cc))
                    Process.Start(new ProcessStartInfo(cc) { UseShellExecute = true });
                else
                    _toast.Show("Control Center not found.\nExpected: " + cc, ToastType.Warning, 4000);
            };
            buttonRow.Children.Add(btnOpen);
            buttonRow.Children.Add(btnCC);
            panel.Children.Add(buttonRow);

            return panel;
        }

        /// <summary>
        /// Builds a card with an uppercase label, the value in a monospace font and a hint, plus a
        /// Copy button that puts the exact value on the clipboard and confirms with a toast.
        /// </summary>
        private Border MakeUrlCard(string label, string url, string hint)
        {
            var card = new Border { Style = (Style)FindResource("CardFlat"), Margin = new Thickness(0, 0, 0, 12) };
            var row  = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var inner = new StackPanel();
            inner.Children.Add(new TextBlock { Text = label.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TextMutedBrush"), Margin = new Thickness(0, 0, 0, 4) });
            inner.Children.Add(new TextBlock { Text = url, FontFamily = new FontFamily("Consolas"), FontSize = 14, Foreground = (Brush)FindResource("AccentPurpleBrush") });
            inner.Children.Add(new TextBlock { Text = hint, FontSize = 11, Foreground = (Brush)FindResource("TextMutedBrush"), Margin = new Thickness(0, 4, 0, 0) });
            Grid.SetColumn(inner, 0);
            var btn = new Button { Content = "Copy", Style = (Style)FindResource("ButtonGhost"), Padding = new Thickness(12, 6, 12, 6), VerticalAlignment = VerticalAlignment.Center };
            btn.Click += (_, _) => { Clipboard.SetText(url); _toast.Show("Copied to clipboard!", ToastType.Success, 4000); };
            Grid.SetColumn(btn, 1);
            row.Children.Add(inner);
            row.Children.Add(btn);
            card.Child = row;
            return card;
        }

        private TextBlock MakeSectionLabel(string text) => new TextBlock
        {
            Text = text, FontSize = 10, FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("TextMutedBrush"),
            Margin = new Thickness(0, 16, 0, 6)
        };

        /// <summary>
        /// Like MakeUrlCard, but without a Copy button, and its value and hint wrap instead of
        /// running on one line.
        /// </summary>
        private Border MakeInfoCard(string label, string value, string hint)
        {
            var card = new Border { Style = (Style)FindResource("CardFlat"), Margin = new Thickness(0, 0, 0, 12) };
            var inner = new StackPanel();
            inner.Children.Add(new TextBlock { Text = label.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TextMutedBrush"), Margin = new Thickness(0, 0, 0, 4) });
            inner.Children.Add(new TextBlock { Text = value, FontFamily = new FontFamily("Consolas"), FontSize = 14, Foreground = (Brush)FindResource("AccentPurpleBrush"), TextWrapping = TextWrapping.Wrap });
            inner.Children.Add(new TextBlock { Text = hint, FontSize = 11, Foreground = (Brush)FindResource("TextMutedBrush"), Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap });
            card.Child = inner;
            return card;
        }

        /// <summary>
        /// Shows the landing for an already completed setup without going through ShowPage. The
        /// content is set directly, with no fade and no ScrollViewer, and _pageScrollViewer is left
        /// as it was. Step 1 is highlighted in the sidebar, and both nav buttons are hidden after
        /// UpdateNavBar so only the landing's own buttons can move on.
        /// </summary>
        private void ShowReconfigureLanding()
        {
            _currentStep = 1;
            UpdateSidebar();
            UpdateNavBar();

            var panel = new StackPanel();
            panel.Children.Add(MakePageHeader("Already Configured", "Your Bradaza server was previously set up. What would you like to do?"));

            var btnPanel = new StackPanel { Margin = new Thickness(0, 28, 0, 0) };

            var btnReSetup = new Button { Content = "Re-run Full Setup Wizard", Style = (Style)FindResource("ButtonPrimary"), Padding = new Thickness(24, 11, 24, 11), Margin = new Thickness(0, 0, 0, 12), HorizontalAlignment = HorizontalAlignment.Left };
            // NavigateTo calls UpdateNavBar, which makes Next visible again, so either button
            // returns the window to normal wizard navigation.
            btnReSetup.Click += (_, _) => NavigateTo(1, true);

            var btnSkip = new Button { Content = "Jump to Summary →", Style = (Style)FindResource("ButtonSecondary"), Padding = new Thickness(24, 11, 24, 11), HorizontalAlignment = HorizontalAlignment.Left };
            btnSkip.Click += (_, _) => NavigateTo(TotalSteps, true);

            // Reads the install root, mode and website port through RegistryHelper directly rather
            // than from the fields.
            btnPanel.Children.Add(MakeInfoBox($"Install Root: {RegistryHelper.GetInstallRoot()}\nMode: {RegistryHelper.GetSetupMode()}\nWebsite Port: {RegistryHelper.GetWebsitePort()}"));
            btnPanel.Children.Add(new Border { Height = 20 });
            btnPanel.Children.Add(btnReSetup);
            btnPanel.Children.Add(btnSkip);
            panel.Children.Add(btnPanel);

            PageContent.Content = panel;
            BtnBack.Visibility = Visibility.Collapsed;
            BtnNext.Visibility = Visibility.Collapsed;
        }

        // ─── Firewall page helpers ────────────────────────────────────────────

        private Border MakeFirewallPortsTable()
        {
            // Builds a four-column table with fixed 64-, 100- and 160-unit columns and a star
            // column for the description. Row 0 holds the headers, and data row r goes into grid
            // row r+1.
            var container = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x14, 0x6C, 0x5C, 0xE7)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x1e, 0x2a, 0x45)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 0, 20)
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var rows = new[]
            {
                ("TCP", "9010",            "Login Server",  "Players connect here first to authenticate"),
                ("TCP", "9110",            "World Server",  "Main game world connection"),
                ("TCP", "9112",            "Zone Server",   "Zone maps and instances"),
                ("TCP", "9116",            "GM Tools",      "Control Center announcements (GM Shout)"),
                ("TCP", "3000",            "Website",       "Account registration and player portal"),
            };
            var headers = new[] { "PROTO", "PORT", "SERVICE", "DESCRIPTION" };
            grid.RowDefinitions.Add(new RowDefinition());

            for (int h = 0; h < headers.Length; h++)
            {
                var hTb = new TextBlock { Text = headers[h], FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TextMutedBrush"), Margin = new Thickness(12, 10, 8, 8) };
                Grid.SetRow(hTb, 0); Grid.SetColumn(hTb, h);
                grid.Children.Add(hTb);
            }

            for (int r = 0; r < rows.Length; r++)
            {
                var (proto, port, service, desc) = rows[r];
                grid.RowDefinitions.Add(new RowDefinition());
                var cells = new[] { proto, port, service, desc };
                for (int c = 0; c < cells.Length; c++)
                {
                    // The first two columns, protocol and port, use a monospace font, and only the
                    // port column takes the teal accent.
                    var tb = new TextBlock
                    {
                        Text = cells[c],
                        FontFamily = c < 2 ? new FontFamily("Consolas") : new FontFamily("Segoe UI Variable, Segoe UI"),
                        FontSize = 12,
                        Foreground = c == 1 ? (Brush)FindResource("AccentTealBrush") : (Brush)FindResource("TextPrimaryBrush"),
                        Margin = new Thickness(12, 8, 8, 8),
                        TextWrapping = TextWrapping.Wrap
                    };
                    Grid.SetRow(tb, r + 1); Grid.SetColumn(tb, c);
                    grid.Children.Add(tb);
                }
                // Every data row except the last gets a bottom-border Border spanning all four
                // columns in the same grid row, which draws a divider under that row.
                if (r < rows.Length - 1)
                {
                    var sep = new Border { BorderBrush = new SolidColorBrush(Color.FromArgb(0x28, 0x1e, 0x2a, 0x45)), BorderThickness = new Thickness(0, 0, 0, 1) };
                    Grid.SetRow(sep, r + 1); Grid.SetColumnSpan(sep, 4);
                    grid.Children.Add(sep);
                }
            }

            container.Child = grid;
            return container;
        }

        /// <summary>
        /// Builds the router instructions card: five numbered steps, each a circular badge (26
        /// units wide with radius 13) next to a title and a wrapped detail, followed by the
        /// detected LAN address.
        /// </summary>
        private Border MakePortForwardingCard()
        {
            var cardBg     = new SolidColorBrush(Color.FromArgb(0x0F, 0x00, 0xC9, 0xB1));
            var cardBorder = new SolidColorBrush(Color.FromArgb(0x50, 0x00, 0xC9, 0xB1));
            var tealBrush  = new SolidColorBrush(Color.FromRgb(0x00, 0xC9, 0xB1));

            var card = new Border
            {
                Background      = cardBg,
                BorderBrush     = cardBorder,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(10),
                Padding         = new Thickness(20, 16, 20, 20)
            };

            var panel = new StackPanel();

            panel.Children.Add(new TextBlock
            {
                Text = "Router Port Forwarding — Internet Access",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = tealBrush,
                Margin = new Thickness(0, 0, 0, 16)
            });

            var steps = new[]
            {
                ("1", "Find your PC's local IP",
                 "Open Command Prompt (Win+R → cmd) and run: ipconfig\nLook for 'IPv4 Address' under your active adapter — e.g. 192.168.1.50"),
                ("2", "Log in to your router",
                 "Open a browser and go to your gateway IP — usually 192.168.1.1 or 192.168.0.1\nCredentials are often printed on a sticker on the router (default: admin / admin)"),
                ("3", "Find Port Forwarding settings",
                 "Look for: Port Forwarding / Virtual Servers / NAT / Applications & Gaming\nThe name varies by manufacturer — check your router's manual if unsure"),
                ("4", "Add a TCP rule for each port",
                 "Create one rule per port: Protocol = TCP, External Port = [port], Internal Port = [port], Internal IP = your PC's local IP\nRepeat for: 9010, 9110, 9112, 9116, 3000"),
                ("5", "Give players your public IP",
                 "Visit whatismyip.com to get your public IP address\nPlayers enter this in the Bradaza launcher's 'Server IP' field")
            };

            foreach (var (num, title, detail) in steps)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };

                // Number badge
                var badge = new Border
                {
                    Width = 26, Height = 26,
                    Background      = new SolidColorBrush(Color.FromArgb(0x37, 0x00, 0xC9, 0xB1)),
                    CornerRadius    = new CornerRadius(13),
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 2, 0, 0)
                };
                badge.Child = new TextBlock
                {
                    Text       = num,
                    FontSize   = 11,
                    FontWeight = FontWeights.Bold,
                    Foreground = tealBrush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment   = VerticalAlignment.Center
                };
                row.Children.Add(badge);

                // Text block
                var textBlock = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
                textBlock.Children.Add(new TextBlock
                {
                    Text       = title,
                    FontSize   = 13,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(0xF0, 0xF4, 0xFF))
                });
                textBlock.Children.Add(new TextBlock
                {
                    Text         = detail,
                    FontSize     = 11,
                    Foreground   = new SolidColorBrush(Color.FromRgb(0xA0, 0xB4, 0xD8)),
                    TextWrapping = TextWrapping.Wrap,
                    Margin       = new Thickness(0, 4, 0, 0),
                    LineHeight   = 18
                });
                row.Children.Add(textBlock);

                panel.Children.Add(row);
            }

            // LAN IP hint
            var lanIp = RegistryHelper.GetLanIp() ?? "Not detected";
            // The LAN address is read through RegistryHelper each time the card is built, and "Not
            // detected" is shown when it is null.
            var ipCard = new Border
            {
                Background      = new SolidColorBrush(Color.FromArgb(0x19, 0x4F, 0x6E, 0xF7)),
                BorderBrush     = new SolidColorBrush(Color.FromArgb(0x3C, 0x4F, 0x6E, 0xF7)),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(6),
                Padding         = new Thickness(12, 8, 12, 8),
                Margin          = new Thickness(0, 2, 0, 0)
            };
            ipCard.Child = new TextBlock
            {
                Text       = $"Your PC's detected local IP: {lanIp}  —  Use this as the forwarding target in your router",
                FontFamily = new FontFamily("Consolas"),
                FontSize   = 12,
                Foreground = (Brush)FindResource("AccentPurpleBrush"),
                TextWrapping = TextWrapping.Wrap
            };
            panel.Children.Add(ipCard);

            card.Child = panel;
            return card;
        }

        /// <summary>
        /// Static because it reads no resources. Its colours are set directly, so it does not
        /// follow the resource brushes used by the other builders.
        /// </summary>
        private static StackPanel MakePageHeader(string title, string subtitle)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 0) };
            panel.Children.Add(new TextBlock
            {
                Text = title,
                FontFamily = new FontFamily("Segoe UI Variable, Segoe UI"),
                FontSize = 28, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0xF0, 0xF4, 0xFF))
            });
            panel.Children.Add(new TextBlock
            {
                Text = subtitle,
                FontFamily = new FontFamily("Segoe UI Variable, Segoe UI"),
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(0xB0, 0xC0, 0xE0)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
                LineHeight = 22
            });
            return panel;
        }

        /// <summary>
        /// Builds the informational box used on several pages, with an InfoBrush border and wrapped
        /// text. Callers set its Margin after it is returned.
        /// </summary>
        private Border MakeInfoBox(string text)
        {
            var box = new Border
            {
                Background  = new SolidColorBrush(Color.FromArgb(0x19, 0x4F, 0x6E, 0xF7)),
                BorderBrush = (Brush)FindResource("InfoBrush"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16, 12, 16, 12)
            };
            box.Child = new TextBlock
            {
                Text = text,
                FontFamily = new FontFamily("Segoe UI Variable, Segoe UI"),
                FontSize = 12, Foreground = (Brush)FindResource("TextSecondaryBrush"),
                TextWrapping = TextWrapping.Wrap, LineHeight = 20
            };
            return box;
        }

        // ─── SCRIPT RUNNER ───────────────────────────────────────────────────

        private async Task RunScriptWithProgress(
            string scriptName,
            string[] steps,
            StackPanel panel,
            Action success,
            Action failure,
            string extraArgs = "")
        {
            // Build step checklist rows
            var stepRows = new List<(TextBlock icon, TextBlock label)>();
            // Runs one PowerShell script while showing a checklist whose progress is timed rather
            // than read from the script. A spinner marks the current row, and a 900 ms timer ticks
            // rows off in turn. When the script ends, its exit code decides success, its output
            // and errors are shown, and the rows the timer had not reached are resolved. The
            // success or failure callback runs last.
            foreach (var step in steps)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
                var icon = new TextBlock { Text = "○", Foreground = (Brush)FindResource("TextMutedBrush"), Margin = new Thickness(0, 0, 10, 0), FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
                var lbl  = new TextBlock { Text = step, FontFamily = new FontFamily("Segoe UI Variable, Segoe UI"), FontSize = 13, Foreground = (Brush)FindResource("TextMutedBrush"), VerticalAlignment = VerticalAlignment.Center };
                row.Children.Add(icon);
                row.Children.Add(lbl);
                panel.Children.Add(row);
                stepRows.Add((icon, lbl));
            }

            // Queued at Background priority, so it runs after the new rows have been laid out and
            // scrolls the page to show them. It is not awaited.
            Dispatcher.InvokeAsync(() => _pageScrollViewer?.ScrollToBottom(), DispatcherPriority.Background);

            // The output box is capped at 120 units tall and stays hidden until the script ends or
            // cannot be found.
            var outputScroll = new ScrollViewer { MaxHeight = 120, Margin = new Thickness(0, 16, 0, 0), Style = (Style)FindResource("MinimalScrollViewer"), Visibility = Visibility.Collapsed };
            var outputBox = new TextBox { Background = new SolidColorBrush(Color.FromRgb(0x07, 0x0b, 0x15)), Foreground = (Brush)FindResource("TextMutedBrush"), FontFamily = new FontFamily("Consolas"), FontSize = 11, IsReadOnly = true, BorderThickness = new Thickness(0), TextWrapping = TextWrapping.Wrap, Padding = new Thickness(12) };
            outputScroll.Content = outputBox;
            panel.Children.Add(outputScroll);

            // If no candidate path exists, every row gets a cross, the output names the first
            // folder searched, and failure runs without starting PowerShell.
            string? scriptPath = FindScript(scriptName);
            if (scriptPath == null)
            {
                foreach (var (icon, _) in stepRows) { icon.Text = "✕"; icon.Foreground = (Brush)FindResource("ErrorBrush"); }
                outputBox.Text = $"Script not found: {scriptName}\r\nLooked in: {_installRoot}\\apps\\setup-tool\\scripts\\";
                outputScroll.Visibility = Visibility.Visible;
                failure();
                return;
            }

            var sb = new System.Text.StringBuilder();
            bool runSucceeded = false;
            try
            {
                // spinFrame keeps counting, and the modulo picks one of the four glyphs. timerStep
                // is the row the timed checklist has reached, and the finishing loop below starts
                // from it.
                const string spinChars = "◐◓◑◒";
                int spinFrame = 0;
                int timerStep = 0;

                if (stepRows.Count > 0)
                {
                    stepRows[0].icon.Text       = spinChars[0].ToString();
                    stepRows[0].icon.Foreground  = (Brush)FindResource("AccentPurpleBrush");
                    stepRows[0].label.Foreground = (Brush)FindResource("TextPrimaryBrush");
                }

                // Redraws only the current row's glyph every 120 ms. Once timerStep passes the
                // last row, it no longer changes anything.
                var spinTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
                spinTimer.Tick += (_, _) =>
                {
                    if (timerStep < stepRows.Count)
                        stepRows[timerStep].icon.Text = spinChars[spinFrame++ % spinChars.Length].ToString();
                };
                spinTimer.Start();

                // Every 900 ms the current row is marked done and the next row becomes current;
                // after the last row the timer stops itself. This pacing does not depend on the
                // script, so rows can show as done before the script reaches that work.
                var stepTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
                stepTimer.Tick += (_, _) =>
                {
                    if (timerStep < stepRows.Count)
                    {
                        stepRows[timerStep].icon.Text       = "✓";
                        stepRows[timerStep].icon.Foreground  = (Brush)FindResource("SuccessBrush");
                        stepRows[timerStep].label.Foreground = (Brush)FindResource("TextSecondaryBrush");
                        timerStep++;
                    }
                    if (timerStep < stepRows.Count)
                    {
                        stepRows[timerStep].icon.Text       = spinChars[0].ToString();
                        stepRows[timerStep].icon.Foreground  = (Brush)FindResource("AccentPurpleBrush");
                        stepRows[timerStep].label.Foreground = (Brush)FindResource("TextPrimaryBrush");
                    }
                    else
                    {
                        stepTimer.Stop();
                    }
                    _pageScrollViewer?.ScrollToBottom();
                };
                stepTimer.Start();

                // The process runs on a worker thread while both DispatcherTimers keep ticking on
                // the UI thread. The builder sb is filled there and read only after the await.
                runSucceeded = await Task.Run(() =>
                {
                    try
                    {
                        // ExecutionPolicy Bypass lets the script run whatever the local policy is,
                        // and NonInteractive makes prompts fail instead of waiting for input. The
                        // path is quoted to allow spaces, and extraArgs is appended as given.
                        var arg = $"-ExecutionPolicy Bypass -NonInteractive -File \"{scriptPath}\"";
                        if (!string.IsNullOrWhiteSpace(extraArgs)) arg += " " + extraArgs;
                        // The working directory is the script's own folder, so relative paths
                        // inside the script resolve from there, with the install root used if the
                        // folder cannot be taken from the path.
                        var psi = new ProcessStartInfo
                        {
                            FileName               = "powershell.exe",
                            Arguments              = arg,
                            WorkingDirectory       = Path.GetDirectoryName(scriptPath) ?? _installRoot,
                            RedirectStandardOutput = true,
                            RedirectStandardError  = true,
                            UseShellExecute        = false,
                            CreateNoWindow         = true
                        };
                        using var proc = Process.Start(psi)!;
                        // Both output streams are read to the end before waiting on the process,
                        // stderr on its own task so that neither pipe can fill and block the
                        // script. WaitForExit is reached only once the script has closed them. Its
                        // 600,000 ms limit (ten minutes) then covers only the time between stream
                        // close and process exit.
                        var stderrRead = proc.StandardError.ReadToEndAsync();
                        var stdout = proc.StandardOutput.ReadToEnd();
                        var stderr = stderrRead.Result;
                        proc.WaitForExit(600_000);
                        sb.Append(stdout);
                        if (!string.IsNullOrWhiteSpace(stderr)) sb.Append("\n" + stderr);
                        // Success means exit code 0. Any other code, including the errors
                        // PowerShell reports for a script that throws, counts as failure.
                        return proc.ExitCode == 0;
                    }
                    catch (Exception ex)
                    {
                        // Failures to start or read the process are caught here, so the awaited
                        // task returns false instead of throwing into the UI code.
                        sb.Append(ex.Message);
                        return false;
                    }
                });

                // Both timers stop before the rows are resolved, so neither can overwrite the
                // final icons.
                stepTimer.Stop();
                spinTimer.Stop();
                outputBox.Text = sb.ToString();
                outputScroll.Visibility = Visibility.Visible;
                outputScroll.ScrollToBottom();
                _pageScrollViewer?.ScrollToBottom();

                // Example with 6 rows and a script that exits after 3 s: the timer finished rows
                // 0–2 at 0.9, 1.8 and 2.7 s, so timerStep is 3. On exit code 0, rows 3–5 turn to
                // checks 80 ms apart. On failure, row 3 gets a red cross and rows 4–5 return to
                // circles.
                for (int i = timerStep; i < stepRows.Count; i++)
                {
                    await Task.Delay(80);
                    if (runSucceeded)
                    {
                        stepRows[i].icon.Text       = "✓";
                        stepRows[i].icon.Foreground  = (Brush)FindResource("SuccessBrush");
                        stepRows[i].label.Foreground = (Brush)FindResource("TextSecondaryBrush");
                    }
                    else if (i == timerStep)
                    {
                        stepRows[i].icon.Text       = "✕";
                        stepRows[i].icon.Foreground  = (Brush)FindResource("ErrorBrush");
                        stepRows[i].label.Foreground = (Brush)FindResource("ErrorBrush");
                    }
                    else
                    {
                        stepRows[i].icon.Text       = "○";
                        stepRows[i].icon.Foreground  = (Brush)FindResource("TextMutedBrush");
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception outside the worker shows its message in the output box.
                // runSucceeded keeps its last value, which is false if the worker had not yet
                // returned.
                outputBox.Text = ex.Message;
                outputScroll.Visibility = Visibility.Visible;
                _pageScrollViewer?.ScrollToBottom();
            }

            // Runs on the UI thread after the output and the rows are final, so callers can update
            // their own controls and rerun status checks from the callback.
            if (runSucceeded) success();
            else failure();
        }

        /// <summary>
        /// Returns the first existing path among the setup-tool scripts folder, the control-tool
        /// scripts folder, the install root itself and the wizard's own folder, or null when none
        /// exists.
        /// </summary>
        private string? FindScript(string scriptName)
        {
            var candidates = new[]
            {
                Path.Combine(_installRoot, "apps", "setup-tool", "scripts", scriptName),
                Path.Combine(_installRoot, "apps", "control-tool", "scripts", scriptName),
                Path.Combine(_installRoot, scriptName),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, scriptName),
            };
            return candidates.FirstOrDefault(File.Exists);
        }

        // ─── TITLE BAR ───────────────────────────────────────────────────────

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button to be held down, so presses with other buttons are
            // ignored.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        /// <summary>
        /// Buttons of the window's own title bar. Close ends the wizard without validating or
        /// committing the current page.
        /// </summary>
        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
            => WindowState = WindowState.Minimized;

        private void BtnClose_Click(object sender, RoutedEventArgs e)
            => Close();
    }
}
