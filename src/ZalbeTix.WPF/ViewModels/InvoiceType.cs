/*
 * The invoice type codes a ticket stores in InvoiceType (a byte): 1 e-Fatura, 3 e-Arşiv.
 */
namespace ZalbeTix.WPF.ViewModels;

public enum InvoiceType : byte
{
    EFatura = 1,
    EArsiv = 3,
}
