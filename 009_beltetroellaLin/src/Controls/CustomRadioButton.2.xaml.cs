/*
 * A clickable box that acts as a radio button: checking it, by click or by setting IsChecked,
 * unchecks every other CustomRadioButton with the same GroupName anywhere in the hosting Window's
 * visual tree. IsChecked drives the check mark's visibility and a background taken from
 * application resources. Border colors fade over 200 ms between a normal brush captured from
 * BorderBrush at Loaded and a hover brush from resources; before Loaded both are null and no fade
 * runs. A ThemeChangedMessage re-reads the resource-based colors.
 */
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models.Messages;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace beltetro.ellaLin.Controls
{
    public partial class CustomRadioButton : UserControl
    {
        // Define the IsChecked property
        public static readonly DependencyProperty IsCheckedProperty =
           DependencyProperty.Register("IsChecked",
                                        typeof(bool),
                                        typeof(CustomRadioButton),
                                        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsCheckedChanged));

        // Define the Content property
        public static readonly DependencyProperty ContentProperty =
            DependencyProperty.Register("Content",
                                        typeof(string),
                                        typeof(CustomRadioButton),
                                        new PropertyMetadata(string.Empty));

        /// <summary>
        /// Defaults to empty, so all buttons that never set GroupName form one shared group.
        /// </summary>
        public static readonly DependencyProperty GroupNameProperty =
            DependencyProperty.Register("GroupName",
                                        typeof(string),
                                        typeof(CustomRadioButton),
                                        new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value",
                                        typeof(object),
                                        typeof(CustomRadioButton),
                                        new PropertyMetadata(null));

        public object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        // IsChecked property wrapper
        public bool IsChecked
        {
            get { return (bool)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        // Content property wrapper
        public string Content
        {
            // Registered on this type, so it is separate from ContentControl.Content and setting
            // it does not replace the control's markup content.
            get { return (string)GetValue(ContentProperty); }
            set { SetValue(ContentProperty, value); }
        }

        public string GroupName
        {
            get { return (string)GetValue(GroupNameProperty); }
            set { SetValue(GroupNameProperty, value); }
        }

        private const string HoverColorKey = "CheckActiveBgHover";
        public CustomRadioButton()
        {
            InitializeComponent();
            MouseEnter += OnMouseEnter;
            MouseLeave += OnMouseLeave;
            // Checking happens on the left button press, not on release.
            MouseLeftButtonDown += OnMouseLeftButtonUp;
            Loaded += OnLoaded;
            // Runs before Loaded, while both border brushes are still null, so only the check mark
            // visibility takes effect here.
            UpdateVisualState();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // WeakReferenceMessenger throws if a recipient registers twice for one message type,
            // and Loaded runs again whenever the control is reattached, so the registration is
            // guarded.
            if (!WeakReferenceMessenger.Default.IsRegistered<ThemeChangedMessage>(this))
            {
                // 注册消息监听
                WeakReferenceMessenger.Default.Register<ThemeChangedMessage>(this, OnThemeChanged);
            }
            // The control's BorderBrush, or transparent when none is set, becomes the normal
            // brush; if it is not a SolidColorBrush the normal brush stays null and border fades
            // are skipped.
            CheckboxBorder.BorderBrush = BorderBrush ?? new SolidColorBrush(Colors.Transparent);
            _normalBorderBrush = CheckboxBorder.BorderBrush as SolidColorBrush;
            _hoverBorderBrush = TryFindResource(HoverColorKey) as SolidColorBrush;
            UpdateBackground();
        }

        /// <summary>
        /// Only the hover brush is re-read here; the normal brush keeps the value captured at
        /// Loaded.
        /// </summary>
        private void OnThemeChanged(object recipient, ThemeChangedMessage message)
        {
            UpdateVisualState();
            UpdateBackground();
            _hoverBorderBrush = TryFindResource(HoverColorKey) as SolidColorBrush;
        }

        private void UpdateBackground()
        {
            string resourceKey = IsChecked ? "CheckActiveBg" : "CheckBg";

            // Looks only in application-level resources; a missing key leaves the background
            // unchanged.
            if (Application.Current.TryFindResource(resourceKey) is SolidColorBrush brush)
            {
                CheckboxBorder.Background = brush;
            }
        }

        SolidColorBrush _hoverBorderBrush;
        SolidColorBrush _normalBorderBrush;
        /// <summary>
        /// Fades from the normal color to the hover color on a fresh copy of the normal brush.
        /// </summary>
        public void OnMouseEnter(object sender, MouseEventArgs e)
        {
            ApplyColorAnimation(_hoverBorderBrush, _normalBorderBrush, (brush) => CheckboxBorder.BorderBrush = brush);
        }

        public void OnMouseLeave(object sender, MouseEventArgs e)
        {
            ApplyColorAnimation(_normalBorderBrush, _hoverBorderBrush, (brush) => CheckboxBorder.BorderBrush = brush);
        }

        /// <summary>
        /// Clicking a checked button does not uncheck it; setting IsChecked also runs
        /// OnIsCheckedChanged, which sweeps the group and refreshes the visuals.
        /// </summary>
        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!IsChecked)
            {
                IsChecked = true;
                SetCheckedInGroup();
            }
            UpdateVisualState();
            UpdateBackground();
        }

        /// <summary>
        /// Unchecking another button re-enters here with IsChecked false, so only the newly checked
        /// button sweeps the group and the recursion ends there.
        /// </summary>
        private static void OnIsCheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var radioButton = (CustomRadioButton)d;
            if (radioButton.IsChecked)
            {
                radioButton.SetCheckedInGroup();
            }
            radioButton.UpdateVisualState();
            radioButton.UpdateBackground();
        }

        /// <summary>
        /// Depth-first walk of the whole subtree; matching buttons other than this one are set to
        /// false, which changes nothing for those already false.
        /// </summary>
        private void SetCheckedInGroupRecursive(DependencyObject parent)
        {
            var childCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is CustomRadioButton radioButton && radioButton != this && radioButton.GroupName == GroupName)
                {
                    radioButton.IsChecked = false;
                }
                SetCheckedInGroupRecursive(child);
            }
        }

        private void SetCheckedInGroup()
        {
            // Climbs to the enclosing Window; if there is none, e.g. before the control is
            // attached, no other button is unchecked.
            DependencyObject parent = VisualTreeHelper.GetParent(this);
            while (parent != null && parent is not Window)
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            if (parent != null)
            {
                DependencyObject commonParent = parent;
                SetCheckedInGroupRecursive(commonParent);
            }
        }

        private void UpdateVisualState()
        {
            if (CheckboxBorder == null || CheckMark == null)
            {
                return;
            }

            CheckMark.Visibility = IsChecked ? Visibility.Visible : Visibility.Collapsed;
            // Fades back to the normal color, as on mouse leave.
            ApplyColorAnimation(_normalBorderBrush, _hoverBorderBrush, (brush) => CheckboxBorder.BorderBrush = brush);
        }
        /// <summary>
        /// Clones the start brush so a shared or frozen resource brush is never animated, applies
        /// the clone, then animates its Color toward the target; nothing happens if either brush is
        /// null.
        /// </summary>
        private void ApplyColorAnimation(SolidColorBrush targetBrush, SolidColorBrush currentBrush, Action<SolidColorBrush> applyBrush)
        {
            if (targetBrush != null && currentBrush != null)
            {
                var fixedBrush = currentBrush.Clone();
                applyBrush(fixedBrush);
                AnimateColor(fixedBrush, targetBrush);
            }
        }
        private void AnimateColor(SolidColorBrush currentBrush, SolidColorBrush targetBrush)
        {
            var animation = new ColorAnimation
            {
                To = targetBrush?.Color ?? Colors.Transparent,
                Duration = TimeSpan.FromMilliseconds(200)
            };

            currentBrush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
        }
    }
}
