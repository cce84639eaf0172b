/*
 * Pairs a value with a resource key and displays that key's application-resource text, or the key
 * itself when the resource is missing.
 */
using System.ComponentModel;
using System.Windows;

namespace beltetro.ellaLin.Controls;

public class LocalizedSourceItem : INotifyPropertyChanged
{
    public object Value { get; set; }
    public string ResourceKey { get; set; }

    public string DisplayValue =>
        Application.Current.Resources[ResourceKey]?.ToString() ?? ResourceKey;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Setters raise nothing; PropertyChanged fires only when a caller invokes this method.
    /// </summary>
    public void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
