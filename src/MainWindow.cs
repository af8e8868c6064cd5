/*
 * Builds and runs the one window of a tool that passes a chosen game to an external engine to
 * start or end a "session", then follows the outcome. The constructor lays out every control in
 * code and restores the saved game, options and recent-game list from per-user files. Each edit of
 * the game box runs ShowSelected, StyleChips and UpdateUi. StartSession and EndSession both go
 * through StartEngine, and the shared timer then polls Tick until AfterStart or AfterEnd can
 * report from the engine log. Whether a session is active is read from the existence of state.json
 * each time, and a tracked game process can end the session on its own when it exits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Markup;
using Path = System.Windows.Shapes.Path;

namespace GamingSession
{
    /// <summary>
    /// Every control is built in code. When hc is set, the custom templates, colour painting and
    /// decorative bars are skipped, so the system high-contrast brushes apply instead.
    /// </summary>
    internal sealed class MainWindow : Window
    {
        /// <summary>
        /// MakeTemplate also swaps this colour into the XAML templates wherever they hold the
        /// ACCENT token.
        /// </summary>
        private const string Accent = "#C8FF2E";
        private const string Ink = "#0A0C0F";
        /// <summary>
        /// Caps the recent-game list both when it is loaded from disk and when Remember inserts a
        /// new entry.
        /// </summary>
        private const int MaxHistory = 12;
        /// <summary>
        /// The number of game chips shown on the main recent row; any further chips go into
        /// morePanel behind the "More" chip.
        /// </summary>
        private const int VisibleRecent = 5;

        // Interactive controls: a square-cornered native button is out of place on the rounded interface.
        private const string ButtonXaml = @"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'><Grid><Border x:Name='ring' Margin='-4' CornerRadius='14' BorderBrush='#E8ECF0' BorderThickness='2' Visibility='Collapsed'/><Border x:Name='bd' CornerRadius='10' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}'/><Border x:Name='ov' CornerRadius='10' Background='White' Opacity='0'/><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center' Margin='{TemplateBinding Padding}'/></Grid><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='ov' Property='Opacity' Value='0.12'/></Trigger><Trigger Property='IsPressed' Value='True'><Setter TargetName='ov' Property='Background' Value='Black'/><Setter TargetName='ov' Property='Opacity' Value='0.14'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='ring' Property='Visibility' Value='Visible'/></Trigger></ControlTemplate.Triggers></ControlTemplate>";

        /// <summary>
        /// ACCENT is a token that MakeTemplate replaces before parsing. The ScrollViewer must keep
        /// the name PART_ContentHost, because that is where a TextBox template hosts its editable
        /// text.
        /// </summary>
        private const string TextBoxXaml = @"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='TextBox'><Border x:Name='bd' CornerRadius='10' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1'><ScrollViewer x:Name='PART_ContentHost' Margin='12,0' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='bd' Property='BorderBrush' Value='ACCENT'/></Trigger></ControlTemplate.Triggers></ControlTemplate>";

        /// <summary>
        /// The tick path stays collapsed until IsChecked, and then the box fills with the accent
        /// colour. The ring shows on keyboard focus because MakeCheck clears the default
        /// FocusVisualStyle.
        /// </summary>
        private const string CheckXaml = @"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='CheckBox'><StackPanel Orientation='Horizontal' Background='Transparent'><Grid Width='18' Height='18' VerticalAlignment='Center'><Border x:Name='ring' Margin='-3' CornerRadius='6' BorderBrush='#E8ECF0' BorderThickness='2' Visibility='Collapsed'/><Border x:Name='box' CornerRadius='4' Background='#151A20' BorderBrush='#3A444F' BorderThickness='1'/><Path x:Name='tick' Data='M4,9.5 L7.5,13 L14,5.5' Stroke='#0A0C0F' StrokeThickness='2' StrokeStartLineCap='Round' StrokeEndLineCap='Round' StrokeLineJoin='Round' Visibility='Collapsed'/></Grid><ContentPresenter Margin='10,0,0,0' VerticalAlignment='Center'/></StackPanel><ControlTemplate.Triggers><Trigger Property='IsChecked' Value='True'><Setter TargetName='box' Property='Background' Value='ACCENT'/><Setter TargetName='box' Property='BorderBrush' Value='ACCENT'/><Setter TargetName='tick' Property='Visibility' Value='Visible'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='ring' Property='Visibility' Value='Visible'/></Trigger></ControlTemplate.Triggers></ControlTemplate>";

        /// <summary>
        /// A machine-wide folder, shared by every user. The engine's state and log files are read
        /// from here.
        /// </summary>
        private static readonly string DataDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GamingSession");
        /// <summary>
        /// The file's existence alone marks an active session (see SessionActive). Its creation
        /// time is shown as the session start in OnLoaded.
        /// </summary>
        private static readonly string StatePath = System.IO.Path.Combine(DataDir, "state.json");
        /// <summary>
        /// Read by LogSummary for the result text and shown as a path when a start or end fails.
        /// </summary>
        private static readonly string LogPath = System.IO.Path.Combine(DataDir, "log.txt");
        private static readonly string UserDir = Engine.UserDir;
        /// <summary>
        /// Four lines: the game text, then the power, discordOption and auto-end flags, each "1" or
        /// "0", in the order SaveSettings writes them.
        /// </summary>
        private static readonly string SettingsPath = System.IO.Path.Combine(UserDir, "settings.txt");
        /// <summary>
        /// One game entry per line, newest first.
        /// </summary>
        private static readonly string HistoryPath = System.IO.Path.Combine(UserDir, "history.txt");
        private static readonly string LegacyPlanPath = System.IO.Path.Combine(UserDir, "previous-power-plan.txt");

        /// <summary>
        /// Returns an HRESULT. DarkTitleBar treats any nonzero value as failure and tries its
        /// second attribute.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>
        /// Called by GoQuiet on this process's own handle once the window is minimized.
        /// </summary>
        [DllImport("psapi.dll")]
        private static extern bool EmptyWorkingSet(IntPtr process);

        /// <summary>
        /// Asked fresh on every use, with no in-memory cache. A session started or ended outside
        /// this window therefore appears on the next idle Tick through RefreshButtons.
        /// </summary>
        private static bool SessionActive { get { return File.Exists(StatePath); } }

        /// <summary>
        /// Read once at construction, so a change of contrast mode while the window is open does
        /// not restyle it.
        /// </summary>
        private readonly bool hc = SystemParameters.HighContrast;
        /// <summary>
        /// Stays null in high contrast. MakeButton assigns it only in the other branch, so it must
        /// be built before the first MakeButton call in the constructor.
        /// </summary>
        private readonly ControlTemplate buttonTemplate;
        private readonly Brush textBrush;

        private readonly TextBox gamePathBox;
        private readonly TextBlock placeholder;
        private readonly StackPanel selectedPanel;
        private readonly Image selectedIcon;
        private readonly TextBlock selectedName;
        private readonly TextBlock selectedSub;
        private readonly StackPanel recentArea;
        private readonly WrapPanel recentPanel;
        private readonly WrapPanel morePanel;
        private readonly CheckBox powerOption;
        private readonly CheckBox discordOption;
        private readonly CheckBox autoEndOption;
        private readonly Button startButton;
        private readonly TextBlock startLabel;
        private readonly Path startIcon;
        private readonly Button endButton;
        private readonly Ellipse statusDot;
        private readonly TextBlock statusText;
        private readonly TextBlock detailText;
        private readonly DispatcherTimer timer;

        /// <summary>
        /// The header bars that SetBars lights from left to right.
        /// </summary>
        private readonly List<Border> bars = new List<Border>();
        /// <summary>
        /// Holds only the game chips, never the "Recent" label or the "More" chip, so StyleChips
        /// can cast every Tag to GameRef.
        /// </summary>
        private readonly List<Button> chips = new List<Button>();
        /// <summary>
        /// Raw entry strings as typed or picked, newest first. LoadHistory and Remember keep them
        /// unique without regard to case.
        /// </summary>
        private readonly List<string> history = new List<string>();
        /// <summary>
        /// Whether the older chips in morePanel are expanded. It survives RebuildChips, which reads
        /// it on every rebuild.
        /// </summary>
        private bool moreOpen;

        /// <summary>
        /// True from a successful StartEngine until Tick accepts a result or gives up. While it is
        /// set, both main buttons stay disabled and closing the window is refused.
        /// </summary>
        private bool engineBusy;
        /// <summary>
        /// Once set after a "noadmin" answer, StartEngine skips the prepared-task path and uses the
        /// elevation prompt for the rest of the window's life.
        /// </summary>
        private bool silentOff;
        private Process engineProc;
        /// <summary>
        /// Identifier returned by Engine.WriteRequest. Tick passes it to ReadResult to pick up the
        /// answer to this request.
        /// </summary>
        private string engineId;
        private string engineMode;
        private string engineResult;
        private DateTime engineStarted;
        /// <summary>
        /// The game to launch once a start succeeds. It is kept across the "noadmin" retry so the
        /// second request carries the same game.
        /// </summary>
        private GameRef pending;

        /// <summary>
        /// Set only for direct launches of an executable. Shell launches are not tracked.
        /// </summary>
        private Process gameProcess;
        private DateTime gameStarted;
        /// <summary>
        /// Set when the user chooses to end the session on close. AfterEnd then closes the window,
        /// and any failure path resets it.
        /// </summary>
        private bool closeAfterEnd;
        /// <summary>
        /// -1 means no state has been seen yet, so the first RefreshButtons(false) does not
        /// announce a change.
        /// </summary>
        private int lastState = -1;

        internal MainWindow()
        {
            Title = "Gaming Session v0.9.1";
            Width = 820;
            Height = 720;
            MinWidth = 700;
            MinHeight = 670;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            UseLayoutRounding = true;
            // In high contrast the system brushes replace every fixed colour used below.
            Background = hc ? SystemColors.WindowBrush : Brush("#0E1114");
            textBrush = hc ? SystemColors.WindowTextBrush : Brush("#E8ECF0");
            Foreground = textBrush;
            FontFamily = new FontFamily("Segoe UI");

            Brush softText = hc ? SystemColors.WindowTextBrush : Brush("#A7B0BA");
            Brush hintText = hc ? SystemColors.WindowTextBrush : Brush("#8A94A0");

            // This block must run before the first MakeButton call, because MakeButton copies
            // buttonTemplate. A failure to render the icon only leaves the default icon.
            if (!hc)
            {
                buttonTemplate = MakeTemplate(ButtonXaml);
                SourceInitialized += DarkTitleBar;
                try { Icon = LogoBitmap(64); } catch { }
            }

            Grid root = new Grid { Margin = new Thickness(32, 26, 32, 22) };
            // Nine rows, with only row 7 star-sized. Nothing is placed in row 7, so it soaks up
            // extra height and keeps the action area in row 8 at the bottom.
            for (int i = 0; i < 9; i++)
                root.RowDefinitions.Add(new RowDefinition {
                    Height = (i == 7) ? new GridLength(1, GridUnitType.Star) : GridLength.Auto
                });

            Grid header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            if (hc) header.Children.Add(new Border { Width = 52, Height = 52, Background = SystemColors.HighlightBrush });
            else header.Children.Add(LogoVisual(52));
            TextBlock title = new TextBlock
            {
                Text = "Ready, set, game!",
                FontSize = 30,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 8, 0)
            };
            Grid.SetColumn(title, 1);
            header.Children.Add(title);
            // The bar strip is skewed -16 degrees about its bottom centre, so the bars lean while
            // their bases stay aligned. In high contrast the strip is collapsed.
            StackPanel tiles = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Height = 64,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0),
                RenderTransform = new SkewTransform(-16, 0),
                RenderTransformOrigin = new Point(0.5, 1),
                Visibility = hc ? Visibility.Collapsed : Visibility.Visible
            };
            // Heights rise by 4 per bar, from 12 for the first to 12 + 13 × 4 = 64 for the last,
            // which matches the strip's Height of 64.
            for (int i = 0; i < 14; i++)
            {
                Border bar = new Border
                {
                    Width = 8,
                    Height = 12 + i * 4,
                    CornerRadius = new CornerRadius(2),
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(0, 0, 5, 0)
                };
                bars.Add(bar);
                tiles.Children.Add(bar);
            }
            Grid.SetColumn(tiles, 2);
            header.Children.Add(tiles);
            root.Children.Add(header);

            AddRow(root, 1, new TextBlock
            {
                Text = "Pick a game and start a gaming session: background apps close, non-essential services pause, power goes up. End the session and every app and setting comes back exactly as before.",
                FontSize = 14,
                LineHeight = 21,
                TextWrapping = TextWrapping.Wrap,
                Foreground = softText,
                Margin = new Thickness(0, 16, 0, 22)
            });

            AddRow(root, 2, new TextBlock
            {
                Text = "Game: its desktop shortcut, its .exe, or a Steam AppID",
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            });

            Grid gameRow = new Grid();
            gameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // High contrast uses a 2-pixel border and the default template. Otherwise the rounded
            // template below replaces it.
            gamePathBox = new TextBox
            {
                Height = 48,
                FontSize = 14,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = hc ? SystemColors.WindowBrush : Brush("#151A20"),
                Foreground = textBrush,
                BorderBrush = hc ? SystemColors.WindowTextBrush : Brush("#2A323B"),
                BorderThickness = new Thickness(hc ? 2 : 1)
            };
            // While the selected game is shown on top, the box still has a name for screen readers.
            AutomationProperties.SetName(gamePathBox, "Game");
            // The default template honours Padding. The rounded template instead places its text
            // with the ScrollViewer margin.
            if (hc)
            {
                gamePathBox.Padding = new Thickness(10, 8, 10, 8);
            }
            else
            {
                gamePathBox.Template = MakeTemplate(TextBoxXaml);
                gamePathBox.CaretBrush = Brush("#E8ECF0");
                gamePathBox.SelectionBrush = Brush(Accent);
            }
            gameRow.Children.Add(gamePathBox);

            // Shares the text box's grid cell and ignores hit testing, so clicks reach the box
            // beneath. ShowSelected shows it only while the text is empty.
            placeholder = new TextBlock
            {
                Text = "Choose a game, or type a Steam AppID (2807960 = Battlefield 6)",
                FontSize = 14,
                Foreground = hintText,
                IsHitTestVisible = false,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(15, 0, 12, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            gameRow.Children.Add(placeholder);

            // The chosen game is shown as a real game while it sits in the plain text box.
            selectedPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                IsHitTestVisible = false,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(13, 0, 12, 0),
                Visibility = Visibility.Collapsed
            };
            selectedIcon = new Image
            {
                Width = 24,
                Height = 24,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Smooths game icons that are scaled down to 24 pixels.
            RenderOptions.SetBitmapScalingMode(selectedIcon, BitmapScalingMode.HighQuality);
            selectedName = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 380,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            selectedSub = new TextBlock
            {
                FontSize = 12,
                Foreground = hintText,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 1, 0, 0)
            };
            selectedPanel.Children.Add(selectedIcon);
            selectedPanel.Children.Add(selectedName);
            selectedPanel.Children.Add(selectedSub);
            gameRow.Children.Add(selectedPanel);

            Button browse = MakeButton(48, 14);
            browse.Content = "Choose game…";
            browse.Padding = new Thickness(20, 0, 20, 0);
            browse.Margin = new Thickness(10, 0, 0, 0);
            browse.ToolTip = "Pick the game's desktop shortcut or its .exe file.";
            browse.Click += BrowseGame;
            Paint(browse, 1);
            Grid.SetColumn(browse, 1);
            gameRow.Children.Add(browse);

            AddRow(root, 3, gameRow);

            recentArea = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            recentPanel = new WrapPanel();
            // Starts collapsed, and RebuildChips shows it only when there are older games and
            // moreOpen is set.
            morePanel = new WrapPanel { Visibility = Visibility.Collapsed };
            recentArea.Children.Add(recentPanel);
            recentArea.Children.Add(morePanel);
            AddRow(root, 4, recentArea);

            StackPanel options = new StackPanel { Margin = new Thickness(0, 18, 0, 4) };
            // These defaults hold only until LoadSettings, which overwrites any option that has a
            // saved line.
            powerOption = MakeCheck("Boost power during the session (more heat; laptop battery drains faster)", true);
            discordOption = MakeCheck("Keep Discord open (voice chat)", false);
            autoEndOption = MakeCheck("End the session automatically when the game closes", true);
            options.Children.Add(powerOption);
            options.Children.Add(discordOption);
            options.Children.Add(autoEndOption);
            AddRow(root, 5, options);

            AddRow(root, 6, new TextBlock
            {
                Text = "Windows 10/11, desktops and laptops, NVIDIA, AMD and Intel graphics. Windows asks for administrator permission once, the first time; after that Start and End run silently. Everything is saved before it changes, so End gaming session restores it, even after a crash or reboot.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = hintText,
                FontSize = 12,
                LineHeight = 18,
                Margin = new Thickness(0, 4, 0, 18)
            });

            StackPanel actions = new StackPanel();
            Grid buttonRow = new Grid();
            // The start button gets 1.5 shares of the width and the end button 1 share, so start
            // is the larger target.
            buttonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) });
            buttonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            startButton = MakeButton(56, 16);
            // A lightning-bolt shape scaled to 14 by 18. UpdateUi collapses it while a session
            // runs.
            startIcon = new Path
            {
                Data = Geometry.Parse("M13,2 L4,14 L11,14 L10,22 L19,10 L12,10 Z"),
                Stretch = Stretch.Uniform,
                Width = 14,
                Height = 18,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The bolt simply takes the button text's colour, dark on a bright ready button and light everywhere else.
            startIcon.SetBinding(Shape.FillProperty, new Binding
            {
                Path = new PropertyPath(TextElement.ForegroundProperty),
                RelativeSource = new RelativeSource(RelativeSourceMode.Self)
            });
            startLabel = new TextBlock { Text = "Start the game", VerticalAlignment = VerticalAlignment.Center };
            StackPanel startContent = new StackPanel { Orientation = Orientation.Horizontal };
            startContent.Children.Add(startIcon);
            startContent.Children.Add(startLabel);
            startButton.Content = startContent;
            startButton.FontWeight = FontWeights.Bold;
            AutomationProperties.SetName(startButton, "Start the game");
            // Keeps the tooltip visible while the button is disabled, which is when UpdateUi sets
            // "Choose a game first."
            ToolTipService.SetShowOnDisabled(startButton, true);
            startButton.Click += StartSession;

            // Its Paint state comes from UpdateUi: transparent and disabled with no session,
            // accent while a session can be ended.
            endButton = MakeButton(56, 15);
            endButton.Content = "End gaming session";
            endButton.ToolTip = "Put every app, service and setting back exactly as before. A running game keeps running.";
            endButton.Margin = new Thickness(12, 0, 0, 0);
            endButton.Click += EndSession;

            Grid.SetColumn(endButton, 1);
            buttonRow.Children.Add(startButton);
            buttonRow.Children.Add(endButton);
            actions.Children.Add(buttonRow);

            Grid status = new Grid { Margin = new Thickness(0, 14, 0, 3) };
            status.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            status.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The dot's colour follows SetStatus. In high contrast the dot is hidden, because
            // SetStatus then leaves colours alone.
            statusDot = new Ellipse
            {
                Width = 8,
                Height = 8,
                Margin = new Thickness(0, 6, 8, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Visibility = hc ? Visibility.Collapsed : Visibility.Visible
            };
            status.Children.Add(statusDot);
            statusText = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(statusText, 1);
            status.Children.Add(statusText);
            actions.Children.Add(status);

            // A MinHeight of 36 reserves two 18-unit lines, so the layout does not jump when
            // detail text appears or is cleared.
            detailText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Foreground = hintText,
                FontSize = 12,
                LineHeight = 18,
                MinHeight = 36
            };
            actions.Children.Add(detailText);
            AddRow(root, 8, actions);

            Content = root;
            // Hooked before LoadSettings, so restoring the saved text runs GameChanged like a user
            // edit. Everything that GameChanged touches already exists at this point.
            gamePathBox.TextChanged += GameChanged;
            // Keyboard focus shows the chosen game as text again, so it can be edited. On first load keyboard focus is not yet
            // reliable when the window opens, so show either the picked game or the placeholder before the window is first seen.
            gamePathBox.GotKeyboardFocus += delegate { ShowSelected(true); };
            gamePathBox.LostKeyboardFocus += delegate { ShowSelected(false); };

            // The history is loaded before the settings so that the seeding check below sees the
            // saved entries.
            LoadHistory();
            LoadSettings();
            GameRef initial = Games.Resolve(gamePathBox.Text);
            // A first run with a saved game but no history file gets that game as its only chip.
            if (history.Count == 0 && initial != null) Remember(initial);
            RebuildChips();
            ShowSelected(false);

            // Starts at 2 seconds. SetTimer later picks 1, 2 or 5 seconds depending on whether the
            // engine is busy or a game is being watched.
            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += Tick;
            timer.Start();

            Loaded += OnLoaded;
            // ConfirmClose can cancel the close or turn it into an end of session.
            Closing += ConfirmClose;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Runs first so that its message, if any, can take the place of the usual hint below.
            string recovered = RecoverLegacyPlan();
            // Forcing the refresh records lastState and paints the buttons without showing a
            // change message.
            RefreshButtons(true);
            if (SessionActive)
            {
                SetStatus("A gaming session is still active.", true);
                // The "g" format gives the short date and time of the state file's creation.
                detailText.Text = "Started " + File.GetCreationTime(StatePath).ToString("g") + ". Click End gaming session to restore everything.";
            }
            else
            {
                // The prompt argument lets UpdateUi write the ready or choose-a-game status.
                UpdateUi(true);
                detailText.Text = recovered ?? "With a shortcut to the game's .exe, the session ends by itself when the game closes. " +
                    "With a Steam or launcher shortcut, end the session yourself.";
            }
        }

        private void GameChanged(object sender, EventArgs e)
        {
            // While the box has keyboard focus, the raw text stays visible for editing and only
            // the overlay's visibility is refreshed.
            ShowSelected(gamePathBox.IsKeyboardFocused);
            StyleChips();
            UpdateUi(true);
        }

        // A chosen game replaces its text in the box while focus is away.
        private void ShowSelected(bool editing)
        {
            GameRef game = editing ? null : Games.Resolve(gamePathBox.Text);

            bool shown = game != null;
            // The placeholder depends only on empty text, not on focus, so an empty focused box
            // still shows the hint.
            placeholder.Visibility = gamePathBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            selectedPanel.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            gamePathBox.Foreground = shown ? Brushes.Transparent : textBrush;
            gamePathBox.ToolTip = shown ? game.Entry : null;

            // When nothing resolved, the overlay is collapsed and its stale contents are harmless.
            if (!shown) return;
            selectedIcon.Source = game.Icon;
            selectedIcon.Visibility = game.Icon != null ? Visibility.Visible : Visibility.Collapsed;
            selectedName.Text = game.Label;
            selectedSub.Text = game.Sub;
        }

        /// <summary>
        /// Derives both buttons and the bar count from the disk state and the current text. Each
        /// caller decides through prompt whether the status line may be overwritten.
        /// </summary>
        private void UpdateUi(bool prompt)
        {
            bool active = SessionActive;
            GameRef game = Games.Resolve(gamePathBox.Text);
            bool readyToGo = game != null;

            if (!active)
            {
                // Start is enabled only with a resolved game and no engine run in flight. End is
                // transparent and disabled while there is no session to end.
                Paint(startButton, readyToGo && !engineBusy ? 0 : 2);
                startLabel.Text = "Start the game";
                startIcon.Visibility = Visibility.Visible;
                startButton.ToolTip = readyToGo ? "Save your current setup, free the PC and launch the game." : "Choose a game first.";
                Paint(endButton, 3);
            }
            else
            {
                // During a session, start is greyed out and end stays disabled until the engine is
                // idle.
                Paint(startButton, 2);
                startLabel.Text = "Session running";
                startIcon.Visibility = Visibility.Collapsed;
                startButton.ToolTip = null;
                Paint(endButton, engineBusy ? 2 : 0);
            }

            // For example, 14 bars light while a session runs, 9 when a game is ready, and 3
            // otherwise.
            SetBars(active ? 14 : readyToGo ? 9 : 3);

            // Skipped while the engine runs or a session is active, so StartEngine's and
            // OnLoaded's messages are not replaced.
            if (prompt && !engineBusy && !active)
            {
                if (readyToGo)
                    SetStatus("Ready. Start saves your current setup, frees the PC and launches " + game.Label + ".", true);
                else
                    SetStatus("Choose a game to enable Start.", false);
            }
        }

        private void SetStatus(string text, bool hot)
        {
            // The text is set in both themes. Only the colours are skipped in high contrast.
            statusText.Text = text;
            if (hc) return;
            statusText.Foreground = Brush(hot ? Accent : "#E8ECF0");
            statusDot.Fill = Brush(hot ? Accent : "#8A94A0");
        }

        private void SetBars(int lit)
        {
            if (hc) return;
            // Bars below lit get the accent. With lit = 9, bars 0 to 8 light and bars 9 to 13 stay
            // dark.
            for (int i = 0; i < bars.Count; i++)
                bars[i].Background = Brush(i < lit ? Accent : "#232A32");
        }

        // 0 ready (green), 1 secondary (dark), 2 disabled (grey), 3 disabled (transparent)
        private void Paint(Button button, int kind)
        {
            // IsEnabled is set before the high-contrast return, so the enable logic works in both
            // themes. Only kinds 0 and 1 are clickable.
            button.IsEnabled = kind < 2;
            if (hc) return;
            button.Cursor = kind < 2 ? Cursors.Hand : null;
            if (kind == 0)
            {
                button.Background = Brush(Accent);
                button.BorderBrush = Brush(Accent);
                button.Foreground = Brush(Ink);
            }
            else if (kind == 1)
            {
                button.Background = Brush("#1B2128");
                button.BorderBrush = Brush("#3A444F");
                button.Foreground = Brush("#E8ECF0");
            }
            else
            {
                // Kinds 2 and 3 differ only in background. Any kind above 1 falls through to this
                // branch.
                button.Background = kind == 2 ? Brush("#1B2128") : Brushes.Transparent;
                button.BorderBrush = Brush("#2A323B");
                button.Foreground = Brush("#8A94A0");
            }
        }

        private void StartSession(object sender, RoutedEventArgs e)
        {
            // The text is resolved again at click time. A game that has vanished since it was
            // chosen is reported instead of sent.
            GameRef game = Games.Resolve(gamePathBox.Text);
            if (game == null)
            {
                MessageBox.Show(this, "Game not found. Choose its shortcut or its .exe, or type a Steam AppID (numbers only).",
                    "Game", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // History and settings are saved before the engine runs, so they persist even if the
            // start then fails or is refused.
            Remember(game);
            RebuildChips();
            SaveSettings();
            // Set before StartEngine so that a "noadmin" retry in Tick and the later AfterStart
            // both see this game.
            pending = game;
            StartEngine("Gaming", game);
        }

        private void EndSession(object sender, RoutedEventArgs e)
        {
            // Also called with null arguments from GameEnded and ConfirmClose, and only the mode
            // matters here.
            StartEngine("Bureau", null);
        }

        /// <summary>
        /// Writes a request for the engine and starts it. It first tries the prepared task, running
        /// a one-time elevated setup if needed, and falls back to an elevated run of the engine.
        /// Busy state is set only when a start succeeded, so on any failure the timer never polls
        /// for a result.
        /// </summary>
        private void StartEngine(string mode, GameRef game)
        {
            if (!Engine.HasScript())
            {
                MessageBox.Show(this, "GamingMode.ps1 must be in the same folder as this app.", "Engine missing", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // The refusal text depends on the mode: a refused start changed nothing, while a
            // refused end leaves the session running.
            string denied = mode == "Gaming" ? "Administrator rights refused. Nothing was changed." : "Administrator rights refused. The gaming session is still active.";
            try
            {
                // The power flag passed to WriteRequest is the negation of powerOption, and the
                // discordOption flag is passed as is. A null IsChecked counts as unchecked in
                // both.
                engineId = Engine.WriteRequest(mode, game, powerOption.IsChecked != true, discordOption.IsChecked == true);
                engineProc = null;
                bool started = false;
                if (!silentOff)
                {
                    // Setup runs elevated with the current user's SID string and is waited on for
                    // up to 60 seconds. Ready() is then checked again before the task is used.
                    if (!Engine.Ready())
                    {
                        using (Process setup = Engine.Elevate("--setup " + WindowsIdentity.GetCurrent().User.Value))
                            if (setup != null) setup.WaitForExit(60000);
                    }
                    started = Engine.Ready() && Engine.StartTask();
                }
                // The fallback keeps a Process handle in engineProc, so Tick can notice an early
                // exit. The task path leaves engineProc null.
                if (!started)
                    engineProc = Engine.Elevate("--engine \"" + Engine.RequestPath + "\"");
            }
            catch (Win32Exception)
            {
                closeAfterEnd = false;
                SetStatus(denied, false);
                return;
            }
            catch (Exception ex)
            {
                closeAfterEnd = false;
                SetStatus("Could not reach the engine: " + ex.Message, false);
                return;
            }
            // Reached only after a launch route was taken. Tick polls from here on.
            engineBusy = true;
            engineMode = mode;
            engineResult = null;
            engineStarted = DateTime.Now;
            SetTimer();
            UpdateUi(false);
            SetStatus(mode == "Gaming" ? "Starting the gaming session…" : "Ending the gaming session…", true);
            detailText.Text = mode == "Gaming"
                ? "Saving your current setup, then pausing services and closing background apps."
                : "Restoring settings and services, then reopening your apps.";
        }

        private void SetTimer()
        {
            // The timer runs at 1 second while the engine is busy, 5 seconds while only a game is
            // watched, and 2 seconds when idle. Callers run this after every change to engineBusy
            // or gameProcess.
            if (timer != null) timer.Interval = TimeSpan.FromSeconds(engineBusy ? 1 : (gameProcess != null ? 5 : 2));
        }

        /// <summary>
        /// Handles one concern per tick, in priority order: an engine run in flight, then a watched
        /// game, then idle detection of outside state changes.
        /// </summary>
        private void Tick(object sender, EventArgs e)
        {
            if (engineBusy)
            {
                // Polled every second while busy.
                string result = Engine.ReadResult(engineId);
                double ran = (DateTime.Now - engineStarted).TotalSeconds;
                bool exited = false;
                if (engineProc != null) { try { exited = engineProc.HasExited; } catch { } }
                // Waits while there is no result, unless the fallback process has exited and more
                // than 3 seconds have passed, or 300 seconds have passed in total. For example, an
                // elevated engine that exits at 2 seconds without writing a result is accepted on
                // the first tick after 3 seconds. The task path has no process, so only a result
                // or the 300-second limit ends the wait.
                if (result == null && !(exited && ran > 3) && ran < 300) return;

                if (engineProc != null) { engineProc.Dispose(); engineProc = null; }
                engineBusy = false;
                // Reads the result once more in case it landed after the first read. "no answer"
                // marks a timeout or an exit without a result.
                engineResult = result ?? Engine.ReadResult(engineId) ?? "no answer";
                // The first "noadmin" answer switches to the elevation route and resends the same
                // mode and game. A second one, now that silentOff is set, falls through to
                // AfterStart or AfterEnd like any other result.
                if (engineResult == "noadmin" && !silentOff)
                {
                    silentOff = true;
                    StartEngine(engineMode, engineMode == "Gaming" ? pending : null);
                    return;
                }
                SetTimer();
                // The mode recorded at start, not the current disk state, chooses which report to
                // run.
                if (engineMode == "Gaming") AfterStart(); else AfterEnd();
                return;
            }

            if (gameProcess != null)
            {
                bool exited;
                // InvalidOperationException is taken as "exited", so a dead or unusable handle
                // still ends the watch.
                try { exited = gameProcess.HasExited; }
                catch (InvalidOperationException) { exited = true; }
                // This polling backs up the Exited event hooked in GoQuiet. GameEnded's null check
                // makes a second call harmless.
                if (exited) GameEnded();
                return;
            }

            // Runs only when nothing else is being watched, to catch a session started or ended
            // outside the window.
            RefreshButtons(false);
        }

        private void GameEnded()
        {
            if (gameProcess == null) return;
            // A process that exits within 60 seconds of launch counts as having handed over to
            // another program, so the session is not ended automatically.
            bool quick = (DateTime.Now - gameStarted).TotalSeconds < 60;
            try { gameProcess.Dispose(); } catch { }
            gameProcess = null;
            SetTimer();
            // The session may already have been ended by hand. In that case only the buttons are
            // refreshed.
            if (!SessionActive)
            {
                RefreshButtons(true);
                return;
            }
            if (autoEndOption.IsChecked == true && !quick)
            {
                // EndSession sets its own status through StartEngine, and the next line prefixes
                // it. If StartEngine failed, the prefix lands on the failure message instead.
                EndSession(null, null);
                SetStatus("Game closed. " + statusText.Text, true);
            }
            else
            {
                SetStatus(quick ? "The game handed over to its launcher." : "Game closed.", true);
                detailText.Text = "Click End gaming session when you are done playing.";
            }
        }

        /// <summary>
        /// Runs once per accepted start. The disk state decides success, because the engine's
        /// result text is shown only as detail on failure.
        /// </summary>
        private void AfterStart()
        {
            RefreshButtons(true);
            GameRef game = pending;
            // pending is cleared before any return, so a later end or retry cannot relaunch this
            // game.
            pending = null;
            if (!SessionActive)
            {
                SetStatus("The gaming session could not start.", false);
                detailText.Text = "Engine: " + engineResult + ". Log: " + LogPath;
                return;
            }
            SetStatus("Gaming session ON", true);
            // The summary is taken from the latest gaming section of the log and may be empty.
            string summary = LogSummary("=== MODE GAMING ===");
            // Games with a SteamId are not launched here. Only shortcut or executable entries are
            // started by this window.
            if (game != null && game.SteamId == null)
            {
                try
                {
                    ProcessStartInfo info;
                    if (game.Shell)
                    {
                        // Entry goes through the shell, so shortcuts and link files open the way
                        // Explorer would open them.
                        info = new ProcessStartInfo(game.Entry);
                    }
                    else
                    {
                        // A direct launch keeps the resolved arguments and working directory. A
                        // null Args becomes an empty string.
                        info = new ProcessStartInfo(game.Exe, game.Args ?? "");
                        info.WorkingDirectory = game.WorkDir;
                    }
                    info.UseShellExecute = true;
                    Process launched = Process.Start(info);
                    // Shell shortcuts usually hand over to a launcher we cannot track.
                    if (game.Shell) { if (launched != null) launched.Dispose(); }
                    else { gameProcess = launched; gameStarted = DateTime.Now; }
                }
                catch (Exception ex) { summary += " Could not launch the game: " + ex.Message; }
            }
            detailText.Text = summary + (gameProcess != null && autoEndOption.IsChecked == true
                ? " The session ends by itself when the game closes." : " Click End gaming session when you are done.");
            // Minimizing happens only when a game was part of this start.
            if (game != null) GoQuiet();
        }

        // Watches the game, then minimizes the window and hands its memory back while out of sight.
        private void GoQuiet()
        {
            // The process is captured locally so that a late Exited event from an earlier game can
            // be recognised and ignored.
            Process watched = gameProcess;
            if (watched != null)
            {
                try
                {
                    watched.EnableRaisingEvents = true;
                    // Exited fires on a worker thread, so the handler is marshalled to the
                    // dispatcher. It acts only if this is still the watched process.
                    watched.Exited += delegate { Dispatcher.BeginInvoke((Action)delegate
                    {
                        if (gameProcess == watched) GameEnded();
                    }); };
                }
                catch { }
            }
            SetTimer();
            WindowState = WindowState.Minimized;
            // The trim waits until the dispatcher is idle, after the minimize has been processed.
            // It runs a garbage collection and then asks Windows to trim this process's working
            // set.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)delegate
            {
                try
                {
                    GC.Collect();
                    using (Process me = Process.GetCurrentProcess()) EmptyWorkingSet(me.Handle);
                }
                catch { }
            });
        }

        /// <summary>
        /// Runs once per accepted end. Success means the state file is gone, whatever the result
        /// text says.
        /// </summary>
        private void AfterEnd()
        {
            RefreshButtons(true);
            if (SessionActive)
            {
                // Clearing closeAfterEnd keeps the window open, so a failed end can be retried.
                closeAfterEnd = false;
                SetStatus("The gaming session could not be ended.", false);
                detailText.Text = "Try again. Engine: " + engineResult + ". Log: " + LogPath;
                return;
            }
            SetStatus("Gaming session ended.", true);
            // Trim removes the leading space when the log yields no summary.
            detailText.Text = (LogSummary("=== MODE BUREAU (restore)") + " Everything is back as before.").Trim();
            // Close runs ConfirmClose again, which now lets it through because the session has
            // ended.
            if (closeAfterEnd) Close();
        }

        /// <summary>
        /// With force, the UI is always repainted and no change message is shown. Without force,
        /// work happens only when the disk state differs from lastState. For example, lastState 0
        /// and a state file that appears outside the window give "Gaming session ON." and clear the
        /// detail text.
        /// </summary>
        private void RefreshButtons(bool force)
        {
            int state = SessionActive ? 1 : 0;
            if (!force && state == lastState) return;
            // A first observation (lastState -1) is recorded but not announced.
            bool changed = !force && lastState != -1;
            lastState = state;
            UpdateUi(false);
            if (changed)
            {
                SetStatus(state == 1 ? "Gaming session ON." : "Gaming session ended.", true);
                detailText.Text = "";
            }
        }

        private void ConfirmClose(object sender, CancelEventArgs e)
        {
            // Closing mid-run is refused, since the report and any close-after-end depend on Tick
            // still running.
            if (engineBusy)
            {
                MessageBox.Show(this, "Please wait: the session is still being started or ended.", "Gaming Session", MessageBoxButton.OK, MessageBoxImage.Information);
                e.Cancel = true;
                return;
            }
            // With no session, or during the close that AfterEnd itself starts, the window closes
            // without asking.
            if (!SessionActive || closeAfterEnd) return;
            MessageBoxResult result = MessageBox.Show(this,
                "The gaming session is still active.\n\nYes: end it now and restore everything.\nNo: close the app and keep the session (end it later here or with Mode Bureau.bat).",
                "Gaming session active", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            // Yes cancels this close, ends the session, and lets AfterEnd close the window once
            // the state file is gone. No closes and leaves the session active. Cancel keeps the
            // window open.
            if (result == MessageBoxResult.Yes)
            {
                e.Cancel = true;
                closeAfterEnd = true;
                EndSession(null, null);
            }
            else if (result == MessageBoxResult.Cancel) e.Cancel = true;
        }

        private void LoadHistory()
        {
            try
            {
                if (!File.Exists(HistoryPath)) return;
                foreach (string line in File.ReadAllLines(HistoryPath))
                {
                    string entry = line.Trim();
                    // Lines are trimmed and blank lines skipped. Loading stops adding once
                    // MaxHistory entries are held, and any repeat that differs only in case is
                    // dropped.
                    if (entry.Length > 0 && history.Count < MaxHistory
                        && !history.Exists(delegate(string known) { return string.Equals(known, entry, StringComparison.OrdinalIgnoreCase); }))
                        history.Add(entry);
                }
            }
            catch { }
        }

        // One entry per game: an older path to the same game is dropped in favour of the new one.
        private void Remember(GameRef game)
        {
            // Drops the same entry text, ignoring case, and any other entry that resolves to the
            // same Key. Each stored entry is resolved here, so this costs one Resolve per entry.
            history.RemoveAll(delegate(string known)
            {
                if (string.Equals(known, game.Entry, StringComparison.OrdinalIgnoreCase)) return true;
                GameRef other = Games.Resolve(known);
                return other != null && other.Key == game.Key;
            });
            history.Insert(0, game.Entry);
            // For example, twelve stored entries plus a new game make 13, and the oldest entry is
            // cut.
            if (history.Count > MaxHistory) history.RemoveRange(MaxHistory, history.Count - MaxHistory);
            SaveHistory();
        }

        private void SaveHistory()
        {
            try
            {
                // The folder is created first, so the very first save succeeds. Write errors are
                // ignored and the in-memory list stays as it is.
                Directory.CreateDirectory(UserDir);
                File.WriteAllLines(HistoryPath, history.ToArray());
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds every chip from history. Entries that no longer resolve are skipped for display
        /// but kept in the list.
        /// </summary>
        private void RebuildChips()
        {
            recentPanel.Children.Clear();
            morePanel.Children.Clear();
            chips.Clear();
            List<GameRef> games = new List<GameRef>();
            foreach (string entry in history)
            {
                GameRef game = Games.Resolve(entry);
                if (game != null) games.Add(game);
            }
            // The whole area collapses when no entry resolves, so no empty "Recent" label is
            // shown.
            recentArea.Visibility = games.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (games.Count == 0) return;
            TextBlock label = new TextBlock
            {
                Text = "Recent",
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 6),
                Foreground = hc ? SystemColors.WindowTextBrush : Brush("#8A94A0")
            };
            recentPanel.Children.Add(label);

            // One row is enough: the newest games first, the older ones a click away.
            for (int i = 0; i < games.Count; i++)
            {
                Button chip = MakeChip(games[i]);
                chips.Add(chip);
                (i < VisibleRecent ? recentPanel : morePanel).Children.Add(chip);
            }
            // For example, 8 games give 5 chips plus "More (3)" on the main row and 3 chips in
            // morePanel.
            int more = games.Count - VisibleRecent;
            if (more > 0) recentPanel.Children.Add(MakeMoreChip(more));
            morePanel.Visibility = more > 0 && moreOpen ? Visibility.Visible : Visibility.Collapsed;
            // The new chips get their highlight for the current text straight away.
            StyleChips();
        }

        private Button MakeChip(GameRef game)
        {
            Button chip = MakeButton(32, 13);
            // The Tag is read back by StyleChips to compare Keys.
            chip.Tag = game;
            chip.Padding = new Thickness(10, 0, 12, 0);
            chip.Margin = new Thickness(0, 0, 8, 6);
            chip.ToolTip = game.Entry + "\nRight-click to remove from the list.";
            AutomationProperties.SetName(chip, game.Label);
            StackPanel content = new StackPanel { Orientation = Orientation.Horizontal };
            if (game.Icon != null)
            {
                Image chipIcon = new Image
                {
                    Source = game.Icon,
                    Width = 18,
                    Height = 18,
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                RenderOptions.SetBitmapScalingMode(chipIcon, BitmapScalingMode.HighQuality);
                content.Children.Add(chipIcon);
            }
            content.Children.Add(new TextBlock
            {
                Text = game.Label,
                MaxWidth = 170,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            });
            chip.Content = content;
            string path = game.Entry;
            // Setting the text fires TextChanged, and GameChanged then refreshes the overlay, chip
            // styles and buttons.
            chip.Click += delegate { gamePathBox.Text = path; };
            chip.MouseRightButtonUp += delegate
            {
                // Right-click removes only entries equal to this chip's entry text, ignoring case,
                // not other paths to the same game, then saves and redraws.
                history.RemoveAll(delegate(string known) { return string.Equals(known, path, StringComparison.OrdinalIgnoreCase); });
                SaveHistory();
                RebuildChips();
            };
            return chip;
        }

        private Button MakeMoreChip(int older)
        {
            Button chip = MakeButton(32, 13);
            chip.Padding = new Thickness(12, 0, 10, 0);
            chip.Margin = new Thickness(0, 0, 8, 6);
            chip.ToolTip = moreOpen ? "Hide the older games." : "Show the older games.";
            AutomationProperties.SetName(chip, "More games");
            StackPanel content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(new TextBlock { Text = "More (" + older + ")", VerticalAlignment = VerticalAlignment.Center });
            // The arrow points up when the list is open and down when it is closed. The click
            // handler rebuilds the chip, so its shape and tooltip always match moreOpen.
            Path arrow = new Path
            {
                Data = Geometry.Parse(moreOpen ? "M0,5 L4.5,0.5 L9,5" : "M0,0.5 L4.5,5 L9,0.5"),
                StrokeThickness = 1.6,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Margin = new Thickness(8, 1, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Binding to its own inherited Foreground makes the arrow take the chip's text colour.
            arrow.SetBinding(Shape.StrokeProperty, new Binding
            {
                Path = new PropertyPath(TextElement.ForegroundProperty),
                RelativeSource = new RelativeSource(RelativeSourceMode.Self)
            });
            content.Children.Add(arrow);
            chip.Content = content;
            chip.Click += delegate { moreOpen = !moreOpen; RebuildChips(); };
            // This chip is not in chips, so StyleChips never restyles it. Its colours are set here
            // instead.
            if (!hc)
            {
                chip.Cursor = Cursors.Hand;
                chip.Background = moreOpen ? Brush("#1B2128") : Brushes.Transparent;
                chip.BorderBrush = Brush("#2A323B");
                chip.Foreground = Brush("#A7B0BA");
            }
            return chip;
        }

        private void StyleChips()
        {
            if (hc) return;
            // Resolved once for all chips. A chip is highlighted when its GameRef has the same Key
            // as the current text.
            GameRef current = Games.Resolve(gamePathBox.Text);
            foreach (Button chip in chips)
            {
                bool active = current != null && current.Key == ((GameRef)chip.Tag).Key;
                chip.Cursor = Cursors.Hand;
                chip.Background = active ? Brush("#1B2128") : Brushes.Transparent;
                chip.BorderBrush = Brush(active ? Accent : "#2A323B");
                chip.Foreground = Brush(active ? "#E8ECF0" : "#A7B0BA");
            }
        }

        // Summary for the window, read from the English markers the engine writes for itself.
        private static string LogSummary(string marker)
        {
            try
            {
                // Only the latest section counts: the search runs backwards to the last line
                // containing the marker.
                string[] lines = File.ReadAllLines(LogPath);
                int start = -1;
                for (int i = lines.Length - 1; i >= 0; i--)
                    if (lines[i].Contains(marker)) { start = i; break; }
                if (start < 0) return "";
                StringBuilder items = new StringBuilder();
                for (int i = start + 1; i < lines.Length; i++)
                {
                    // The pattern matches lines with "] [" followed by 4 or 5 and then "] ". For
                    // example, a line ending in "] [4] Services paused" adds "Services paused. ".
                    Match stepped = Regex.Match(lines[i], @"\] \[[45]\] (.*)$");
                    if (stepped.Success) items.Append(stepped.Groups[1].Value).Append(". ");
                }
                return items.ToString().Trim();
            }
            catch { return ""; }
        }

        // v0.5 could leave the old plan active; restore it once.
        private static string RecoverLegacyPlan()
        {
            // Returns a message for the detail line when a leftover plan file was handled, and
            // null otherwise.
            try
            {
                if (!File.Exists(LegacyPlanPath)) return null;
                string guid = File.ReadAllText(LegacyPlanPath).Trim();
                // The file's text reaches the powercfg command line only when it has the exact
                // 8-4-4-4-12 hexadecimal shape.
                if (Regex.IsMatch(guid, @"^[0-9a-fA-F]{8}-(?:[0-9a-fA-F]{4}-){3}[0-9a-fA-F]{12}$"))
                {
                    using (Process p = Process.Start(new ProcessStartInfo("powercfg.exe", "/setactive " + guid)
                    {
                        CreateNoWindow = true, UseShellExecute = false
                    })) p.WaitForExit(5000);
                }
                // The file is deleted whether or not the text matched, so this runs at most once
                // per file. If starting powercfg throws, the catch returns null and the file
                // stays.
                File.Delete(LegacyPlanPath);
                return "The power plan left by an unfinished v0.5 session was restored.";
            }
            catch { return null; }
        }

        private void LoadSettings()
        {
            try
            {
                // Missing lines keep the defaults set in the constructor. Setting the text fires
                // GameChanged.
                if (!File.Exists(SettingsPath)) return;
                string[] lines = File.ReadAllLines(SettingsPath);
                if (lines.Length > 0) gamePathBox.Text = lines[0];
                if (lines.Length > 1) powerOption.IsChecked = lines[1] == "1";
                if (lines.Length > 2) discordOption.IsChecked = lines[2] == "1";
                if (lines.Length > 3) autoEndOption.IsChecked = lines[3] == "1";
            }
            catch { }
        }

        private void SaveSettings()
        {
            try
            {
                Directory.CreateDirectory(UserDir);
                // The game text is trimmed on save, so a restored path carries no stray spaces.
                File.WriteAllLines(SettingsPath, new[] { gamePathBox.Text.Trim(), Flag(powerOption), Flag(discordOption), Flag(autoEndOption) });
            }
            catch { }
        }

        /// <summary>
        /// An indeterminate (null) IsChecked is saved as "0".
        /// </summary>
        private static string Flag(CheckBox box) { return box.IsChecked == true ? "1" : "0"; }

        internal static bool IsDigits(string s)
        {
            // Only ASCII digits pass. For example, "123" is true, "12a" is false, and the empty
            // string is false because of the length check.
            foreach (char c in s) if (c < '0' || c > '9') return false;
            return s.Length > 0;
        }

        private void BrowseGame(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Choose a game: its shortcut or its application",
                Filter = "Games and shortcuts (*.lnk;*.url;*.exe)|*.lnk;*.url;*.exe|Shortcuts (*.lnk;*.url)|*.lnk;*.url|Applications (*.exe)|*.exe",
                CheckFileExists = true,
                DereferenceLinks = false
            };
            // The dialog opens on the desktop only when there is no history yet. Otherwise it uses
            // its own default folder.
            if (history.Count == 0)
                dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (dialog.ShowDialog(this) != true) return;

            GameRef game = Games.Resolve(dialog.FileName);
            if (game == null)
            {
                MessageBox.Show(this, "This file does not start a game or an application (a web link, for example). Choose the game's shortcut or its .exe.",
                    "Game", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Remember and RebuildChips run before the text is set, so the StyleChips call
            // triggered by TextChanged already finds the new chip.
            Remember(game);
            RebuildChips();
            gamePathBox.Text = game.Entry;
            // Forces the overlay on, since focus may not return to the box after the dialog
            // closes.
            ShowSelected(false);
            StyleChips();
        }

        private void DarkTitleBar(object sender, EventArgs e)
        {
            try
            {
                IntPtr handle = new WindowInteropHelper(this).Handle;
                int on = 1;
                // Passes 1 as a 4-byte int for attribute 20, and tries the same value with
                // attribute 19 only when that call returns nonzero. By SourceInitialized the
                // window handle exists.
                if (DwmSetWindowAttribute(handle, 20, ref on, 4) != 0)
                    DwmSetWindowAttribute(handle, 19, ref on, 4);
            }
            catch { }
        }

        private static FrameworkElement LogoVisual(double size)
        {
            // Drawn on a fixed 64-unit canvas that the Viewbox scales to size.
            Canvas drawing = new Canvas { Width = 64, Height = 64 };
            drawing.Children.Add(new Border
            {
                Width = 64,
                Height = 64,
                CornerRadius = new CornerRadius(14),
                Background = Brush(Accent)
            });
            drawing.Children.Add(new Path
            {
                Data = Geometry.Parse("M19.98,46.02 A17,17 0 1 1 44.02,46.02 M32,34 L40,24.5"),
                Stroke = Brush(Ink),
                StrokeThickness = size < 40 ? 7.5 : 6,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            });
            return new Viewbox { Width = size, Height = size, Child = drawing };
        }

        private static ImageSource LogoBitmap(int size)
        {
            FrameworkElement visual = LogoVisual(size);
            // The visual is in no tree, so it must be measured and arranged by hand before it can
            // be rendered.
            visual.Measure(new Size(size, size));
            visual.Arrange(new Rect(0, 0, size, size));
            // At 96 DPI one layout unit is one pixel, so the bitmap is exactly size by size.
            RenderTargetBitmap bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            return BitmapFrame.Create(bitmap);
        }

        private static ControlTemplate MakeTemplate(string xaml)
        {
            // Every ACCENT token becomes the accent colour before parsing. Each call parses a
            // fresh template.
            return (ControlTemplate)XamlReader.Parse(xaml.Replace("ACCENT", Accent));
        }

        private static void AddRow(Grid grid, int row, UIElement element)
        {
            Grid.SetRow(element, row);
            grid.Children.Add(element);
        }

        private CheckBox MakeCheck(string text, bool on)
        {
            CheckBox box = new CheckBox
            {
                Content = text,
                IsChecked = on,
                FontSize = 14,
                Margin = new Thickness(0, 0, 0, 10),
                Foreground = hc ? SystemColors.WindowTextBrush : Brush("#E8ECF0"),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            if (!hc)
            {
                box.Template = MakeTemplate(CheckXaml);
                // The template draws its own focus ring, so the default dashed focus visual is
                // removed.
                box.FocusVisualStyle = null;
                box.Cursor = Cursors.Hand;
            }
            return box;
        }

        private Button MakeButton(double height, double fontSize)
        {
            Button button = new Button
            {
                Height = height,
                FontSize = fontSize,
                FontWeight = FontWeights.SemiBold,
                BorderThickness = new Thickness(hc ? 2 : 1)
            };
            if (hc)
            {
                button.Padding = new Thickness(16, 0, 16, 0);
                button.BorderBrush = SystemColors.WindowTextBrush;
            }
            else
            {
                // All buttons share one parsed template, which is why it must exist before the
                // first call.
                button.Template = buttonTemplate;
                button.FocusVisualStyle = null;
            }
            return button;
        }

        private static SolidColorBrush Brush(string color)
        {
            // A new brush is parsed on each call. A malformed colour string throws.
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        }
    }
}
