/*
 * Implements an on/off switch whose knob slides and whose background brushes follow the checked
 * state. A left click flips IsChecked, and the property's change callback then animates the knob
 * and the background colour. After the animation starts, the callback reapplies the resource
 * brushes for the new state. Theme-change messages re-read the knob fill and the state brushes
 * from the current resources.
 */
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Models.Messages;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace beltetro.ellaLin.Controls
{
    public partial class AnimatedToggle : UserControl
    {
        /// <summary>
        /// Binds two-way by default, so a click that flips the value also writes it back to a bound
        /// source. Every change, whether from code, XAML or a binding, runs OnIsCheckedChanged.
        /// </summary>
        public static readonly DependencyProperty IsCheckedProperty =
            DependencyProperty.Register(
                nameof(IsChecked), typeof(bool), typeof(AnimatedToggle),
                new FrameworkPropertyMetadata(
                    false,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnIsCheckedChanged));

        public static readonly DependencyProperty ContentProperty =
            DependencyProperty.Register(
                nameof(Content), typeof(string), typeof(AnimatedToggle),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// Holds the background brush for the current state. UpdateVisual sets it to an animating
        /// brush, and UpdateBrushes then sets it to the plain resource brush.
        /// </summary>
        public static readonly DependencyProperty BackgroundBrushProperty =
            DependencyProperty.Register(
                nameof(BackgroundBrush), typeof(Brush), typeof(AnimatedToggle),
                new PropertyMetadata(null));

        public bool IsChecked
        {
            get => (bool)GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }

        public string Content
        {
            get => (string)GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }

        public Brush BackgroundBrush
        {
            get => (Brush)GetValue(BackgroundBrushProperty);
            set => SetValue(BackgroundBrushProperty, value);
        }

        public AnimatedToggle()
        {
            InitializeComponent();

            // Places the knob at its start offset directly, without animation, before any state
            // change arrives.
            EllipseTranslateTransform.X = IsChecked ? 20 : 0;

            MouseLeftButtonDown += AnimatedToggle_MouseLeftButtonDown;

            UpdateBrushes();

            // Регистрируем получателя сообщений
            if (!WeakReferenceMessenger.Default.IsRegistered<ThemeChangedMessage>(this))
            {
                // Register throws if this recipient is already registered for the message type,
                // hence the check. The weak messenger does not keep the control alive.
                WeakReferenceMessenger.Default.Register<ThemeChangedMessage>(this, OnThemeChanged);
            }
        }

        // Обработчик смены темы
        private void OnThemeChanged(object recipient, ThemeChangedMessage message)
        {            
            // FindResource throws when a key is missing, so ContentItem, CheckActiveBg and CheckBg
            // must resolve from this control.
            Circle.Fill = (Brush)this.FindResource("ContentItem");            
            UpdateBrushes();
        }


        private static void OnIsCheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is AnimatedToggle toggle)
            {
                // The animation runs first. UpdateBrushes then assigns the state's resource
                // brushes to CheckBorder and BackgroundBrush.
                toggle.UpdateVisual((bool)e.NewValue);
                toggle.UpdateBrushes();
            }
        }

        private void AnimatedToggle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A disabled toggle ignores clicks and leaves the event unhandled.
            if (!IsEnabled) return;

            IsChecked = !IsChecked;
            // Marking the event handled stops it from bubbling to parent elements.
            e.Handled = true;
        }

        private void UpdateVisual(bool newState)
        {
            // Анимация круга
            var translateAnimation = new DoubleAnimation
            {
                To = newState ? 16 : 0,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };
            // With only To set, the knob moves from wherever it currently is, so a quick second
            // click reverses mid-way. Example: unchecking starts at 16 and slides to 0 in 200 ms.
            EllipseTranslateTransform.BeginAnimation(TranslateTransform.XProperty, translateAnimation);

            // Способ доступа к цвету используя динамические ресурсы
            Color oldColor = (BackgroundBrush as SolidColorBrush)?.Color ??
                             ((SolidColorBrush)FindResource("CheckBg")).Color;

            // The start colour is the current BackgroundBrush colour when that brush is a
            // SolidColorBrush, otherwise the CheckBg colour. Both keys must resolve to a
            // SolidColorBrush, or the casts throw.
            Color newColor = ((SolidColorBrush)FindResource(
                newState ? "CheckActiveBg" : "CheckBg")).Color;

            // Анимация фона
            var colorAnimation = new ColorAnimation
            {
                From = oldColor,
                To = newColor,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };

            // A fresh brush is animated so the colour change never touches a shared resource
            // brush. It starts at oldColor, so nothing jumps before the first frame.
            var newBrush = new SolidColorBrush(oldColor);
            newBrush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
            BackgroundBrush = newBrush;
        }

        // Метод для обновления кисти фона в зависимости от состояния
        private void UpdateBrushes()
        {
            // Обновляем кисти непосредственно
            CheckBorder.Background = IsChecked
                ? (Brush)this.FindResource("CheckActiveBg")
                : (Brush)this.FindResource("CheckBg");

            // Если используется для анимации, обновляем и эту кисть
            BackgroundBrush = IsChecked
                ? (Brush)this.FindResource("CheckActiveBg")
                : (Brush)this.FindResource("CheckBg");
        }
    }
}
