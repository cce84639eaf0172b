/*
 * When the protocol drop-down opens, finds the ScrollViewer inside the Popup of the ComboBox
 * template and scrolls it to the top, so the list opens at its first entry.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace beltetro.ellaLin.Pages.SettingsPages.VPNSettingsPages;

/// <summary>
/// Логика взаимодействия для GeneralPage.xaml
/// </summary>
public partial class GeneralPage
{
    public GeneralPage()
    {
        InitializeComponent();
    }

    private void ProtocolComboBox_DropDownOpened(object sender, System.EventArgs e)
    {
        if (sender is not ComboBox comboBox) return;

        // Путем к popup-области получаем ScrollViewer
        if (comboBox.Template.FindName("Popup", comboBox) is Popup popup 
            && popup.Child is not null)
        {
            var scrollViewer = FindVisualChild<ScrollViewer>(popup.Child);
            scrollViewer?.ScrollToTop();
        }
    }

    /// <summary>
    /// Depth-first search that returns the first descendant of type T in visual order, or null; the
    /// parent passed in must not be null.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T result)
                return result;

            var nested = FindVisualChild<T>(child);
            if (nested != null)
                return nested;
        }

        return null;
    }
}
