/*
 * Warning content whose title and message are looked up from application resources by key on every
 * read. When no resource is found, the key text itself is shown. When a LanguageChangedMessage
 * arrives, the control raises PropertyChanged for both, so bindings re-read them in the new
 * language.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using beltetro.ellaLin.Models.Messages;
using CommunityToolkit.Mvvm.Messaging;

namespace beltetro.ellaLin.Modals
{
    public partial class GenericDangerContent : UserControl, INotifyPropertyChanged
    {
        private readonly string _titleResourceKey;
    
        private readonly string _messageResourceKey;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Title => Application.Current.TryFindResource(_titleResourceKey)?.ToString()
                            ?? _titleResourceKey;

        public string Message => Application.Current.TryFindResource(_messageResourceKey)?.ToString()
                            ?? _messageResourceKey;

        public GenericDangerContent(string titleResourceKey, string messageResourceKey)
        {
            _titleResourceKey   = titleResourceKey;
            _messageResourceKey = messageResourceKey;

            // The weak messenger holds this recipient weakly, so the registration alone does not
            // keep the control alive.
            WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this, OnLanguageChanged);

            InitializeComponent();
            // Binds the XAML to this control's own Title and Message.
            DataContext = this;
        }

        private void OnLanguageChanged(object recipient, LanguageChangedMessage message)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Message)));
        }
    }
}
