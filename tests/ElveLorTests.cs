using System.Net.Http.Json;
using System.Text.Json;
using BTCPayServer.Abstractions.Extensions;
using BTCPayServer.Client.Models;
using BTCPayServer.Plugins.ElveLor;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace ElveLor.Tests
{
    public class ElveLorTests(Hosts hosts) : IClassFixture<Hosts>
    {
        private Task<HttpResponseMessage> PostDeposit(string invoiceId, string asset, string? refundTo = null)
            => hosts.Host.CreateClient().PostAsJsonAsync($"/plugins/elvelor/invoices/{invoiceId}/deposit", new { asset, refundTo });

        private static async Task<JsonElement> Json(HttpResponseMessage response) => await response.Content.ReadFromJsonAsync<JsonElement>();

        [Fact]
        public void PluginRegistersItsServiceAndPartials()
        {
            Assert.NotNull(hosts.Host.Services.GetService<ElveLorService>());
            var extensions = hosts.Host.Services.GetServices<UIExtension>().ToDictionary(e => e.Location, e => e.Partial);
            Assert.Equal("ElveLor/CheckoutPaymentExtension", extensions["checkout-payment"]);
            // Extensions are keyed by location, so ToDictionary would throw if two of the four
            // shared a location.
            Assert.Equal(4, extensions.Count);
        }

        [Fact]
        public async Task SettingsAreSavedAndShown()
        {
            var client = hosts.Host.CreateClient();
            // The factory's client follows redirects and keeps cookies, so this GET passes through
            // /login and the later POST carries the owner cookie.
            await client.GetAsync("/plugins/s1/ElveLor"); // signs in through the host's login
            // The expectations show what the plugin does with this form: the upper-case duplicate
            // collapses into one lower-case key, and the unknown "nope" is dropped.
            var page = await (await client.PostAsync("/plugins/s1/ElveLor", new FormUrlEncodedContent(
            [
                new("Enabled", "true"), new("Assets", "ETH-BASE"), new("Assets", "nope"), new("Assets", "eth-base"),
            ]))).Content.ReadAsStringAsync();

            Assert.Contains("ElveLor settings saved", page);
            Assert.Contains("value=\"eth-base\" checked", page);
            var settings = await hosts.Service.GetSettings("s1");
            Assert.True(settings!.Enabled);
            Assert.Equal(["eth-base"], settings.Assets);
        }

        [Fact]
        public async Task DepositIsCreatedForTheAmountDueAndReused()
        {
            var invoice = hosts.NewInvoice("on");
            var deposit = await Json(await PostDeposit(invoice.Id, "usdt-ethereum"));

            Assert.Equal(invoice.PaymentPrompts.Values.Single().Destination, deposit.GetProperty("recipient").GetString());
            Assert.Equal("100000", deposit.GetProperty("buy_amount").GetString());
            Assert.Equal("100", deposit.GetProperty("sell_amount").GetString());
            // A second request for the same invoice and asset returns the same deposit address, so
            // the plugin reuses the deposit instead of asking for a new one.
            var again = await Json(await PostDeposit(invoice.Id, "usdt-ethereum"));
            Assert.Equal(deposit.GetProperty("deposit_address").GetString(), again.GetProperty("deposit_address").GetString());
        }

        [Fact]
        public async Task DepositStatusIsProxied()
        {
            // The refund address is sent with spaces around it, and the next check expects it
            // trimmed.
            var deposit = await Json(await PostDeposit(hosts.NewInvoice("on").Id, "usdt-tron", " TRefund "));
            Assert.Equal("TRefund", deposit.GetProperty("refund_to").GetString());
            var client = hosts.Host.CreateClient();

            var status = await Json(await client.GetAsync("/plugins/elvelor/deposits/" + deposit.GetProperty("deposit_address").GetString()));
            Assert.Equal("waiting_for_deposit", status.GetProperty("status").GetString());
            Assert.Equal(404, (int)(await client.GetAsync("/plugins/elvelor/deposits/unknown")).StatusCode);
            // The address with a hyphen is refused with 400, while the well-formed but unknown
            // address is passed through and comes back as 404.
            Assert.Equal(400, (int)(await client.GetAsync("/plugins/elvelor/deposits/not-alphanumeric")).StatusCode);
        }

        [Fact]
        public async Task CheckoutShowsThePanelOnlyForEnabledStores()
        {
            var client = hosts.Host.CreateClient();
            var page = await client.GetStringAsync("/i/" + hosts.NewInvoice("on").Id);
            Assert.Contains("Pay with other cryptocurrencies", page);
            // usdt-tron is rendered with data-refund True, which matches the refund-required
            // refusal for that asset when no refund address is given.
            Assert.Contains("value=\"usdt-tron\" data-refund=\"True\"", page);
            Assert.DoesNotContain("data-elvelor-asset=\"", page);

            // Store "off" never had settings saved, so its checkout shows no panel.
            Assert.DoesNotContain("Pay with other cryptocurrencies", await client.GetStringAsync("/i/" + hosts.NewInvoice("off").Id));
        }

        [Theory]
        [InlineData("invoice-not-found", 404)]
        [InlineData("disabled", 404)]
        [InlineData("invoice-not-open", 409)]
        [InlineData("asset", 400)]
        [InlineData("no-onchain", 409)]
        [InlineData("activate-onchain", 409)]
        [InlineData("nothing-due", 409)]
        [InlineData("refund-required", 400)]
        public async Task CreateDepositRefuses(string code, int status)
        {
            // Each case starts from a request that would succeed and changes one thing. The
            // response must carry that case's code as its "code" property.
            var invoice = hosts.NewInvoice(code == "disabled" ? "off" : "on");
            var prompt = invoice.PaymentPrompts.Values.Single();
            switch (code)
            {
                case "invoice-not-open": invoice.Status = InvoiceStatus.Expired; break;
                case "no-onchain": invoice.PaymentPrompts.Clear(); break;
                case "activate-onchain": prompt.Activated = false; break;
                // Setting Paid equal to Amount makes the prompt's Due zero.
                case "nothing-due": prompt.Paid = prompt.Amount; break;
            }
            // bnb-bsc is not among store "on"'s assets. usdt-tron is sent without refundTo.
            var asset = code switch { "asset" => "bnb-bsc", "refund-required" => "usdt-tron", _ => "usdt-ethereum" };

            var response = await PostDeposit(code == "invoice-not-found" ? "unknown" : invoice.Id, asset);
            Assert.Equal(status, (int)response.StatusCode);
            Assert.Equal(code, (await Json(response)).GetProperty("code").GetString());
        }

        [Fact]
        public async Task SwapApiServerErrorsBecome502()
        {
            // The named client used for the swap API gets a handler that fails every call, and
            // this derived host is disposed at the end of the test.
            using var failing = hosts.Host.WithWebHostBuilder(b => b.ConfigureServices(s =>
                s.AddHttpClient(nameof(ElveLorService)).ConfigurePrimaryHttpMessageHandler(() => new FailingSwapApi())));

            var response = await failing.CreateClient().GetAsync("/plugins/elvelor/deposits/abc");
            Assert.Equal(502, (int)response.StatusCode);
            Assert.Equal("ElveLor returned HTTP 500", (await Json(response)).GetProperty("error").GetString());
        }

        [Fact]
        public void SatoshisAreRoundedUp()
        {
            // 0.000000001 BTC is a tenth of a satoshi and rounds up to 1. The string overload
            // rounds the same way, and zero is refused.
            Assert.Equal(1, ElveLorAsset.SatoshisFromBtc(0.000000001m));
            Assert.Equal(100_000_001, ElveLorAsset.SatoshisFromBtc("1.000000001"));
            Assert.Throws<ArgumentOutOfRangeException>(() => ElveLorAsset.SatoshisFromBtc(0m));
        }

        [Fact]
        public void DepositRequestFillsOrRequiresTheRefundAddress()
        {
            // trx-tron refuses a blank refund address. sol-solana and eth-base fill in a default
            // address when none is given, and a blank recipient is refused.
            Assert.Throws<ArgumentException>(() => ElveLorAsset.Find("trx-tron")!.DepositRequest("bc1q", 1, " "));
            Assert.Equal("11111111111111111111111111111111", ElveLorAsset.Find("sol-solana")!.DepositRequest("bc1q", 1, null)["refund_to"]);
            Assert.Equal("0x0000000000000000000000000000000000000000", ElveLorAsset.Find("eth-base")!.DepositRequest("bc1q", 1, null)["refund_to"]);
            Assert.Throws<ArgumentException>(() => ElveLorAsset.Find("eth-base")!.DepositRequest(" ", 1, null));
        }

        [Fact]
        public void OfferedAssetsFollowTheCatalog()
        {
            Assert.Equal(ElveLorAsset.Catalog, new ElveLorSettings().OfferedAssets());
            // The expected result is in catalog order, not input order: the key is trimmed and
            // lower-cased, and the unknown key is dropped.
            var offered = new ElveLorSettings { Assets = ["eth-base", " USDT-TRON ", "unknown"] }.OfferedAssets();
            Assert.Equal(["usdt-tron", "eth-base"], offered.Select(a => a.Key));
        }
    }
}
