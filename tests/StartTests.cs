/*
 * Checks that when the server's version equals the package's, UpdateWorker records the app
 * version, starts Driver, and about a second later destroys itself along with the update canvas,
 * camera and event system.
 */
using UnityEngine;

public class StartTests
{
    [Fact]
    public void UpToDatePackageStartsTheGameAndTearsDownTheScreen()
    {
        using (Run run = new Run())
        {
            run.Write(run.Cdn, "Version.txt", "Version=1.0.0\nBigVersion=1");
            run.Write(run.Cdn, "VersionCheckDic.txt", "0.9.0=1.0.0");
            UpdateWorker worker = run.Start();

            run.StepUntil(() => run.GameStarted);

            Assert.Equal("當前版本：1.0.0", run.Text("txtVersion"));
            Assert.Equal("Version=1.0.0", run.Read(run.Sd, "VersionInfo/AppVersion.txt"));
            Assert.Contains("[txtMsg] 已經是最新版本", run.Log);
            Component driver = Player.Find("Driver").transform.GetComponent<MonoBehaviour>();
            Assert.Equal("Driver", driver.GetType().FullName);
            // An empty Assembly.Location is what .NET reports for an assembly loaded from bytes,
            // so Driver was not loaded from a file on disk.
            Assert.Equal("", driver.GetType().Assembly.Location);

            run.StepFor(1.1);
            Assert.Contains("[Driver] the game started", run.Log);
            Assert.False(worker.gameObject);
            Assert.False(Player.Find("UGUIRootCanvas"));
            Assert.False(Player.Find("UICamera"));
            Assert.False(Player.Find("EventSystem"));
        }
    }
}
