/*
 * Drives a three-icon sidebar that switches a nested navigation frame between a servers view (with
 * list and favourites modes) and a settings view, keeping the icon colours and a sliding highlight
 * in step with the selection. The constructor creates a navigation service, registers it under the
 * main key, keeps a reference to the latest ServersPage it shows, and subscribes to theme and
 * navigation messages. Icon clicks and incoming NavigatedMessage values both set
 * currentlySelectedIndex, recolour the icons through IconColorChange and slide the highlight by
 * index times BorderHeight. The icons are per-page clones of shared DrawingImage resources, so
 * their brushes can be animated on this page's copies. OnNavigatedTo must bind the service to
 * NavFrame before any navigation can show a view.
 */
using beltetro.ellaLin.Infrastructure.Interfaces;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Services;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CommunityToolkit.Mvvm.Messaging;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using UserControl = System.Windows.Controls.UserControl;

namespace beltetro.ellaLin.Pages;

/// <summary>
/// Interaction logic for MainPage.xaml
/// </summary>
public partial class MainPage : Page, INavigable
{
    /// <summary>
    /// Vertical distance in pixels between icon slots; the highlight's offset is index × 44, so
    /// index 2 gives 88.
    /// </summary>
    private const int BorderHeight = 44;
    /// <summary>
    /// Keyed by button Tag index: 0 Servers, 1 FavServers, 2 Settings, each holding this page's own
    /// copy of the icon image.
    /// </summary>
    private readonly Dictionary<int, DrawingImage> clonedIcons = new();
    private readonly MainWindow _mainWindow;
    private readonly INavigationService _navigationService;
    /// <summary>
    /// Latest ServersPage shown in NavFrame, captured by the NavigatedViewChanged handlers;
    /// Icon_Click and OnNavigated call it to switch between the list and favourites modes.
    /// </summary>
    private ServersPage _currentPage;
    /// <summary>
    /// Makes Icon_Click attach its window-resize handler once, on the first click.
    /// </summary>
    private bool _isSubscribed;
    /// <summary>
    /// Set by the theme message so that InitializeIconClones reapplies the selection colours after
    /// rebuilding the clones.
    /// </summary>
    private bool _isThemeChanged = false;
    /// <summary>
    /// 0 is servers, 1 favourites, 2 settings; this matches the button Tags and the order of keys
    /// in InitializeIconClones.
    /// </summary>
    private int currentlySelectedIndex;

