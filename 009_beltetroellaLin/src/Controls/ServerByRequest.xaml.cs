/*
 * A clickable card with Command, CommandParameter, CountryName and IconPath dependency properties.
 * A click runs Command only when CanExecute accepts the current parameter. Mouse enter and leave
 * animate the background brush's color over 200 ms towards the application resources
 * SecondaryBlockColor and PrimaryBlockColor. The control listens for ThemeChangedMessage through
 * the weak-reference messenger and then replays the leave animation, so the background picks up
 * the newly loaded primary color.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Input;

using CommunityToolkit.Mvvm.Messaging;

using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Infrastructure.Extensions;

namespace beltetro.ellaLin.Controls
{
    /// <summary>
    /// Логика взаимодействия для ServerByRequest.xaml
    /// </summary>
    public partial class ServerByRequest : UserControl
    {
        /// <summary>
        /// The default is null, in which case clicking does nothing.
        /// </summary>
        public static readonly DependencyProperty CommandProperty = DependencyProperty.Register(
            name: nameof(Command),
            propertyType: typeof(ICommand),
            ownerType: typeof(ServerByRequest),
            typeMetadata: new PropertyMetadata(defaultValue: null)
        );

        public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.Register(
            name: nameof(CommandParameter),
            propertyType: typeof(Object),
            ownerType: typeof(ServerByRequest),
            typeMetadata: new PropertyMetadata(defaultValue: null)
        );

        public static readonly DependencyProperty CountryNameProperty = DependencyProperty.Register(
            name: nameof(CountryName),
            propertyType: typeof(String),
            ownerType: typeof(ServerByRequest),
            typeMetadata: new PropertyMetadata(defaultValue: String.Empty)
        );

        public static readonly DependencyProperty IconPathProperty = DependencyProperty.Register(
            name: nameof(IconPath),
            propertyType: typeof(String),
            ownerType: typeof(ServerByRequest),
            typeMetadata: new PropertyMetadata(defaultValue: String.Empty)
        );

            public ServerByRequest()
        {
            InitializeComponent();

            // Registering the same recipient twice for one message type throws, so the check
            // guards the call. The weak reference does not keep the control alive once it leaves
            // the UI.
            if (!WeakReferenceMessenger.Default.IsRegistered<ThemeChangedMessage>(this))
            {
                WeakReferenceMessenger.Default.Register<ThemeChangedMessage> (this, (_, _) => 
                {
                    this.ResetColors();
                });
            }
        }
        
        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }
        
        public Object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        public String CountryName
        {
            get => (String)GetValue(CountryNameProperty);
            set => SetValue(CountryNameProperty, value);
        }

        public String IconPath
        {
            get => (String)GetValue(IconPathProperty);
            set => SetValue(IconPathProperty, value);
        }

        private void BtnClick(Object _, RoutedEventArgs e)
        {
            // A null Command makes the comparison false, so nothing runs; CanExecute and Execute
            // receive the same parameter.
            if (Command?.CanExecute(CommandParameter) == true)
                Command.Execute(CommandParameter);
        }

        private void Border_MouseEnter(Object sender, MouseEventArgs e)
        {
            AnimateBorder(true);
        }

        private void Border_MouseLeave(Object sender, MouseEventArgs e)
        {
            AnimateBorder(false);
        }

        private void AnimateBorder(Boolean enter)
        {
            // Frozen brushes cannot be animated, so with a frozen or non-solid background the
            // hover effect is skipped entirely.
            if (BtnBorder.Background is SolidColorBrush brush && !brush.IsFrozen)
            {
                // The start color is the brush's current, possibly mid-animation value, so leaving
                // during an enter animation reverses smoothly from where it is.
                Color fromColor = brush.Color;
                Color toColor = enter
                    ? (Color)Application.Current.Resources["SecondaryBlockColor"]
                    : (Color)Application.Current.Resources["PrimaryBlockColor"];

                var animation = new ColorAnimation
                {
                    From = fromColor,
                    To = toColor,
                    Duration = TimeSpan.FromMilliseconds(200)
                };

                // This replaces any running color animation, and the final color is held once it
                // ends.
                brush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
            }
        }

        private void ResetColors()
        {
            // The target color is read from the resources at call time, so after a theme switch
            // the new primary color is used.
            AnimateBorder(false);
        }
    }
}
