/*
 * Drives a sidebar of three icon buttons, whose Tag values 0 to 2 select a nested frame's content:
 * a servers page with a list view or a favourites view, or a settings page. Each icon is a private
 * clone of a shared DrawingImage resource, so its brushes can be animated per button between the
 * selected, deselected and hovered colours. A highlight border slides to the selected slot.
 * currentlySelectedIndex holds the selection and is updated by clicks and by NavigatedMessage
 * broadcasts, so the sidebar follows navigation started elsewhere. A ThemeChangedMessage rebuilds
 * the icon clones. OnNavigatedTo binds NavFrame to the navigation service registered under the
 * Main key.
 */
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Infrastructure.Interfaces;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Services;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MediaColor = System.Windows.Media.Color;
using MediaDrawingGroup = System.Windows.Media.DrawingGroup;
using MediaGeometryDrawing = System.Windows.Media.GeometryDrawing;
using MediaDrawingImage = System.Windows.Media.DrawingImage;
using MediaSolidColorBrush = System.Windows.Media.SolidColorBrush;
using MediaTranslateTransform = System.Windows.Media.TranslateTransform;

namespace beltetro.ellaLin.Pages
{
    public partial class MainPage : Page, INavigable
    {
        #region Private Feilds

        /// <summary>
        /// Height of one sidebar slot in pixels. The highlight's Y offset is index × 44, so
        /// settings (index 2) slides to 88.
        /// </summary>
        private const int BorderHeight = 44;

        /// <summary>
        /// These indices must match the integer Tag values of the sidebar buttons, because every
        /// handler parses Tag to find its slot.
        /// </summary>
        private const int ServersIndex = 0;

        private const int FavIndex = 1;

        private const int SettingsIndex = 2;

        /// <summary>
        /// Resource keys resolved with FindResource in UpdateIconColor. Each must exist and hold a
        /// Color, or the lookup or the cast throws.
        /// </summary>
        private const string SelectedIconColorKey = "SelectedIconColor";

        private const string DeselectedIconColorKey = "DeselectedIconColor";

        private const string HoveredIconColorKey = "HoveredIconColor";

        /// <summary>
        /// Keys of the shared icon resources in Application.Resources. Their order in
        /// InitializeIconClones gives each icon its index.
        /// </summary>
        private const string ServersIconKey = "Servers";

        private const string FavIconKey = "FavServers";

        private const string SettingsIconKey = "Settings";

        /// <summary>
        /// Per-index private copies of the icons. Recolouring these leaves the shared application
        /// resources untouched.
        /// </summary>
        private readonly Dictionary<int, MediaDrawingImage> clonedIcons = new();

        private readonly MainWindow _mainWindow;

        private readonly INavigationService _navigationService;

        /// <summary>
        /// Set whenever the navigation service shows a ServersPage, and used to switch that page
        /// between its list and favourites views.
        /// </summary>
        private ServersPage _currentPage;

        /// <summary>
        /// Ensures the window-resize handler is attached on the first click only.
        /// </summary>
        private bool _isSubscribed;

        /// <summary>
        /// Set by a theme change so that InitializeIconClones reapplies the selection colours after
        /// re-cloning, then clears it.
        /// </summary>
        private bool _isThemeChanged;

        private int currentlySelectedIndex;

        #endregion Private Feilds

        #region Constructors

        public MainPage()
        {
            // Must run first so the sidebar buttons exist when the icon clones are attached to
            // them.
            InitializeComponent();

            InitializeIconClones();

            // Starts with the servers icon selected and the other two deselected.
            IconColorChange(0);

            _navigationService = new NavigationService();

            NavigationServiceFactory.Register(
                NavigationKeys.Main,
                _navigationService);

            _navigationService.NavigatedViewChanged += (_, args) =>
            {
                if (args.View is ServersPage serversPage)
                {
                    _currentPage = serversPage;
                }
            };

            // If the main window is not a MainWindow, _mainWindow stays null and the later resize
            // calls are skipped by the null-conditional operator.
            if (Application.Current.MainWindow is MainWindow mw)
            {
                _mainWindow = mw;
            }

            // The toolkit messenger throws if the same recipient registers twice for one message
            // type, so each registration is checked first.
            if (!WeakReferenceMessenger.Default.IsRegistered<ThemeChangedMessage>(this))
            {
                WeakReferenceMessenger.Default.Register<ThemeChangedMessage>(this, (_, _) =>
                {
                    // The flag is set before re-cloning because InitializeIconClones reads it to
                    // restore the highlight.
                    _isThemeChanged = true;
                    InitializeIconClones();
                });
            }

            if (!WeakReferenceMessenger.Default.IsRegistered<NavigatedMessage>(this))
            {
                WeakReferenceMessenger.Default.Register<NavigatedMessage>(this, OnNavigated);
            }
        }

        public MainPage(object parameter)
        {
        }

        #endregion Constructors

        public void OnNavigatedTo(object parameter)
        {
            // Makes NavFrame the host into which this page's navigation service loads its views.
            _navigationService.SetContentControl(NavFrame);

            _navigationService.NavigatedViewChanged += (_, args) =>
            {
                if (args.View is ServersPage serversPage)
                {
                    _currentPage = serversPage;
                }
            };
        }

