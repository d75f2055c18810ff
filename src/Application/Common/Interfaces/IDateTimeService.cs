using System;

namespace Mivolin.Application.Common.Interfaces;

/// <summary>
/// The clock, as <see cref="DateTime"/>.
/// </summary>
public interface IDateTimeService
{
    /// <summary>
    /// The local date and time.
    /// </summary>
    DateTime Now { get; }

    /// <summary>
    /// The date and time in UTC.
    /// </summary>
    DateTime UtcNow { get; }

    /// <summary>
    /// The largest date and time.
    /// </summary>
    DateTime MaxValue { get; }
}
