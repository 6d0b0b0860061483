// Example host: does BTCPay Server's part for the ElveLor plugin, with the stand-in host services.
using System.Security.Claims;
using BTCPayServer.Abstractions.Contracts;
using BTCPayServer.Client;
using BTCPayServer.Plugins.ElveLor;
using BTCPayServer.Services.Invoices;
using Microsoft.AspNetCore.Authentication;

var builder = WebApplication.CreateBuilder(args);
var plugin = new Plugin();
// The plugin registers its services into the same collection that the host's own services are
// added to below, so both end up in one container.
plugin.Execute(builder.Services);
builder.Services.AddSingleton<IStoreRepository, InMemoryStoreRepository>();
builder.Services.AddSingleton<InvoiceRepository>();
builder.Services.AddMemoryCache();
builder.Services.AddHttpClient();
// Sign-in stand-in: /login signs anyone in as the store owner.
builder.Services.AddAuthentication("Identity.Application").AddCookie("Identity.Application", o => o.LoginPath = "/login");
// The plugin's store-settings policy here requires only a signed-in user, so any cookie issued by
// /login passes it.
builder.Services.AddAuthorization(o => o.AddPolicy(Policies.CanModifyStoreSettings, p => p.RequireAuthenticatedUser()));
// Adding the plugin's assembly as an application part lets MVC discover the plugin's controllers
// alongside HostController.
builder.Services.AddControllersWithViews().AddApplicationPart(plugin.GetType().Assembly);

var app = builder.Build();
// Authentication runs before authorization so that the cookie's user is known when policies are
// checked.
app.UseAuthentication();
app.UseAuthorization();
// Any visitor is signed in as the owner, and LocalRedirect throws for a returnUrl that is not
// local.
app.MapGet("/login", async (HttpContext context, string? returnUrl) =>
{
    var owner = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, "owner")], "Identity.Application"));
    await context.SignInAsync("Identity.Application", owner);
    return Results.LocalRedirect(returnUrl ?? "/");
});
app.MapControllers();
app.Run();
