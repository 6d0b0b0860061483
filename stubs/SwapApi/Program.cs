// Stand-in for the swap API, an outside server: a small working replacement to run on localhost.
// It prices deposits from a fixed rate table and keeps them in memory; it moves no coins.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;

var app = WebApplication.CreateBuilder(args).Build();
var deposits = new ConcurrentDictionary<string, Dictionary<string, string>>();
string[] required = ["chain", "sell_token", "dest_chain", "buy_token", "recipient", "buy_amount", "refund_to"];

app.MapPost("/api/swap/deposit", (Dictionary<string, string> request) =>
{
    var missing = required.FirstOrDefault(k => string.IsNullOrWhiteSpace(request.GetValueOrDefault(k)));
    if (missing is not null)
        return Results.BadRequest(new { error = $"{missing} is required" });
    if (request["dest_chain"] != "bitcoin" || request["buy_token"] != "BTC")
        return Results.BadRequest(new { error = "only BTC on bitcoin can be bought" });
    if (!SwapApi.Rates.UnitsPerBtc.TryGetValue($"{request["chain"]}:{request["sell_token"]}", out var rate))
        return Results.BadRequest(new { error = "this token cannot be sold" });
    if (!long.TryParse(request["buy_amount"], NumberStyles.None, CultureInfo.InvariantCulture, out var satoshis) || satoshis <= 0)
        return Results.BadRequest(new { error = "buy_amount must be a positive number of satoshis" });

    var deposit = new Dictionary<string, string>(request)
    {
        ["deposit_address"] = "dep" + Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant(),
        ["sell_amount"] = (Math.Ceiling(satoshis * rate / 100m) / 1_000_000m).ToString("0.######", CultureInfo.InvariantCulture),
        ["status"] = "waiting_for_deposit",
    };
    deposits[deposit["deposit_address"]] = deposit;
    return Results.Ok(deposit);
});

app.MapGet("/api/swap/deposit", (string address) => deposits.TryGetValue(address, out var deposit)
    ? Results.Ok(deposit)
    : Results.NotFound(new { error = "deposit not found" }));

app.Run();

namespace SwapApi
{
    public class Rates
    {
        private const decimal Dollar = 100_000m;

        /// <summary>Units of a sell token, by "chain:token", that buy one bitcoin.</summary>
        public static readonly Dictionary<string, decimal> UnitsPerBtc = new()
        {
            ["tron:TR7NHqjeKQxGTCi8q8ZY4pL8otSzgjLj6t"] = Dollar,
            ["ethereum:0xdac17f958d2ee523a2206206994597c13d831ec7"] = Dollar,
            ["arbitrum:0xfd086bc7cd5c481dcc9c85ebe478a1c0b69fcbb9"] = Dollar,
            ["bsc:0x55d398326f99059ff775485246999027b3197955"] = Dollar,
            ["polygon:0xc2132d05d31c914a87c6611c10748aeb04b58e8f"] = Dollar,
            ["solana:Es9vMFrzaCERmJfrF4H2FYD4KCoNkY11McCe8BenwNYB"] = Dollar,
            ["base:0x833589fcd6edb6e08f4c7c32d4f71b54bda02913"] = Dollar,
            ["ethereum:0xa0b86991c6218b36c1d19d4a2e9eb0ce3606eb48"] = Dollar,
            ["arbitrum:0xaf88d065e77c8cc2239327c5edb3a432268e5831"] = Dollar,
            ["optimism:0x0b2c639c533813f4aa9d7837caf62653d097ff85"] = Dollar,
            ["polygon:0x3c499c542cef5e3811e1192ce70d8cc03d5c3359"] = Dollar,
            ["bsc:0x8ac76a51cc950d9822d68b83fe1ad97b32cd580d"] = Dollar,
            ["avalanche:0xb97ef9ef8734c71904d8002f8b6bc66dd9c48a6e"] = Dollar,
            ["solana:EPjFWdd5AufqSSqeM2qN1xzybapC8G4wEGGkZwyTDt1v"] = Dollar,
            ["ethereum:native"] = 30m,
            ["base:native"] = 30m,
            ["arbitrum:native"] = 30m,
            ["optimism:native"] = 30m,
            ["solana:SOL"] = 500m,
            ["bsc:native"] = 110m,
            ["tron:TRX"] = 350_000m,
        };
    }
}
