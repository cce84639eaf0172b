using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models.Messages;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace beltetro.ellaLin.Modals;

/// <summary>
/// Generic class for creating modals with a title and message
/// </summary>
public partial class GenericDangerContent : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Keys are kept instead of text, so the shown strings follow the current language. If a key
    /// has no resource, the key itself is shown.
    /// </summary>
    private readonly string _titleResourceKey;
    private readonly string _messageResourceKey;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Gets the localized title text
    /// </summary>
    public string Title => Application.Current.TryFindResource(_titleResourceKey)?.ToString() ?? _titleResourceKey;
    
    /// <summary>
    /// Gets the localized message text
    /// </summary>
    public string Message => Application.Current.TryFindResource(_messageResourceKey)?.ToString() ?? _messageResourceKey;

    /// <summary>
    /// Initializes a new instance of the GenericDangerContent class
    /// </summary>
    public GenericDangerContent(string titleResourceKey, string messageResourceKey)
    {
        _titleResourceKey = titleResourceKey;
        _messageResourceKey = messageResourceKey;
        
        // The weak registration ends when the control is collected, so no unregister is needed.
        WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this, OnLanguageChanged);
        
        InitializeComponent();
        // The XAML binds Title and Message on the control itself.
        DataContext = this;
    }

    /// <summary>
    /// Both properties are raised so the bindings re-read them from the new resources.
    /// </summary>
    private void OnLanguageChanged(object recipient, LanguageChangedMessage message)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Message)));
    }
}
