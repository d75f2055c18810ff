/*
 * Generates new random GUIDs behind an interface so callers can inject them.
 */
using System;
using Mivolin.Application.Common.Interfaces;

namespace Mivolin.Infrastructure.Services;

internal class GuidService : IGuidService
{
    /// <inheritdoc cref="IGuidService.NewGuid"/>
    public Guid NewGuid() => Guid.NewGuid();
}
