/*
 * Holds what one modal dialog shows: content, a title, and a label and command for each of two
 * buttons, every one optional and settable.
 */
using beltetro.ellaLin.Infrastructure.Interfaces;
using System.Text.Json.Serialization;
using System.Windows.Input;

namespace beltetro.ellaLin.Infrastructure.Interfaces
{
    public record StandardModalContext: IModalContext
    {
        public object? Content { get; set; }
        public string? Title { get; set; }
        public string? PrimaryButtonText { get; set; }
        public string? SecondaryButtonText { get; set; }      
        public ICommand? PrimaryButtonCommand { get; set; }
        public ICommand? SecondaryButtonCommand { get; set; }
    }
}
