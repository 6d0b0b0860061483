/*
 * Describes the coins a buyer may pay with, holds the fixed catalog of them, and turns an
 * invoice's bitcoin address and amount into the string map that ElveLorService.CreateDeposit
 * posts. The checkout controller resolves a submitted key with Find and converts the BTC still due
 * with SatoshisFromBtc. The service then calls DepositRequest, which calls SenderRefund when the
 * buyer gave no refund address. The catalog and the lookups are static and shared by all stores,
 * and store settings pick a subset of the catalog by Key.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BTCPayServer.Plugins.ElveLor
{
    /// <summary>
    /// One coin a buyer can pay the invoice with. The API identifies an asset by
    /// (chain, token).
    /// </summary>
    public record ElveLorAsset(
        string Key,
        string Symbol,
        string Chain,
        string Token,
        string Name,
        bool RefundAddressRequired)
    {
        /// <summary>
        /// Default API root; ElveLorService uses it only when the configuration key ElveLor:ApiBase
        /// is absent.
        /// </summary>
        public const string ApiBase = "https://swap-api.example";

        /// <summary>The coins the API currently supports for a deposit, in display order.</summary>
        public static readonly IReadOnlyList<ElveLorAsset> Catalog = new List<ElveLorAsset>
        {
            new("usdt-tron",      "USDT", "tron",     "TR7NHqjeKQxGTCi8q8ZY4pL8otSzgjLj6t", "USDT on Tron (TRC-20)", true),
            new("usdt-ethereum",  "USDT", "ethereum", "0xdac17f958d2ee523a2206206994597c13d831ec7", "USDT on Ethereum", false),
            new("usdt-arbitrum",  "USDT", "arbitrum", "0xfd086bc7cd5c481dcc9c85ebe478a1c0b69fcbb9", "USDT on Arbitrum", false),
            new("usdt-bsc",       "USDT", "bsc",      "0x55d398326f99059ff775485246999027b3197955", "USDT on BNB Chain", false),
            new("usdt-polygon",   "USDT", "polygon",  "0xc2132d05d31c914a87c6611c10748aeb04b58e8f", "USDT on Polygon", false),
            new("usdt-solana",    "USDT", "solana",   "Es9vMFrzaCERmJfrF4H2FYD4KCoNkY11McCe8BenwNYB", "USDT on Solana", false),
            new("usdc-base",      "USDC", "base",     "0x833589fcd6edb6e08f4c7c32d4f71b54bda02913", "USDC on Base", false),
            new("usdc-ethereum",  "USDC", "ethereum", "0xa0b86991c6218b36c1d19d4a2e9eb0ce3606eb48", "USDC on Ethereum", false),
            new("usdc-arbitrum",  "USDC", "arbitrum", "0xaf88d065e77c8cc2239327c5edb3a432268e5831", "USDC on Arbitrum", false),
            new("usdc-optimism",  "USDC", "optimism", "0x0b2c639c533813f4aa9d7837caf62653d097ff85", "USDC on Optimism", false),
            new("usdc-polygon",   "USDC", "polygon",  "0x3c499c542cef5e3811e1192ce70d8cc03d5c3359", "USDC on Polygon", false),
            new("usdc-bsc",       "USDC", "bsc",      "0x8ac76a51cc950d9822d68b83fe1ad97b32cd580d", "USDC on BNB Chain", false),
            new("usdc-avalanche", "USDC", "avalanche","0xb97ef9ef8734c71904d8002f8b6bc66dd9c48a6e", "USDC on Avalanche", false),
            new("usdc-solana",    "USDC", "solana",   "EPjFWdd5AufqSSqeM2qN1xzybapC8G4wEGGkZwyTDt1v", "USDC on Solana", false),
            new("eth-ethereum",   "ETH", "ethereum",  "native",                             "ETH on Ethereum", false),
            new("eth-base",       "ETH", "base",      "native",                             "ETH on Base", false),
            new("eth-arbitrum",   "ETH", "arbitrum",  "native",                             "ETH on Arbitrum", false),
            new("eth-optimism",   "ETH", "optimism",  "native",                             "ETH on Optimism", false),
            new("sol-solana",     "SOL", "solana",    "SOL",                                "Solana (SOL)", false),
            new("bnb-bsc",        "BNB", "bsc",       "native",                             "BNB on BNB Chain", false),
            new("trx-tron",       "TRX", "tron",      "TRX",                                "Tron (TRX)", true),
        };

        /// <summary>
        /// Matches the trimmed key case-insensitively against Key, so " USDT-Tron " finds
        /// usdt-tron. A null or unknown key returns null, and the first catalog entry wins if keys
        /// ever repeat.
        /// </summary>
        public static ElveLorAsset? Find(string? key)
            => Catalog.FirstOrDefault(a => string.Equals(a.Key, key?.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>Whole satoshis, rounded up so the buyer never short-pays by a fraction.</summary>
        public static long SatoshisFromBtc(decimal btc)
        {
            // Zero or negative amounts throw instead of yielding a deposit of zero satoshis.
            if (btc <= 0) throw new ArgumentOutOfRangeException(nameof(btc), "amount must be positive");
            // Scales by 10^8 and then takes the ceiling, so 0.000000015 BTC becomes 1.5 and then 2
            // satoshis. A value too large for a long makes the cast throw OverflowException.
            return (long)decimal.Ceiling(btc * 100_000_000m);
        }

        /// <summary>
        /// Accepts only digits and one decimal point in invariant culture, so "0.5" gives
        /// 50,000,000 while "-1", "1,000" or padded text throw FormatException.
        /// </summary>
        public static long SatoshisFromBtc(string btc)
            => SatoshisFromBtc(decimal.Parse(btc, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture));

        /// <summary>
        /// The request object for POST /api/swap/deposit. refund_to is where funds are
        /// returned if the deposit fails — the API requires one for Tron sends.
        /// </summary>
        public Dictionary<string, string> DepositRequest(string invoiceBtcAddress, long satoshis, string? refundTo)
        {
            // These checks run before the refund is resolved, so a missing address or amount is
            // reported even for assets that also lack a refund.
            if (string.IsNullOrWhiteSpace(invoiceBtcAddress))
                throw new ArgumentException("the invoice has no on-chain bitcoin address", nameof(invoiceBtcAddress));
            if (satoshis <= 0) throw new ArgumentOutOfRangeException(nameof(satoshis));

            // A supplied refund is trimmed and used on any chain; otherwise SenderRefund supplies
            // one, and it returns null for tron.
            var refund = string.IsNullOrWhiteSpace(refundTo)
                ? SenderRefund()
                : refundTo.Trim();
            // This throws for the two tron assets when no refund is supplied; the checkout
            // controller rejects that case earlier with its own 400 reply.
            if (refund is null)
                throw new ArgumentException($"a refund address is required when paying with {Name}", nameof(refundTo));

            // Every value is a string, so the amount is sent as an integer satoshi count formatted
            // in invariant culture. ElveLorService also reads refund_to from this map to build its
            // cache key.
            return new Dictionary<string, string>
            {
                ["chain"] = Chain,
                ["sell_token"] = Token,
                ["dest_chain"] = "bitcoin",
                ["buy_token"] = "BTC",
                ["recipient"] = invoiceBtcAddress.Trim(),
                ["buy_amount"] = satoshis.ToString(CultureInfo.InvariantCulture),
                ["refund_to"] = refund,
            };
        }

        /// <summary>
        /// A refund destination for this chain when the payer did not supply one.
        /// Returns null where nothing useful can be offered.
        /// </summary>
        public string? SenderRefund() => Chain switch
        {
            "tron" => null,                                  // must be the payer's own address
            "solana" => "11111111111111111111111111111111",
            _ => "0x0000000000000000000000000000000000000000",
        };
    }
}
