/*
 * Covers update runs that end without a plain patch download: a big-version change answered with a
 * store link, a user stop whose partial download is reused on the next start, and a hidden debug
 * menu opened by held keys and a digit code. Each test drives frames through Run and clicks
 * controls by name through Player commands.
 */
using System.IO;
using UnityEngine;

public class StoreStopAndDebugMenuTests
{
    [Fact]
    public void NewBigVersionOnAndroidOffersTheGoogleStore()
    {
        using (Run run = new Run())
        {
            // With BigVersion raised to 2, the worker points the player at the googleEnAddress
            // link instead of downloading files, so no 1.0.1 file list is requested.
            run.Write(run.Cdn, "Version.txt", "Version=1.0.1\nBigVersion=2\ngoogleEnAddress=https://play.example/app");
            run.Write(run.Cdn, "VersionCheckDic.txt", "0.9.0=1.0.1");
            run.Write(run.Cdn, "1.0.1/UpdateLog.txt", "A new package.");
            run.Start();

            // When the Text is missing, ?.Length is null and the comparison is false, so this
            // waits until the tip exists and holds text.
            run.StepUntil(() => run.Text("PanelTip/background/Scroll/Text")?.Length > 0);
            Assert.Equal("最新版本為1.0.1，點擊更新前往Google商店下載\n\nA new package.", run.Text("PanelTip/background/Scroll/Text"));
            Assert.DoesNotContain("GET /1.0.1/VersionInfo", run.Log);

            Player.Command("click btnOk");
            Assert.Equal("https://play.example/app", Application.openedURL);
        }
    }

    [Fact]
    public void StopDownloadButtonStopsAndTheNextStartResumes()
    {
        using (Run run = new Run())
        {
            UpdateTests.Serve101(run, UpdateTests.FileSize101);
            run.Start();
            // Waiting for the first file to land in TempDownload puts the stop click in the middle
            // of the download.
            run.StepUntil(() => File.Exists(Path.Combine(run.Sd, "TempDownload/a.txt")));

            Player.Command("click btnStopDownload");
            run.StepFor(0.3);

            Assert.Contains("[txtMsg] 用戶終止下載", run.Log);
            Assert.False(run.GameStarted);
            Assert.False(File.Exists(Path.Combine(run.Sd, "VersionInfo/CurrentVersion.txt")));

            // With a.txt gone from the server, the second run can only finish by reusing the copy
            // the first run left in TempDownload.
            File.Delete(Path.Combine(run.Cdn, "1.0.1/a.txt"));
            Player.Reset();
            run.Start();
            run.StepUntil(() => run.GameStarted);

            Assert.Equal("abc", run.Read(run.Sd, "Resources/a.txt"));
            Assert.Equal("123456789", run.Read(run.Sd, "Resources/sub/b.txt"));
            Assert.Equal("Version=1.0.1", run.Read(run.Sd, "VersionInfo/CurrentVersion.txt"));
        }
    }

    [Fact]
    public void DebugMenuOpensWithTheCodeAndItsButtonsWork()
    {
        using (Run run = new Run())
        {
            UpdateTests.Serve101(run, UpdateTests.FileSize101);
            // c.txt has to be served here because clearing the SD card below also removes the
            // TempDownload copy that Serve101 made.
            run.Write(run.Cdn, "1.0.1/c.txt", "123456789");
            // The live version stays 1.0.0 while PrepareVersion is 1.0.1, yet after the test
            // update address is chosen the run ends at 1.0.1.
            run.Write(run.Cdn, "Version.txt", "Version=1.0.0\nBigVersion=1\nPrepareVersion=1.0.1\nPrepareBigVersion=1");
            Player.Command("key A D G");
            run.Start();
            run.StepUntil(() => Player.GuiLabels.Contains("Enter"));

            // A wrong code leaves the skip button hidden; the digit sequence that follows unlocks
            // it.
            run.Gui("1", "Enter");
            Assert.DoesNotContain("跳過更新", Player.GuiLabels);
            run.Gui("9", "9", "2", "2", "3", "Enter");
            Assert.Contains("跳過更新", Player.GuiLabels);

            run.Write(run.Sd, "junk/file.txt", "a");
            run.Gui("清空SD卡", "開啟所有日誌", "使用測試伺服器列表", "使用測試更新位址");
            Assert.Empty(Directory.GetFileSystemEntries(run.Sd));
            Assert.Equal(true, Global.Dic["OpenAllLog"]);
            Assert.True(Global.useDebugServerlistUrl);

            run.Gui("退出調試模式");
            run.StepUntil(() => run.GameStarted);
            Assert.Equal("abc", run.Read(run.Sd, "Resources/a.txt"));
            Assert.Equal("Version=1.0.1", run.Read(run.Sd, "VersionInfo/CurrentVersion.txt"));
        }
        using (Run run = new Run())
        {
            UpdateTests.Serve101(run, UpdateTests.FileSize101);
            Player.Command("key A D G");
            run.Start();
            run.StepUntil(() => Player.GuiLabels.Contains("Enter"));

            run.Gui("9", "9", "2", "2", "3", "Enter", "跳過更新", "退出調試模式");
            run.StepUntil(() => run.GameStarted);

            Assert.DoesNotContain("GET /Version.txt", run.Log);
            Assert.DoesNotContain("GET /1.0.1/", run.Log);
            Assert.False(File.Exists(Path.Combine(run.Sd, "VersionInfo/CurrentVersion.txt")));
        }
    }
}
