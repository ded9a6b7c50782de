/*
 * The status filters of the incoming e-invoice list (EfaturaInboxViewModel filters on them).
 */
namespace ZalbeTix.WPF.ViewModels;

public enum InboxStatus
{
    All,
    NotImported,
    Imported,
    InLedger,
    NotInLedger,
}
