/*
 * Runs the invoicing work behind service tickets and purchase returns. A sale starts from a
 * ticket: the code checks permission and the ticket's state, then builds an issue request from the
 * ticket and its customer. A dialog issues that request through the invoice issuer, and the result
 * is written to the ticket and to the issued-invoice ledger. Cancellations and returns follow the
 * same order: a dialog, then an issuer call or a manual entry, then the ledger, then ticket, stock
 * or supplier records. When the "Efatura.InvoiceOpsMode" setting is "local", the issuer calls are
 * replaced by program-only marks and manually typed document numbers. Each public flow catches its
 * exceptions, logs them, shows an error dialog and returns false.
 */
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.WPF.ViewModels;
using ZalbeTix.WPF.Views.Dialogs;
using Microsoft.Extensions.Logging;
using ZalbeTix.Core.Services;

namespace ZalbeTix.WPF.Services;

/// <summary>Fatura kesme orkestrasyonu: iş emri/tedarikçi → GİB entegratörü → ledger + iş emri fatura alanları.</summary>
public sealed class InvoiceFlow : IInvoiceFlow
{
    /// <summary>
    /// The collaborators are injected once and are the only fields, so no state carries over
    /// between flow calls and the public methods can run in any order.
    /// </summary>
    private readonly IServiceTicketService _tickets;
    private readonly ICustomerService _customers;
    private readonly IInvoiceIssuer _issuer;
    private readonly IIssuedInvoiceService _ledger;
    private readonly IStockService _stock;
    private readonly ISupplierService _suppliers;
    private readonly IAppSettingsService _settings;
    private readonly ILogger<InvoiceFlow> _logger;

    public InvoiceFlow(IServiceTicketService tickets, ICustomerService customers, IInvoiceIssuer issuer,
        IIssuedInvoiceService ledger, IStockService stock, ISupplierService suppliers, IAppSettingsService settings,
        ILogger<InvoiceFlow> logger)
    {
        _tickets = tickets; _customers = customers; _issuer = issuer;
        _ledger = ledger; _stock = stock; _suppliers = suppliers; _settings = settings; _logger = logger;
    }

    /// <summary>"local" → API'siz: iade belgesi muhasebe/Hızlı portalında kesilir, programda kaydedilir.</summary>
    private async Task<bool> UseApiOpsAsync() =>
        !string.Equals(await _settings.GetAsync("Efatura.InvoiceOpsMode"), "local", StringComparison.OrdinalIgnoreCase);

    /// <summary>API modu kapalıyken iade belgesinin GİB numarasını elle alır.</summary>
    private static InvoiceIssueResult? AskManualReturnDoc(string title, decimal gross, bool isEfatura)
    {
        // The manual number is wrapped in an InvoiceIssueResult so the return flows can record it
        // exactly like an issuer result. The generated "LOCAL-" Uuid prefix is what
        // CancelIssuedAsync checks to keep such records away from the issuer API.
        var dlg = new TextInputDialog(title,
            "İade belgesi muhasebe / Hızlı portalında kesilir. Buraya o belgenin numarasını yazın; program stok ve cari kaydını işler.\n" +
            $"İade toplamı (KDV dahil): {gross:#,##0.00} ₺",
            "İade faturası numarası (muhasebeden)", okText: "✓ Kaydet");
        // Closing the dialog without confirming returns null, and both return flows treat that as
        // abandoning the return before anything is recorded.
        if (dlg.ShowDialog() != true) return null;
        // Only Gross is set here; callers fill Net and Vat from Totals. An empty or whitespace
        // entry is stored as the placeholder "(muhasebe)" rather than blank.
        return new InvoiceIssueResult
        {
            Ok = true,
            Uuid = "LOCAL-" + Guid.NewGuid().ToString("N"),
            InvoiceNo = string.IsNullOrWhiteSpace(dlg.Value) ? "(muhasebe)" : dlg.Value!,
            IsEfatura = isEfatura, Gross = gross,
            Message = "Programda kaydedildi.",
        };
    }

    /// <summary>İade satır seçiminden toplamlar: (net, kdv, toplam).</summary>
    private static (decimal net, decimal vat, decimal gross) Totals(
        IEnumerable<InvoiceReturnDialog.ReturnRow> rows)
    {
        // Net and VAT are each rounded to two places per row before summing, matching how a
        // line-based document totals. Example: 3 × 10.333 = 30.999 → 31.00 net, 20% VAT → 6.20,
        // gross 37.20. Math.Round defaults to banker's rounding, so a midpoint such as 0.125
        // becomes 0.12.
        decimal net = 0, vat = 0;
        foreach (var x in rows)
        {
            var n = Math.Round(x.ReturnQty * x.UnitPrice, 2);
            net += n; vat += Math.Round(n * x.VatRate / 100m, 2);
        }
        return (net, vat, net + vat);
    }

