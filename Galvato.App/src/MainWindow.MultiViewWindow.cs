/*
 * Puts one multi-view tile into fullscreen and takes it out again. The surface sits either in this
 * main window, which uses its own fullscreen state, or in a floating window handled by
 * multiViewFloatingFullscreen. multiViewFullscreenWindow records which window entered fullscreen,
 * and multiViewWasFullscreen whether the main window was fullscreen already. Both directions
 * suspend the surface's videos, make their changes inside NativeFullscreen.Update and resume the
 * videos afterwards.
 */
using Galvato.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Linq;
using LibVLCSharp.Shared;
using System.Windows;
using System.Windows.Controls;

namespace Galvato.App;

public partial class MainWindow
{
    internal void ToggleMultiViewTileFullscreen(MultiViewTile tile)
    {
        // Ignored while closing, while video is being moved, during a multi-view change, or for a
        // tile not on the current surface.
        if (closing || movingVideo || changingMultiView
            || multiView is null || !multiView.Tiles.Contains(tile)) return;
        // Calling again for the tile already in fullscreen acts as a toggle and exits.
        if (ReferenceEquals(multiView.FullscreenTile, tile))
        {
            ExitMultiViewTileFullscreen();
            return;
        }

        var owner = Window.GetWindow(multiView);
        var overlay = Window.GetWindow(tile.Overlay);
        if (owner is null) return;
        multiView.SuspendVideos();
        NativeFullscreen.Update(owner, overlay, () =>
        {
            // Window fullscreen is entered only for the first tile; moving fullscreen to another
            // tile only swaps the tile.
            if (multiViewFullscreenWindow is null)
            {
                multiViewFullscreenWindow = owner;
                // Remembered so exiting restores the earlier state: a main window that was already
                // fullscreen stays fullscreen afterwards.
                multiViewWasFullscreen = ReferenceEquals(owner, this) && fullscreen;
                if (ReferenceEquals(owner, this))
                {
                    if (!fullscreen)
                    {
                        // Native fullscreen is entered only when the main window was not already
                        // fullscreen.
                        nativeFullscreen.Enter(this);
                    }
                    fullscreen = true;
                    ApplyDisplayLayout(true, cinema);
                }
                else
                {
                    multiViewFloatingFullscreen.Enter(owner);
                }
            }
            multiView.SetFullscreenTile(tile);
            owner.UpdateLayout();
        });
        multiView.ResumeVideos();
        tile.Overlay.Focus();
        tile.ShowControls();
    }

    /// <summary>
    /// Returns false when no tile fullscreen is active. The field is cleared first, so a repeated
    /// call returns false at once.
    /// </summary>
    internal bool ExitMultiViewTileFullscreen()
    {
        var owner = multiViewFullscreenWindow;
        if (owner is null) return false;
        multiViewFullscreenWindow = null;
        var surface = multiView;
        var tile = surface?.FullscreenTile;
        surface?.SuspendVideos();
        NativeFullscreen.Update(owner, tile is null ? null : Window.GetWindow(tile.Overlay), () =>
        {
            surface?.SetFullscreenTile(null);
            if (ReferenceEquals(owner, this))
            {
                // Native fullscreen is left only when it was entered for the tile.
                if (!multiViewWasFullscreen) nativeFullscreen.Exit(this);
                fullscreen = multiViewWasFullscreen;
                ApplyDisplayLayout(fullscreen, cinema);
            }
            else
            {
                multiViewFloatingFullscreen.Exit(owner);
            }
            owner.UpdateLayout();
            // Tiles are arranged again after the window layout is back to normal.
            surface?.ArrangeTiles(false);
        });
        surface?.ResumeVideos();
        tile?.Overlay.Focus();
        tile?.ShowControls();
        return true;
    }
}
