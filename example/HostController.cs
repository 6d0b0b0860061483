/*
 * Routes the host's pages over the shared InvoiceRepository: a POST makes an invoice and redirects
 * to /i/{id}, and Checkout renders that invoice or answers 404 when the id is not in the
 * repository.
 */
using BTCPayServer.Services.Invoices;
using Microsoft.AspNetCore.Mvc;

namespace ExampleHost
{
    /// <summary>The host's own pages: create an invoice, its checkout, a store's integrations.</summary>
    public class HostController(InvoiceRepository invoices) : Controller
    {
        [HttpGet("/")]
        public IActionResult Index() => View();

        [HttpPost("/invoices")]
        public IActionResult CreateInvoice(string storeId, decimal amount)
            => Redirect("/i/" + invoices.CreateInvoice(storeId, amount).Id);

        [HttpGet("/i/{invoiceId}")]
        public async Task<IActionResult> Checkout(string invoiceId)
            => await invoices.GetInvoice(invoiceId) is { } invoice ? View(invoice) : NotFound();

        [HttpGet("/stores/{storeId}")]
        public IActionResult Store(string storeId) => View();
    }
}
