/*
 * Stores one business setting as a text key with an optional value and the time it was last
 * changed.
 */
using System;

namespace ZalbeTix.Core.Entities;

/// <summary>İşletme ayarı: key-value.</summary>
public class AppSetting
{
    public string Key { get; set; } = string.Empty;
    public string? Value { get; set; }
    public DateTime UpdatedAt { get; set; }
}
