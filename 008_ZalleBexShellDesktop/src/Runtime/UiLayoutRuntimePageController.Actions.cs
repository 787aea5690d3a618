/*
 * Wires each element built from the page layout to runtime behaviour, once, as the element is
 * created. HandleElementBuilt first records the element by component id, then lets the workspace,
 * catalog-item and selection-summary registrations claim it. Only elements none of them claim get
 * input accessors, hotkey controls and apply or toggle handlers. Buttons run an apply through the
 * runtime service and, on success, store the inputs and refresh the workspace. Toggles go through
 * TrySetToggleStateAsync, which keeps the check state and the hotkey service in step.
 * subscribedActionElements keeps rebuilds from adding duplicate handlers, and
 * suppressedToggleButtons marks toggles whose state is being set from code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ZalleBex.Contracts.Host;
using ZalleBex.Contracts.Products;
using ZalleBex.HostClient;
using ZalleBex.Shell.Desktop.AppRuntime;

namespace ZalleBex.Shell.Desktop.Runtime;

internal sealed partial class UiLayoutRuntimePageController
{
    /// <summary>
    /// Each TryRegister call returns true when it has taken the element, and a claimed element gets
    /// no feature wiring, so the order of these checks decides which role wins.
    /// </summary>
    private void HandleElementBuilt(
        UiComponentDefinition? component,
        FrameworkElement? element)
    {
        if (component == null || element == null)
        {
            return;
        }

        // Registration comes before the claim checks, so claimed elements can also be looked up by
        // component id.
        RegisterBuiltElement(component, element);

        if (TryRegisterWorkspaceRecordHandler(component, element))
        {
            return;
        }

        if (TryRegisterWorkspaceLoadHandler(component, element))
        {
            return;
        }

        if (TryRegisterCatalogItemHandler(component, element))
        {
            return;
        }

        if (TryRegisterCatalogSelectionSummary(component, element))
        {
            return;
        }

        // The feature id resolved here is captured by every handler below, so a later change to
        // the component does not retarget handlers already attached.
        var effectiveFeatureId = ResolveEffectiveFeatureId(component);

        RegisterInputAccessor(component, effectiveFeatureId, element);
        RegisterHotkeyControl(component, effectiveFeatureId, element);

        if (element is Button button &&
            CanExecuteApply(component, effectiveFeatureId))
        {
            var scopeId = ResolveActionScopeId(component, effectiveFeatureId);
            // HashSet.Add returns false for a button that is already subscribed, so building the
            // same element again does not make one click run the apply twice.
            if (subscribedActionElements.Add(button))
            {
                button.Click += async (_, _) =>
                {
                    if (!runtimeService.CanExecuteFeatureNow(
                            effectiveFeatureId,
                            notifyUser: true))
                    {
                        return;
                    }

                    // The button stays disabled while the apply is in flight to block repeated
                    // clicks, and the finally block re-enables it on every exit path, including
                    // early returns and exceptions.
                    button.IsEnabled = false;
                    try
                    {
                        runtimeService.NotifyFeatureWarmupRiskOnce(effectiveFeatureId);
                        // Inputs are read when the click happens, not when the handler is
                        // registered, so the apply sees the values the user has just entered.
                        var inputMap = BuildInputMap(scopeId);
                        // This check can block the run for workspace-scoped features and also
                        // supplies the workspace record that is currently selected.
                        if (!CanExecuteWorkspaceScopedFeatureNow(
                                effectiveFeatureId,
                                scopeId,
                                inputMap,
                                out var selectedRecord))
                        {
                            return;
                        }

                        DesktopTraceWriter.Write(
                            nameof(UiLayoutRuntimePageController),
                            $"Workspace apply start featureId = {effectiveFeatureId} scopeId = {scopeId} inputs = {FormatTraceInputMap(inputMap)}");

                        var executionSelectedRecord = PrepareWorkspaceSelectedRecordForExecution(
                            effectiveFeatureId,
                            selectedRecord);

                        var response = await runtimeService.ExecuteApplyAsync(
                                effectiveFeatureId,
                                inputMap,
                                executionSelectedRecord)
                            .ConfigureAwait(true);

                        DesktopTraceWriter.Write(
                            nameof(UiLayoutRuntimePageController),
                            $"Workspace apply result featureId = {effectiveFeatureId} scopeId = {scopeId} response = {FormatTraceResponse(response)}");

                        if (WasExecutionSuccessful(response))
                        {
                            // The prepared map is what gets stored for the scope, while the local
                            // grid update below still gets the raw inputMap.
                            var preparedInputMap = PrepareWorkspaceInputsForPersistence(
                                effectiveFeatureId,
                                inputMap);
                            UpdateWorkspaceScopeInputState(scopeId, preparedInputMap);
                            ApplySuccessfulWorkspaceActionSideEffects(effectiveFeatureId, scopeId);

                            // The workspace is refreshed only for building grid actions that could
                            // not be applied locally, and other successful applies return without
                            // a refresh.
                            if (IsBuildingGridActionFeature(effectiveFeatureId) &&
                                !TryApplyBuildingGridActionLocally(
                                    effectiveFeatureId,
                                    scopeId,
                                    inputMap))
                            {
                                await RefreshCurrentWorkspaceSelectionAsync().ConfigureAwait(true);
                            }

                            return;
                        }

                        // Of the failed responses, only a stale selected-record response triggers
                        // a refresh, and any other failure leaves the page as it is.
                        if (IsSelectedRecordStaleResponse(response))
                        {
                            await RefreshCurrentWorkspaceSelectionAsync().ConfigureAwait(true);
                        }
                    }
                    finally
                    {
                        button.IsEnabled = true;
                    }
                };
            }
        }

        if (element is ToggleButton toggleButton &&
            CanExecuteToggle(component, effectiveFeatureId))
        {
            var scopeId = ResolveActionScopeId(component, effectiveFeatureId);
            // Without a feature id the toggle is not mapped or bound to a hotkey, but its input
            // handlers are still attached below.
            if (!string.IsNullOrWhiteSpace(effectiveFeatureId))
            {
                // A later toggle built for the same feature id replaces this entry, so the maps
                // hold only the newest control for each feature.
                toggleButtonsByFeatureId[effectiveFeatureId] = toggleButton;
                toggleScopeIdsByFeatureId[effectiveFeatureId] = scopeId;
                hotkeyService?.BindToggleButton(
                    effectiveFeatureId,
                    toggleButton,
                    () => BuildInputMap(scopeId));
                boundHotkeyToggleButtons.Add(
                    new BoundHotkeyToggleButton(effectiveFeatureId, toggleButton));

                // The initial check state comes from the hotkey service when it knows the feature,
                // and the set is bracketed by suppression so the mouse handler treats it as a
                // change made from code.
                if (hotkeyService?.TryGetFeatureToggleState(
                        effectiveFeatureId,
                        out var currentEnabled) ==
                    true)
                {
                    suppressedToggleButtons.Add(toggleButton);
                    SetToggleButtonChecked(toggleButton, currentEnabled);
                    suppressedToggleButtons.Remove(toggleButton);
                }
            }

            if (subscribedActionElements.Add(toggleButton))
            {
                // Marking the event handled stops WPF from flipping IsChecked itself, so the
                // toggle changes only after TrySetToggleStateAsync has succeeded.
                toggleButton.PreviewMouseLeftButtonDown += async (_, e) =>
                {
                    if (suppressedToggleButtons.Contains(toggleButton))
                    {
                        return;
                    }

                    e.Handled = true;
                    await TrySetToggleStateAsync(
                            toggleButton,
                            effectiveFeatureId,
                            scopeId,
                            !(toggleButton.IsChecked ?? false))
                        .ConfigureAwait(true);
                };

                toggleButton.PreviewKeyDown += async (_, e) =>
                {
                    // While a toggle request is in flight the button is not hit-test visible, and
                    // this check stops the keyboard from sending a second request.
                    if (!toggleButton.IsHitTestVisible)
                    {
                        return;
                    }

                    if (e.Key != Key.Space && e.Key != Key.Return)
                    {
                        return;
                    }

                    e.Handled = true;
                    await TrySetToggleStateAsync(
                            toggleButton,
                            effectiveFeatureId,
                            scopeId,
                            !(toggleButton.IsChecked ?? false))
                        .ConfigureAwait(true);
                };
            }
        }
    }

    /// <summary>
    /// Components with no id are not recorded, and a later element for the same id replaces the
    /// earlier one.
    /// </summary>
    private void RegisterBuiltElement(
        UiComponentDefinition? component,
        FrameworkElement? element)
    {
        if (component == null ||
            element == null ||
            string.IsNullOrWhiteSpace(component.Id))
        {
            return;
        }

        builtElementsByComponentId[component.Id] = element;
    }

    /// <summary>
    /// Returns true only when the check state was updated, which happens when the toggle succeeded
    /// or when the runtime kept the requested state as pending.
    /// </summary>
    private async Task<bool> TrySetToggleStateAsync(
        ToggleButton toggleButton,
        string effectiveFeatureId,
        string scopeId,
        bool enabled)
    {
        if (toggleButton == null)
        {
            return false;
        }

        if (!runtimeService.CanExecuteFeatureNow(
                effectiveFeatureId,
                notifyUser: true))
        {
            return false;
        }

        // Turning hit testing off blocks both the mouse handler and the keyboard handler until the
        // finally block turns it back on.
        toggleButton.IsHitTestVisible = false;
        try
        {
            runtimeService.NotifyFeatureWarmupRiskOnce(effectiveFeatureId);
            var inputMap = BuildInputMap(scopeId);
            if (!CanExecuteWorkspaceScopedFeatureNow(
                    effectiveFeatureId,
                    scopeId,
                    inputMap,
                    out var selectedRecord))
            {
                return false;
            }

            var response = await runtimeService.ExecuteToggleAsync(
                    effectiveFeatureId,
                    enabled,
                    inputMap,
                    selectedRecord)
                .ConfigureAwait(true);
            var executionSucceeded = WasExecutionSuccessful(response);
            // When the intent is retained, the control still shows the requested state even though
            // the response did not succeed, and the pending state is logged below.
            var desiredApplyPending = DesktopFeatureRuntimeService.IsToggleIntentRetained(
                response,
                enabled);
            if (!executionSucceeded && !desiredApplyPending)
            {
                return false;
            }

            suppressedToggleButtons.Add(toggleButton);
            SetToggleButtonChecked(toggleButton, enabled);
            suppressedToggleButtons.Remove(toggleButton);
            // The hotkey service gets the requested state together with whether the response
            // reports it as applied already, so the two can differ while a request is pending.
            hotkeyService?.SetFeatureToggleState(
                effectiveFeatureId,
                enabled,
                DesktopFeatureRuntimeService.IsToggleCurrentlyApplied(response));

            if (desiredApplyPending)
            {
                DesktopTraceWriter.Write(
                    nameof(UiLayoutRuntimePageController),
                    $"event=toggle-pending featureId={effectiveFeatureId} desired={enabled}");
            }

            return true;
        }
        finally
        {
            // This second removal covers an exception thrown between the Add and Remove above,
            // which would otherwise leave the toggle suppressed for good.
            suppressedToggleButtons.Remove(toggleButton);
            toggleButton.IsHitTestVisible = true;
        }
    }

    private static void SetToggleButtonChecked(
        ToggleButton toggleButton,
        bool enabled)
    {
        if (toggleButton == null)
        {
            return;
        }

        // IsChecked is assigned only when it differs, which avoids raising Checked or Unchecked
        // for a value that has not changed.
        if (toggleButton.IsChecked != enabled)
        {
            toggleButton.IsChecked = enabled;
        }
    }
}
