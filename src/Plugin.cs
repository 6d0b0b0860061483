/*
 * Registers one shared ElveLorService for the whole server and hooks the settings link, the
 * integrations list entry and both checkout slots to this plugin's views. It also declares that
 * BTCPayServer 2.4.0 or later is required.
 */
using BTCPayServer.Abstractions.Contracts;
using BTCPayServer.Abstractions.Extensions;
using BTCPayServer.Abstractions.Models;
using Microsoft.Extensions.DependencyInjection;

namespace BTCPayServer.Plugins.ElveLor
{
    public class Plugin : BaseBTCPayServerPlugin
    {
        public override void Execute(IServiceCollection services)
        {
            // Because it is a singleton, every store and request shares the same settings and
            // deposit cache entries, kept apart only by their keys.
            services.AddSingleton<ElveLorService>();
            services.AddUIExtension("store-integrations-nav", "ElveLor/Nav");
            services.AddUIExtension("store-integrations-list", "ElveLor/StoreIntegrationOption");
            services.AddUIExtension("checkout-payment-method", "ElveLor/CheckoutPaymentMethodExtension");
            services.AddUIExtension("checkout-payment", "ElveLor/CheckoutPaymentExtension");
            base.Execute(services);
        }

        public override IBTCPayServerPlugin.PluginDependency[] Dependencies { get; } =
        [
            new IBTCPayServerPlugin.PluginDependency { Identifier = "BTCPayServer", Condition = ">=2.4.0" }
        ];
    }
}
