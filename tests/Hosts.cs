using System.Net;
using BTCPayServer.Plugins.ElveLor;
using BTCPayServer.Services.Invoices;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace ElveLor.Tests
{
    /// <summary>The example host in-process, pointed by its setting at the swap-API stand-in on localhost.</summary>
    public class Hosts : IDisposable
    {
        /// <summary>
        /// Rates only marks the assembly whose entry point the factory runs.
        /// </summary>
        public readonly WebApplicationFactory<SwapApi.Rates> Swap = new();
        public readonly WebApplicationFactory<ExampleHost.HostController> Host;

        public Hosts()
        {
            // Port 0 lets the system pick a free port. StartServer must run before BaseAddress is
            // read below.
            Swap.UseKestrel(0);
            Swap.StartServer();
            Host = new WebApplicationFactory<ExampleHost.HostController>()
                .WithWebHostBuilder(b => b.UseSetting("ElveLor:ApiBase", Swap.ClientOptions.BaseAddress.ToString()));
            // Reading Service starts the host. Wait blocks because a constructor cannot await.
            Service.SetSettings("on", new ElveLorSettings { Enabled = true, Assets = ["usdt-ethereum", "usdt-tron"] }).Wait();
        }

        public ElveLorService Service => Host.Services.GetRequiredService<ElveLorService>();

        public InvoiceEntity NewInvoice(string storeId)
            => Host.Services.GetRequiredService<InvoiceRepository>().CreateInvoice(storeId, 0.001m);

        public void Dispose()
        {
            Host.Dispose();
            Swap.Dispose();
        }
    }

    /// <summary>A swap API that fails with a plain-text 500.</summary>
    public class FailingSwapApi : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent("down") });
    }
}
