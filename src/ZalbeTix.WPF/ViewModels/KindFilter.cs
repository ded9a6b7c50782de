/*
 * Pairs a display label with an optional item kind for filtering.
 */
using ZalbeTix.Core.Entities;

namespace ZalbeTix.WPF.ViewModels;

public sealed record KindFilter(string Label, ServiceItemKind? Kind)
{
    public override string ToString() => Label;
}
