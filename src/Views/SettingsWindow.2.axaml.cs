/*
 * Handles events in the settings window: C2PA enrollment, clearing the thumbnail cache, opening
 * pilot web pages, choosing a canvas style and choosing the UI language. The async handlers
 * disable their button while they work and update status text afterwards. The swatch and language
 * handlers are factories that return closures over a captured value. Each closure loads settings,
 * changes one field, saves, and then applies the change.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using JalraVex.AppCore;
using JalraVex.Localization;
using JalraVex.Services;
using JalraVex.Services.C2pa;

namespace JalraVex.Views;

public partial class SettingsWindow : Window
{
    public enum Tab
    {
        General,
        Appearance,
        Features,
        Cache,
        Metadata,
        Export,
        Pilot
    }

    // ─────────────────── C2PA ───────────────────
    async void OnC2paEnrollClick(object? sender, RoutedEventArgs e)
    {
        C2paEnrollBtn.IsEnabled = false;
        C2paStatusText.Text = Loc.T("Enrolling…");
        try
        {
            await C2paProvisioner.EnrollAsync();
        }
        catch (Exception ex)
        {
            C2paDetail.Text = ex.Message;
        }
        // Runs after both success and failure, and leaves any error message shown in C2paDetail.
        RefreshC2paStatus();
    }

    // ─────────────────── Cache ───────────────────
    async void OnClearCacheClick(object? sender, RoutedEventArgs e)
    {
        ClearCacheBtn.IsEnabled = false;
        ClearCacheStatus.Text = Loc.T("Clearing…");
        try
        {
            await _state.ClearThumbnailCacheAsync();
            ClearCacheStatus.Text = Loc.T("Cache cleared");
        }
        catch (Exception ex)
        {
            // Shows only the first line of the message, so "Access denied\nat …" is shown as "✕
            // Access denied".
            ClearCacheStatus.Text = "✕ " + ex.Message.Split('\n')[0];
        }
        finally
        {
            // The finally block re-enables the button and refreshes the usage figure even when
            // clearing failed.
            ClearCacheBtn.IsEnabled = true;
            RefreshCacheUsage();
        }
    }

    // ─────────────────── Pilot links ───────────────────
    static void OpenPilotIncoming(object? sender, RoutedEventArgs e)
    {
        OpenUrl("https://pilot.example/pilot-beta/dam-incoming.php");
    }

    static void OpenPilotPhotographers(object? sender, RoutedEventArgs e)
    {
        OpenUrl("https://pilot.example/pilot-beta/dam-photographers.php");
    }

    static void OpenPilotWeb(object? sender, RoutedEventArgs e)
    {
        OpenUrl(PilotWebBase);
    }

    /// <summary>
    /// Wraps a parameterless action as a routed-event handler and ignores the sender and the args.
    /// </summary>
    static EventHandler<RoutedEventArgs> ClickInvoking(Action onClick)
    {
        return (_, _) => onClick();
    }

    // ─────────────────── Appearance ───────────────────
    EventHandler<PointerPressedEventArgs> CanvasSwatchPressed(string captured)
    {
        return (_, _) =>
        {
            var cfg = SettingsService.Load();
            cfg.CanvasStyle = captured;
            SettingsService.Save(cfg);
            SkinService.ApplyCanvas(captured);
            // Rebuilds the swatches after the style is applied, so the new style shows as
            // selected.
            BuildCanvasSwatches();
        };
    }

    // ─────────────────── Language ───────────────────
    EventHandler<SelectionChangedEventArgs> LanguagePicked(List<string> langCodes)
    {
        return (_, _) =>
        {
            int index = LanguagePicker.SelectedIndex;
            // SelectedIndex is -1 when nothing is selected.
            if (index < 0 || index >= langCodes.Count)
                return;

            string code = langCodes[index];
            var cfg = SettingsService.Load();
            // Null counts as "system" on both sides, so an unchanged choice neither saves nor
            // relaunches.
            if ((cfg.UiLanguage ?? "system") == (code ?? "system"))
                return;

            cfg.UiLanguage = code;
            SettingsService.Save(cfg);
            LanguageRestartNote.IsVisible = true;
            // Saving first means the relaunched process reads the new language.
            AppRelaunch.RelaunchForLanguage(code);
        };
    }
}
