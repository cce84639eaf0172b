using System;

namespace beltetro.ellaLin.Core.Providers;

/// <summary>
/// Параметры повторных попыток подключения.
/// </summary>
public record RetryPolicy
{
    /// <summary>
    /// Максимальное количество попыток.
    /// </summary>
    public int MaxAttempts { get; init; }

    /// <summary>
    /// Таймауты для каждой попытки.
    /// </summary>
    public TimeSpan[] Timeouts { get; init; } = Array.Empty<TimeSpan>();

    /// <summary>
    /// Задержки между попытками.
    /// </summary>
    public TimeSpan[] Delays { get; init; } = Array.Empty<TimeSpan>();

    /// <summary>
    /// Максимальный случайный разброс задержки в мс.
    /// </summary>
    public int JitterMaxMs { get; init; }
}
