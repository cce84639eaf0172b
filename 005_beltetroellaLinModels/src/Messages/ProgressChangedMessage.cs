/*
 * Record reporting a progress value, whether progress is shown, and a description.
 */
namespace beltetro.ellaLin.Models.Messages;
public record ProgressChangedMessage(double Progress, bool HasProgress = false, string Description = "");
