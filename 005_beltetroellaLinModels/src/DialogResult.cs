/*
 * Pairs a dialog's operation outcome with an optional untyped payload.
 */
using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Models;

public class DialogResult
{
   public OperationResult OperationResult { get; set; }
   public object? Parameter { get; set; }
}
