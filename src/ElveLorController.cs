/*
 * Store settings page for this plugin, open only to signed-in users allowed to modify store
 * settings. GET shows the saved ElveLorSettings or defaults, and POST cleans the coin list, saves
 * it through ElveLorService and redirects back to GET.
 */
using System.Linq;
using System.Threading.Tasks;
using BTCPayServer.Abstractions.Extensions;
using BTCPayServer.Abstractions.Models;
using BTCPayServer.Client;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BTCPayServer.Plugins.ElveLor
{
    // Store settings screen (store menu -> Settings -> Integrations -> ElveLor).
    [Authorize(AuthenticationSchemes = "Identity.Application")]
    [Authorize(Policy = Policies.CanModifyStoreSettings, AuthenticationSchemes = "Identity.Application")]
    [Route("plugins/{storeId}/ElveLor")]
    public class ElveLorController : Controller
    {
        private readonly ElveLorService _service;

        public ElveLorController(ElveLorService service)
        {
            _service = service;
        }

        [HttpGet("")]
        public async Task<IActionResult> UpdateElveLorSettings(string storeId)
        {
            return View(await _service.GetSettings(storeId) ?? new ElveLorSettings());
        }

        [HttpPost("")]
        public async Task<IActionResult> UpdateElveLorSettings(string storeId, ElveLorSettings vm)
        {
            // Unknown keys are dropped, the rest are rewritten as canonical catalog keys and then
            // deduplicated, so " USDT-TRON " and usdt-tron are stored once. If nothing survives,
            // the empty list means every coin is offered.
            vm.Assets = (vm.Assets ?? [])
                .Where(a => ElveLorAsset.Find(a) is not null)
                .Select(a => ElveLorAsset.Find(a)!.Key)
                .Distinct()
                .ToArray();

            await _service.SetSettings(storeId, vm);
            TempData.SetStatusMessageModel(new StatusMessageModel
            {
                Severity = StatusMessageModel.StatusSeverity.Success,
                Message = "ElveLor settings saved"
            });
            return RedirectToAction(nameof(UpdateElveLorSettings), new { storeId });
        }
    }
}
