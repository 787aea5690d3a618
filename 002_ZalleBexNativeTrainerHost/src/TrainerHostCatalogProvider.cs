/*
 * Loads dynamic catalogs from the attached game through the runtime session: a catalog's runtime
 * settings name a "listQuery" whose records become items. A record's key, identityKey, name,
 * typeKey, typeName, description, level and quality fill the item; every other field is an input
 * value. Resolved items also carry the catalog's editor rows, with the input values their fields
 * show.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using ZalleBex.Contracts.Host;
using ZalleBex.Contracts.Packs;
using ZalleBex.Native.RuntimeCore;

namespace ZalleBex.Native.TrainerHost
{
    internal static class TrainerHostCatalogProvider
    {
        private static readonly string[] ItemFields = { "key", "identityKey", "name", "typeKey", "typeName", "description", "level", "quality" };

        public static List<HostDynamicCatalogItemDto> LoadItems(IProductRuntimeSession session, ExecPackDynamicCatalogRoute route, bool withDetail)
        {
            if (session == null)
            {
                throw new HostSelectedRecordResolveException(HostActionDispatchErrorCodes.AttachRequired, "未检测到正在运行的游戏。");
            }

            string listQuery = route.Runtime.HasValue && route.Runtime.Value.ValueKind == JsonValueKind.Object
                && route.Runtime.Value.TryGetProperty("listQuery", out JsonElement query) && query.ValueKind == JsonValueKind.String
                ? query.GetString()
                : string.Empty;
            return session.ReadRecords(listQuery).Select(record => CreateItem(route, record, withDetail)).ToList();
        }

        public static HostDynamicCatalogItemDto FindItem(IProductRuntimeSession session, ExecPackDynamicCatalogRoute route, string itemKey, string identityKey)
        {
            return LoadItems(session, route, true).FirstOrDefault(item =>
                (!string.IsNullOrWhiteSpace(itemKey) && string.Equals(item.Key, itemKey, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrWhiteSpace(identityKey) && string.Equals(item.IdentityKey, identityKey, StringComparison.OrdinalIgnoreCase)));
        }

        private static HostDynamicCatalogItemDto CreateItem(ExecPackDynamicCatalogRoute route, IReadOnlyDictionary<string, object> record, bool withDetail)
        {
            string key = Text(record, "key");
            HostDynamicCatalogItemDto item = new HostDynamicCatalogItemDto
            {
                CatalogId = route.CatalogId,
                ProviderId = route.ProviderId,
                Key = key,
                IdentityKey = string.IsNullOrWhiteSpace(Text(record, "identityKey")) ? key : Text(record, "identityKey"),
                Name = Text(record, "name"),
                TypeKey = Text(record, "typeKey"),
                TypeName = Text(record, "typeName"),
                Description = Text(record, "description"),
                Level = Number(record, "level"),
                Quality = Number(record, "quality"),
                DetailLoaded = withDetail
            };
            foreach (KeyValuePair<string, object> field in record.Where(field => !ItemFields.Contains(field.Key, StringComparer.OrdinalIgnoreCase)))
            {
                item.InputValues[field.Key] = field.Value;
            }

            if (withDetail)
            {
                item.EditorRows = route.EditorRoutes.Select(row => new HostDynamicCatalogEditorRowDto
                {
                    Key = row.Key,
                    Label = row.Key,
                    FeatureId = row.FeatureId,
                    Layout = row.Layout,
                    InputValues = row.InputIds
                        .Where(item.InputValues.ContainsKey)
                        .ToDictionary(inputId => inputId, inputId => item.InputValues[inputId], StringComparer.OrdinalIgnoreCase),
                    Fields = row.InputIds.Select(inputId => new HostDynamicCatalogEditorFieldDto { InputId = inputId, Label = inputId }).ToList()
                }).ToList();
            }

            return item;
        }

        private static string Text(IReadOnlyDictionary<string, object> record, string name)
        {
            return record.TryGetValue(name, out object value) && value != null
                ? Convert.ToString(value, CultureInfo.InvariantCulture)
                : string.Empty;
        }

        private static int? Number(IReadOnlyDictionary<string, object> record, string name)
        {
            return record.TryGetValue(name, out object value) && value != null
                ? Convert.ToInt32(value, CultureInfo.InvariantCulture)
                : (int?)null;
        }
    }
}
