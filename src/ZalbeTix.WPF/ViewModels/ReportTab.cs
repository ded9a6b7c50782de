/*
 * One tab of the reports screen: the code ReportsViewModel switches on and the label shown.
 */
namespace ZalbeTix.WPF.ViewModels;

public sealed record ReportTab(string Code, string Label);