    public double NavFrameWidth { get; set; }
    public double NavFrameHeight { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public MainPage()
    {
        InitializeComponent();
        // Clones must exist before IconColorChange(0) runs, because UpdateIconColor skips any
        // index missing from clonedIcons.
        InitializeIconClones();
        IconColorChange(0);
        _navigationService = new NavigationService();
        // Registering under NavigationKeys.Main lets other code fetch this nested service from the
        // factory.
        NavigationServiceFactory.Register(NavigationKeys.Main, _navigationService);
        _navigationService.NavigatedViewChanged += (sender, args) =>
        {
            if (args.View is ServersPage t) _currentPage = t;
        };
        // If the main window is not a MainWindow, _mainWindow stays null and the resize calls are
        // skipped through the ?. operator.
        if (Application.Current.MainWindow is MainWindow w) _mainWindow = w;
        // WeakReferenceMessenger throws when the same recipient registers twice for one message
        // type, so both registrations are guarded.
        if (!WeakReferenceMessenger.Default.IsRegistered<ThemeChangedMessage>(this))
        {
            WeakReferenceMessenger.Default.Register<ThemeChangedMessage>(this, (r, message) =>
            {
                // The clones are rebuilt from the resources, which now hold the new theme, and the
                // flag makes InitializeIconClones recolour them afterwards.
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

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Keeps the sidebar in step with navigation started elsewhere; pages other than the three
    /// sidebar targets are ignored.
    /// </summary>
    private void OnNavigated(object recipient, NavigatedMessage message)
    {
        var page = message.Page;
        if (page is not (PagesEnum.Servers or PagesEnum.FavouriteServersPage
            or PagesEnum.Settings)) return;

        var oldIndex = currentlySelectedIndex;

        // Map page to icon index
        currentlySelectedIndex = page switch
        {
            PagesEnum.Servers => 0,
            PagesEnum.FavouriteServersPage => 1,
            PagesEnum.Settings => 2,
            _ => currentlySelectedIndex
        };

        // Recolour and slide only on a real change, e.g. Servers to Settings moves the highlight
        // from 0 to 88.
        if (oldIndex != currentlySelectedIndex)
        {
            IconColorChange(currentlySelectedIndex);
            SlideBackground(currentlySelectedIndex * BorderHeight);
        }

        // Switches the ServersPage's inner mode only when the requested part is not already
        // visible; this relies on _currentPage having been set by an earlier navigation.
        switch (page)
        {
            case PagesEnum.Servers when !_currentPage.IsListVisible:
                _currentPage.ShowServersListPage(true);
                break;
            case PagesEnum.FavouriteServersPage when !_currentPage.IsFavVisible:
                _currentPage.ShowFavouritePage(true);
                break;
        }
    }

    /// <summary>
    /// Must run before any NavigateTo call so the service has a host control; it also adds another
    /// ServersPage-tracking handler.
    /// </summary>
    public void OnNavigatedTo(object parameter)
    {
        _navigationService.SetContentControl(NavFrame);
        _navigationService.NavigatedViewChanged += (sender, args) =>
        {
            if (args.View is ServersPage t) _currentPage = t;
        };
    }

    /// <summary>
    /// The button's Tag supplies the new index; if the Tag is not numeric, the previous index is
    /// kept and the same icon is reselected.
    /// </summary>
    private void Icon_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button)
        {
            if (!_isSubscribed)
            {
                // After this, each view change resizes the window: 900×736 for ServersPage and
                // 1030×736 for SettingsPage.
                _navigationService.NavigatedViewChanged += (_, args) =>
                {
                    switch (args.View)
                    {
                        case ServersPage:
                            _mainWindow?.AnimateContentSize(targetWidth: 900, targetHeight: 736);
                            break;
                        case SettingsPage:
                            _mainWindow?.AnimateContentSize(targetWidth: 1030, targetHeight: 736);
                            break;
                    }
                };
                _isSubscribed = true;
            }
            if (int.TryParse(button.Tag?.ToString(), out var newIndex))
            {
                currentlySelectedIndex = newIndex;
            }

            var target = currentlySelectedIndex * BorderHeight;
            IconColorChange(currentlySelectedIndex);

            // For 0 and 1, the kept ServersPage switches mode first, receiving whether settings is
            // currently in the frame; then the frame navigates to the servers view only if that
            // view is not already showing.
            switch (currentlySelectedIndex)
            {
                case 0:
                    _currentPage.ShowServersListPage(NavFrame.Content is SettingsPage);
                    if (NavFrame.Content is not ServersPage)
                        _navigationService.NavigateTo<ServersPage>(pagesEnum: PagesEnum.Servers);
                    break;
                case 1:
                    _currentPage.ShowFavouritePage(NavFrame.Content is SettingsPage);
                    if (NavFrame.Content is not ServersPage)
                        _navigationService.NavigateTo<ServersPage>(pagesEnum: PagesEnum.FavouriteServersPage);
                    break;
                case 2:
                    if (NavFrame.Content is not SettingsPage)
                        _navigationService.NavigateTo<SettingsPage>(_mainWindow, pagesEnum: PagesEnum.Settings);
                    break;
            }

            // The highlight moves last, after the frame has switched.
            SlideBackground(target);
        }
    }

    /// <summary>
    /// With no From set, each 300 ms ease-out starts from the transform's current animated value,
    /// so a quick second click redirects the slide smoothly.
    /// </summary>
    private void SlideBackground(double newY)
    {
        var animation = new DoubleAnimation
        {
            To = newY,
            Duration = TimeSpan.FromMilliseconds(300),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };

        SlidingBorderTransform.BeginAnimation(TranslateTransform.YProperty, animation);
    }

    /// <summary>
    /// The hover and focus handlers skip the selected icon so it keeps SelectedIconColor; entering
    /// or gaining focus gives the hover colour, and leaving or losing focus restores the deselected
    /// colour.
    /// </summary>
    private void Icon_MouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is Button button)
        {
            if (int.TryParse(button.Tag?.ToString(), out var targetIndex) && targetIndex != currentlySelectedIndex)
            {
                UpdateIconColor([targetIndex], "HoveredIconColor");
            }
        }
    }

    private void Icon_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is Button button)
        {
            if (int.TryParse(button.Tag?.ToString(), out var targetIndex) && targetIndex != currentlySelectedIndex)
            {
                UpdateIconColor([targetIndex], "DeselectedIconColor");
            }
        }
    }

    private void Icon_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is Button button)
        {
            if (int.TryParse(button.Tag?.ToString(), out var targetIndex) && targetIndex != currentlySelectedIndex)
            {
                UpdateIconColor([targetIndex], "HoveredIconColor");
            }
        }
    }

    private void Icon_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is Button button)
        {
            if (int.TryParse(button.Tag?.ToString(), out var targetIndex) && targetIndex != currentlySelectedIndex)
            {
                UpdateIconColor([targetIndex], "DeselectedIconColor");
            }
        }
    }

    /// <summary>
    /// FindResource throws if the key is missing, and the cast fails if the resource is not a
    /// Color. Only the direct GeometryDrawing children of the clone's DrawingGroup are recoloured,
    /// for both pen and fill.
    /// </summary>
    private void UpdateIconColor(int[] targetIndices, string colorResourceKey)
    {
        var themeColor = (Color)FindResource(colorResourceKey);

        foreach (var targetIndex in targetIndices)
        {
            if (clonedIcons.TryGetValue(targetIndex, out var clonedIcon))
            {
                if (clonedIcon?.Drawing is DrawingGroup group)
                {
                    foreach (var child in group.Children)
                    {
                        if (child is GeometryDrawing geoDrawing)
                        {
                            if (geoDrawing.Pen?.Brush is SolidColorBrush penBrush)
                            {
                                // A frozen brush cannot be animated, so an unfrozen copy replaces
                                // it in the drawing first.
                                var newPenBrush = penBrush.IsFrozen ? penBrush.Clone() : penBrush;
                                geoDrawing.Pen.Brush = newPenBrush;
                                AnimateBrushColor(newPenBrush, themeColor);
                            }

                            if (geoDrawing.Brush is SolidColorBrush fillBrush)
                            {
                                var newFillBrush = fillBrush.IsFrozen ? fillBrush.Clone() : fillBrush;
                                geoDrawing.Brush = newFillBrush;
                                AnimateBrushColor(newFillBrush, themeColor);
                            }
                        }
                    }

                    // Обновляем быстро без анимации на уровне всего рисунка
                    if (FindButtonByTag(targetIndex)?.Content is Image imgControl)
                    {
                        // Reassigning the source makes the button's Image show this page's clone.
                        imgControl.Source = clonedIcon;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Fades from the brush's present colour to the target over 150 ms; a new call replaces any
    /// animation already running on that brush.
    /// </summary>
    private void AnimateBrushColor(SolidColorBrush brush, Color targetColor)
    {
        var colorAnim = new ColorAnimation
        {
            From = brush.Color,
            To = targetColor,
            Duration = TimeSpan.FromMilliseconds(150),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        brush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnim);
    }

    /// <summary>
    /// Also sets currentlySelectedIndex, so callers use it to change the selection as well as the
    /// colours; exactly one of the three icons gets the selected colour.
    /// </summary>
    private void IconColorChange(int selectedIndex)
    {
        currentlySelectedIndex = selectedIndex;
        var totalButtons = 3;

        for (var i = 0; i < totalButtons; i++)
        {
            var resourceKey = i == selectedIndex ? "SelectedIconColor" : "DeselectedIconColor";
            UpdateIconColor([i], resourceKey);
        }
    }

    /// <summary>
    /// Compares Tag text with the index and searches only the direct children of SidebarStack;
    /// returns null when no button matches.
    /// </summary>
    private Button? FindButtonByTag(int tag)
    {
        foreach (var child in SidebarStack.Children)
        {
            if (child is Button button && button.Tag?.ToString() == tag.ToString())
                return button;
        }

        return null;
    }

    /// <summary>
    /// The order of the keys gives each icon's index. A missing resource, or one that is not a
    /// DrawingImage, leaves that index with its earlier clone or none.
    /// </summary>
    private void InitializeIconClones()
    {
        var keys = new[] { "Servers", "FavServers", "Settings" };

        for (var i = 0; i < keys.Length; i++)
        {
            if (Application.Current.Resources[keys[i]] is DrawingImage original)
            {
                var clone = original.Clone();
                clonedIcons[i] = clone;

                if (FindButtonByTag(i)?.Content is Image imgControl)
                {
                    imgControl.Source = clone;
                }
            }
        }

        // The new clones carry the resource colours, so after a theme change the selection is
        // reapplied with index 2 marked as selected.
        if (_isThemeChanged)
        {
            IconColorChange(2);
            _isThemeChanged = false;
        }
    }
}
