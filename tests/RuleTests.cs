/*
 * Starts real processes under chosen executable names, gives SegmentGuard rules built from their
 * resolved paths and watches which process it ends. SegmentGuard.Instance is shared, so each test
 * resets it with an empty rule list in finally; a leftover rule would keep closing programs during
 * later tests.
 */
using ObbeVan.Models;
using ObbeVan.Services;
using Xunit;

namespace ObbeVan.Tests;

// Rules between programs, enforced by SegmentGuard's own scan on real processes.
public sealed class RuleTests
{
    /// <summary>
    /// Rules must name the path that ProcessTable reports for a running process, so the path is
    /// taken from that same lookup instead of being built by hand.
    /// </summary>
    private static string PathOf(Started started) => ProcessTable.ExecutablePathOf((uint)started.Process.Id)!;

    private static SegmentRule Block(Started block, Started when) => new() { Block = PathOf(block), When = PathOf(when) };

    [Fact]
    public void ClosesTheBlockedProgramWhileTheOtherIsOpenAndNotAfter()
    {
        using var game = Programs.StartAs("game.exe");
        using var editor = Programs.StartAs("editor.exe");
        try
        {
            SegmentGuard.Instance.Apply([Block(game, editor)]);
            Assert.True(game.Process.WaitForExit(5000), "the blocked program kept running");

            editor.Process.Kill();
            editor.Process.WaitForExit();
            using var again = Programs.StartAs("game.exe");
            Assert.False(again.Process.WaitForExit(2500), "the blocked program was closed without its trigger");
        }
        finally
        {
            SegmentGuard.Instance.Apply([]);
        }
    }

    [Fact]
    public void OfTwoOpposedRulesOnlyTheLaterProgramIsClosed()
    {
        using var first = Programs.StartAs("first.exe");
        // The pause gives the first program a clearly earlier start, and that start order decides
        // which of the opposed rules wins.
        Thread.Sleep(300);
        using var later = Programs.StartAs("later.exe");
        try
        {
            SegmentGuard.Instance.Apply([Block(first, later), Block(later, first)]);
            Assert.True(later.Process.WaitForExit(5000), "the later program kept running");
            Assert.False(first.Process.HasExited);
        }
        finally
        {
            SegmentGuard.Instance.Apply([]);
        }
    }
}
