/*
 * Keeps a single selection among the file filter sidebar buttons. The first button in
 * FileFilterPanel starts out selected. Clicking any button clears every sibling
 * SettingsSidebarButton in its parent panel, then selects the clicked one.
 */
using System.Windows;
using System.Windows.Controls;
using beltetro.ellaLin.Controls;
using Panel = System.Windows.Controls.Panel;

namespace beltetro.ellaLin.Pages
{
    public partial class LogsPage : UserControl
    {
        public LogsPage()
        {
            InitializeComponent();
            (FileFilterPanel.Children[0] as SettingsSidebarButton).IsSelected = true;
        }

        private void FileSelected(object sender, RoutedEventArgs e)
        {
            if (sender is SettingsSidebarButton btn)
            {
                // Only children that are SettingsSidebarButton are cleared; other children of the
                // panel are skipped.
                if (btn.Parent is Panel panel)
                {
                    foreach (var child in panel.Children)
                    {
                        if (child is SettingsSidebarButton settingsSidebarButton)
                        {
                            settingsSidebarButton.IsSelected = false;
                        }
                    }
                }
                (sender as SettingsSidebarButton).IsSelected = true;
            }
        }
    }
}