        #region Event Handlers

        private void Icon_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button)
            {
                return;
            }

            if (!_isSubscribed)
            {
                // On every later view change, resizes the main window: 900×736 for servers and
                // 1030×736 for settings.
                _navigationService.NavigatedViewChanged += (_, args) =>
                {
                    switch (args.View)
                    {
                        case ServersPage:
                            _mainWindow?.AnimateContentSize(900, 736);

                            break;

                        case SettingsPage:
                            _mainWindow?.AnimateContentSize(1030, 736);

                            break;
                    }
                };

                _isSubscribed = true;
            }

            // A non-numeric Tag keeps the previous index, so the click just reapplies the current
            // selection.
            if (int.TryParse(button.Tag?.ToString(), out int index))
            {
                currentlySelectedIndex = index;
            }

            // For example, the favourites button (1) gives 1 × 44 = 44.
            var newY = currentlySelectedIndex * BorderHeight;

            IconColorChange(currentlySelectedIndex);

            switch (currentlySelectedIndex)
            {
                case ServersIndex:
                    // The flag tells the servers page whether the frame is currently on settings.
                    // The frame is navigated only when it is not already on a ServersPage.
                    _currentPage.ShowServersListPage(NavFrame.Content is SettingsPage);

                    if (NavFrame.Content is not ServersPage)
                    {
                        _navigationService.NavigateTo<ServersPage>(null, false, PagesEnum.Servers);
                    }

                    break;

                case FavIndex:
                    _currentPage.ShowFavouritePage(NavFrame.Content is SettingsPage);

                    if (NavFrame.Content is not ServersPage)
                    {
                        _navigationService.NavigateTo<ServersPage>(null, false, PagesEnum.FavServers);
                    }

                    break;

                case SettingsIndex:
                    if (NavFrame.Content is not SettingsPage)
                    {
                        _navigationService.NavigateTo<SettingsPage>(_mainWindow, false, PagesEnum.Settings);
                    }

                    break;
            }