    /// <summary>
    /// Either permission is enough. Every public flow checks this before loading any data;
    /// CancelIssuedAsync gets the check either through CancelForTicketAsync or its own test.
    /// </summary>
    public bool CanIssue => CurrentSession.HasPermission(PermissionCodes.ManageEfatura) || CurrentSession.HasPermission(PermissionCodes.TakePayment);

    /// <summary>İş emri kartında rozet etiketi (ör. "🧾 e-Fatura FAT-1 · 14.08.2026"); faturasızsa boş.</summary>
    public static string InvoiceLabelOf(ServiceTicket t) => t.HasInvoice
        ? "🧾 " + t.InvoiceTypeLabel + (string.IsNullOrWhiteSpace(t.InvoiceNo) ? "" : " " + t.InvoiceNo)
          + (t.InvoicedAt.HasValue ? $" · {t.InvoicedAt.Value.ToLocalTime():dd.MM.yyyy}" : "")
        : "";

    /// <summary>İş emri → fatura isteği (cari/servis bilgileriyle zenginleşir).</summary>
    private async Task<InvoiceIssueRequest?> BuildRequestAsync(ServiceTicket t)
    {
        // The customer record takes precedence, and the ticket's own customer fields are the
        // fallback when there is no linked customer or a field is missing.
        Customer? c = t.CustomerId.HasValue ? await _customers.GetByIdAsync(t.CustomerId.Value) : null;

        // The name prefers the company title, then the customer name, then the ticket's name, then
        // an empty string. TrimEnd drops the trailing space left when Brand is set but Model is
        // empty.
        var req = new InvoiceIssueRequest
        {
            ServiceTicketId = t.Id,
            CustomerTaxNo = c?.TaxNo ?? t.CustomerTaxNo ?? "",
            CustomerName = string.IsNullOrWhiteSpace(c?.CompanyTitle) ? (c?.Name ?? t.CustomerName ?? "") : c!.CompanyTitle!,
            TaxOffice = c?.TaxOffice, City = c?.City, District = c?.District, Address = c?.Address,
            Email = c?.Email, Phone = c?.Phone ?? t.CustomerPhone,
            Note = $"İş emri #{t.ServiceNo} · Plaka {t.Plate}" + (string.IsNullOrWhiteSpace(t.Brand) ? "" : $" · {t.Brand} {t.Model}".TrimEnd()),
        };

        // KDV-DAHİL satırları dönüştür: indirim satıra ORANLI dağıtılır, KDV dahil fiyat
        // KDV hariç birim fiyata çevrilir.
        var discount = Math.Min(t.DiscountAmount, t.Subtotal);
        // The discount is capped at the subtotal, so the ratio never goes negative. Example:
        // subtotal 1000 and discount 100 give ratio 0.9; a zero discount or zero subtotal gives 1.
        var ratio = t.Subtotal > 0 && discount > 0 ? (t.Subtotal - discount) / t.Subtotal : 1m;
        // Prices are treated as VAT-inclusive only when the ticket says so; otherwise every line
        // is sent with a 0% VAT rate and the price unchanged.
        var vatRate = t.VatIncluded ? t.VatRate : 0m;
        // The factor strips VAT from an inclusive price. Example: rate 20 gives 1 / 1.2, about
        // 0.8333.
        var inclFactor = vatRate > 0 ? 1m / (1m + vatRate / 100m) : 1m;

        foreach (var it in t.Items)
        {
            // Example: a unit price of 120 with ratio 0.9 and rate 20 gives 120 × 0.9 / 1.2 =
            // 90.0000. Four places instead of two leave less drift once the issuer multiplies by
            // quantity and adds VAT back.
            var net = Math.Round(it.UnitPrice * ratio * inclFactor, 4);   // KDV'li görünen − orantılı ind. → KDV hariç, 4 hane
            // Exactly one line is added per ticket item, in item order; ReturnForTicketAsync
            // relies on that index pairing. Labor uses the UN/ECE hour code HUR, and everything
            // else uses C62 (one unit).
            req.Lines.Add(new InvoiceLineInput
            {
                Name = it.Description, Quantity = it.Quantity,
                UnitPrice = net, VatRate = vatRate,
                Unit = it.Kind == ServiceItemKind.Labor ? "HUR" : "C62",
            });
        }
        return req;
    }

