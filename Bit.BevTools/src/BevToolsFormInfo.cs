/*
 * Immutable record describing one form: its identity, owner, validators, fields, message count and
 * the outcome of its latest validation.
 */
using System;
using System.Collections.Generic;

namespace Bit.BevTools;

public sealed record BevToolsFormInfo(
    int Id,
    string? ModelType,
    long? OwnerInstanceId,
    string? OwnerName,
    IReadOnlyList<string> Validators,
    IReadOnlyList<string> MessageDisplays,
    bool Modified,
    int MessageCount,
    IReadOnlyList<BevToolsFormField> Fields,
    int Validations,
    DateTimeOffset? LastValidatedAt,
    bool? LastValidationPassed,
    IReadOnlyList<string> ValidationAttributes)
{
    /// <summary>
    /// Not a constructor parameter, so it stays false unless set in an object initializer or a
    /// with-expression.
    /// </summary>
    public bool HandlesSubmit { get; init; }
}
