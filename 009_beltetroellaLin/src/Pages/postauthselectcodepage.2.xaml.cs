/*
 * Shows the user's activation codes after sign-in and lets them pick one. The page binds to the
 * shared PostAuthSelectCodeViewModel. A click on a code's button passes the ActivationCode in its
 * Tag to SelectCode. When a PostAuthSelectedCodeChangedMessage arrives, the page opens MainPage on
 * the main navigator and ServersPage on the container navigator. Back returns through the main
 * navigator and Close calls SkipAuth. Hovering an unselected item forwards the hover to its
 * CustomRadioButton and fades the item's border toward the StrokeBrand colour, then back to
 * transparent on leave.
 */
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Controls;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Infrastructure.Interfaces;
using beltetro.ellaLin.Infrastructure.Services;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Services;
using beltetro.ellaLin.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace beltetro.ellaLin.Pages
{
    /// <summary>
    /// Логика взаимодействия для PostAuthSelectCodePage.xaml
    /// </summary>
    public partial class PostAuthSelectCodePage : UserControl
    {
        /// <summary>
        /// Taken from the service locator when the page is built; only the close button uses it.
        /// </summary>
        private readonly IAuthService _authService = ServiceLocator.AuthService;
        private readonly INavigationService? _navigationService;
        public PostAuthSelectCodePage()
        {
            _navigationService = NavigationServiceFactory.Get((NavigationKeys)NavigationKeys.Main);
            InitializeComponent();

            // The view model comes from the locator, so every instance of this page shares the
            // same one.
            DataContext = ViewModelLocator.PostAuthSelectCodeViewModel;

            // WeakReferenceMessenger throws if the same recipient registers twice for one message
            // type, so registration happens only if this instance is not yet registered. The
            // messenger holds the page only weakly, so the subscription does not keep the page
            // alive.
            if (!WeakReferenceMessenger.Default.IsRegistered<PostAuthSelectedCodeChangedMessage>(this)) {
                WeakReferenceMessenger.Default.Register<PostAuthSelectedCodeChangedMessage>(this, (_, _) =>
                {
                    // Main navigation switches to MainPage first. Then the container navigator, if
                    // one is registered, shows ServersPage with PagesEnum.Servers as its page
                    // data.
                    _navigationService?.NavigateTo<MainPage>();
                    NavigationServiceFactory.Get((NavigationKeys)NavigationKeys.Container)?.NavigateTo<ServersPage>(pageData: PagesEnum.Servers);
                });
            }

        }

        private void BackBtn(object sender, RoutedEventArgs e)
        {
            _navigationService?.GoBack();
        }

        private void CloseBtn(object sender, RoutedEventArgs e) {
            _authService.SkipAuth();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Only a Button whose Tag holds an ActivationCode does anything; any other sender or
            // Tag is ignored.
            if(sender is Button s && s.Tag is ActivationCode a) {
                ViewModelLocator.PostAuthSelectCodeViewModel.SelectCode(a);
            }
        }

        private void ItemBorder_MouseEnter(object sender, MouseEventArgs e)
        {
            // Each item's Border keeps its CustomRadioButton in Tag, so hovering anywhere on the
            // border gives the same hover look as hovering the radio button.
            if (sender is Border b && b.Tag is CustomRadioButton r)
            {
                // CustomRadioButton сам поменяет фон/цвет текста
                r.OnMouseEnter(r, null);

                // если не выбрана — анимируем только границу
                if (!r.IsChecked)
                {
                    // FindResource looks up through the element tree and the application
                    // resources, and throws if no StrokeBrand key is found.
                    var fromBrush = FindResource("StrokeBrand") as SolidColorBrush;
                    var toColor = fromBrush!.Color;

                    // With only To set, the animation starts from the brush's current colour. So
                    // if the pointer leaves mid-fade, the reverse fade continues from wherever the
                    // colour is.
                    var anim = new ColorAnimation
                    {
                        To = toColor,
                        Duration = TimeSpan.FromMilliseconds(200),
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                    };

                    var brush = b.BorderBrush as SolidColorBrush;
                    // A frozen brush, such as one shared from a XAML resource, cannot be animated.
                    // It is swapped for a new unfrozen brush of the same colour. A non-solid or
                    // missing brush is replaced with one that starts transparent.
                    if (brush == null || brush.IsFrozen)
                    {
                        brush = new SolidColorBrush(
                            (b.BorderBrush as SolidColorBrush)?.Color ?? Colors.Transparent
                        );
                        b.BorderBrush = brush;
                    }

                    // BeginAnimation replaces any running colour animation on this brush, so the
                    // enter and leave fades never stack.
                    brush.BeginAnimation(SolidColorBrush.ColorProperty, anim);
                }
            }
        }

        private void ItemBorder_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is Border b && b.Tag is CustomRadioButton r)
            {
                r.OnMouseLeave(r, null);

                if (!r.IsChecked)
                {
                    // Fades the border out to transparent over the same 200 ms ease-out as the
                    // fade-in.
                    var toColor = Colors.Transparent;

                    var anim = new ColorAnimation
                    {
                        To = toColor,
                        Duration = TimeSpan.FromMilliseconds(200),
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                    };

                    var brush = b.BorderBrush as SolidColorBrush;
                    // Same swap as on mouse enter, so leave also works when enter never ran and
                    // the border still holds a frozen brush.
                    if (brush == null || brush.IsFrozen)
                    {
                        brush = new SolidColorBrush(
                            (b.BorderBrush as SolidColorBrush)?.Color ?? Colors.Transparent
                        );
                        b.BorderBrush = brush;
                    }

                    brush.BeginAnimation(SolidColorBrush.ColorProperty, anim);
                }
            }
        }

    }
}
