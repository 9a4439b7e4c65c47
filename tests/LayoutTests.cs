/*
 * Checks the main window's board of tiles in a headless Avalonia session by reading it back as
 * rows of tile names and comparing them with expected layouts. Board builds that picture from the
 * board's row grids and their tiles. Drag moves a tile with the mouse, dropping it at a chosen
 * fraction of another tile. Some tests seed the saved layout or the hidden tiles through the
 * settings hook of TestPanel.Open. Others reopen the panel with TestPanel.Reopen to check that a
 * change outlived a restart.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

namespace ZalveRel.Tests;

/// <summary>The board of tiles: dragging, locking, hiding and the repairs of a saved layout
/// (job 14).</summary>
public class LayoutTests
{
    /// <summary>
    /// Rows are sorted by Grid.Row and tiles by Grid.Column instead of child order, so the result
    /// follows where tiles sit on screen. Only Grid children of Board count as rows and only Border
    /// children of a row count as tiles; each tile's Tag is cast to string and gives its name.
    /// </summary>
    private static List<List<string>> Board(MainWindow w) => w.Board.Children.OfType<Grid>()
        .OrderBy(Grid.GetRow)
        .Select(row => row.Children.OfType<Border>().OrderBy(Grid.GetColumn).Select(t => (string)t.Tag!).ToList())
        .ToList();

    /// <summary>Drags a tile by its title to the point at fractions (fx, fy) of another tile.</summary>
    private static void Drag(MainWindow w, Border tile, Border onto, double fx = 0.5, double fy = 0.5)
    {
        // The tile's child is cast to DockPanel and its first TextBlock is taken as the title; a
        // tile built any other way throws here.
        var title = ((DockPanel)tile.Child!).Children.OfType<TextBlock>().First();
        // The press lands 5,5 inside the title, converted to window coordinates, so the drag
        // starts on the title rather than on whatever fills the middle of the tile.
        var from = title.TranslatePoint(new Point(5, 5), w)!.Value;
        // With fx and fy at 0.5 the drop hits the target's centre; values near 0 or 1 aim at an
        // edge, which the edge test uses to ask for an insert instead of a swap.
        var to = onto.TranslatePoint(new Point(onto.Bounds.Width * fx, onto.Bounds.Height * fy), w)!.Value;
        w.MouseDown(from, MouseButton.Left);
        // A small step away from the press point comes before the jump to the target, so the
        // pointer moves twice between press and release.
        w.MouseMove(from + new Point(10, 10));
        w.MouseMove(to);
        w.MouseUp(to, MouseButton.Left);
        // Flushes the dispatcher queue so any work queued by the drop has run before the caller
        // reads the board.
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void A_tile_dragged_onto_another_swaps_with_it_and_stays_after_a_restart_until_locked_or_reset()
    {
        using (var p = TestPanel.Open())
        {
            // Dropping Clock on SetTime's centre swaps them, turning the default first row
            // SetTime, Remaining, Mode, Clock into Clock, Remaining, Mode, SetTime.
            Drag(p.Window, p.Window.TileClock, p.Window.TileSetTime);
            Assert.Equal(["Clock", "Remaining", "Mode", "SetTime"], Board(p.Window)[0]);
        }
        // The reopened panel has only the saved settings to go on, so the swapped row here shows
        // the drag was stored.
        using (var p = TestPanel.Reopen())
        {
            Assert.Equal(["Clock", "Remaining", "Mode", "SetTime"], Board(p.Window)[0]);
            TestPanel.Click(p.Window.LockButton);
            Assert.Equal("Layout locked", p.Window.LockButton.Content);
            // With the layout locked, the same kind of drop onto Mode must leave the row exactly
            // as it was.
            Drag(p.Window, p.Window.TileClock, p.Window.TileMode);
            Assert.Equal(["Clock", "Remaining", "Mode", "SetTime"], Board(p.Window)[0]);

            TestPanel.Click(p.Window.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Settings"));
            Dispatcher.UIThread.RunJobs();
            var settings = p.Window.OwnedWindows.OfType<SettingsWindow>().Single();
            TestPanel.Click(settings.ResetLayoutButton);
            TestPanel.Click(settings.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Save"));
            // After Reset layout and Save the first row is back in its default order, even though
            // the layout is still locked.
            Assert.Equal(["SetTime", "Remaining", "Mode", "Clock"], Board(p.Window)[0]);
        }
    }

    [AvaloniaFact]
    public void Edges_place_a_tile_beside_or_in_a_row_of_its_own()
    {
        using var p = TestPanel.Open();
        var w = p.Window;
        // A drop at 5% of Mode's width inserts Flash before Mode instead of swapping with it.
        Drag(w, w.TileFlash, w.TileMode, fx: 0.05);
        Assert.Equal(["SetTime", "Remaining", "Flash", "Mode", "Clock"], Board(w)[0]);
        // A drop at 95% of Mode's width moves Flash to just after Mode.
        Drag(w, w.TileFlash, w.TileMode, fx: 0.95);
        Assert.Equal(["SetTime", "Remaining", "Mode", "Flash", "Clock"], Board(w)[0]);
        // A drop near Jog's top edge puts Output into a new row of its own above Jog's row, as the
        // full board below shows.
        Drag(w, w.TileOutput, w.TileJog, fy: 0.05);
        Assert.Equal([["SetTime", "Remaining", "Mode", "Flash", "Clock"], ["Output"], ["Presets", "Jog", "Reset", "Start"], ["Message", "Send"]], Board(w));
        Drag(w, w.TileSend, w.TileStart, fy: 0.95);
        // The row the tile leaves empty goes.
        Assert.Equal(["Message"], Board(w)[^1]);
        // Send's new row sits straight under Start's row, which makes it second to last, ahead of
        // the row that still holds Message.
        Assert.Equal(["Send"], Board(w)[^2]);
    }

    [AvaloniaFact]
    public void A_saved_layout_is_repaired_and_one_that_repeats_a_tile_across_rows_is_replaced()
    {
        // The saved layout repeats Clock within one row, names an unknown tile, and has an empty
        // row. The expected board keeps one Clock, drops the unknown name and the empty row, and
        // puts every missing tile after SetTime in the last row.
        var repaired = new List<List<string>> { new() { "Clock", "Nope", "Clock" }, new(), new() { "SetTime" } };
        using (var p = TestPanel.Open(s => s.Layout = repaired))
            Assert.Equal([["Clock"], ["SetTime", "Remaining", "Presets", "Start", "Reset", "Jog", "Mode", "Output", "Message", "Send", "Flash"]], Board(p.Window));

        // Here Clock is repeated across two rows; instead of a repair, the expected first row is
        // the default one.
        var broken = new List<List<string>> { new() { "Clock" }, new() { "Clock", "SetTime" } };
        using (var p = TestPanel.Open(s => s.Layout = broken))
            Assert.Equal(["SetTime", "Remaining", "Mode", "Clock"], Board(p.Window)[0]);
    }

    [AvaloniaFact]
    public void Hidden_tiles_leave_the_board_but_hiding_every_tile_shows_them_all()
    {
        using (var p = TestPanel.Open(s => s.HiddenTiles = ["Clock", "Jog", "Message", "Send", "Flash", "Output"]))
        {
            // Hiding six tiles also removes the rows they emptied, leaving two rows of three.
            Assert.Equal([["SetTime", "Remaining", "Mode"], ["Presets", "Reset", "Start"]], Board(p.Window));
            // A null Parent shows a hidden tile is taken off the board, not just made invisible.
            Assert.Null(p.Window.TileClock.Parent);
        }
        // Every name from TileNames is hidden; the expected count of 12 is every tile, shown
        // again.
        var all = MainWindow.TileNames.Select(t => t.Item1).ToList();
        using (var p = TestPanel.Open(s => s.HiddenTiles = all))
            Assert.Equal(12, Board(p.Window).Sum(r => r.Count));
    }
}
