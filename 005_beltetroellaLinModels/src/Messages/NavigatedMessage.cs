/*
 * Reports that navigation reached a page, along with the parameter passed to it.
 */
using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Models.Messages;

public class NavigatedMessage
{
    public NavigatedMessage(PagesEnum page, object? parameter)
    {
        Page = page;
        Parameter = parameter;
    }

    public PagesEnum Page { get; }
    public object? Parameter { get; }
}
