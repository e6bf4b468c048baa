/*
 * Unit tests for the window's rules: how copies are named and placed, preferences saved to JSON
 * and the HDR switch they set in core, hidden-character removal, handing files to an already
 * running instance over a named pipe, and how long a close waits for cleanup.
 */
using MetaClean.Core;

namespace MetaClean.Windows.Tests;

public sealed class RulesTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("metaclean-windows-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void CopiesAreNamedCleanNumberedAndPlacedWhereChosen()
    {
        var source = Path.Combine(_dir, "p.jpg");
        var beside = new CopyDestination();
        Assert.Equal(Path.Combine(_dir, "Clean", "clean_p.jpg"), beside.NextCopy(source));
        File.WriteAllText(Path.Combine(_dir, "Clean", "clean_p.jpg"), "");
        // Once clean_p.jpg exists, the next name gets the suffix _2.
        Assert.Equal(Path.Combine(_dir, "Clean", "clean_p_2.jpg"), beside.NextCopy(source));
        var custom = Directory.CreateDirectory(Path.Combine(_dir, "out")).FullName;
        Assert.Equal(Path.Combine(custom, "clean_p.jpg"), new CopyDestination(custom).NextCopy(source));
        Assert.Throws<IOException>(() => new CopyDestination(null, true).NextCopy(source));
        // A chosen folder that no longer exists makes NextCopy throw IOException rather than
        // recreate the folder.
        Assert.Throws<IOException>(() => new CopyDestination(Path.Combine(_dir, "gone")).NextCopy(source));
        // OutputName adds the number directly and uses the source's own folder, not Clean.
        Assert.Equal(Path.Combine(_dir, "clean_p_3.jpg"), BatchSession.OutputName(source, 3));
    }

    [Fact]
    public void SettingsPersistAndTheHdrSwitchReachesCore()
    {
        var saveLocation = Path.Combine(_dir, "save-location.json");
        new SaveLocationPreferences(saveLocation).Set(new CopyDestination(_dir));
        Assert.Equal(_dir, new SaveLocationPreferences(saveLocation).Destination.Folder);

        var hdr = Path.Combine(_dir, "hdr.json");
        new HdrPreferences(hdr).Set(true);
        // The static is cleared first, so the true read back afterwards can only come from loading
        // hdr.json.
        HdrPolicy.StandardForm = false;
        Assert.True(new HdrPreferences(hdr).StandardForm);
        Assert.True(HdrPolicy.PrefersStandardForm);
        new HdrPreferences(hdr).Set(false);
        // Set also updates core's static right away; the test leaves it false.
        Assert.False(HdrPolicy.StandardForm);
    }

    [Fact]
    public void TextCleanerRemovesZeroWidthAndDirectionCharacters()
    {
        // A zero-width space, a left-to-right mark, a right-to-left override and a variation
        // selector (hidden data), which the receipt does not count.
        var state = new TextCleanerState { Text = "a\u200Bb\u200Ec\u202Ed\U000E0100" };
        Assert.Equal(3, state.HiddenTotal);
        // The variation selector is removed, so four characters are removed while only three count
        // as hidden.
        Assert.Equal(4, state.Removing);
        state.CleanTheBox();
        Assert.Equal("abcd", state.Text);
        Assert.Equal(3, state.JustCleaned);
    }

    [Fact]
    public void ALaterCopyHandsItsFilesOverWhileAnEarlierSenderStillHoldsItsConnection()
    {
        // A unique name keeps this pipe apart from any other instance or test run.
        var name = "MetaCleanTest" + Guid.NewGuid().ToString("N");
        var file = Path.Combine(_dir, "a.jpg");
        using var first = new SingleInstance(name);
        var received = new List<string>();
        first.Listen(paths => { lock (received) received.AddRange(paths); });
        // A sender that connects and says nothing keeps its handler for up to ten seconds.
        using var silent = new System.IO.Pipes.NamedPipeClientStream(".", $"{name}.Open.{System.Diagnostics.Process.GetCurrentProcess().SessionId}",
            System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.CurrentUserOnly);
        // This connection occupies one server handler and sends nothing for the rest of the test.
        silent.Connect(5000);
        using var later = new SingleInstance(name);
        Assert.False(later.IsFirst);
        // Send succeeds while the silent client is still connected, so the first instance serves a
        // second connection alongside it.
        Assert.True(later.Send([file], TimeSpan.FromSeconds(5)));
        // The handler may run on another thread, so the list is read under the same lock it was
        // filled under.
        lock (received) Assert.Equal([file], received);
    }

    [Fact]
    public async Task CloseWaitsForCleanupOnlyUntilTheTimeout()
    {
        Func<Task>? scheduled = null;
        var resumed = 0;
        Exception? reported = null;
        // The schedule callback only stores the run, and the cleanup task never completes, so the
        // only way out is the 50 ms timeout.
        var coordinator = new WindowCloseCoordinator(run => scheduled = run, () => new TaskCompletionSource().Task,
            () => resumed++, error => reported = error, TimeSpan.FromMilliseconds(50));
        Assert.True(coordinator.ShouldCancelClose());
        // A second close attempt while cleanup is pending is also cancelled.
        Assert.True(coordinator.ShouldCancelClose());
        await scheduled!();
        Assert.IsType<TimeoutException>(reported);
        Assert.Equal(1, resumed);
        // Once the timed-out cleanup has been reported and the window resumed, the next close is
        // allowed through.
        Assert.False(coordinator.ShouldCancelClose());
    }
}
