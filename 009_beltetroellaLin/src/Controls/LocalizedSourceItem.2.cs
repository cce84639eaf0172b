/*
 * Pairs a value with a resource key and displays that key's application resource text, falling
 * back to the key itself.
 */
using System.ComponentModel;
using System.Windows;

namespace beltetro.ellaLin.Controls
{
    public class LocalizedSourceItem : INotifyPropertyChanged
    {
        public object Value { get; set; }

        public string ResourceKey { get; set; }

        /// <summary>
        /// Recomputed on each read; bindings refresh only when OnPropertyChanged is called.
        /// </summary>
        public string DisplayValue => Application.Current.Resources[ResourceKey]?.ToString() ?? ResourceKey;

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
