/*
 * Tests the update controller against a Stand server: version ordering, download with progress and
 * verification, rejection of an altered archive, the no-release and already-current cases, and an
 * install that waits for the program to close. Each test builds its own Stand, publishing a
 * 300000-byte archive under a version, and wires a controller through App.Updates. It then asserts
 * on the statuses collected in a list, mostly the first or last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

public class UpdateTests
{
    private static byte[] Archive()
    {
        // Seed 7 makes every call return the same 300000 bytes.
        var bytes = new byte[300000];
        new Random(7).NextBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// The dispatcher runs each action at once on the caller, and statuses.Add records each
    /// reported status in order.
    /// </summary>
    private static VellezaUpdateController Updates(Stand stand, List<VellezaUpdateStatus> statuses) =>
        App.Updates(stand.Client, stand.Root, action => action(), statuses.Add);

    [Fact]
    public void Versions_compare_as_numbers_part_by_part()
    {
        // Parts compare numerically, so 10 beats 9, and missing parts act as zero, so 1.2 equals
        // 1.2.0.0.
        Assert.True(VellezaTrustedUpdate.CompareVersions("1.10.0", "1.9.2") > 0);
        Assert.True(VellezaTrustedUpdate.CompareVersions("1.0.0.0", "1.1") < 0);
        Assert.Equal(0, VellezaTrustedUpdate.CompareVersions("1.2", "1.2.0.0"));
        Assert.Throws<InvalidDataException>(() => VellezaTrustedUpdate.CompareVersions("1.x", "1.0"));
        Assert.Throws<InvalidDataException>(() => VellezaTrustedUpdate.CompareVersions("1.0", "1..0"));
    }

    [Fact]
    public async Task A_newer_release_is_downloaded_verified_and_announced_once()
    {
        using var stand = new Stand(Archive(), "1.1.0");
        var statuses = new List<VellezaUpdateStatus>();
        using var updates = Updates(stand, statuses);
        await updates.Activate();
        Assert.Equal("checking", statuses[0].status);
        Assert.Contains(statuses, status => status.status == "downloading" && status.percent == 100);
        var ready = statuses.Last();
        Assert.Equal(("ready", "1.1.0", true, true), (ready.status, ready.version, ready.isUpdate, ready.notifyReady));
        Assert.Equal(File.ReadAllBytes(stand.ReleaseFile), File.ReadAllBytes(updates.Ready.Installer));

        // A second check of the same release stays ready but with notifyReady false, so it is
        // announced only once.
        await updates.Check();
        Assert.Equal(("ready", false), (statuses.Last().status, statuses.Last().notifyReady));
    }

    [Fact]
    public async Task An_archive_that_differs_from_its_release_is_never_ready()
    {
        // Flipping one bit keeps the size but fails the checksum, while appending a byte changes
        // the size and is caught as a size mismatch.
        var changes = new Dictionary<Action<string>, string>
        {
            { file => { var bytes = File.ReadAllBytes(file); bytes[0] ^= 1; File.WriteAllBytes(file, bytes); }, "更新包校验失败，已停止安装。" },
            { file => File.AppendAllText(file, "x"), "更新包大小与发布信息不符，已停止下载。" }
        };
        foreach (var change in changes)
        {
            using var stand = new Stand(Archive(), "1.1.0");
            change.Key(stand.ReleaseFile);
            var statuses = new List<VellezaUpdateStatus>();
            using var updates = Updates(stand, statuses);
            await updates.Check();
            Assert.Equal(("error", change.Value), (statuses.Last().status, statuses.Last().message));
            Assert.Null(updates.Ready);
        }
    }

    [Fact]
    public async Task Without_a_newer_release_nothing_is_downloaded()
    {
        var statuses = new List<VellezaUpdateStatus>();
        using (var unreleased = new Stand())
        using (var updates = Updates(unreleased, statuses)) await updates.Check();
        Assert.Equal(("error", "暂未发布适用于 Windows 64 位的版本，请稍后重试。"), (statuses.Last().status, statuses.Last().message));

        // The status list is shared with the first case; only its last entry is checked.
        using (var current = new Stand(Archive(), "1.0.0"))
        using (var updates = Updates(current, statuses)) await updates.Check();
        Assert.Equal(("ready", false, "当前已是最新版本。"), (statuses.Last().status, statuses.Last().isUpdate, statuses.Last().message));
    }

    [Fact]
    public async Task Installing_closes_the_program_first_then_launches_the_verified_file_once()
    {
        using var stand = new Stand(Archive(), "1.1.0");
        using var updates = Updates(stand, new List<VellezaUpdateStatus>());
        await updates.Activate();
        var prepared = await updates.PrepareInstall();
        var launched = new List<string>();
        Action afterClose = null;
        // Declining must not register the close callback at all.
        updates.InstallAfterConfirmation(prepared, false, then => afterClose = then, launched.Add);
        Assert.Null(afterClose);

        // Confirming only registers the callback; nothing launches until the program has closed
        // and the callback runs.
        updates.InstallAfterConfirmation(prepared, true, then => afterClose = then, launched.Add);
        Assert.Empty(launched);
        afterClose();
        Assert.Equal(new[] { prepared.Installer }, launched);
        // A second run of the callback throws and launches nothing more.
        Assert.Throws<InvalidDataException>(afterClose);
        Assert.Single(launched);
    }
}
