/*
 * Defines byte code constants, grouped by nested class, for document kinds and states, fiscal
 * printer brands, number series, order statuses, outbox entities, operations and states,
 * providers, sync run results and VAT procedures.
 */
namespace CloudErp.Schema;

public static class CloudErpCodes
{
    public static class DocumentKind { public const byte Invoice = 1, Correction = 2, Receipt = 3, Wz = 4; }
    public static class DocumentState { public const byte Draft = 0, AwaitingFiscal = 1, Queued = 2, Accepted = 3, NeedsFix = 4, Failed = 5; }
    public static class FiscalBrand { public const byte Posnet = 1, Elzab = 2; }
    /// <summary>
    /// These numbers differ from DocumentKind: Invoice is 3 here but 1 there. A byte code only has
    /// meaning together with its group, and codes cannot be carried from one group to another.
    /// </summary>
    public static class NumberSeriesKind { public const byte Order = 1, Receipt = 2, Invoice = 3, Wz = 4, Correction = 5; }
    public static class OrderStatus { public const byte Open = 0, Realized = 1, Cancelled = 2; }
    public static class OutboxEntityType { public const byte Document = 1, Customer = 2, Order = 3; }
    public static class OutboxOperation { public const byte SendInvoice = 1, SendCorrection = 2, SendReceipt = 3, SendWz = 4, RefreshKsefAndPdf = 5, SendCustomer = 6, SendOrder = 7, SendPayment = 8; }
    public static class OutboxState { public const byte Pending = 0, InProgress = 1, Done = 2, NeedsFix = 3, Failed = 4; }
    public static class ProviderKind { public const byte Fakturownia = 1; }
    public static class SyncRunResult { public const byte Ok = 1, Partial = 2, Failed = 3; }
    public static class VatProcedure { public const byte Domestic = 0, Wdt = 1, Oss = 2; }
}
