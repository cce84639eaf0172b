/*
 * Record carrying progress, with HasProgress defaulting to false and Description to empty.
 */
namespace beltetro.ellaLin.Models.Messages;

public record ProgressChangedMessage(double Progress, bool HasProgress = false, string Description = "");