            SlideBackground(newY);
        }

        private void SlideBackground(double newY)
        {
            // The animation has no From value, so it starts from the current position. A second
            // click during a slide therefore retargets it smoothly.
            var animation = new DoubleAnimation
            {
                To = newY,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new QuadraticEase
                {
                    EasingMode = EasingMode.EaseOut
                }
            };

            SlidingBorderTransform.BeginAnimation(MediaTranslateTransform.YProperty, animation);
        }

        private void Icon_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is not Button button)
            {
                return;
            }

            // Hover only recolours icons that are not selected, so the selected icon keeps its
            // colour.
            if (int.TryParse(button.Tag?.ToString(), out int index))
            {
                if (index != currentlySelectedIndex)
                {
                    UpdateIconColor([index], HoveredIconColorKey);
                }
            }
        }

        private void Icon_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is not Button button)
            {
                return;
            }

            if (int.TryParse(button.Tag?.ToString(), out int index))
            {
                if (index != currentlySelectedIndex)
                {
                    UpdateIconColor([index], DeselectedIconColorKey);
                }
            }
        }

        private void Icon_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is not Button button)
            {
                return;
            }

            if (int.TryParse(button.Tag?.ToString(), out int index))
            {
                // When keyboard navigation brings focus into the sidebar from inside NavFrame,
                // focus is moved to the selected icon instead of the first icon reached.
                if (index != currentlySelectedIndex && InputManager.Current.MostRecentInputDevice is KeyboardDevice &&
                    IsWithinNavFrame(e.OldFocus))
                {
                    var active = FindButtonByTag(currentlySelectedIndex);

                    if (active is not null && active != button)
                    {
                        // Queued at Input priority so the redirect runs after the current focus
                        // change has finished.
                        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                        {
                            active.Focus();
                            Keyboard.Focus(active);
                        }));

                        return;
                    }
                }

                if (index != currentlySelectedIndex)
                {
                    UpdateIconColor([index], HoveredIconColorKey);
                }
            }
        }

        /// <summary>
        /// Walks up the visual parents. It returns true if the element is NavFrame or lies inside
        /// it, and false for null or non-visual input.
        /// </summary>
        private bool IsWithinNavFrame(IInputElement? element)
        {
            var currentElement = element as DependencyObject;

            while (currentElement is not null)
            {
                if (currentElement == NavFrame)
                {
                    return true;
                }

                currentElement = System.Windows.Media.VisualTreeHelper.GetParent(currentElement);
            }

            return false;
        }

        private void Icon_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is not Button button)
            {
                return;
            }

            if (int.TryParse(button.Tag?.ToString(), out int index))
            {
                if (index != currentlySelectedIndex)
                {
                    UpdateIconColor([index], DeselectedIconColorKey);
                }
            }
        }

        private void UpdateIconColor(int[] targetIndices, string colorResourceKey)
        {
            MediaColor targetColor = (MediaColor)FindResource(colorResourceKey);

            foreach (int index in targetIndices)
            {
                // Skips indices that have no clone, which happens when their icon resource was not
                // found.
                if (!clonedIcons.TryGetValue(index, out var icon))
                {
                    continue;
                }

                if (icon?.Drawing is MediaDrawingGroup group)
                {
                    foreach (var child in group.Children)
                    {
                        if (child is MediaGeometryDrawing geometry)
                        {
                            if (geometry.Pen?.Brush is MediaSolidColorBrush penBrush)
                            {
                                // A frozen brush cannot be animated, so it is swapped for an
                                // unfrozen clone inside the drawing before the animation starts.
                                var writable = penBrush.IsFrozen ? penBrush.Clone() : penBrush;

                                geometry.Pen.Brush = writable;

                                AnimateBrushColor(writable, targetColor);
                            }

                            if (geometry.Brush is MediaSolidColorBrush brush)
                            {
                                var writable = brush.IsFrozen ? brush.Clone() : brush;

                                geometry.Brush = writable;

                                AnimateBrushColor(writable, targetColor);
                            }
                        }
                    }

                    // Points the button's Image at this clone so the recoloured drawing is the one
                    // displayed.
                    if (FindButtonByTag(index)?.Content is System.Windows.Controls.Image image)
                    {
                        image.Source = icon;
                    }
                }
            }
        }

        private void AnimateBrushColor(MediaSolidColorBrush brush, MediaColor targetColor)
        {
            // Runs for 150 ms from the brush's current colour, so an interrupted hover fade
            // continues from wherever it had reached.
            var animation = new ColorAnimation
            {
                From = brush.Color,
                To = targetColor,
                Duration = TimeSpan.FromMilliseconds(150),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            brush.BeginAnimation(MediaSolidColorBrush.ColorProperty, animation);
        }

        /// <summary>
        /// Recolours all three slots: the selected index gets the selected colour and the other two
        /// get the deselected colour.
        /// </summary>
        private void IconColorChange(int selectedIndex)
        {
            currentlySelectedIndex = selectedIndex;

            foreach (int index in Enumerable.Range(0, 3))
            {
                string colorResourceKey = index == selectedIndex ?
                    SelectedIconColorKey : DeselectedIconColorKey;

                UpdateIconColor([index], colorResourceKey);
            }
        }

        /// <summary>
        /// Searches only the direct children of SidebarStack by comparing Tag strings. It returns
        /// null when no button has the tag.
        /// </summary>
        private Button FindButtonByTag(int tag)
        {
            foreach (var child in SidebarStack.Children)
            {
                if (child is Button button)
                {
                    if (button.Tag?.ToString() == tag.ToString())
                    {
                        return button;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Re-clones from the current application resources, which may have been replaced by a
        /// theme change. The new clones carry the resources' default colours.
        /// </summary>
        private void InitializeIconClones()
        {
            string[] iconKeys = { ServersIconKey, FavIconKey, SettingsIconKey };

            for (int i = 0; i < iconKeys.Length; i++)
            {
                if (Application.Current.Resources[iconKeys[i]] is MediaDrawingImage original)
                {
                    var clone = original.Clone();

                    clonedIcons[i] = clone;

                    if (FindButtonByTag(i)?.Content is System.Windows.Controls.Image btnImage)
                    {
                        btnImage.Source = clone;
                    }
                }
            }

            // After a theme change, the settings icon is marked selected and the other two are
            // deselected.
            if (_isThemeChanged)
            {
                IconColorChange(SettingsIndex);

                _isThemeChanged = false;
            }
        }

        #endregion Event Handlers

        #region Private Methodss

        /// <summary>
        /// Keeps the sidebar in step with navigation announced by message, for the servers,
        /// favourites and settings pages only.
        /// </summary>
        private void OnNavigated(object recipient, NavigatedMessage message)
        {
            if (message.Page is PagesEnum.Servers or PagesEnum.FavServers or PagesEnum.Settings)
            {
                var previousIndex = currentlySelectedIndex;

                currentlySelectedIndex = message.Page switch
                {
                    PagesEnum.Servers => ServersIndex,
                    PagesEnum.FavServers => FavIndex,
                    PagesEnum.Settings => SettingsIndex,
                    _ => currentlySelectedIndex
                };

                // Recolouring and sliding happen only when the selection actually changed, so
                // animations are not restarted needlessly.
                if (previousIndex != currentlySelectedIndex)
                {
                    IconColorChange(currentlySelectedIndex);
                    SlideBackground(currentlySelectedIndex * BorderHeight);
                }

                switch (message.Page)
                {
                    case PagesEnum.Servers:
                        // Switches the servers page to the requested view only when that view is
                        // not already visible.
                        if (!_currentPage.IsListVisible)
                        {
                            _currentPage.ShowServersListPage(true);
                        }

                        break;

                    case PagesEnum.FavServers:
                        if (!_currentPage.IsFavVisible)
                        {
                            _currentPage.ShowFavouritePage(true);
                        }

                        break;
                }
            }
        }

        #endregion Private Methodss

        #region Properties

        public double NavFrameWidth { get; set; }

        public double NavFrameHeight { get; set; }

        #endregion Properties

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion INotifyPropertyChanged
    }
}
