// Stand-in for the BTCPay Server host types the ElveLor plugin compiles against (no NuGet package
// serves them): only the members the plugin calls, with in-memory stores. It is not BTCPay Server.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using NBitcoin;

namespace BTCPayServer.Abstractions.Contracts
{
    public interface IBTCPayServerPlugin
    {
        void Execute(IServiceCollection services);

        PluginDependency[] Dependencies { get; }

        public class PluginDependency
        {
            public string Identifier { get; set; } = "";
            public string Condition { get; set; } = "";
        }
    }

    public interface IStoreRepository
    {
        Task<T?> GetSettingAsync<T>(string storeId, string name) where T : class;
        Task UpdateSetting<T>(string storeId, string name, T obj) where T : class?;
    }

    /// <summary>Store settings kept as JSON in memory, as the host keeps them in its database.</summary>
    public class InMemoryStoreRepository : IStoreRepository
    {
        private readonly ConcurrentDictionary<(string, string), string> _settings = new();

        public Task<T?> GetSettingAsync<T>(string storeId, string name) where T : class
            => Task.FromResult(_settings.TryGetValue((storeId, name), out var json) ? JsonSerializer.Deserialize<T>(json) : null);

        public Task UpdateSetting<T>(string storeId, string name, T obj) where T : class?
        {
            _settings[(storeId, name)] = JsonSerializer.Serialize(obj);
            return Task.CompletedTask;
        }
    }
}

namespace BTCPayServer.Abstractions.Models
{
    using BTCPayServer.Abstractions.Contracts;

    public abstract class BaseBTCPayServerPlugin : IBTCPayServerPlugin
    {
        public virtual void Execute(IServiceCollection services) { }

        public virtual IBTCPayServerPlugin.PluginDependency[] Dependencies { get; } = [];
    }

    public class StatusMessageModel
    {
        /// <summary>
        /// Success is the only severity in this stub, whereas BTCPay Server also has others such as
        /// Error.
        /// </summary>
        public enum StatusSeverity { Success }

        public StatusSeverity Severity { get; set; }
        public string? Message { get; set; }
    }
}

namespace BTCPayServer.Abstractions.Extensions
{
    using BTCPayServer.Abstractions.Models;

    /// <summary>A partial view the host renders where its page names the location.</summary>
    public record UIExtension(string Location, string Partial);

    public static class Extensions
    {
        public static void AddUIExtension(this IServiceCollection services, string location, string partialViewName)
            => services.AddSingleton(new UIExtension(location, partialViewName));

        public static void SetStatusMessageModel(this ITempDataDictionary tempData, StatusMessageModel statusMessage)
            => tempData[nameof(StatusMessageModel)] = statusMessage.Message;
    }
}

namespace BTCPayServer.Client
{
    public static class Policies
    {
        public const string CanModifyStoreSettings = "btcpay.store.canmodifystoresettings";
    }
}

namespace BTCPayServer.Client.Models
{
    public enum InvoiceStatus { New, Expired }
}

namespace BTCPayServer.Payments
{
    public record PaymentMethodId(string Value);

    public record PaymentType(string Id)
    {
        public PaymentMethodId GetPaymentMethodId(string cryptoCode) => new($"{cryptoCode}-{Id}");
    }

    public static class PaymentTypes
    {
        public static readonly PaymentType CHAIN = new("CHAIN");
    }
}

namespace BTCPayServer.Services.Invoices
{
    using BTCPayServer.Client.Models;
    using BTCPayServer.Payments;

    public record PaymentAccounting(decimal Due);

    public class PaymentPrompt
    {
        public bool Activated { get; set; }
        public string? Destination { get; set; }
        public decimal Amount { get; set; }
        public decimal Paid { get; set; }

        public PaymentAccounting Calculate() => new(Amount - Paid);
    }

    public class InvoiceEntity
    {
        public string Id { get; set; } = "";
        public string StoreId { get; set; } = "";
        public InvoiceStatus Status { get; set; }
        public Dictionary<PaymentMethodId, PaymentPrompt> PaymentPrompts { get; } = new();

        public PaymentPrompt? GetPaymentPrompt(PaymentMethodId paymentMethodId) => PaymentPrompts.GetValueOrDefault(paymentMethodId);
    }

    public class InvoiceRepository
    {
        private readonly ConcurrentDictionary<string, InvoiceEntity> _invoices = new();

        public Task<InvoiceEntity?> GetInvoice(string invoiceId) => Task.FromResult(_invoices.GetValueOrDefault(invoiceId));

        /// <summary>A new invoice with an activated on-chain prompt to a fresh regtest address.</summary>
        public InvoiceEntity CreateInvoice(string storeId, decimal btcAmount)
        {
            var invoice = new InvoiceEntity { Id = Guid.NewGuid().ToString("N"), StoreId = storeId, Status = InvoiceStatus.New };
            invoice.PaymentPrompts[PaymentTypes.CHAIN.GetPaymentMethodId("BTC")] = new PaymentPrompt
            {
                Activated = true,
                Destination = new Key().PubKey.GetAddress(ScriptPubKeyType.Segwit, Network.RegTest).ToString(),
                Amount = btcAmount,
            };
            return _invoices[invoice.Id] = invoice;
        }
    }
}
