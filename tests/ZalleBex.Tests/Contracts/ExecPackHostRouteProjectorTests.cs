/*
 * Tests of projecting an exec pack's host routes: feature actions and dynamic catalog editor rows
 * become feature routes with their input ids, a route without its own licence gate takes the
 * manifest's default gate, catalog rows get the catalog's action id prefix and hidden inputs, and
 * lookups by id ignore case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Xunit;
using ZalleBex.Contracts.Packs;
using ZalleBex.Contracts.Products;

namespace ZalleBex.Tests.Contracts;

public sealed class ExecPackHostRouteProjectorTests
{
    private static readonly JsonSerializerOptions WebOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

    [Fact]
    public void ProjectsActionsAndCatalogRowsWithTheDefaultGate()
    {
        var execPack = JsonSerializer.Deserialize<ExecPackDocument>(
            """
            {
              "productId": "p1",
              "featureActions": [
                { "featureId": "speed", "actionId": "speed.apply", "triggerMode": "toggle",
                  "inputs": [ { "productInputId": "amount" }, { "productInputId": "hidden", "executionInput": false } ] },
                { "featureId": "god", "actionId": "god.apply", "licenseGate": "vip" }
              ],
              "dynamicCatalogs": [
                { "id": "items", "providerId": "items.provider", "routeActionIdPrefix": "catalog.items.",
                  "routeHiddenInputIds": [ "slot" ],
                  "editorRows": [
                    { "key": "row-1", "featureId": "sword", "fields": [ { "inputId": "count" }, { "inputId": "Slot" } ] },
                    { "key": "row-2", "featureId": "speed" } ] }
              ]
            }
            """,
            WebOptions)!;
        var manifest = JsonSerializer.Deserialize<ProductManifest>(
            """{ "productId": "p1", "license": { "mode": "activation-code", "defaultGate": "pro" } }""",
            WebOptions)!;
        var product = new ProductDefinition(
            AppContext.BaseDirectory,
            manifest,
            new ProductSurface(),
            new ProductLayout(),
            new UiLayoutDocument(),
            new ExecSourceDocument(),
            new Dictionary<string, ProductLocaleDocument>(StringComparer.OrdinalIgnoreCase),
            "test",
            AppContext.BaseDirectory,
            execPack,
            string.Empty,
            null);

        ExecPackHostRouteProjection projection = ExecPackHostRouteProjector.Project(product);

        Assert.Equal(new[] { "speed", "god", "sword" }, projection.FeatureRoutes.Select(route => route.FeatureId));
        Assert.Equal("pro", projection.FeatureRoutesById["speed"].LicenseGate);
        Assert.Equal(new[] { "amount" }, projection.FeatureRoutesById["speed"].InputIds);
        Assert.Equal("vip", projection.FeatureRoutesById["god"].LicenseGate);
        ExecPackFeatureRoute sword = projection.FeatureRoutesById["SWORD"];
        Assert.Equal("catalog.items.sword", sword.ActionId);
        Assert.Equal("apply", sword.TriggerMode);
        Assert.Equal("pro", sword.LicenseGate);
        Assert.Equal(new[] { "slot", "count" }, sword.InputIds);
        ExecPackDynamicCatalogRoute catalog = projection.DynamicCatalogRoutesById["items"];
        Assert.Equal("items.provider", catalog.ProviderId);
        Assert.Equal(new[] { "sword", "speed" }, catalog.FeatureIds);
    }
}
