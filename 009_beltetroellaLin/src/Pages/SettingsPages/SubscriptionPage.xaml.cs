/*
 * Code-behind for a list of activation codes, where the selected item is marked by painting a
 * Border named "Border" inside its template with the StrokeBrand brush. On load, the code saved in
 * the application settings is looked up among the generated containers and its radio button is
 * checked. Later selection changes move the highlight from the removed item to the added one.
 * Mouse enter and leave animate the border colour of unchecked items only, so hover does not
 * override the selection highlight. Template parts are found with two depth-first visual-tree
 * searches, and wheel events over the list are re-raised on its parent so an outer scroller keeps
 * scrolling.
 */
using System;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Controls;
using System.Linq;
using beltetro.ellaLin.Properties;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace beltetro.ellaLin.Pages.SettingsPages;

/// <summary>
/// Логика взаимодействия для SubscriptionPage.xaml
/// </summary>
public partial class SubscriptionPage
{
    public SubscriptionPage()
    {
        InitializeComponent();
        // The handler is attached to Loaded because the item containers and their templates do not
        // exist yet right after InitializeComponent.
        Loaded += SubscriptionPage_Loaded;
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        // Clears the highlight of every item that currently has a container; items whose container
        // is not generated give null and are skipped.
        for (int i = 0; i < CodesItemsControl.Items.Count; i++)
        {
            var container = CodesItemsControl.ItemContainerGenerator.ContainerFromIndex(i) as ListViewItem;
            if (container is null) continue;

            var btn = FindChild<Button>(container, "ContainerBtn");
            // A missing button gives null here, which FindChild turns into a null border, so no
            // separate check on btn is needed.
            var border = FindChild<Border>(btn, "Border");
            if (border != null)
            {
                border.BorderBrush = Brushes.Transparent;
            }
        }
    }

    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true; // предотвращаем "пробрасывание" клика дальше
    }
    private void ItemBorder_MouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is not Border border) return;

        // Hover on the whole item is passed on to the item's radio button so that it shows its
        // hover state too.
        var radio = FindChild<CustomRadioButton>(border);
        radio?.OnMouseEnter(radio, null);

        // Анимация только если НЕ выбран
        if (radio.IsChecked == false)
        {
            var borderBrush = (SolidColorBrush)FindResource("StrokeBrand");
            var color = borderBrush.Color;
            var animation = new ColorAnimation
            {
                To = color,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            // Проверяем, является ли BorderBrush уже имеет анимацию или не заморожен
            if (border.BorderBrush is not SolidColorBrush brush || brush.IsFrozen)
            {
                // Создаем новую кисть, если текущая замороженная
                brush = new SolidColorBrush(((SolidColorBrush)border.BorderBrush)?.Color ?? Colors.Transparent);
                border.BorderBrush = brush;
            }

            // Animates from the brush's current colour to StrokeBrand over 200 ms; a frozen brush
            // would throw here, which is why it is replaced above.
            brush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
        }
    }

    private void ItemBorder_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is not Border border) return;
        var radio = FindChild<CustomRadioButton>(border);
        radio?.OnMouseLeave(radio, null);
        
        // Анимация возврата только если НЕ выбран
        if (radio.IsChecked == false)
        {
            var animation = new ColorAnimation
            {
                To = Colors.Transparent,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            // Проверяем, является ли BorderBrush уже имеет анимацию или не заморожен
            if (border.BorderBrush is not SolidColorBrush brush || brush.IsFrozen)
            {
                // Создаем новую кисть, если текущая замороженная
                brush = new SolidColorBrush(((SolidColorBrush)border.BorderBrush)?.Color ?? Colors.Transparent);
                border.BorderBrush = brush;
            }

            brush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
        }
    }

    private void SubscriptionPage_Loaded(object sender, RoutedEventArgs e)
    {
        // The saved code is compared by value with each item's ActivationCode.Code; the first
        // match wins and the loop stops.
        var selectedCode = Properties.Settings.Default.SelectedCode;
        foreach (var item in CodesItemsControl.Items.Cast<object>())
        {
            // Containers that are not generated yet are skipped, so a saved item outside that
            // range is left unmarked.
            if (CodesItemsControl.ItemContainerGenerator.ContainerFromItem(item) is not FrameworkElement container)
                continue;

            var radio = FindChild<CustomRadioButton>(container);
            if (radio?.DataContext is ActivationCode code && code.Code == selectedCode)
            {
                radio.IsChecked = true;
                var itemBorder = FindChild<Border>(container, "Border");
                if (itemBorder == null) break;
                // This reads StrokeBrand from application resources directly, while the other
                // handlers use the page's FindResource lookup.
                itemBorder.BorderBrush = (Brush)Application.Current.Resources["StrokeBrand"];
                break;
            }
        }
    }
    
    private void ForwardMouseWheelToParent(object sender, MouseWheelEventArgs e)
    {
        // Найдем родительский элемент, в котором у нас есть Cards
        var parent = ((ListView)sender).Parent as UIElement;

        // Raises a fresh wheel event on the nearest ancestor, from where it bubbles up, so outer
        // scroll containers can scroll while the mouse is over the list.
        while (parent != null)
        {
            // Проверим, что событие не остановлено, и передадим его на родителя
            if (!e.Handled)
            {
                // Создадим новое событие, которое будет передано родителю
                parent.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = MouseWheelEvent,
                    Source = e.Source
                });
                break;
            }

            // When the original event is already handled, no new event is raised and the loop only
            // walks up to the root.
            parent = VisualTreeHelper.GetParent(parent) as UIElement;
        }
    }
    
    /// <summary>
    /// Depth-first, pre-order search: each child is tested before its own subtree, so the first
    /// match in visual order is returned; a null parent or no match gives null.
    /// </summary>
    public static T FindChild<T>(DependencyObject parent) where T : DependencyObject
    {
        if (parent == null) return null;

        int childrenCount = VisualTreeHelper.GetChildrenCount(parent);

        for (int i = 0; i < childrenCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);

            if (child is T typedChild)
            {
                return typedChild;
            }

            var result = FindChild<T>(child);
            if (result != null)
            {
                return result;
            }
        }

        return null;
    }
    /// <summary>
    /// Same search, but a match must also have the given Name, so template parts such as "Border"
    /// are told apart from other elements of the same type.
    /// </summary>
    public static T FindChild<T>(DependencyObject parent, string childName)
        where T : FrameworkElement
    {
        if (parent == null) return null;

        int childCount = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);

            if (child is T typedChild && typedChild.Name == childName)
                return typedChild;

            var result = FindChild<T>(child, childName);
            if (result != null)
                return result;
            
        }

        return null;
    }
    
    /// <summary>
    /// Only the first removed item and the first added item are handled, which fits single
    /// selection; items without a generated container keep the brush they had.
    /// </summary>
    private void CodesItemsControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Очищаем выделение у снятого элемента
        if (e.RemovedItems.Count > 0)
        {
            if (e.RemovedItems[0] is ActivationCode oldItem 
                && CodesItemsControl.ItemContainerGenerator.ContainerFromItem(oldItem) is ListViewItem oldContainer)
            {
                var oldBorder = FindChild<Border>(oldContainer, "Border");
                if (oldBorder != null)
                {
                    oldBorder.BorderBrush = Brushes.Transparent;
                }
            }
        }

        // Выделяем выбранный элемент
        if (e.AddedItems.Count > 0)
        {
            if (e.AddedItems[0] is ActivationCode newItem 
                && CodesItemsControl.ItemContainerGenerator.ContainerFromItem(newItem) is ListViewItem newContainer)
            {
                var newBorder = FindChild<Border>(newContainer, "Border");
                if (newBorder != null)
                {
                    newBorder.BorderBrush = (Brush)FindResource("StrokeBrand");
                }
            }
        }
    }
}
