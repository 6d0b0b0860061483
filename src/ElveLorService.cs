/*
 * Reads and writes each store's ElveLorSettings through a ten-minute memory cache and relays
 * deposit creation and status queries to the swap API. CreateDeposit builds its request with
 * ElveLorAsset.DepositRequest and keeps successful replies for fifteen minutes. Repeated requests
 * for the same invoice, coin, refund address and amount therefore get the same deposit back, while
 * DepositStatus is never cached. Both methods return the HTTP status together with a JSON body,
 * which ReadJson makes sure is always parseable.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BTCPayServer.Abstractions.Contracts;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;

namespace BTCPayServer.Plugins.ElveLor
{
    public class ElveLorService
    {
        private readonly IStoreRepository _storeRepository;
        private readonly IMemoryCache _memoryCache;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IConfiguration _configuration;

        public ElveLorService(IStoreRepository storeRepository, IMemoryCache memoryCache, IHttpClientFactory httpClientFactory, IConfiguration configuration)
        {
            _configuration = configuration;
            _storeRepository = storeRepository;
            _memoryCache = memoryCache;
            _httpClientFactory = httpClientFactory;
        }

        private static string SettingsKey(string storeId) => "ElveLorSettings_" + storeId;

        public async Task<ElveLorSettings?> GetSettings(string storeId)
        {
            if (string.IsNullOrEmpty(storeId))
                return null;
            // An empty store id returns null before the cache is touched. The factory runs only on
            // a miss, and its result, including null when nothing is stored, is kept for ten
            // minutes.
            return await _memoryCache.GetOrCreateAsync(SettingsKey(storeId), async entry =>
            {
                entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(10);
                return await _storeRepository.GetSettingAsync<ElveLorSettings>(storeId, nameof(ElveLorSettings));
            });
        }

        public async Task SetSettings(string storeId, ElveLorSettings? settings)
        {
            await _storeRepository.UpdateSetting(storeId, nameof(ElveLorSettings), settings);
            // Overwriting the cache right after the save lets the next GetSettings see the new
            // values instead of up to ten minutes of old ones.
            _memoryCache.Set(SettingsKey(storeId), settings, TimeSpan.FromMinutes(10));
        }

        private HttpClient Client()
        {
            var client = _httpClientFactory.CreateClient(nameof(ElveLorService));
            // The base address comes from configuration when it is set, otherwise from the default
            // in ElveLorAsset. Each call gets a client from the factory with a 30-second timeout.
            client.BaseAddress = new Uri(_configuration["ElveLor:ApiBase"] ?? ElveLorAsset.ApiBase);
            client.Timeout = TimeSpan.FromSeconds(30);
            return client;
        }

        /// <summary>
        /// Creates (or reuses) a deposit. Returns the HTTP status code *and* the raw
        /// JSON body so a 409/429 explaining the problem can be shown in the checkout
        /// instead of a generic proxy error.
        /// </summary>
        public async Task<(int StatusCode, JsonElement Body)> CreateDeposit(string invoiceId, ElveLorAsset asset, string invoiceAddress, long satoshis, string? refundTo, CancellationToken cancellationToken)
        {
            // Throws ArgumentException or ArgumentOutOfRangeException before any network call when
            // the address, amount or a required refund is missing.
            var body = asset.DepositRequest(invoiceAddress, satoshis, refundTo);

            // The key uses the resolved refund_to, so an omitted refund and the chain default
            // share one entry. A changed due amount gives a new key and a new API request.
            var cacheKey = $"ElveLorDeposit_{invoiceId}_{asset.Key}_{body["refund_to"]}_{satoshis}";
            // A cache hit reports 200 whatever success code the API first gave.
            if (_memoryCache.TryGetValue(cacheKey, out JsonElement cached))
                return (200, cached);

            using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var response = await Client().PostAsync("/api/swap/deposit", content, cancellationToken);
            var json = await ReadJson(response, cancellationToken);
            if (response.IsSuccessStatusCode)
                _memoryCache.Set(cacheKey, json, TimeSpan.FromMinutes(15));
            return ((int)response.StatusCode, json);
        }

        public async Task<(int StatusCode, JsonElement Body)> DepositStatus(string depositAddress, CancellationToken cancellationToken)
        {
            using var response = await Client().GetAsync("/api/swap/deposit?address=" + Uri.EscapeDataString(depositAddress), cancellationToken);
            var json = await ReadJson(response, cancellationToken);
            return ((int)response.StatusCode, json);
        }

        private static async Task<JsonElement> ReadJson(HttpResponseMessage response, CancellationToken cancellationToken)
        {
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            try
            {
                using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
                // Clone keeps the element usable after the using statement disposes the document.
                return document.RootElement.Clone();
            }
            catch (JsonException)
            {
                // Non-JSON body — normalize so the caller can always read .error.
                using var fallback = JsonDocument.Parse(JsonSerializer.Serialize(new Dictionary<string, string>
                {
                    ["error"] = $"ElveLor returned HTTP {(int)response.StatusCode}"
                }));
                return fallback.RootElement.Clone();
            }
        }
    }
}
