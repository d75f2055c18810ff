using System;

namespace Mivolin.Application.Common.Interfaces;

/// <summary>
/// Creates ids.
/// </summary>
public interface IGuidService
{
    /// <summary>
    /// A new random id.
    /// </summary>
    Guid NewGuid();
}
