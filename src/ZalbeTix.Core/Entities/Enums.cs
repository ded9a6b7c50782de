namespace ZalbeTix.Core.Entities;

/// <summary>İş emri durumu (ServiceTickets.Status, TINYINT).</summary>
public enum ServiceStatus : byte
{
    Open = 0,
    InProgress = 1,
    Waiting = 2,
    Completed = 3,
    Delivered = 4,
    Cancelled = 5,
}

/// <summary>Ödeme yöntemi.</summary>
public enum PaymentMethod : byte
{
    Cash = 0,
    Card = 1,
    Transfer = 2,
    Other = 3,
}

/// <summary>Kalem türü: parça (stoklu) veya işçilik.</summary>
public enum ServiceItemKind : byte
{
    Part = 0,
    Labor = 1,
}

/// <summary>Teklif veya sipariş.</summary>
public enum QuoteKind : byte
{
    Quote = 1,
    Order = 2,
}

public enum QuoteStatus : byte
{
    Draft = 0,
    Sent = 1,
    Accepted = 2,
    Rejected = 3,
    Converted = 4,
    Cancelled = 5,
}

/// <summary>Fatura kesme kipi: önizleme, taslak, kesin.</summary>
public enum InvoiceIssueMode : byte
{
    Preview,
    Draft,
    Issue,
}

public enum FollowUpStatus : byte
{
    Pending = 0,
    SmsSent = 1,
    Done = 2,
    Cancelled = 3,
}

public enum FollowUpKind : byte
{
    ServiceReminder = 0,
    Quote = 1,
    Order = 2,
    Call = 3,
    Other = 4,
}

/// <summary>1 kesildi · 2 iptal · 3 taslak.</summary>
public enum IssuedInvoiceStatus : byte
{
    Issued = 1,
    Cancelled = 2,
    Draft = 3,
}

/// <summary>1 satış · 2 müşteriye iade · 3 tedarikçiye iade.</summary>
public enum IssuedInvoiceKind : byte
{
    Sale = 1,
    CustomerReturn = 2,
    SupplierReturn = 3,
}

public enum SmsStatus : byte
{
    Sent = 0,
    Failed = 1,
    TestLogged = 2,
}

/// <summary>Stok hareketi nedeni.</summary>
public enum StockMoveReason : byte
{
    Receipt = 0,
    ServiceUsage = 1,
    Adjustment = 2,
    Count = 3,
    Return = 4,
}
