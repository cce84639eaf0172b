/*
 * Reports the page that was navigated to, together with its parameter object.
 */
using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Models.Messages;

public class NavigatedMessage(PagesEnum page, object parameter)
{
    public PagesEnum Page { get; } = page;
    public object Parameter { get; } = parameter;
}
