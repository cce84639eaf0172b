/*
 * Pairs a dialog's OperationResult with an untyped parameter handed back to the caller.
 */
using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Models;

public class DialogResult
{
    public OperationResult OperationResult { get; set; }
    public object Parameter { get; set; }
}
