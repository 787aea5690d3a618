/*
 * Works out which feature ID governs a component inside a page's component tree. A depth-first
 * search first records the chain of nodes from the root down to the component. That chain is then
 * walked from the top, and the deepest node with a non-blank FeatureId wins, provided it is the
 * component itself or a feature-scope container. When there is no root, or the component is not
 * found in the tree, the component's own FeatureId is used instead.
 */
using System;
using System.Collections.Generic;
using ZalleBex.Contracts.Products;

namespace ZalleBex.Shell.Desktop.Binding;

/// <summary>
/// 组件级功能范围解析：
/// 单组件按自身 `FeatureId` 解析；容器组件可通过容器语义把功能范围继续下传到子树。
/// </summary>
internal static class UiComponentFeatureScopeResolver
{
    public static string ResolveEffectiveFeatureId(UiComponentDefinition? root, UiComponentDefinition? component)
    {
        if (component is null)
        {
            return string.Empty;
        }

        if (root is null)
        {
            return component.FeatureId ?? string.Empty;
        }

        var path = new List<UiComponentDefinition>();
        if (!TryBuildPath(root, component, path))
        {
            return component.FeatureId ?? string.Empty;
        }

        // Later matches overwrite earlier ones, so the innermost wins. For example,
        // feature-card(A) > row(B) > button(blank) yields A, because a row is not a container; if
        // the button had C, the result is C. If nothing matches, the result stays empty.
        var effectiveFeatureId = string.Empty;
        foreach (var ancestor in path)
        {
            if (string.IsNullOrWhiteSpace(ancestor?.FeatureId))
            {
                continue;
            }

            if (!ReferenceEquals(ancestor, component) && !IsFeatureScopeContainer(ancestor))
            {
                continue;
            }

            effectiveFeatureId = ancestor.FeatureId!;
        }

        return effectiveFeatureId;
    }

    public static bool IsFeatureScopeContainer(UiComponentDefinition? component)
    {
        // The type is trimmed and compared without regard to case, so " Feature-Card " counts as a
        // container, while any other type never passes its FeatureId down.
        var type = (component?.Type ?? string.Empty).Trim();
        return string.Equals(type, "feature-block", StringComparison.OrdinalIgnoreCase)
            || string.Equals(type, "form-block", StringComparison.OrdinalIgnoreCase)
            || string.Equals(type, "feature-card", StringComparison.OrdinalIgnoreCase)
            || string.Equals(type, "toggle-line", StringComparison.OrdinalIgnoreCase)
            || string.Equals(type, "apply-line", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryBuildPath(UiComponentDefinition current, UiComponentDefinition target, IList<UiComponentDefinition> path)
    {
        if (current is null || target is null)
        {
            return false;
        }

        // The path works as a stack: each node is pushed on entry and popped after its subtree
        // fails, so on success it holds exactly the nodes from root to target. Matching is by
        // reference, so an equal copy of the component is not found.
        path.Add(current);
        if (ReferenceEquals(current, target))
        {
            return true;
        }

        foreach (var child in current.Children ?? new List<UiComponentDefinition>())
        {
            if (TryBuildPath(child, target, path))
            {
                return true;
            }
        }

        path.RemoveAt(path.Count - 1);
        return false;
    }
}
