/*
 * Presents one country's servers as a WPF user control: a collapsible block whose header reacts to
 * hover and keyboard focus. Dependency properties carry the texts, the icon, the item template,
 * the server collection and an IsExpanded flag, and that flag switches the hover and focus effects
 * off while the block is open. Once the inner expander loads, the control finds a named image and
 * a named border in the visual tree and keeps them for later animations of icon opacity, border
 * color and border height. Expanding grows the border to fit the list and lets its buttons take
 * focus, and collapsing shrinks it back to 63 and takes the buttons out of the tab order. Theme
 * and language messages restyle the border and refresh server names, and wheel scrolling is passed
 * to an ancestor element.
 */
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Server;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace beltetro.ellaLin.Controls
{
    /// <summary>
    /// Логика взаимодействия для ServersExpander.xaml
    /// </summary>
    public partial class ServersExpander : UserControl
    {
        // Добавляем DependencyProperty для AdditionalContent
        public static readonly DependencyProperty AdditionalContentProperty =
            DependencyProperty.Register(
                nameof(AdditionalContent),
                typeof(string),
                typeof(ServersExpander),
                new PropertyMetadata(null)
            );

        public string AdditionalContent
        {
            get => (string)GetValue(AdditionalContentProperty);
            set => SetValue(AdditionalContentProperty, value);
        }

        /// <summary>
        /// Defaults to an empty string, although the wrapper property is typed as nullable and can
        /// be set to null.
        /// </summary>
        public static readonly DependencyProperty CountryNameProperty =
            DependencyProperty.Register(
                nameof(CountryName),
                typeof(string),
                typeof(ServersExpander),
                new PropertyMetadata(string.Empty));

        public string? CountryName
        {
            get => (string?)GetValue(CountryNameProperty);
            set => SetValue(CountryNameProperty, value);
        }

        // Свойство для хранения ItemTemplate
        public static readonly DependencyProperty ItemTemplateProperty =
            DependencyProperty.Register(
                nameof(ItemTemplate),
                typeof(DataTemplate),
                typeof(ServersExpander),
                new PropertyMetadata(null)
            );

        public DataTemplate ItemTemplate
        {
            get => (DataTemplate)GetValue(ItemTemplateProperty);
            set => SetValue(ItemTemplateProperty, value);
        }

        // Объявляем DependencyProperty для IconPath
        public static readonly DependencyProperty IconPathProperty =
            DependencyProperty.Register(
                nameof(IconPath),
                typeof(DrawingImage),
                typeof(ServersExpander),
                new PropertyMetadata(null)
            );

        public DrawingImage IconPath
        {
            get => (DrawingImage)GetValue(IconPathProperty);
            set => SetValue(IconPathProperty, value);
        }


        /// <summary>
        /// The type is a non-generic IEnumerable, so any collection can be bound. Only items that
        /// are Server instances are refreshed when the language changes.
        /// </summary>
        public static readonly DependencyProperty ServersProperty =
            DependencyProperty.Register(nameof(Servers), typeof(IEnumerable),
                typeof(ServersExpander), new PropertyMetadata(null));
        public IEnumerable Servers
        {
            get => (IEnumerable)GetValue(ServersProperty);
            set => SetValue(ServersProperty, value);
        }


        /// <summary>
        /// Defaults to false. While true, the hover and focus handlers return at once, so the
        /// header keeps its look while the list is open.
        /// </summary>
        public static readonly DependencyProperty IsExpandedProperty =
            DependencyProperty.Register(nameof(IsExpanded), typeof(bool),
                typeof(ServersExpander), new PropertyMetadata(false));
        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        /// <summary>
        /// Set only once the expander has loaded, and only when both named parts are found. Until
        /// then every handler reaches these through null-conditional calls, so their animations are
        /// skipped.
        /// </summary>
        private Image? ExpanderIcon { get; set; }

        private Border? ExpanderBorder { get; set; }

        /// <summary>
        /// Only To is set, so each run starts from the icon's current opacity. A fade in that
        /// interrupts a fade out carries on from the value already reached.
        /// </summary>
        private readonly DoubleAnimation _opacityUp = new()
        {
            To = 1,
            Duration = TimeSpan.FromSeconds(0.2)
        };

        private readonly DoubleAnimation _opacityDown = new()
        {
            To = 0,
            Duration = TimeSpan.FromSeconds(0.15)
        };

        public ServersExpander()
        {
            InitializeComponent();

            // The named parts exist only after the expander's template has been applied, which is
            // why they are looked up on Loaded and not in the constructor.
            ServerExpander.Loaded += (s, e) =>
            {
                // Buttons inside the still-collapsed list are kept out of focus and out of the Tab
                // order.
                SetInteractiveElementsFocusable(false);

                Image? icon = FindChild<Image>(ServerExpander, "ExpanderIcon");
                Border? border = FindChild<Border>(ServerExpander, "ExpanderBorder");

                if (icon != null && border != null)
                {
                    // If either part is missing, neither field is set, so the fields are always
                    // both set or both null.
                    ExpanderIcon = icon;
                    ExpanderBorder = border;
                    // A fresh, unfrozen brush is set here so that later handlers always find a
                    // SolidColorBrush to clone.
                    SolidColorBrush sb = new(Colors.Transparent);
                    ExpanderBorder.Background = sb;
                }

                // Loaded can fire again when the control re-enters the visual tree.
                // WeakReferenceMessenger throws if the same recipient registers twice for one
                // message type, so each registration is guarded.
                if (!WeakReferenceMessenger.Default.IsRegistered<ThemeChangedMessage>(this))
                {
                    // The messenger holds the recipient only weakly, so this subscription does not
                    // keep the control alive.
                    WeakReferenceMessenger.Default.Register<ThemeChangedMessage>(
                        this, (_, _) =>
                        {
                            ResetBrushes();
                        });
                }

                if (!WeakReferenceMessenger.Default.IsRegistered<LanguageChangedMessage>(this))
                {
                    WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(
                        this, (_, _) =>
                        {
                            ResetTexts();
                        });
                }
            };
        }

        /// <summary>
        /// Применяет все активные заливки
        /// </summary>
        private void ResetBrushes()
        {
            // A resource reference follows later changes to "PrimaryBlock". It also replaces any
            // cloned, animated brush left by the hover handlers.
            ExpanderBorder?.SetResourceReference(
                Border.BackgroundProperty, "PrimaryBlock");
        }

        /// <summary>
        /// Применяет все актуальные тексты
        /// </summary>
        private void ResetTexts()
        {
            // Servers must be non-null when a language message arrives. Items that are not Server
            // instances are skipped without error.
            foreach (object item in Servers)
            {
                if (item is Server server)
                {
                    server.UpdateName();
                }
            }
        }

        private void ExpanderToggleButton_MouseEnter(object sender, MouseEventArgs e)
        {
            if (IsExpanded) return;

            ExpanderIcon?.BeginAnimation(OpacityProperty, _opacityUp);

            if (ExpanderBorder?.Background is SolidColorBrush originalBrush)
            {
                // The clone is animated in place of the current background, so the brush that was
                // there before is left unchanged.
                SolidColorBrush brush = originalBrush.CloneCurrentValue();
                ExpanderBorder.Background = brush;

                Color fromColor = (Color)FindResource("SecondaryBlockColor");
                // Color is a value type, so clearing the alpha changes only this local copy. The
                // second lookup below returns the full, opaque color.
                fromColor.A = 0;
                Color toColor = (Color)FindResource("SecondaryBlockColor");

                // The header fades from a fully transparent version of SecondaryBlockColor to the
                // opaque one over 200 ms.
                ColorAnimation colorAnimation = new()
                {
                    From = fromColor,
                    To = toColor,
                    Duration = TimeSpan.FromMilliseconds(200)
                };
                brush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
            }
        }

        private void ExpanderToggleButton_MouseLeave(object sender, MouseEventArgs e)
        {
            if (IsExpanded) return;

            ExpanderIcon?.BeginAnimation(OpacityProperty, _opacityDown);

            if (ExpanderBorder?.Background is SolidColorBrush originalBrush)
            {
                SolidColorBrush brush = originalBrush.CloneCurrentValue();
                ExpanderBorder.Background = brush;

                Color fromColor = (Color)FindResource("SecondaryBlockColor");
                fromColor.A = 0;

                // From is left unset, so the fade starts from the clone's color. That is wherever
                // the fade in had reached when the pointer left, e.g. halfway through, and it ends
                // at the transparent SecondaryBlockColor.
                ColorAnimation colorAnimation = new()
                {
                    To = fromColor,
                    Duration = TimeSpan.FromMilliseconds(200)
                };
                brush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
            }
        }

        private void ServerExpander_Expanded(object sender, RoutedEventArgs e)
        {
            if (sender is Expander expander)
            {
                // Получаем через имя, а не field!
                Border? border = FindChild<Border>(expander, "ExpanderBorder");
                // The lookup through the expander decides whether the animation runs, but the
                // animation itself is applied to the border stored at load time.
                if (border != null)
                {
                    border.Measure(new Size(border.ActualWidth, double.PositiveInfinity));

                    // The closed height of 63 plus 48 per list item. For example, 3 items give 63
                    // + 3 × 48 = 207.
                    double height = 63 + ServersListBox.Items.Count * 48;

                    // With the default hold-end fill, the border keeps the final height after the
                    // animation finishes.
                    DoubleAnimation animation = new()
                    {
                        From = 63,
                        To = height,
                        Duration = TimeSpan.FromMilliseconds(300),
                        EasingFunction = new QuadraticEase() { EasingMode = EasingMode.EaseOut }
                    };

                    ExpanderBorder?.BeginAnimation(HeightProperty, animation);
                }

                // Buttons in list items whose containers have already been generated become
                // reachable by mouse focus and Tab.
                SetInteractiveElementsFocusable(true);
            }
        }

        private void ServerExpander_Collapsed(object sender, RoutedEventArgs e)
        {
            if (sender is Expander expander)
            {
                // The header is reset only when neither the pointer nor keyboard focus is still on
                // the control. Otherwise it keeps its hover or focus look.
                if (!expander.IsMouseOver && !IsKeyboardFocusWithin)
                {
                    ExpanderIcon?.BeginAnimation(OpacityProperty, _opacityDown);

                    if (ExpanderBorder?.Background is SolidColorBrush originalBrush)
                    {
                        ColorAnimation colorAnimation = new()
                        {
                            To = (Color)FindResource("PrimaryBlockColor"),
                            Duration = TimeSpan.FromMilliseconds(150)
                        };
                        // The brush is cloned at its current value and swapped in, so a frozen
                        // brush from a resource reference can still be animated.
                        SolidColorBrush brush = originalBrush.CloneCurrentValue();
                        ExpanderBorder.Background = brush;
                        brush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
                    }
                }

                Border? border = FindChild<Border>(expander, "ExpanderBorder");
                if (border != null)
                {
                    // Starting from the current rendered height lets a collapse that interrupts an
                    // expansion continue smoothly from wherever the border is.
                    double currentHeight = border.ActualHeight;

                    DoubleAnimation animation = new()
                    {
                        From = currentHeight,
                        To = 63,
                        Duration = TimeSpan.FromMilliseconds(200),
                        EasingFunction = new QuadraticEase() { EasingMode = EasingMode.EaseIn }
                    };

                    ExpanderBorder?.BeginAnimation(HeightProperty, animation);
                }

                // Buttons in the hidden list are taken out of focus and out of the Tab order
                // again.
                SetInteractiveElementsFocusable(false);
            }
        }

        private void ExpanderToggleButton_GotFocus(object sender, RoutedEventArgs e)
        {
            if (!IsExpanded)
            {
                ExpanderIcon?.BeginAnimation(OpacityProperty, _opacityUp);

                if (ExpanderBorder?.Background is SolidColorBrush originalBrush)
                {
                    // From is set explicitly, so the color first jumps to PrimaryBlockColor and
                    // then fades to SecondaryBlockColor over 200 ms.
                    ColorAnimation colorAnimation = new()
                    {
                        From = (Color)FindResource("PrimaryBlockColor"),
                        To = (Color)FindResource("SecondaryBlockColor"),
                        Duration = TimeSpan.FromMilliseconds(200)
                    };
                    SolidColorBrush brush = originalBrush.CloneCurrentValue();
                    ExpanderBorder.Background = brush;
                    brush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
                }
            }
        }
        private void ExpanderToggleButton_LostFocus(object sender, RoutedEventArgs e)
        {
            // The header stays highlighted if focus has only moved to another element inside this
            // control.
            if (!IsExpanded && !IsKeyboardFocusWithin)
            {
                ExpanderIcon?.BeginAnimation(OpacityProperty, _opacityDown);

                if (ExpanderBorder?.Background is SolidColorBrush originalBrush)
                {
                    ColorAnimation colorAnimation = new()
                    {
                        To = (Color)FindResource("PrimaryBlockColor"),
                        Duration = TimeSpan.FromMilliseconds(150)
                    };
                    SolidColorBrush brush = originalBrush.CloneCurrentValue();
                    ExpanderBorder.Background = brush;
                    brush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
                }
            }
        }

        /// <summary>
        /// Ищет дочерний элемент по имени в визуальном дереве
        /// </summary>
        private static T? FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
        {
            // A depth-first, pre-order search that returns the first element whose Name matches.
            // The match is cast to T, so the caller must ask for the element's actual type.
            if (parent == null) return null;

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);

                if (child is FrameworkElement element && element.Name == childName)
                {
                    return (T)child;
                }

                // The search goes into this child's subtree before trying the next sibling.
                T? found = FindChild<T>(child, childName);
                if (found != null)
                    return found;
            }
            // Returned when no element in the subtree has the requested name.
            return null;
        }

        private void SetInteractiveElementsFocusable(bool focusable)
        {
            // Проходим по всем элементам ListBoxItem внутри ListBox
            foreach (object item in ServersListBox.Items)
            {
                // ContainerFromItem gives null for items whose container has not been generated,
                // for example before layout or under virtualization. Those items are skipped.
                ListBoxItem? container = ServersListBox.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;
                if (container != null)
                {
                    // Находим все дочерние элементы типа Button в контейнере
                    foreach (Button button in FindVisualChildren<Button>(container))
                    {
                        // Every Button at any depth inside the item container is changed, not only
                        // the ones directly below it.
                        button.Focusable = focusable;
                        button.IsTabStop = focusable; // Элемент не будет доступен через Tab, если focusable = false
                    }
                }
            }
        }

        /// <summary>
        /// Перенаправляем событие MouseWheel для родительской панели
        /// </summary>
        private void ServersExpander_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!e.Handled)
            {
                // Ищем родительский элемент
                UIElement? parent = FindScrollViewerParent(this);
                // With no ancestor found, the event is left to continue its normal route.
                if (parent != null)
                {
                    // Помечаем событие как обработанное, чтобы не было повторных обработок
                    e.Handled = true;

                    // Отправляем событие родительскому элементу
                    MouseWheelEventArgs newEvent = new(e.MouseDevice, e.Timestamp, e.Delta)
                    {
                        RoutedEvent = MouseWheelEvent,
                        Source = sender
                    };

                    parent.RaiseEvent(newEvent);
                }
            }
        }

        /// <summary>
        /// Поиск родительского элемента в визуальном дереве
        /// </summary>
        private static UIElement? FindScrollViewerParent(DependencyObject child)
        {
            DependencyObject? parent = child;
            while (parent != null)
            {
                parent = VisualTreeHelper.GetParent(parent);
                // ScrollViewer and ListBox both derive from UIElement, so the first UIElement
                // ancestor is returned, whatever its type.
                if (parent is ScrollViewer || parent is ListBox || parent is UIElement)
                {
                    return parent as UIElement;
                }
            }
            // Reached only when the walk passes the root of the visual tree without finding a
            // UIElement.
            return null;
        }

        // Вспомогательный метод для поиска всех дочерних элементов указанного типа
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject? depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                // A lazy, depth-first walk. A match is yielded before its own descendants, so
                // matches nested inside other matches are included too.
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child is T t)
                    {
                        yield return t;
                    }
                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }
    }
}
