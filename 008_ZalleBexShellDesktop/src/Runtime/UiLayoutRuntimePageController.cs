/*
 * Turns equipment affix settings and an option catalog file into editor data, and links page
 * controls to input values. Affix groups come from the catalog's "affixGroups" entry, or from
 * three built-in groups whose add limits depend on the slot. The option file is found through
 * "optionCatalogSource" and the product root, parsed once per path, and cached in fields shared
 * across calls. Each item gets a label, effect text, part/level detail and search text. Options
 * are narrowed to the selected slot by part digits, and each bindable control gets an accessor
 * stored under its action scope.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ZalleBex.Contracts.Host;
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop.Binding;
using ZalleBex.Shell.Desktop.Rendering;

namespace ZalleBex.Shell.Desktop.Runtime;

internal sealed partial class UiLayoutRuntimePageController : IDisposable
{
    /// <summary>
    /// Configured groups win only if at least one entry survives validation; otherwise the three
    /// built-in groups are returned. The slot key only affects the built-in groups' add limits,
    /// because configured groups read their limit from JSON alone.
    /// </summary>
    private static IReadOnlyList<EquipmentAffixGroupDefinition> ResolveEquipmentAffixGroupDefinitions(DynamicCatalogDefinition dynamicCatalog, string slotKey)
    {
        if (dynamicCatalog?.AdditionalData is not null
            && dynamicCatalog.AdditionalData.TryGetValue("affixGroups", out var definitionsElement)
            && definitionsElement.ValueKind == JsonValueKind.Array)
        {
            // Non-object entries are skipped. Entries missing a key, list input id or JSON input
            // id are dropped, because a group without them cannot be tied to page inputs.
            var definitions = definitionsElement.EnumerateArray()
                .Where(element => element.ValueKind == JsonValueKind.Object)
                .Select(ParseEquipmentAffixGroupDefinition)
                .Where(definition =>
                    !string.IsNullOrWhiteSpace(definition.Key)
                    && !string.IsNullOrWhiteSpace(definition.ListInputId)
                    && !string.IsNullOrWhiteSpace(definition.JsonInputId))
                .ToList();
            // An array whose entries are all invalid counts the same as no configuration and falls
            // through to the defaults.
            if (definitions.Count > 0)
            {
                return definitions;
            }
        }

        // The built-in groups are always returned in the same order: default, extra, legend. Each
        // passes its own category group list and slot so TryResolveAddLimit can set a per-slot
        // limit.
        return new[]
        {
            CreateDefaultEquipmentAffixGroupDefinition("default", "基础词条", "defaultOptionList", "defaultOptionsJson", "DefaultOption", EquipmentDefaultAffixCategoryGroups, slotKey),
            CreateDefaultEquipmentAffixGroupDefinition("extra", "额外词条", "extraOptionList", "extraOptionsJson", "ExtraOptions", EquipmentExtraAffixCategoryGroups, slotKey),
            CreateDefaultEquipmentAffixGroupDefinition("legend", "传奇词条", "legendOptionList", "legendOptionsJson", "LegendOption", EquipmentLegendAffixCategoryGroups, slotKey)
        };
    }

    /// <summary>
    /// Reads one configured group. Every string field goes through GetJsonString, so absent
    /// properties come back from that helper rather than throwing.
    /// </summary>
    private static EquipmentAffixGroupDefinition ParseEquipmentAffixGroupDefinition(JsonElement element)
    {
        int? addLimit = null;
        // Only a positive integer is kept. For example, "addLimit": 3 gives 3, while 0, -1, 2.5 or
        // "3" as a string all leave the limit null.
        if (element.TryGetProperty("addLimit", out var addLimitElement)
            && addLimitElement.ValueKind == JsonValueKind.Number
            && addLimitElement.TryGetInt32(out var parsedAddLimit)
            && parsedAddLimit > 0)
        {
            addLimit = parsedAddLimit;
        }

        // The key is read first because the label falls back to the name
        // EquipmentAffixLimitRules.ResolveGroupLabel gives for it when "label" is blank.
        var key = GetJsonString(element, "key");
        return new EquipmentAffixGroupDefinition
        {
            Key = key,
            Label = FirstNonEmpty(new[] { GetJsonString(element, "label"), EquipmentAffixLimitRules.ResolveGroupLabel(key) }),
            ListInputId = GetJsonString(element, "listInputId"),
            JsonInputId = GetJsonString(element, "jsonInputId"),
            ListFieldName = GetJsonString(element, "listFieldName"),
            AllowedCategoryGroups = ReadEquipmentAffixGroupStringArray(element, "allowedCategoryGroups"),
            AddLimit = addLimit
        };
    }

    /// <summary>
    /// Reads a string array, keeping the first spelling of each case-insensitive duplicate. For
    /// example, ["Attack", "attack", "", 5] gives ["Attack"]. A missing or non-array property gives
    /// an empty list.
    /// </summary>
    private static IReadOnlyList<string> ReadEquipmentAffixGroupStringArray(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var arrayElement) || arrayElement.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }

        return arrayElement.EnumerateArray()
            .Where(value => value.ValueKind == JsonValueKind.String)
            .Select(value => value.GetString() ?? string.Empty)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Builds one built-in group, turning every null argument into an empty string or empty array.
    /// The add limit stays null when TryResolveAddLimit finds no rule for this group key and slot.
    /// </summary>
    private static EquipmentAffixGroupDefinition CreateDefaultEquipmentAffixGroupDefinition(
        string key,
        string label,
        string listInputId,
        string jsonInputId,
        string listFieldName,
        IReadOnlyList<string> allowedCategoryGroups,
        string slotKey)
    {
        int? addLimit = null;
        if (EquipmentAffixLimitRules.TryResolveAddLimit(key, slotKey, out var limit))
        {
            addLimit = limit;
        }

        return new EquipmentAffixGroupDefinition
        {
            Key = key ?? string.Empty,
            Label = label ?? string.Empty,
            ListInputId = listInputId ?? string.Empty,
            JsonInputId = jsonInputId ?? string.Empty,
            ListFieldName = listFieldName ?? string.Empty,
            AllowedCategoryGroups = allowedCategoryGroups ?? Array.Empty<string>(),
            AddLimit = addLimit
        };
    }

    /// <summary>
    /// Parses the saved affix rows of one group from the JSON held in its input. Blank text, a
    /// non-array root or any parse failure all give an empty list instead of an exception.
    /// </summary>
    private static IReadOnlyList<EquipmentAffixRow> ParseAffixRows(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<EquipmentAffixRow>();
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<EquipmentAffixRow>();
            }

            var rows = new List<EquipmentAffixRow>();
            foreach (var element in document.RootElement.EnumerateArray())
            {
                // Non-object array entries are skipped silently, so one bad entry does not discard
                // the rest.
                if (element.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // Missing numbers take neutral defaults: scale 1, and 0 for index, fixed value,
                // bonus type and precision. The display name prefers "displayName" and falls back
                // to "optionText".
                rows.Add(new EquipmentAffixRow
                {
                    OptionIndex = GetJsonInt(element, "optionIndex", 0),
                    OptionObject = GetJsonString(element, "optionObject"),
                    OptionId = GetJsonString(element, "optionId"),
                    DisplayName = FirstNonEmpty(new[]
                    {
                        GetJsonString(element, "displayName"),
                        GetJsonString(element, "optionText")
                    }),
                    FixedValue = GetJsonDouble(element, "fixedValue", 0),
                    Scale = GetJsonDouble(element, "scale", 1),
                    BonusType = GetJsonInt(element, "bonusType", 0),
                    Precision = GetJsonInt(element, "precision", 0)
                });
            }

            return rows;
        }
        catch
        {
            return Array.Empty<EquipmentAffixRow>();
        }
    }

    /// <summary>
    /// Loads the option catalog and reuses the cached list when the resolved full path matches the
    /// last one, compared case-insensitively. A missing source or a nonexistent file returns empty
    /// without touching the cache.
    /// </summary>
    private IReadOnlyList<EquipmentOptionCatalogItem> LoadEquipmentOptionCatalog(DynamicCatalogDefinition dynamicCatalog)
    {
        var source = ResolveEquipmentOptionCatalogSource(dynamicCatalog);
        if (string.IsNullOrWhiteSpace(source))
        {
            return Array.Empty<EquipmentOptionCatalogItem>();
        }

        var path = ResolveProductRelativePath(source);
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return Array.Empty<EquipmentOptionCatalogItem>();
        }

        // The cache is checked only after File.Exists. A file deleted after caching therefore
        // returns empty instead of the stale list.
        if (cachedEquipmentOptionCatalog is not null
            && string.Equals(cachedEquipmentOptionCatalogSource, path, StringComparison.OrdinalIgnoreCase))
        {
            return cachedEquipmentOptionCatalog;
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            // A file without an "items" array is cached as an empty list under this path, so it is
            // not reparsed on later calls with the same path.
            if (!document.RootElement.TryGetProperty("items", out var itemsElement) || itemsElement.ValueKind != JsonValueKind.Array)
            {
                cachedEquipmentOptionCatalog = Array.Empty<EquipmentOptionCatalogItem>();
                cachedEquipmentOptionCatalogSource = path;
                return cachedEquipmentOptionCatalog;
            }

            // Items without an option id, taken from "optionId" or else "id", are dropped because
            // the id is what a selection stores.
            cachedEquipmentOptionCatalog = itemsElement.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.Object)
                .Select(ParseEquipmentOptionCatalogItem)
                .Where(item => !string.IsNullOrWhiteSpace(item.OptionId))
                .ToList();
            cachedEquipmentOptionCatalogSource = path;
            return cachedEquipmentOptionCatalog;
        }
        catch
        {
            // Any read or parse failure is also cached as empty for this path, so a broken file is
            // not retried until the path changes.
            cachedEquipmentOptionCatalog = Array.Empty<EquipmentOptionCatalogItem>();
            cachedEquipmentOptionCatalogSource = path;
            return cachedEquipmentOptionCatalog;
        }
    }

    /// <summary>
    /// Builds one catalog item. When "numericValues" is absent or not an object, numericElement
    /// stays the default JsonElement whose ValueKind is Undefined. Every numeric pattern below then
    /// falls back to its literal default.
    /// </summary>
    private static EquipmentOptionCatalogItem ParseEquipmentOptionCatalogItem(JsonElement element)
    {
        var numericElement = element.TryGetProperty("numericValues", out var numeric) && numeric.ValueKind == JsonValueKind.Object
            ? numeric
            : default(JsonElement);
        var optionId = FirstNonEmpty(new[] { GetJsonString(element, "optionId"), GetJsonString(element, "id") });
        var description = GetJsonString(element, "description");
        var effectName = GetJsonString(element, "effectName");
        var percentDisplay = element.TryGetProperty("percentDisplay", out var percent) && percent.ValueKind == JsonValueKind.True;
        // Name fallback order: "name", then "legendaryName", then description, then the option id.
        // The id is never blank here, so the name is never blank either.
        var name = FirstNonEmpty(new[]
        {
            GetJsonString(element, "name"),
            GetJsonString(element, "legendaryName"),
            description,
            optionId
        });
        // The label shown prefers the raw effect name and uses the formatted name only when there
        // is no effect name.
        var displayName = FirstNonEmpty(new[] { effectName, FormatEquipmentOptionDisplayName(name) });
        var category = GetJsonString(element, "category");
        var categoryGroup = GetJsonString(element, "categoryGroup");
        // The category group is preferred over the plain category as the key used to resolve the
        // category label.
        var categoryKey = FirstNonEmpty(new[] { categoryGroup, category });
        var categoryLabel = ResolveEquipmentOptionCategoryLabel(categoryKey, category);
        var partRaw = GetJsonInt(element, "partRaw", 0);
        var itemLevelElement = element.TryGetProperty("itemLevel", out var itemLevel) && itemLevel.ValueKind == JsonValueKind.Object
            ? itemLevel
            : default(JsonElement);
        var itemLevelMin = itemLevelElement is { ValueKind: JsonValueKind.Object } levelMinElement ? GetJsonInt(levelMinElement, "min", 0) : 0;
        var itemLevelMax = itemLevelElement is { ValueKind: JsonValueKind.Object } levelMaxElement ? GetJsonInt(levelMaxElement, "max", 0) : 0;
        var fixedValue = numericElement is { ValueKind: JsonValueKind.Object } n ? GetJsonDouble(n, "nValueMin", 0) : 0;
        // With no numericValues object the maximum equals the minimum. When the object exists but
        // lacks "nValueMax", 0 is passed as the fallback instead.
        var maxValue = numericElement is { ValueKind: JsonValueKind.Object } nMax ? GetJsonDouble(nMax, "nValueMax", 0) : fixedValue;
        var scale = numericElement is { ValueKind: JsonValueKind.Object } nScale0 ? GetJsonDouble(nScale0, "nScale", 1) : 1;
        var precision = numericElement is { ValueKind: JsonValueKind.Object } nPrecision ? GetJsonInt(nPrecision, "nPrecision", 0) : 0;
        var pValue = numericElement is { ValueKind: JsonValueKind.Object } pValueElement ? GetJsonDouble(pValueElement, "pValue", 0) : 0;
        var pScale = numericElement is { ValueKind: JsonValueKind.Object } pScaleElement ? GetJsonDouble(pScaleElement, "pScale", 1) : 1;
        var tValue = numericElement is { ValueKind: JsonValueKind.Object } tValueElement ? GetJsonDouble(tValueElement, "tValue", 0) : 0;
        var tScale = numericElement is { ValueKind: JsonValueKind.Object } tScaleElement ? GetJsonDouble(tScaleElement, "tScale", 1) : 1;
        var mValue = numericElement is { ValueKind: JsonValueKind.Object } mValueElement ? GetJsonDouble(mValueElement, "mValue", 0) : 0;
        var mScale = numericElement is { ValueKind: JsonValueKind.Object } mScaleElement ? GetJsonDouble(mScaleElement, "mScale", 1) : 1;
        var bonusType = GetJsonInt(element, "bonusType", 0);
        var effectTemplate = FirstNonEmpty(new[] { description, name });
        // Options with an effect name show "name+value". Otherwise the description, or the name,
        // is used as a template and filled from the numeric values.
        var effectText = string.IsNullOrWhiteSpace(effectName)
            ? FormatEquipmentOptionEffectText(effectTemplate, numericElement, fixedValue, maxValue, scale, precision)
            : FormatEquipmentOptionNamedValue(effectName, fixedValue, scale, precision, percentDisplay);
        var detail = BuildEquipmentOptionCatalogDetail(partRaw, itemLevelMin, itemLevelMax);
        // The search text joins every non-blank identifier, label, English text and category field
        // with spaces. Searches can then match any of them in one string.
        var searchText = string.Join(" ", new[]
        {
            optionId,
            displayName,
            name,
            effectName,
            GetJsonString(element, "positiveName"),
            GetJsonString(element, "negativeName"),
            effectText,
            description,
            GetJsonString(element, "nameEn"),
            GetJsonString(element, "descriptionEn"),
            detail,
            categoryLabel,
            category,
            categoryGroup
        }.Where(value => !string.IsNullOrWhiteSpace(value)));

        return new EquipmentOptionCatalogItem
        {
            OptionId = optionId,
            Name = displayName,
            EffectName = effectName,
            PercentDisplay = percentDisplay,
            Category = categoryLabel,
            CategoryGroup = categoryGroup,
            CategoryKey = categoryKey,
            EffectText = effectText,
            EffectTemplate = effectTemplate,
            Detail = detail,
            PartRaw = partRaw,
            ItemLevelMin = itemLevelMin,
            ItemLevelMax = itemLevelMax,
            FixedValue = fixedValue,
            MaxValue = maxValue,
            Scale = scale,
            BonusType = bonusType,
            Precision = precision,
            PValue = pValue,
            PScale = pScale,
            TValue = tValue,
            TScale = tScale,
            MValue = mValue,
            MScale = mScale,
            SearchText = searchText
        };
    }

    /// <summary>
    /// Prefixes "+" unless the formatted number already starts with "-", and appends "%" only for
    /// percent options. For example, an effect name " Crit " with a value formatted as "5" and
    /// percent on gives "Crit+5%".
    /// </summary>
    private static string FormatEquipmentOptionNamedValue(string effectName, double fixedValue, double scale, int precision, bool percentDisplay)
    {
        var value = FormatEquipmentOptionTemplateNumber(fixedValue, scale, precision, percentDisplay);
        var sign = value.StartsWith("-", StringComparison.Ordinal) ? string.Empty : "+";
        return effectName.Trim() + sign + value + (percentDisplay ? "%" : string.Empty);
    }

    /// <summary>
    /// An unknown or missing slot type gives part 0, and the input list is returned unfiltered, as
    /// the same instance. A null list becomes empty.
    /// </summary>
    private static IReadOnlyList<EquipmentOptionCatalogItem> FilterEquipmentOptionCatalogForSlot(
        IReadOnlyList<EquipmentOptionCatalogItem> options,
        HostDynamicCatalogItemDto selectedRecord)
    {
        var slotPart = ResolveEquipmentSlotPart(selectedRecord?.TypeKey);
        if (slotPart <= 0)
        {
            return options ?? Array.Empty<EquipmentOptionCatalogItem>();
        }

        return (options ?? Array.Empty<EquipmentOptionCatalogItem>())
            .Where(item => IsEquipmentOptionCompatibleWithPart(item?.PartRaw ?? 0, slotPart))
            .ToList();
    }

    /// <summary>
    /// Maps a slot key to the single part digit used in the catalog's partRaw values. The key is
    /// trimmed and lower-cased first, and both ring sides share 7. Anything unlisted gives 0,
    /// meaning no filtering.
    /// </summary>
    private static int ResolveEquipmentSlotPart(string slotKey)
    {
        return (slotKey ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "weapon" => 1,
            "gloves" or "glove" or "gauntlet" => 2,
            "helmet" or "helm" => 3,
            "chest" or "armor" or "body" => 4,
            "belt" => 5,
            "amulet" or "necklace" => 6,
            "ring_l" or "ring_r" or "ring" => 7,
            "boots" or "boot" => 8,
            "cloak" => 9,
            _ => 0
        };
    }

    /// <summary>
    /// An option with no part data (partRaw 0 or below) fits every slot. Otherwise the slot digit
    /// must appear among partRaw's decimal digits. For example, partRaw 147 fits weapon (1), chest
    /// (4) and ring (7) but not belt (5).
    /// </summary>
    private static bool IsEquipmentOptionCompatibleWithPart(int partRaw, int slotPart)
    {
        if (slotPart <= 0 || partRaw <= 0)
        {
            return true;
        }

        var digits = Math.Abs(partRaw).ToString(CultureInfo.InvariantCulture);
        return digits.IndexOf(slotPart.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal) >= 0;
    }

    /// <summary>
    /// Joins the part label and level range with " · ". For example, partRaw 17 with levels 10 and
    /// 20 gives "武器/戒指 · Lv 10-20". With neither present the result is an empty string.
    /// </summary>
    private static string BuildEquipmentOptionCatalogDetail(int partRaw, int itemLevelMin, int itemLevelMax)
    {
        var parts = new List<string>();
        var partLabel = ResolveEquipmentPartLabel(partRaw);
        if (!string.IsNullOrWhiteSpace(partLabel))
        {
            parts.Add(partLabel);
        }

        if (itemLevelMin > 0 || itemLevelMax > 0)
        {
            parts.Add("Lv " + itemLevelMin.ToString(CultureInfo.InvariantCulture) + "-" + itemLevelMax.ToString(CultureInfo.InvariantCulture));
        }

        return string.Join(" · ", parts);
    }

    private static string ResolveEquipmentPartLabel(int partRaw)
    {
        if (partRaw <= 0)
        {
            return string.Empty;
        }

        // Each decimal digit becomes a part label. Digits with no label, such as 0, are dropped,
        // and repeated digits collapse through Distinct, so 117 gives only two labels.
        var labels = Math.Abs(partRaw)
            .ToString(CultureInfo.InvariantCulture)
            .Select(ResolveEquipmentPartDigitLabel)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (labels.Count == 0)
        {
            return string.Empty;
        }

        // More than two distinct parts collapse into the single "多部位" label, so 147 shows that
        // rather than three names.
        if (labels.Count > 2)
        {
            return "多部位";
        }

        return string.Join("/", labels);
    }

    private static string ResolveEquipmentPartDigitLabel(char part)
    {
        return part switch
        {
            '1' => "武器",
            '2' => "手套",
            '3' => "头盔",
            '4' => "护甲",
            '5' => "腰带",
            '6' => "项链",
            '7' => "戒指",
            '8' => "靴子",
            '9' => "披风",
            _ => string.Empty
        };
    }

    /// <summary>
    /// The source is read only from the catalog's additional data. Missing data, a non-string value
    /// or a blank string all give an empty string, which makes the catalog load return empty.
    /// </summary>
    private string ResolveEquipmentOptionCatalogSource(DynamicCatalogDefinition dynamicCatalog)
    {
        if (TryReadString(dynamicCatalog?.AdditionalData, "optionCatalogSource", out var source)
            && !string.IsNullOrWhiteSpace(source))
        {
            return source;
        }

        return string.Empty;
    }

    private string ResolveProductRelativePath(string source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return string.Empty;
        }

        // Absolute paths are only normalized. Relative paths need the product root directory, and
        // without one the result is empty rather than a path relative to the working directory.
        if (Path.IsPathRooted(source))
        {
            return Path.GetFullPath(source);
        }

        var productRoot = bindingCatalog?.Product?.RootDirectory ?? string.Empty;
        if (string.IsNullOrWhiteSpace(productRoot))
        {
            return string.Empty;
        }

        return Path.GetFullPath(Path.Combine(productRoot, source));
    }

    /// <summary>
    /// Registers a read/write accessor for a bindable component under its action scope. Components
    /// without binding support, a scope, an input id or a matching control type are skipped.
    /// </summary>
    private void RegisterInputAccessor(UiComponentDefinition component, string effectiveFeatureId, FrameworkElement element)
    {
        if (!SupportsInputBinding(component))
        {
            return;
        }

        var scopeId = ResolveActionScopeId(component, effectiveFeatureId);
        var inputId = component.InputId ?? string.Empty;
        if (string.IsNullOrWhiteSpace(scopeId) || string.IsNullOrWhiteSpace(inputId))
        {
            return;
        }

        var inputOption = bindingCatalog.FindInputOption(effectiveFeatureId, inputId);
        var accessor = CreateAccessor(component, element, effectiveFeatureId, inputId, inputOption);
        if (accessor is null)
        {
            return;
        }

        // Accessors are grouped per scope in a list that is created on first use. Several inputs
        // in one scope all land in the same bucket, in registration order.
        if (!inputAccessorsByScopeId.TryGetValue(scopeId, out var bucket))
        {
            bucket = new List<BoundInputAccessor>();
            inputAccessorsByScopeId[scopeId] = bucket;
        }

        bucket.Add(accessor);
    }

    /// <summary>
    /// Picks an accessor by the trimmed, lower-cased component type, and only when the control has
    /// the expected WPF type. Each accessor captures the current value as its initial value. Any
    /// other type or control combination returns null.
    /// </summary>
    private BoundInputAccessor CreateAccessor(
        UiComponentDefinition component,
        FrameworkElement element,
        string featureId,
        string inputId,
        UiInputBindingOption inputOption)
    {
        switch ((component.Type ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "number" when element is HandyControl.Controls.NumericUpDown numericUpDown:
                {
                    var initialValue = numericUpDown.Value.ToString(CultureInfo.InvariantCulture);
                    return new BoundInputAccessor(featureId, inputId,
                        () => numericUpDown.Value.ToString(CultureInfo.InvariantCulture),
                        value =>
                        {
                            // Values that do not parse as invariant-culture doubles are ignored,
                            // so the control keeps its current value.
                            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                            {
                                numericUpDown.Value = parsed;
                            }
                        },
                        initialValue,
                        component);
                }

            case "select" when element is ComboBox comboBox:
                {
                    var initialValue = ReadComboBoxSelection(comboBox);
                    return new BoundInputAccessor(featureId, inputId,
                        () => ReadComboBoxSelection(comboBox),
                        value => SetComboBoxSelection(comboBox, value),
                        initialValue,
                        component);
                }

            // The drawer button keeps the selected option in its Tag. Reads use Tag's text, and
            // writes go through SetCatalogOptionDrawerSelection so the button's display can be
            // updated along with the value.
            case "catalog-option-drawer" when element is Button button:
                {
                    var initialValue = button.Tag?.ToString() ?? string.Empty;
                    return new BoundInputAccessor(featureId, inputId,
                        () => button.Tag?.ToString() ?? string.Empty,
                        value => SetCatalogOptionDrawerSelection(component, button, value),
                        initialValue,
                        component);
                }

            // Any control with a public "Text" property qualifies, read and written through
            // reflection. Null values are written as empty strings.
            case "search" when element.GetType().GetProperty("Text") is { } textProperty:
                {
                    var initialValue = textProperty.GetValue(element)?.ToString() ?? string.Empty;
                    return new BoundInputAccessor(featureId, inputId,
                        () => textProperty.GetValue(element)?.ToString() ?? string.Empty,
                        value => textProperty.SetValue(element, value ?? string.Empty),
                        initialValue,
                        component);
                }

            case "textbox" when element is System.Windows.Controls.TextBox textBox:
                {
                    var initialValue = textBox.Text ?? string.Empty;
                    return new BoundInputAccessor(featureId, inputId,
                        () => textBox.Text ?? string.Empty,
                        value => textBox.Text = value ?? string.Empty,
                        initialValue,
                        component);
                }

            // Toggle and checkbox share the same conversion. The text form depends on the input
            // option's type, and writes go through ParseInputBoolean.
            case "toggle" when element is System.Windows.Controls.Primitives.ToggleButton toggleButton:
                {
                    var initialValue = FormatToggleInputValue(toggleButton, inputOption);
                    return new BoundInputAccessor(featureId, inputId,
                        () => FormatToggleInputValue(toggleButton, inputOption),
                        value => toggleButton.IsChecked = ParseInputBoolean(value),
                        initialValue,
                        component);
                }

            case "checkbox" when element is System.Windows.Controls.Primitives.ToggleButton checkBox:
                {
                    var initialValue = FormatToggleInputValue(checkBox, inputOption);
                    return new BoundInputAccessor(featureId, inputId,
                        () => FormatToggleInputValue(checkBox, inputOption),
                        value => checkBox.IsChecked = ParseInputBoolean(value),
                        initialValue,
                        component);
                }
        }

        return null;
    }

    /// <summary>
    /// Layout options yield their Value rather than their display text. Other items use ToString,
    /// and no selection gives an empty string.
    /// </summary>
    private static string ReadComboBoxSelection(ComboBox comboBox)
    {
        var selectedItem = comboBox?.SelectedItem;
        return selectedItem switch
        {
            UiLayoutSelectOption option => option.Value,
            null => string.Empty,
            _ => selectedItem.ToString() ?? string.Empty
        };
    }

    /// <summary>
    /// An indeterminate (null) state counts as unchecked. Inputs typed "bool", ignoring case, get
    /// "true"/"false", and any other type, or a missing option, gets "1"/"0".
    /// </summary>
    private static string FormatToggleInputValue(System.Windows.Controls.Primitives.ToggleButton toggleButton, UiInputBindingOption inputOption)
    {
        var isChecked = toggleButton?.IsChecked == true;
        if (!string.Equals(inputOption?.Type, "bool", StringComparison.OrdinalIgnoreCase))
        {
            return isChecked ? "1" : "0";
        }

        return isChecked ? "true" : "false";
    }
}
