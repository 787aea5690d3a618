/*
 * Data shape of a UI pack: product identity, locales, the manifest, surface and layout objects,
 * feature actions, dynamic catalogs and free-form runtime metadata, along with a GeneratedAtUtc
 * stamp and a warnings list. Every collection and nested object starts non-null, so reading a
 * document that omitted them gives empty values instead of null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using ZalleBex.Contracts.Products;

namespace ZalleBex.Contracts.Packs
{
    public sealed class UiPackDocument
    {
        public string PackVersion { get; set; } = "zallebex.ui-pack.v1";
        public string ProductId { get; set; } = String.Empty;
        public string ProductVersion { get; set; } = String.Empty;
        public string RuntimeFamily { get; set; } = String.Empty;
        public string TargetProcess { get; set; } = String.Empty;
        public string DefaultLocale { get; set; } = String.Empty;
        public List<string> SupportedLocales { get; set; } = new List<string>();
        public ProductManifest Manifest { get; set; } = new ProductManifest();
        public ProductSurface Surface { get; set; } = new ProductSurface();
        public ProductLayout Layout { get; set; } = new ProductLayout();
        public UiLayoutDocument UiLayout { get; set; } = new UiLayoutDocument();
        public string ItemCatalogFile { get; set; } = String.Empty;
        /// <summary>
        /// Values stay as raw JsonElement, so any JSON shape is accepted and each consumer
        /// interprets its own keys.
        /// </summary>
        public Dictionary<string, JsonElement> RuntimeMetadata { get; set; } = new Dictionary<string, JsonElement>();
        public List<FeatureActionDefinition> FeatureActions { get; set; } = new List<FeatureActionDefinition>();
        public List<DynamicCatalogDefinition> DynamicCatalogs { get; set; } = new List<DynamicCatalogDefinition>();
        public List<ProductLocaleDocument> Locales { get; set; } = new List<ProductLocaleDocument>();
        public DateTime GeneratedAtUtc { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
    }
}
