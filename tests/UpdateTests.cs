/*
 * Runs the file-by-file update against a version 1.0.1 that Serve101 lays out on the server and
 * the SD card, where a.txt has changed, sub/b.txt is new, c.txt is already downloaded and old.txt
 * is stale. AssertUpdatedTo101 holds the end state every successful update must reach, while the
 * failure tests expect the old file list to remain and no CurrentVersion.txt to be written. Other
 * tests cover the app-version wipe, VersionCheckDic mapping, version comparison and the
 * small-package patch stream.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

// CRC32 of the contents used here: "a" E8B7BE43, "abc" 352441C2, "123456789" CBF43926.
public class UpdateTests
{
    /// <summary>
    /// c.txt has the same content as sub/b.txt, so its listed CRC matches the copy Serve101 leaves
    /// in TempDownload.
    /// </summary>
    const string FileList101 = "a.txt=352441C2\nsub/b.txt=CBF43926\nc.txt=CBF43926\n";
    /// <summary>
    /// Sizes in bytes, equal to the content lengths: 3 for "abc" and 9 for "123456789".
    /// </summary>
    internal const string FileSize101 = "a.txt=3\nsub/b.txt=9\nc.txt=9\n";

    internal static void Serve101(Run run, string fileSize)
    {
        run.Write(run.Cdn, "Version.txt", "Version=1.0.1\nBigVersion=1\nSmallVersion=2");
        run.Write(run.Cdn, "VersionCheckDic.txt", "0.9.0=1.0.1");
        run.Write(run.Cdn, "1.0.1/VersionInfo/FileList.txt", FileList101);
        run.Write(run.Cdn, "1.0.1/VersionInfo/FileSize.txt", fileSize);
        run.Write(run.Cdn, "1.0.1/a.txt", "abc");
        run.Write(run.Cdn, "1.0.1/sub/b.txt", "123456789");
        run.Write(run.Sd, "VersionInfo/AppVersion.txt", "Version=1.0.0");
        // The old list gives a.txt the CRC of "a" rather than "abc", so a.txt must be fetched;
        // old.txt is absent from the new list, so it must end up deleted.
        run.Write(run.Sd, "VersionInfo/FileList.txt", "a.txt=E8B7BE43\nold.txt=E8B7BE43");
        run.Write(run.Sd, "Resources/a.txt", "a");
        run.Write(run.Sd, "Resources/old.txt", "a");
        // A TempDownload file whose CRC already matches the new list is kept and not downloaded
        // again.
        run.Write(run.Sd, "TempDownload/c.txt", "123456789");
    }

    static void AssertUpdatedTo101(Run run)
    {
        Assert.Equal("abc", run.Read(run.Sd, "Resources/a.txt"));
        Assert.Equal("123456789", run.Read(run.Sd, "Resources/sub/b.txt"));
        Assert.Equal("123456789", run.Read(run.Sd, "Resources/c.txt"));
        Assert.False(File.Exists(Path.Combine(run.Sd, "Resources/old.txt")));
        Assert.Equal(FileList101, run.Read(run.Sd, "VersionInfo/FileList.txt"));
        Assert.Equal("Version=1.0.1", run.Read(run.Sd, "VersionInfo/CurrentVersion.txt"));
        Assert.Equal("SmallVersion=2", run.Read(run.Sd, "VersionInfo/CurrentSmallVersion.txt"));
        Assert.False(Directory.Exists(Path.Combine(run.Sd, "TempDownload")));
    }

    [Fact]
    public void SilentUpdateDownloadsChangedFilesKeepsTempDownloadAndDeletesStaleOnes()
    {
        using (Run run = new Run())
        {
            Serve101(run, FileSize101);
            run.Start();

            run.StepUntil(() => run.GameStarted);

            AssertUpdatedTo101(run);
            Assert.Equal(FileSize101, run.Read(run.Sd, "VersionInfo/FileSize.txt"));
            // Only a.txt and sub/b.txt are downloaded, hence 2/2; together they come to 12 bytes,
            // under one kilobyte, and show as 0KB.
            Assert.Contains("[txtTotalDetailProgress] 下載進度：0KB/0KB  (2/2)", run.Log);
            Assert.DoesNotContain("[Server] GET /1.0.1/c.txt", run.Log);
            Player.Step();
            Assert.Equal("100%", run.Text("txtTotalProgress"));
        }
    }

    [Fact]
    public void UpdateOver2MBWaitsForTheConfirmTip()
    {
        using (Run run = new Run())
        {
            // 3,000,000 bytes for a.txt divided by 1,048,576 gives 2.86 MB, over the 2 MB the test
            // name gives, so the worker waits for confirmation.
            Serve101(run, "a.txt=3000000\nsub/b.txt=9\nc.txt=9\n");
            // Only the smallpkgtip element is removed from the shown log, and the newlines on
            // either side of it stay, so the tip ends "Fixes.\n\nMore fixes.".
            run.Write(run.Cdn, "1.0.1/UpdateLog.txt", "Fixes.\n<smallpkgtip>Small package only.</smallpkgtip>\nMore fixes.");
            run.Start();

            run.StepUntil(() => run.Text("PanelTip/background/Scroll/Text")?.Length > 0);
            string tip = run.Text("PanelTip/background/Scroll/Text");
            Assert.Contains("最新版本為1.0.1，需要下載約2.86MB", tip);
            Assert.EndsWith("Fixes.\n\nMore fixes.", tip);
            Assert.True(Player.Find("btnCancel").activeInHierarchy);
            // Stepping for 0.3 s shows that the tip holds the download back until btnOk is
            // clicked.
            run.StepFor(0.3);
            Assert.DoesNotContain("GET /1.0.1/a.txt", run.Log);

            Player.Command("click btnOk");
            run.StepUntil(() => run.GameStarted);

            AssertUpdatedTo101(run);
        }
    }

    [Fact]
    public void FailedDownloadIsReportedAndRetriedFromTheTip()
    {
        using (Run run = new Run())
        {
            Serve101(run, FileSize101);
            // The CRC of "abd" differs from the one listed for a.txt, so each download of it fails
            // the check.
            run.Write(run.Cdn, "1.0.1/a.txt", "abd");
            run.Start();

            run.StepUntil(() => run.Text("PanelTip/background/btnOk/Text") == "重試");
            Assert.True(Player.Find("btnCancel").activeInHierarchy);
            run.StepUntil(() => run.Server.Posts.Any(form => form.Contains("&code=1013&") && form.Contains("SerCRC:352441C2 fileCRC:AB40D461")));
            // Splitting the log on the request line gives one more piece than there are requests,
            // so three GETs means a.txt was tried three times before the retry tip appeared.
            Assert.Equal(3, run.Log.Split("[Server] GET /1.0.1/a.txt").Length - 1);

            run.Write(run.Cdn, "1.0.1/a.txt", "abc");
            // With a.txt fixed and sub/b.txt missing, the retry gets past a.txt and fails on the
            // next file, whose report names it together with the host's resolved address.
            File.Delete(Path.Combine(run.Cdn, "1.0.1/sub/b.txt"));
            Player.Command("click btnOk");
            run.StepUntil(() => run.Server.Posts.Any(form => form.Contains("&code=1013&") && form.Contains("sub/b.txt，功能變數名稱127.0.0.1解析為127.0.0.1")));

            run.Write(run.Cdn, "1.0.1/sub/b.txt", "123456789");
            Player.Command("click btnOk");
            run.StepUntil(() => run.GameStarted);

            AssertUpdatedTo101(run);
        }
    }

    [Fact]
    public void FailedWriteOfAFileKeepsTheOldVersionForTheNextStart()
    {
        // A plain file at the path of the sub folder makes the write of sub/b.txt fail, in the
        // first case while downloading and in the second while moving it into Resources.
        foreach (string blocked in new[] { "TempDownload/sub", "Resources/sub" })
        {
            using (Run run = new Run())
            {
                Serve101(run, FileSize101);
                run.Write(run.Sd, blocked, "a file where a folder goes");
                run.Start();

                run.StepUntil(() => run.GameStarted);

                Assert.Contains(blocked.StartsWith("Temp") ? "APM Log[1014]" : "APM Log[1015]", run.Log);
                // The game still starts, but without CurrentVersion.txt and with the old file
                // list, so the next start repeats the update.
                Assert.False(File.Exists(Path.Combine(run.Sd, "VersionInfo/CurrentVersion.txt")));
                Assert.Equal("a.txt=E8B7BE43\nold.txt=E8B7BE43", run.Read(run.Sd, "VersionInfo/FileList.txt"));
            }
        }
    }

    [Fact]
    public void ChangedAppVersionEmptiesTheSdCardBeforeTheCheck()
    {
        using (Run run = new Run())
        {
            run.Write(run.Cdn, "Version.txt", "Version=1.0.0\nBigVersion=1");
            run.Write(run.Cdn, "VersionCheckDic.txt", "0.9.0=1.0.0");
            // The recorded app version 0.9.0 differs from the package's 1.0.0, so VersionInfo,
            // TempDownload and Resources are emptied and only AppVersion.txt is written again.
            run.Write(run.Sd, "VersionInfo/AppVersion.txt", "Version=0.9.0");
            run.Write(run.Sd, "VersionInfo/CurrentVersion.txt", "Version=0.9.5");
            run.Write(run.Sd, "TempDownload/x.txt", "a");
            run.Write(run.Sd, "Resources/y.txt", "a");
            run.Start();

            run.StepUntil(() => run.GameStarted);

            Assert.Equal("當前版本：1.0.0", run.Text("txtVersion"));
            Assert.Equal(new[] { "AppVersion.txt" }, Directory.GetFileSystemEntries(Path.Combine(run.Sd, "VersionInfo")).Select(Path.GetFileName));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(run.Sd, "TempDownload")));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(run.Sd, "Resources")));
        }
    }

    [Fact]
    public void VersionCheckDicMapsThePackageVersionAndANewerPackageSkipsTheUpdate()
    {
        using (Run run = new Run())
        {
            run.Write(run.Cdn, "Version.txt", "Version=1.0.2\nBigVersion=1");
            // The package's 1.0.0 is mapped to 1.0.1, so the run updates to 1.0.1 even though
            // Version.txt offers 1.0.2.
            run.Write(run.Cdn, "VersionCheckDic.txt", "1.0.0=1.0.1");
            run.Write(run.Cdn, "1.0.1/VersionInfo/FileList.txt", "a.txt=352441C2");
            run.Write(run.Cdn, "1.0.1/VersionInfo/FileSize.txt", "a.txt=3");
            run.Write(run.Cdn, "1.0.1/a.txt", "abc");
            run.Start();

            run.StepUntil(() => run.GameStarted);

            Assert.Equal("Version=1.0.1", run.Read(run.Sd, "VersionInfo/CurrentVersion.txt"));
            Assert.Equal("abc", run.Read(run.Sd, "Resources/a.txt"));
        }
        using (Run run = new Run())
        {
            run.Write(run.Cdn, "Version.txt", "Version=0.9.0\nBigVersion=1");
            run.Write(run.Cdn, "VersionCheckDic.txt", "0.8.0=0.9.0");
            run.Start();

            run.StepUntil(() => run.GameStarted);

            Assert.Contains("[txtMsg] 已經是最新版本", run.Log);
            Assert.DoesNotContain("GET /0.9.0/", run.Log);
        }
        // The test expects server 1.10.0 to count as newer than package 1.9.0, which comparing the
        // strings as text would not give, because "1.1" sorts before "1.9".
        using (Run run = new Run("Version=1.9.0"))
        {
            run.Write(run.Cdn, "Version.txt", "Version=1.10.0\nBigVersion=1");
            run.Write(run.Cdn, "VersionCheckDic.txt", "0.8.0=0.9.0");
            run.Start();

            run.StepUntil(() => run.Log.Contains("GET /1.10.0/VersionInfo/FileList.txt"));
        }
    }

    [Fact]
    public void SmallPackageOnWifiUnpacksThePatchWithoutATip()
    {
        // IsSmallPkg=1, together with the LAN reachability that Run sets, makes the worker take
        // the patch stream without showing a tip.
        using (Run run = new Run("IsSmallPkg=1"))
        {
            List<byte> dat = new List<byte>();
            foreach ((string name, string content) in new[] { ("c.txt", "123456789"), ("res/a.txt", "a"), ("res/deep/b.txt", "abc") })
            {
                // Each record is a 4-byte length that counts the name-length byte, the name and
                // the content, followed by that byte and the UTF-8 name and content; for c.txt
                // that is 1 + 5 + 9 = 15, so its record takes 19 bytes.
                dat.AddRange(System.BitConverter.GetBytes(1 + name.Length + content.Length));
                dat.Add((byte)name.Length);
                dat.AddRange(Encoding.UTF8.GetBytes(name + content));
            }
            run.Write(run.Cdn, "Version.txt", "Version=1.0.0\nBigVersion=1\nUpdateMode=1\nPatchVersion=P1");
            run.Write(run.Cdn, "VersionCheckDic.txt", "0.9.0=1.0.0");
            run.Write(run.Cdn, "1.0.0/VersionInfo/FileList.txt", "res/a.txt=E8B7BE43\nres/deep/b.txt=352441C2\nc.txt=CBF43926");
            run.Write(run.Cdn, "1.0.0/VersionInfo/FileSize.txt", "res/a.txt=1\nres/deep/b.txt=3");
            run.Write(run.Cdn, "P1/patch/VersionInfo/FileList.txt", "res/a.txt=E8B7BE43\nres/deep/b.txt=352441C2\nc.txt=CBF43926");
            // Length is the whole stream: 19 + 15 + 22 = 56 bytes for the three records.
            run.Write(run.Cdn, "P1/patch/meta.txt", "Length=" + dat.Count);
            File.WriteAllBytes(Path.Combine(run.Cdn, "P1/patch/P1.dat"), dat.ToArray());
            UpdateWorker worker = run.Start();

            run.StepUntil(() => run.GameStarted);

            Assert.Equal("a", run.Read(run.Sd, "Resources/res/a.txt"));
            Assert.Equal("abc", run.Read(run.Sd, "Resources/res/deep/b.txt"));
            Assert.Equal("123456789", run.Read(run.Sd, "Resources/c.txt"));
            Assert.Equal("Version=1.0.0", run.Read(run.Sd, "VersionInfo/CurrentVersion.txt"));
            Assert.Equal("", run.Text("PanelTip/background/Scroll/Text"));
            Assert.DoesNotContain("GET /1.0.0/res/", run.Log);

            // Feeding the same stream in 3-byte pieces, 19 calls for 56 bytes, splits the length
            // headers across calls, and the test expects the files to be rebuilt correctly in
            // TempDownload.
            for (int i = 0; i < dat.Count; i += 3)
            {
                byte[] piece = dat.Skip(i).Take(3).ToArray();
                worker.ReceiveData(piece, piece.Length);
            }
            Assert.Equal("a", run.Read(run.Sd, "TempDownload/res/a.txt"));
            Assert.Equal("abc", run.Read(run.Sd, "TempDownload/res/deep/b.txt"));
        }
    }
}
