#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;

namespace BTCPayServer.Plugins.ElveLor
{
    /// <summary>
    /// Stored per store under the setting name <c>ElveLorSettings</c>.
    /// </summary>
    public class ElveLorSettings
    {
        /// <summary>Offer the conversion panel on checkouts whose store enabled this plugin.</summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// The alt coins the buyer can choose, by <see cref="ElveLorAsset.Key"/>.
        /// An empty list offers every coin the API currently supports.
        /// </summary>
        public string[] Assets { get; set; } = Array.Empty<string>();

        public bool ShowAssetsAsPaymentMethods { get; set; }

        /// <summary>The subset of the catalog this store enabled, in catalog order.</summary>
        public IReadOnlyList<ElveLorAsset> OfferedAssets()
        {
            var chosen = (Assets ?? Array.Empty<string>())
                .Select(a => a?.Trim().ToLowerInvariant())
                .Where(a => !string.IsNullOrEmpty(a))
                .ToHashSet();
            return ElveLorAsset.Catalog
                .Where(a => chosen.Count == 0 || chosen.Contains(a.Key))
                .ToList();
        }
    }
}
