/*
 * The two colour themes ThemeService switches between; the name is what theme.cfg stores.
 */
namespace ZalbeTix.WPF.Services;

public enum AppTheme
{
    Dark,
    Light,
}
