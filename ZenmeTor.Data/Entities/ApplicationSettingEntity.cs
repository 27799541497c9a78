using System;

namespace ZenmeTor.Data.Entities;

/// <summary>
/// Key/value application setting row; Key is unique.
/// </summary>
public sealed class ApplicationSettingEntity
{
    public Guid Id { get; set; }
    public string Key { get; set; } = string.Empty;
    public string? Value { get; set; }
    public DateTime ModifiedUtc { get; set; }
}