    public async Task<bool> IssueForTicketAsync(int ticketId)
    {
        // The permission check comes before the ticket is loaded, so an unauthorised user learns
        // nothing about the ticket.
        if (!CanIssue) { MessageDialog.Error("Yetki yok", "Fatura kesme yetkiniz yok."); return false; }
        try
        {
            var t = await _tickets.GetByIdAsync(ticketId);
            if (t == null) { MessageDialog.Error("Bulunamadı", "İş emri bulunamadı."); return false; }
            // A ticket carries at most one live invoice. A wrong invoice must be cancelled first,
            // which clears the ticket and lets this flow run again.
            if (t.HasInvoice)
            {
                MessageDialog.Info("Fatura zaten kesilmiş",
                    $"#{t.ServiceNo} · {t.Plate}\n{InvoiceLabelOf(t)}\n\nAynı iş emri için ikinci fatura kesilmez. Hatalıysa önce ✖ İptal edin, sonra yeniden kesin.");
                return false;
            }
            if (t.Status == ServiceStatus.Cancelled) { MessageDialog.Error("Kesilemez", "İptal edilmiş iş emrine fatura kesilmez."); return false; }
            if (t.Items.Count == 0) { MessageDialog.Error("Kesilemez", "İş emrinde satır yok."); return false; }

            // The issuer configuration is checked before the dialog opens, so a missing setting
            // stops the flow with the issuer's own reason instead of failing inside the dialog.
            var (ok, why) = await _issuer.CheckConfiguredAsync();
            if (!ok) { MessageDialog.Error("Fatura kesilemez", why ?? "Ayarlar eksik."); return false; }

            var req = await BuildRequestAsync(t);
            if (req == null) return false;

            // The dialog performs the actual issuing through _issuer. Only a FinalResult with Ok
            // true continues; a closed dialog or failed issue returns false with nothing written
            // to the ticket or ledger.
            var dlg = new InvoiceIssueDialog(_issuer, req);
            if (dlg.ShowDialog() != true || dlg.FinalResult is not { Ok: true } r) return false;

            // İş emrine işle (çift-fatura koruması: zaten fatura varsa yazılmaz).
            byte type = (byte)(r.IsEfatura ? InvoiceType.EFatura : InvoiceType.EArsiv);
            // The invoice type is derived from the issuer's result, not from the request, because
            // the issuer decides between e-Fatura and e-Arşiv.
            var saved = await _tickets.SetInvoiceInfoAsync(t.Id, r.Uuid, r.InvoiceNo, type);
            // The ledger entry is written before checking saved, so an invoice that exists at the
            // integrator is recorded even when the ticket refuses it. Draft status comes from the
            // dialog.
            await RecordAsync(IssuedInvoiceKind.Sale, ticketId: t.Id, supplierId: null,
                name: req.CustomerName, taxNo: req.CustomerTaxNo, r: r, type: type, refUuid: null, refNo: null, draft: dlg.WasDraft);

            // saved is false when the ticket store did not take the invoice fields. The user is
            // told the integrator-side document exists so it can be handled there.
            if (!saved)
            {
                // Fatura entegratörde kesildi ama işe yazılamadı (zaten başka fatura var).
                _logger.LogWarning("Fatura kesildi ama fişe yazılamadı (zaten fatura var?) #{No} uuid {Uuid}", t.ServiceNo, r.Uuid);
                MessageDialog.Error("Dikkat",
                    $"Fatura entegratörde oluştu ({r.InvoiceNo ?? r.Uuid}) ama iş emrinde zaten fatura kaydı vardı; yeni numara yazılmadı. " +
                    "Entegratör panelinden kontrol edin.");
                return false;
            }

            MessageDialog.Info("Fatura kesildi",
                $"#{t.ServiceNo} · {t.Plate}\n{(r.IsEfatura ? "e-Fatura" : "e-Arşiv")}" +
                (string.IsNullOrWhiteSpace(r.InvoiceNo) ? "" : " " + r.InvoiceNo) +
                $"\nToplam {r.Gross:#,##0.00} ₺");
            return true;
        }
        catch (Exception ex)
        {
            // Any exception from loading, the issuer check or the writes ends here; a ledger write
            // failure never reaches it because RecordAsync handles its own errors.
            _logger.LogError(ex, "Fatura kesme akışı hata");
            MessageDialog.Error("Fatura hatası", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Ledger errors are only logged, so an invoice already issued at the integrator never makes
    /// the calling flow fail or roll back.
    /// </summary>
    private async Task RecordAsync(IssuedInvoiceKind kind, int? ticketId, int? supplierId, string? name, string? taxNo,
        InvoiceIssueResult r, byte type, string? refUuid, string? refNo, bool draft)
    {
        try
        {
            // A missing issuer Uuid is replaced by a fresh GUID, because the ledger and later
            // cancellations look records up by Uuid.
            await _ledger.RecordAsync(new IssuedInvoice
            {
                Kind = kind, ServiceTicketId = ticketId, SupplierId = supplierId,
                CounterpartyName = name, CounterpartyTaxNo = taxNo,
                Uuid = r.Uuid ?? Guid.NewGuid().ToString(), InvoiceNo = r.InvoiceNo,
                InvoiceType = type, Net = r.Net, Vat = r.Vat, Gross = r.Gross,
                RefUuid = refUuid, RefInvoiceNo = refNo,
                Status = draft ? IssuedInvoiceStatus.Draft : IssuedInvoiceStatus.Issued,
                CreatedByUserId = CurrentSession.UserIdOrNull,
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Fatura defterine yazılamadı {Uuid}", r.Uuid);
        }
    }

    // ------------------------------------------------------------------ İPTAL

    public async Task<bool> CancelForTicketAsync(int ticketId)
    {
        // Besides requiring an existing invoice, the flow first warns when a return invoice is
        // linked, since cancelling the original would leave that return pointing at a cancelled
        // document.
        if (!CanIssue) { MessageDialog.Error("Yetki yok", "Fatura iptal yetkiniz yok."); return false; }
        try
        {
            var t = await _tickets.GetByIdAsync(ticketId);
            if (t == null || !t.HasInvoice) { MessageDialog.Info("Fatura yok", "Bu iş emrinin kesilmiş faturası yok."); return false; }

            if (t.HasReturnInvoice && !MessageDialog.Confirm("Dikkat",
                    $"Bu faturaya bağlı iade faturası var ({t.ReturnInvoiceNo}). Orijinali iptal etmek yerine iade faturasıyla kapatılması önerilir.\n\nYine de iptal edilsin mi?",
                    "Devam", danger: true)) return false;

            var api = await UseApiOpsAsync();
            // The invoice number is shown when known, otherwise the Uuid. The e-Fatura flag and
            // viaApi let the dialog describe what will happen.
            var dlg = new InvoiceCancelDialog(
                t.InvoiceTypeLabel, t.InvoiceNo ?? t.InvoiceUuid, t.InvoiceType == (byte)InvoiceType.EFatura,
                $"#{t.ServiceNo} · {t.Plate} · {t.CustomerName}", viaApi: api);
            if (dlg.ShowDialog() != true) return false;

            // 1) API varsa entegratörden/GİB'den iptal; yoksa sadece programda işaretle.
            bool ok; string msg;
            // A ticket without a stored invoice type is cancelled as e-Arşiv.
            if (api)
                (ok, msg) = await _issuer.CancelAsync(t.InvoiceUuid, t.InvoiceType ?? (byte)InvoiceType.EArsiv, dlg.Reason,
                    t.InvoiceNo, t.CustomerName, t.InvoicedAt?.ToLocalTime());
            else
                (ok, msg) = (true, "Programda iptal olarak işaretlendi (belge muhasebe / Hızlı portalında iptal edilir).");
            // If the issuer rejects the cancel, the user can still mark it in the program only;
            // declining stops before any record changes.
            if (!ok && !MessageDialog.Confirm("Entegratör iptali reddetti",
                    msg + "\n\nBelge entegratörde iptal EDİLMEDİ. Entegratör panelinden/GİB portalından iptal ettiyseniz yalnız programdaki kaydı iptal olarak işaretleyebilirsiniz.\n\nSadece programda iptal işaretlensin mi?",
                    "Programda işaretle", danger: true)) return false;

            // 2) Programda işaretle: defter → iş emri.
            await _ledger.MarkCancelledAsync(t.InvoiceUuid, dlg.Reason + (ok ? "" : " (yalnız programda)"), CurrentSession.UserIdOrNull);
            // The ledger is marked before the ticket is cleared. After clearing, the ticket no
            // longer has an invoice, so IssueForTicketAsync accepts it again.
            await _tickets.ClearInvoiceAsync(t.Id, dlg.Reason);

            // The e-Fatura note about recipient approval is added only when the cancel actually
            // went through the API.
            MessageDialog.Info("Fatura iptal edildi",
                (ok ? msg + "\n\n" : "") + $"#{t.ServiceNo} · {t.InvoiceNo}\nİş emrine yeniden fatura kesilebilir." +
                (api && t.InvoiceType == (byte)InvoiceType.EFatura
                    ? "\n\nNot: e-Fatura iptali GİB iptal/itiraz portalında alıcı onayına bağlıdır; alıcı 8 gün içinde onaylamazsa belge geçerli kalır."
                    : ""));
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fatura iptal akışı");
            MessageDialog.Error("İptal hatası", ex.Message);
            return false;
        }
    }

    /// <summary>Fatura defterinden seçilen faturayı iptal eder.</summary>
    public async Task<bool> CancelIssuedAsync(IssuedInvoice inv)
    {
        // Sale records linked to a ticket go through the ticket flow so the ticket's invoice
        // fields are cleared as well. That flow works from the ticket's stored invoice, not from
        // the ledger row passed in.
        if (inv.ServiceTicketId is int tid && inv.Kind == IssuedInvoiceKind.Sale) return await CancelForTicketAsync(tid);
        if (!CanIssue) { MessageDialog.Error("Yetki yok", "Fatura iptal yetkiniz yok."); return false; }
        try
        {
            // LOCAL- kayıtlar API'ye gidemez → yalnız programda iptal et.
            var api = await UseApiOpsAsync() && !inv.Uuid.StartsWith("LOCAL-", StringComparison.Ordinal);
            // In API mode, LOCAL- records are still cancelled in the program only, since the
            // integrator never saw them.
            var dlg = new InvoiceCancelDialog(inv.TypeLabel, inv.InvoiceNo ?? inv.Uuid, inv.InvoiceType == (byte)InvoiceType.EFatura,
                inv.KindLabel + " · " + inv.CounterpartyName, viaApi: api);
            if (dlg.ShowDialog() != true) return false;

            bool ok; string msg;
            // Unlike the ticket path, the type comes from the ledger row, which always has one,
            // and the date from IssuedAt.
            if (api)
                (ok, msg) = await _issuer.CancelAsync(inv.Uuid, inv.InvoiceType, dlg.Reason,
                    inv.InvoiceNo, inv.CounterpartyName, inv.IssuedAt.ToLocalTime());
            else
                (ok, msg) = (true, "Programda iptal olarak işaretlendi.");
            // A rejected API cancel offers the same program-only fallback; the reason is suffixed
            // "(yalnız programda)" so the ledger shows it was not cancelled at the integrator.
            if (!ok && !MessageDialog.Confirm("Entegratör iptali reddetti",
                    msg + "\n\nSadece programda iptal işaretlensin mi?", "Programda işaretle", danger: true))
                return false;

            await _ledger.MarkCancelledAsync(inv.Uuid, dlg.Reason + (ok ? "" : " (yalnız programda)"), CurrentSession.UserIdOrNull);

            // İade faturasıysa işe bağlı sayacı geri al.
            if (inv.Kind == IssuedInvoiceKind.CustomerReturn && inv.ServiceTicketId is int rtid)
                await _tickets.SetReturnInvoiceAsync(rtid, inv.Uuid, inv.InvoiceNo, -inv.Gross);

            // Only the ledger is reversed here, plus, for customer returns, the ticket's return
            // total through a negative gross. Stock movements and supplier balance entries made by
            // the return flows stay.
            MessageDialog.Info("İptal edildi",
                (ok ? msg : "Programda iptal olarak işaretlendi.") +
                "\n\nStok / cari kayıtları otomatik geri alınmaz; gerekiyorsa elle düzeltin.");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Belge iptal akışı");
            MessageDialog.Error("İptal hatası", ex.Message);
            return false;
        }
    }

    // ---------------------------------------------------------- İADE FATURASI

    public async Task<bool> ReturnForTicketAsync(int ticketId)
    {
        if (!CanIssue) { MessageDialog.Error("Yetki yok", "Fatura kesme yetkiniz yok."); return false; }
        try
        {
            var t = await _tickets.GetByIdAsync(ticketId);
            if (t == null || !t.HasInvoice)
            { MessageDialog.Info("Fatura yok", "İade faturası için önce bu iş emrine kesilmiş bir fatura olmalı."); return false; }

            // The original ledger row and the gross returned so far are read before any dialog.
            // The returned total is used only in the picker's header text.
            var orig = await _ledger.GetByUuidAsync(t.InvoiceUuid);
            var returnedSoFar = await _ledger.GetReturnedGrossAsync(t.InvoiceUuid);

            // The issuer configuration matters only in API mode; local mode never calls the
            // issuer.
            var api = await UseApiOpsAsync();
            if (api)
            {
                var (ok, why) = await _issuer.CheckConfiguredAsync();
                if (!ok) { MessageDialog.Error("Kesilemez", why ?? "Ayarlar eksik."); return false; }
            }

            // The lines are rebuilt from the ticket's current items with the same discount
            // proration and VAT stripping as the sale, so return prices are VAT-exclusive unit
            // prices.
            var orgReq = await BuildRequestAsync(t);   // satırları fiyatlardan yeniden kurar
            if (orgReq == null) return false;

            // Hangi kalemler iade?
            var rows = orgReq.Lines.Select((l, i) => new InvoiceReturnDialog.ReturnRow(
                i, l.Name, l.Quantity, l.UnitPrice, l.VatRate, l.Unit,
                t.Items.ElementAtOrDefault(i)?.CatalogItemId,
                t.Items.ElementAtOrDefault(i)?.Kind == ServiceItemKind.Part)).ToList();

            // Each row is paired with the ticket item at the same index to get the catalog id and
            // part flag. ElementAtOrDefault yields null instead of throwing if the counts ever
            // differ.
            var pick = new InvoiceReturnDialog(
                $"Müşteriye iade faturası — #{t.ServiceNo} · {t.Plate} · {t.CustomerName}",
                $"Orijinal: {t.InvoiceTypeLabel} {t.InvoiceNo} · {t.InvoicedAt?.ToLocalTime():dd.MM.yyyy}" +
                (returnedSoFar > 0 ? $" · daha önce iade: {returnedSoFar:#,##0.00} ₺" : ""),
                rows);
            // Confirming with no rows selected is treated the same as cancelling.
            if (pick.ShowDialog() != true || pick.Selected.Count == 0) return false;

            // The return reuses the original counterparty and references the original's Uuid,
            // number and date. ForceEfatura is true for an e-Fatura original and null otherwise,
            // leaving the type to the issuer.
            var req = new InvoiceIssueRequest
            {
                ServiceTicketId = t.Id,
                CustomerTaxNo = orgReq.CustomerTaxNo, CustomerName = orgReq.CustomerName,
                TaxOffice = orgReq.TaxOffice, City = orgReq.City, District = orgReq.District,
                Address = orgReq.Address, Email = orgReq.Email, Phone = orgReq.Phone,
                InvoiceTypeCode = "IADE", ReturnOfUuid = t.InvoiceUuid, ReturnOfInvoiceNo = t.InvoiceNo,
                ReturnOfIssueDate = t.InvoicedAt?.ToLocalTime(),
                ForceEfatura = t.InvoiceType == (byte)InvoiceType.EFatura ? true : null,  // orijinal e-Fatura'ysa iade de e-Fatura
                Note = $"İş emri #{t.ServiceNo} · Plaka {t.Plate}" + (string.IsNullOrWhiteSpace(pick.Reason) ? "" : " · İade nedeni: " + pick.Reason),
            };
            // Each selected row becomes a line with its chosen return quantity and the rebuilt
            // VAT-exclusive price.
            foreach (var r in pick.Selected)
                req.Lines.Add(new InvoiceLineInput { Name = r.Name, Quantity = r.ReturnQty, UnitPrice = r.UnitPrice, VatRate = r.VatRate, Unit = r.Unit });

            bool wasDraft = false;
            InvoiceIssueResult r0;
            if (api)
            {
                var dlg = new InvoiceIssueDialog(_issuer, req, "↩ İADE FATURASI KES");
                if (dlg.ShowDialog() != true || dlg.FinalResult is not { Ok: true } r1) return false;
                r0 = r1; wasDraft = dlg.WasDraft;
            }
            else
            {
                // API'siz: iade faturası muhasebe/Hızlı portalında kesilir; numarası elle girilir.
                var (net, vat, gross) = Totals(pick.Selected);
                // In local mode the totals are computed here with Totals, because no issuer
                // computes them, and the e-Fatura flag copies the original's type.
                if (AskManualReturnDoc($"Müşteriye iade — #{t.ServiceNo} · {t.Plate}", gross,
                        t.InvoiceType == (byte)InvoiceType.EFatura) is not { } m) return false;
                // AskManualReturnDoc sets only Gross, so Net and Vat are filled here before
                // recording.
                m.Net = net; m.Vat = vat; r0 = m;
            }

            var type = (byte)(r0.IsEfatura ? InvoiceType.EFatura : InvoiceType.EArsiv);

            // The return is recorded with a reference to the original invoice.
            // GetReturnedGrossAsync presumably sums these references for later returns.
            await RecordAsync(IssuedInvoiceKind.CustomerReturn, ticketId: t.Id, supplierId: null,
                name: req.CustomerName, taxNo: req.CustomerTaxNo, r: r0, type: type,
                refUuid: t.InvoiceUuid, refNo: t.InvoiceNo, draft: wasDraft);

            // Taslakta iade henüz kesilmedi (muhasebe onaylayınca) → sayaçlar şimdi değiştirilmez.
            if (!wasDraft) await _tickets.SetReturnInvoiceAsync(t.Id, r0.Uuid ?? "", r0.InvoiceNo, r0.Gross);

            // Stok iadesi seçiliyse parça satırlarının iade adedi stoğa geri (taslakta henüz kesilmedi → yapılmaz).
            int stockIn = 0;
            // Stock is taken back only when the user asked for it and the return is not a draft.
            // Only part rows with a catalog id qualify; a null id fails the "> 0" test.
            if (pick.ReturnToStock && !wasDraft)
            {
                foreach (var r in pick.Selected.Where(x => x.IsPart && x.CatalogItemId > 0))
                {
                    try
                    {
                        // Each movement has its own try, so one failed item does not stop the
                        // rest. stockIn counts only successful entries, and unit cost is recorded
                        // as zero.
                        await _stock.RecordAsync(new StockMovement
                        {
                            CatalogItemId = r.CatalogItemId!.Value, Delta = r.ReturnQty,   // GİRİŞ (+)
                            Reason = StockMoveReason.Return, RefType = "ReturnInvoice",
                            RefId = t.Id, RefUuid = r0.Uuid, UnitCost = 0,
                            Note = $"Müşteri iadesi · {r0.InvoiceNo} · #{t.ServiceNo}",
                            UserId = CurrentSession.UserIdOrNull,
                        });
                        stockIn++;
                    }
                    catch (Exception ex) { _logger.LogWarning(ex, "İade stok girişi yazılamadı {Item}", r.Name); }
                }
            }

            // The title and lines differ by mode: API mode shows the document type and number,
            // while local mode shows the typed number and reminds that the document is issued
            // elsewhere.
            MessageDialog.Info(
                api ? "İade faturası kesildi" : "İade kaydedildi",
                (api ? (r0.IsEfatura ? "e-Fatura " : "e-Arşiv ") : "Belge no: ") +
                $"{r0.InvoiceNo}\nİade toplamı {r0.Gross:#,##0.00} ₺" +
                (stockIn > 0 ? $"\n{stockIn} parça satırı stoğa geri girdi." : "") +
                (api ? "" : "\n\nİade faturasının kendisi muhasebe / Hızlı portalında kesilir.") +
                "\n\nNot: Müşteriye yapılacak geri ödeme fiş ödemelerinden elle düzeltilir.");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "İade faturası akışı");
            MessageDialog.Error("İade hatası", ex.Message);
            return false;
        }
    }

    /// <summary>Tedarikçi alış faturasını (gelen e-Fatura) iade eder: iade faturası kesilir, (stoktan
    /// düşülsün seçiliyse) stok çıkışı, tedarikçi carisine iade kaydı.</summary>
    public async Task<bool> ReturnToSupplierAsync(ParsedInvoice invoice, int? supplierId, string? supplierUrn)
    {
        if (!CanIssue) { MessageDialog.Error("Yetki yok", "Fatura kesme yetkiniz yok."); return false; }
        try
        {
            // A parsed purchase invoice without lines cannot produce a return, so the flow stops
            // before any dialog.
            if (invoice.Lines.Count == 0) { MessageDialog.Error("Satır yok", "Faturada iade edilecek satır yok."); return false; }
            var api = await UseApiOpsAsync();
            if (api)
            {
                var (ok, why) = await _issuer.CheckConfiguredAsync();
                if (!ok) { MessageDialog.Error("Kesilemez", why ?? "Ayarlar eksik."); return false; }
            }

            // Every row is flagged as a part so it can reduce stock. Prices are the VAT-exclusive
            // unit prices from the parsed invoice, and an empty unit code falls back to C62.
            var rows = invoice.Lines.Select((l, i) => new InvoiceReturnDialog.ReturnRow(
                i, l.ItemName, l.Quantity, l.UnitPriceExclVat, l.VatPercent,
                string.IsNullOrWhiteSpace(l.UnitCode) ? "C62" : l.UnitCode,
                l.MatchedCatalogItemId, true)).ToList();

            // The stock option is relabelled because here it subtracts stock instead of adding it
            // back.
            var pick = new InvoiceReturnDialog(
                "Tedarikçiye iade faturası — " + invoice.SupplierName,
                $"Alış faturası {invoice.InvoiceNo} · {invoice.IssueDate:dd.MM.yyyy} · {invoice.PayableAmount:#,##0.00} ₺ · VKN {invoice.SupplierTaxNo}",
                rows, stockLabel: "İade edilen adetler stoktan DÜŞSÜN");
            if (pick.ShowDialog() != true || pick.Selected.Count == 0) return false;

            // The supplier becomes the counterparty. ForceEfatura is always true, and
            // DestinationUrn addresses the supplier's mailbox. No ticket id is set, so cancelling
            // it never touches a ticket.
            var req = new InvoiceIssueRequest
            {
                CustomerTaxNo = invoice.SupplierTaxNo, CustomerName = invoice.SupplierName,
                InvoiceTypeCode = "IADE", ReturnOfUuid = invoice.Uuid, ReturnOfInvoiceNo = invoice.InvoiceNo,
                ReturnOfIssueDate = invoice.IssueDate, ForceEfatura = true,
                DestinationUrn = supplierUrn,
                Note = "Alış iadesi" + (string.IsNullOrWhiteSpace(pick.Reason) ? "" : " · " + pick.Reason),
            };
            // Tax office and contact details are added only when a supplier id is given and the
            // supplier is found; otherwise the request carries just tax number and name.
            if (supplierId is int sid)
            {
                var s = await _suppliers.GetByIdAsync(sid);
                if (s != null) { req.TaxOffice = s.TaxOffice; req.Address = s.Address; req.Email = s.Email; req.Phone = s.Phone; }
            }
            foreach (var r in pick.Selected)
                req.Lines.Add(new InvoiceLineInput { Name = r.Name, Quantity = r.ReturnQty, UnitPrice = r.UnitPrice, VatRate = r.VatRate, Unit = r.Unit });

            bool wasDraft = false;
            InvoiceIssueResult r0;
            if (api)
            {
                var dlg = new InvoiceIssueDialog(_issuer, req, "↩ TEDARİKÇİYE İADE KES");
                if (dlg.ShowDialog() != true || dlg.FinalResult is not { Ok: true } r1) return false;
                r0 = r1; wasDraft = dlg.WasDraft;
            }
            else
            {
                // In local mode the manual document is always marked e-Fatura, matching
                // ForceEfatura in API mode.
                var (net, vat, gross) = Totals(pick.Selected);
                if (AskManualReturnDoc("Tedarikçiye iade — " + invoice.SupplierName, gross, true) is not { } m) return false;
                m.Net = net; m.Vat = vat; r0 = m;
            }

            var type = (byte)(r0.IsEfatura ? InvoiceType.EFatura : InvoiceType.EArsiv);

            // The ledger entry references the purchase invoice's Uuid and number rather than a
            // ticket.
            await RecordAsync(IssuedInvoiceKind.SupplierReturn, ticketId: null, supplierId: supplierId,
                name: req.CustomerName, taxNo: req.CustomerTaxNo, r: r0, type: type,
                refUuid: invoice.Uuid, refNo: invoice.InvoiceNo, draft: wasDraft);

            int stockOut = 0; bool ledger = false;
            // A draft has not been issued yet, so neither stock nor the supplier account is
            // touched; only the ledger row exists.
            if (!wasDraft)   // taslak = henüz kesilmedi → stok/cari hareketi YAPILMAZ
            {
                if (pick.ReturnToStock)
                {
                    // Only rows matched to a catalog item move stock. The delta is negative, and
                    // the return price is recorded as unit cost.
                    foreach (var r in pick.Selected.Where(x => x.CatalogItemId is > 0))
                    {
                        try
                        {
                            await _stock.RecordAsync(new StockMovement
                            {
                                CatalogItemId = r.CatalogItemId!.Value, Delta = -r.ReturnQty,   // İADE = ÇIKIŞ
                                Reason = StockMoveReason.Return, RefType = "SupplierReturn", RefUuid = r0.Uuid,
                                UnitCost = r.UnitPrice, Note = "Tedarikçiye iade · " + r0.InvoiceNo + " · " + invoice.SupplierName,
                                UserId = CurrentSession.UserIdOrNull,
                            });
                            stockOut++;
                        }
                        catch (Exception ex) { _logger.LogWarning(ex, "İade stok çıkışı yazılamadı {Item}", r.Name); }
                    }
                }

                try
                {
                    // Without a supplier id, the supplier is found or created from the invoice's
                    // tax number and name, so the return always has an account to post to unless
                    // that call fails.
                    var sup = supplierId is int si ? await _suppliers.GetByIdAsync(si)
                                                   : await _suppliers.FindOrCreateAsync(invoice.SupplierTaxNo, invoice.SupplierName);
                    if (sup != null)
                    {
                        // The full return gross is posted to the supplier account. ledger is set
                        // only after this succeeds, so the message reports only what was written.
                        await _suppliers.AddReturnAsync(sup.Id, r0.Gross, r0.InvoiceNo,
                            "İade faturası · alış " + invoice.InvoiceNo, CurrentSession.UserIdOrNull);
                        ledger = true;
                    }
                }
                catch (Exception ex) { _logger.LogWarning(ex, "Tedarikçi carisine iade yazılamadı"); }
            }

            // The message lists only what actually happened: stockOut and ledger stay at zero and
            // false for drafts or failed writes.
            MessageDialog.Info(api ? "İade faturası kesildi" : "İade kaydedildi",
                (api ? "e-Fatura " : "Belge no: ") +
                $"{r0.InvoiceNo} → {invoice.SupplierName}\nİade toplamı {r0.Gross:#,##0.00} ₺" +
                (stockOut > 0 ? $"\n{stockOut} kalem stoktan düştü." : "") +
                (ledger ? "\nTedarikçi carisine alacak (iade) yazıldı." : "") +
                (api ? "" : "\n\nİade faturasının kendisi muhasebe / Hızlı portalında kesilir."));
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Tedarikçiye iade akışı");
            MessageDialog.Error("İade hatası", ex.Message);
            return false;
        }
    }
}
