/*
 * Serves the buyer's checkout page without a login. CreateDeposit checks the invoice, the store's
 * settings, the chosen coin and the open bitcoin on-chain prompt, then asks ElveLorService for a
 * deposit that pays the remaining amount, in satoshis, to that prompt's address. DepositStatus
 * relays progress for a deposit address. Both reply with the API's status and JSON body, except
 * that any status of 500 or more becomes 502.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BTCPayServer.Client.Models;
using BTCPayServer.Payments;
using BTCPayServer.Services.Invoices;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BTCPayServer.Plugins.ElveLor
{
    /// <summary>
    /// Checkout-side API for the right **Pay with other cryptocurrencies** panel.
    /// Anonymous because it is called from the buyer's browser before any BTCPay
    /// login exists. Every transaction value is recomputed server-side from the invoice.
    /// </summary>
    [AllowAnonymous]
    [Route("plugins/elvelor")]
    public class ElveLorCheckoutController : Controller
    {
        private static readonly PaymentMethodId BtcOnChain = PaymentTypes.CHAIN.GetPaymentMethodId("BTC");

        private readonly ElveLorService _service;
        private readonly InvoiceRepository _invoiceRepository;

        public ElveLorCheckoutController(ElveLorService service, InvoiceRepository invoiceRepository)
        {
            _service = service;
            _invoiceRepository = invoiceRepository;
        }

        /// <summary>
        /// Local failures share one body shape, a code plus an error text, which matches the error
        /// field that ElveLorService puts in non-JSON API replies.
        /// </summary>
        private IActionResult Error(int status, string code, string message)
            => StatusCode(status, new { code, error = message });

        /// <summary>Create a deposit the buyer sends to, to settle this invoice in bitcoin.</summary>
        [HttpPost("invoices/{invoiceId}/deposit")]
        [IgnoreAntiforgeryToken]
        public async Task<IActionResult> CreateDeposit(string invoiceId, [FromBody] DepositRequestModel request, CancellationToken cancellationToken)
        {
            var invoice = await _invoiceRepository.GetInvoice(invoiceId);
            if (invoice is null)
                return Error(404, "invoice-not-found", "Invoice not found.");

            var settings = await _service.GetSettings(invoice.StoreId);
            // A store with no saved settings yields null here, which also fails this test and
            // answers 404.
            if (settings?.Enabled is not true)
                return Error(404, "disabled", "ElveLor is not enabled for this store.");

            // This runs before the asset check, so a settled or expired invoice gets 409 whatever
            // coin was sent.
            if (invoice.Status != InvoiceStatus.New)
                return Error(409, "invoice-not-open", "This invoice is no longer waiting for payment.");

            var asset = ElveLorAsset.Find(request?.Asset);
            // OfferedAssets returns the whole catalog when the store picked none, so in that case
            // any known key passes.
            if (asset is null || !settings.OfferedAssets().Contains(asset))
                return Error(400, "asset", "Choose one of the coins offered by this store.");

            var prompt = invoice.GetPaymentPrompt(BtcOnChain);
            if (prompt is null)
                return Error(409, "no-onchain", "This invoice cannot be paid on-chain in bitcoin, so other coins cannot be converted for it.");
            // Without an activated prompt there is no bitcoin address for the deposit to pay into.
            if (!prompt.Activated || string.IsNullOrEmpty(prompt.Destination))
                return Error(409, "activate-onchain", "Select Bitcoin (on-chain) once, then come back to pay with another coin.");

            // Due is in BTC, and SatoshisFromBtc below rounds it up. A partial payment lowers it,
            // which also changes the service's cache key.
            var due = prompt.Calculate().Due;
            if (due <= 0)
                return Error(409, "nothing-due", "Nothing is left to pay on this invoice.");

            // Checking here gives a missing tron refund a 400 with a readable message, instead of
            // the ArgumentException that DepositRequest would throw.
            if (asset.RefundAddressRequired && string.IsNullOrWhiteSpace(request?.RefundTo))
                return Error(400, "refund-required", $"Enter your {asset.Name} address for refunds.");

            var (status, json) = await _service.CreateDeposit(
                invoice.Id, asset, prompt.Destination,
                ElveLorAsset.SatoshisFromBtc(due), request?.RefundTo, cancellationToken);
            return StatusCode(status >= 500 ? 502 : status, json);
        }

        /// <summary>Deposit progress, proxied so the buyer's browser never calls the API directly.</summary>
        [HttpGet("deposits/{address}")]
        public async Task<IActionResult> DepositStatus(string address, CancellationToken cancellationToken)
        {
            // Limits the path value to at most 128 letters or digits before it goes into the API
            // query; note that char.IsLetterOrDigit also accepts non-ASCII letters.
            if (string.IsNullOrWhiteSpace(address) || address.Length > 128 || !address.All(char.IsLetterOrDigit))
                return Error(400, "address", "Invalid deposit address.");

            var (status, json) = await _service.DepositStatus(address, cancellationToken);
            return StatusCode(status >= 500 ? 502 : status, json);
        }

        public class DepositRequestModel
        {
            public string? Asset { get; set; }

            public string? RefundTo { get; set; }
        }
    }
}
