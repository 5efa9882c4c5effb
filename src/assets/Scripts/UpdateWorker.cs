/*
 * Runs the startup update before the game itself loads. It builds its own camera, canvas and
 * progress panel, then reads version and file-list configs from persistent storage or the app
 * package and compares them with lists fetched from the update server. Changed files are
 * downloaded into a temporary folder and copied into the persistent Resources folder, then
 * Client.dll.bytes is loaded and its Driver component attached. The work runs as chained
 * coroutines, Init → BeginCheckServerVersion → FnSdkCheckUpdate → ResourceCheckUpdate →
 * DllClientStart, passing results through Global.Dic and sharing the single m_www request field.
 * Failures are posted to APM_URL on background threads.
 */
using UnityEngine;
using System.Collections;
using System.IO;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Threading;
using System.Net;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Awake builds the scene scaffolding and Start launches the coroutine chain. Update refreshes
/// progress text every frame, and OnGUI draws the hidden debug panel only while m_debugging is set.
/// </summary>
class UpdateWorker : MonoBehaviour
{
    /// <summary>
    /// Sent as the device field of every APM report built by GetPostApmData.
    /// </summary>
    private const string PLATFORM = "android";
    /// <summary>
    /// Every APM report is posted here, and SendLogServer returns early without posting when this
    /// is empty.
    /// </summary>
    private const string APM_URL = "http://apm.example/api/apm/YOUR_APM_APP_ID";
    /// <summary>
    /// PostApm resolves this host through DnsRetryGet when normal name resolution fails.
    /// </summary>
    private const string APM_HOST = "apm.example";
    /// <summary>
    /// Byte count of the little-endian length prefix that ReceiveData expects before each record of
    /// the patch stream.
    /// </summary>
    private const int DOWNLOAD_HEADER_SIZE = 4;
    /// <summary>
    /// Built once when the class loads, so CRC32 can run from static methods and from OnGUI.
    /// </summary>
    static private readonly uint[] CRC32_TABLE = MakeCRC32Table();
    private GameObject m_eventSystemGo;
    private Camera m_uiCamera;
    private GameObject m_rootCanvasGo;
    private Image m_imgProgress;
    private Image m_imgCircle;
    private Text m_txtTotalDetailProgress;
    private Text m_txtTotalProgress;
    private Text m_txtProgress;
    private Text m_txtMsg;
    private Text m_txtVersion;
    private GameObject m_panelTip;
    private Button m_btnStopDownload;
    private bool m_isUsingHttps;
    /// <summary>
    /// Set by any failed write in SdSaveFile, ParseProto or the copy step. When true,
    /// ResourceCheckUpdate skips writing FileList, FileSize and version files, so the next launch
    /// sees the old version and downloads again.
    /// </summary>
    private bool m_isSaveFailed;
    /// <summary>
    /// Shared by every confirmation dialog; each waiting coroutine spins while it is WaitChoosen
    /// and a button callback moves it to AgreeDownload or DenyDownload.
    /// </summary>
    private DownloadState m_downloadState;
    private bool m_stopDownload;
    /// <summary>
    /// The one request in flight. Loaders assign it, Update reads its progress, the stop button
    /// disposes it, and ReadSimpleConfig and ReadBytes read and then dispose and null it, so a
    /// reader must run before the next request overwrites it.
    /// </summary>
    private WWW m_www;
    /// <summary>
    /// Error text left by the last ReadSimpleConfig call, or a duplicate-key warning, and appended
    /// to server reports.
    /// </summary>
    private string m_wwwError;
    /// <summary>
    /// Status line copied into m_txtMsg every frame; LogUser and LogError overwrite it.
    /// </summary>
    private string m_msg;
    /// <summary>
    /// Coarse progress checkpoints (0, 8, 9, 10, 98, 99, 100). During downloads Update adds the
    /// byte share scaled into the 10–98 band.
    /// </summary>
    private int m_totalProgress;
    private bool m_isDownloading = false;
    private int m_downloadFilesMax = 0;
    private int m_downloadFiles = 0;
    /// <summary>
    /// Total KB planned for the current update, from FileSize entries plus the patch length; Update
    /// divides by it only when it is above zero.
    /// </summary>
    private int m_downloadKBSizeMax = 0;
    private int m_downloadKBSize = 0;
    /// <summary>
    /// KB size of the file being fetched now; Update multiplies it by m_www.progress to move the
    /// bar within one file.
    /// </summary>
    private int m_downloadingKBSize = 0;
    private string m_downloadFileName;
    private string patch_dir = "patch";
    private bool m_debugging;
    private bool m_debugSkipUpdate;
    /// <summary>
    /// Makes BeginCheckServerVersion read the Prepare* keys of Version.txt and skip the
    /// VersionCheckDic override.
    /// </summary>
    private bool m_useDebugUpdateVersion;
    /// <summary>
    /// Parsed from the server's UpdateMode value; 1 enables the patch-archive path for small
    /// packages.
    /// </summary>
    private int  m_updateMode;
    /// <summary>
    /// Set to 1 once the patch path is chosen, so the download phase fetches and unpacks the .dat
    /// archive before the single files.
    /// </summary>
    private int  m_needPatch=0;
    /// <summary>
    /// URLs already reported after three failed attempts, so repeated retries of the same URL send
    /// at most one report.
    /// </summary>
    private Dictionary<string, bool> m_failUrlDic = new Dictionary<string, bool>();
    private string m_password = "";
    /// <summary>
    /// CRC32String of the digits typed on the debug keypad; OnGUI compares it with a fixed hex
    /// string to unlock the debug buttons.
    /// </summary>
    private string m_passwordCRC = "";
    /// <summary>
    /// Holds the bundle requests opened during Init so all their bundles can be unloaded together
    /// once the panel is built.
    /// </summary>
    private List<WWW> m_uiResList = new List<WWW>();

    #region init
    private void Awake()
    {
        m_stopDownload = false;
        m_downloadState = DownloadState.WaitChoosen;


        // Keeps the screen on during long downloads, which are driven by coroutines on the main
        // thread.
        Screen.sleepTimeout = SleepTimeout.NeverSleep;


        // uGUI buttons on the update panel only get input when an EventSystem with an input module
        // exists.
        m_eventSystemGo = new GameObject("EventSystem");
        m_eventSystemGo.AddComponent<UnityEngine.EventSystems.StandaloneInputModule>();
        m_eventSystemGo.AddComponent<UnityEngine.EventSystems.TouchInputModule>();

        m_uiCamera = new GameObject("UICamera").AddComponent<Camera>();
        m_uiCamera.clearFlags = CameraClearFlags.Depth;
        m_uiCamera.orthographic = true;
        m_uiCamera.clearFlags = CameraClearFlags.Color;

        m_uiCamera.backgroundColor = Color.black;

        // With an orthographic camera a negative near plane is allowed, so the canvas placed at
        // planeDistance 0 (at the camera itself) falls inside the -100..100 clip range.
        m_uiCamera.nearClipPlane = -100;
        m_uiCamera.farClipPlane = 100;
        m_uiCamera.depth = 10;


        // Narrow screens get a larger view so a fixed-width layout still fits: a 4:3 screen gives
        // 1.333 and size 15 / 1.333 = 11.25, while 16:9 (1.78) keeps 10.
        float screenAspectRatio = 1f * Screen.width / Screen.height;

        if (screenAspectRatio < 1.5f)
        {
            m_uiCamera.orthographicSize = 15f / screenAspectRatio;
        }
        else
        {
            m_uiCamera.orthographicSize = 10f;
        }

        // Root canvas that both the background panel and PanelUpdate are parented under;
        // DestroySelf removes it after the client starts.
        m_rootCanvasGo = new GameObject("UGUIRootCanvas");
        m_rootCanvasGo.layer = LayerMask.NameToLayer("UI");
        Canvas rootCanvas = m_rootCanvasGo.AddComponent<Canvas>();
        rootCanvas.renderMode = RenderMode.ScreenSpaceCamera;
        rootCanvas.worldCamera = m_uiCamera;
        rootCanvas.pixelPerfect = true;
        rootCanvas.planeDistance = 0;

        // With Expand matching against 960x640, the canvas grows along whichever axis the screen
        // is relatively larger, so the whole reference area stays visible.
        CanvasScaler canvasScaler = m_rootCanvasGo.AddComponent<CanvasScaler>();
        canvasScaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        canvasScaler.referenceResolution = new Vector2(960f, 640f);
        canvasScaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
        m_rootCanvasGo.AddComponent<GraphicRaycaster>();
    }

    void Start()
    {
        // Init runs as a coroutine because every file it reads comes through WWW, which completes
        // over several frames.
        StartCoroutine(Init());
    }
    #endregion

    #region check update
    /// <summary>
    /// Builds the background, loads local version state into Global fields and Global.Dic, then
    /// builds the progress panel. Errors are only reported, so a missing file usually leaves empty
    /// or null values for later steps. Ends by either entering debug mode or starting the server
    /// check.
    /// </summary>
    private IEnumerator Init()
    {
        // init ui
        const string PathBgBundle = "Atlas/UpdateWorkerBg.assetbundle";
        // BeginLoadResource prefers a downloaded copy under Resources/ and otherwise reads the
        // packaged one, so updated UI bundles take effect on the next launch.
        WWW www = BeginLoadResource(PathBgBundle);
        m_uiResList.Add(www);
        yield return www;

        if (!string.IsNullOrEmpty(www.error))
        {
            SendLogServer(1001, www.error);
        }
        // Kept only so the background atlas stays loaded until the panel that uses it is
        // instantiated; all bundles are unloaded together after the panel is built.
        AssetBundle bgAtlasBundle = www.assetBundle;

        const string PathProgressBgBundle = "UI/Update/PanelUpdateBg.assetbundle";
        www = BeginLoadResource(PathProgressBgBundle);
        m_uiResList.Add(www);
        yield return www;

        if (!string.IsNullOrEmpty(www.error))
        {
            SendLogServer(1001, www.error);
        }

        UnityEngine.Object loadedObject = www.assetBundle.LoadAsset("PanelUpdateBg");
        if (loadedObject)
        {
            GameObject bgGameObject = Instantiate(loadedObject) as GameObject;
            if (bgGameObject)
            {
                bgGameObject.transform.SetParent(m_rootCanvasGo.transform, false);
            }
            else
            {
                SendLogServer(1001,"PanelUpdateBg 实例化失败");
            }
        }

        // Yields one frame so the background appears before the config reads start.
        yield return 0;

        //begin
        m_www = BeginLoadFromApp(InfoDir + "GameDefine.txt");
        yield return m_www;

        // Because of the yield above, this loop normally ends at once; it also covers a request
        // that reports done late. Each read below follows this same load, wait, read pattern.
        while (!m_www.isDone && string.IsNullOrEmpty(m_www.error))
        {
            yield return null;
        }

        // GameDefine.txt holds packaged settings as key=value lines. TryGetValue gives "" for any
        // missing key, but a null configDic makes it throw NullReferenceException.
        Dictionary<string, string> configDic = ReadSimpleConfig();
        if (configDic == null) SendLogServer(1002,m_wwwError);

        Global.Dic["UpdateUrl"] = TryGetValue(configDic, "UpdateUrl");
        Global.appVersion = TryGetValue(configDic, "Version");
        Global.Dic["LocalBigVersion"] = TryGetValue(configDic, "BigVersion");
        Global.gameDefineServerlistUrl = TryGetValue(configDic, "ServerlistUrl");
        Global.Dic["GameDefineIdentifer"] = TryGetValue(configDic, "Identifer");
        Global.Dic["GameDefineSDKName"] = TryGetValue(configDic, "SDKName");
        Global.Dic["GameDefineLang"] = TryGetValue(configDic, "Lang");
        Global.Dic["GameDefineIsSmallPkg"] = TryGetValue(configDic, "IsSmallPkg");
        Global.Dic["LocalSmallVersion"] = TryGetValue(configDic, "SmallVersion");
        Global.Dic["IsGpPkg"] = TryGetValue(configDic, "IsGpPkg");

        LogDebug("更新地址:" + Global.Dic["UpdateUrl"]);
        LogDebug("包内版本号:" + Global.appVersion);
        LogDebug("包内大包版本号:" + Global.Dic["LocalBigVersion"]);
        LogDebug("服务器列表地址:" + Global.gameDefineServerlistUrl);
        LogDebug("版本内小版本表地址:" + Global.Dic["LocalSmallVersion"]);

        // version check
        if (SdExists(InfoDir + "AppVersion.txt"))
        {
            // AppVersion.txt records which app build last wrote the persistent files. When it is
            // missing or differs from the packaged Version on a full (non-small) package, all
            // downloaded state is wiped so new packaged files are not shadowed by stale ones.
            m_www = BeginLoadFromSd(InfoDir + "AppVersion.txt");

            yield return m_www;

            while (!m_www.isDone && string.IsNullOrEmpty(m_www.error))
            {
                yield return null;
            }

            Dictionary<string, string> appConfigDic = ReadSimpleConfig();
            if (appConfigDic == null || appConfigDic.Count == 0)
            {
                SendLogServer(1003,m_wwwError);
                yield break;
            }

            string sdAppVersion = TryGetValue(appConfigDic, "Version");
            Global.Dic["SdAppVersion"] = sdAppVersion;
            LogDebug("资源版本版本号:" + sdAppVersion);
            if ((string.IsNullOrEmpty(sdAppVersion) || sdAppVersion != Global.appVersion) && Global.Dic["GameDefineIsSmallPkg"].ToString() == "0")
            {
                SdClear();
            }

        }
        else
        {
            LogDebug("资源版本版本号:首次打开");
            SdClear();
        }

        if (SdExists(InfoDir + "CurrentVersion.txt"))
        {
            // CurrentVersion.txt holds the resource version last installed by an update; without
            // it the packaged version is taken as current.
            m_www = BeginLoadFromSd(InfoDir + "CurrentVersion.txt");
            yield return m_www;

            while (!m_www.isDone && string.IsNullOrEmpty(m_www.error))
            {
                yield return null;
            }

            Dictionary<string, string> currentVersionDic = ReadSimpleConfig();
            if (currentVersionDic == null || currentVersionDic.Count == 0)
            {
                SendLogServer(1004,m_wwwError);
                yield break;
            }

            Global.currentVersion = TryGetValue(currentVersionDic, "Version");
            LogDebug("当前版本号:" + Global.currentVersion);
        }
        else
        {
            Global.currentVersion = Global.appVersion;
            LogDebug("当前版本号:首次打开," + Global.currentVersion);
        }

        if (SdExists(InfoDir + "CurrentSmallVersion.txt"))
        {
            // Same idea for the small version; "0" means no small update has been applied yet.
            m_www = BeginLoadFromSd(InfoDir + "CurrentSmallVersion.txt");
            yield return m_www;

            while (!m_www.isDone && string.IsNullOrEmpty(m_www.error))
            {
                yield return null;
            }

            Dictionary<string, string> currentSmallVersionDic = ReadSimpleConfig();
            if (currentSmallVersionDic == null || currentSmallVersionDic.Count == 0)
            {
                SendLogServer(1004,m_wwwError);
                yield break;
            }

            Global.Dic["currentSmallVersion"] = TryGetValue(currentSmallVersionDic, "SmallVersion");
            LogDebug("当前小版本号:" + Global.Dic["currentSmallVersion"]);
        }
        else
        {
            Global.Dic["currentSmallVersion"] = "0";
            LogDebug("当前小版本号:首次打开," + Global.Dic["currentSmallVersion"]);
        }

        Dictionary<string, string> localFileListDic = new Dictionary<string, string>();

        // The downloaded FileList wins over the packaged one because it describes the files now
        // under Resources/. Entries marked outside go into localFileListDic through
        // ReadSimpleConfig's third field.
        m_www = SdExists(InfoDir + "FileList.txt") ? BeginLoadFromSd(InfoDir + "FileList.txt") : BeginLoadFromApp(InfoDir + "FileList.txt");
        yield return m_www;

        while (!m_www.isDone && string.IsNullOrEmpty(m_www.error))
        {
            yield return null;
        }

        Global.Dic["LocalVersionDic"] = ReadSimpleConfig(localFileListDic);
        Global.Dic["OutsideDic"] = localFileListDic;
        if (Global.Dic["LocalVersionDic"] == null) SendLogServer(1005,m_wwwError);

        m_www = SdExists(InfoDir + "FileSize.txt") ? BeginLoadFromSd(InfoDir + "FileSize.txt") : BeginLoadFromApp(InfoDir + "FileSize.txt");
        yield return m_www;

        while (!m_www.isDone && string.IsNullOrEmpty(m_www.error))
        {
            yield return null;
        }
        // FileSize.txt maps file paths to byte sizes; it is only used to size downloads and drive
        // progress.
        Global.Dic["LocalFileSizeDic"] = ReadSimpleConfig();
        if (Global.Dic["LocalFileSizeDic"] == null) SendLogServer(1006,m_wwwError);

        const string PathOtherBundle = "Atlas/UpdateWorker.assetbundle";
        www = BeginLoadResource(PathOtherBundle);
        m_uiResList.Add(www);
        yield return www;

        if (!string.IsNullOrEmpty(www.error))
        {
            SendLogServer(1007, www.error);
        }
        AssetBundle atlasBundle = www.assetBundle;

        www = BeginLoadResource("AtlasAlpha/UpdateWorker_a.assetbundle");
        m_uiResList.Add(www);
        yield return www;

        if (!string.IsNullOrEmpty(www.error))
        {
            SendLogServer(1007, www.error);
        }
        // Alpha texture that DealImageEtc binds as _AlphaTex for images drawn with the ETC shader.
        Texture2D atlasTexture = www.assetBundle.mainAsset as Texture2D;

        www = BeginLoadResource("Shader/SpriteETC.assetbundle");
        m_uiResList.Add(www);
        yield return www;

        if (!string.IsNullOrEmpty(www.error))
        {
            SendLogServer(1007, www.error);
        }
        Shader etcShader = www.assetBundle.mainAsset as Shader;

        // no_version only suppresses the cache-busting query, which BeginLoadFromApp adds only on
        // the web player.
        www = BeginLoadResource("Font/Normal.assetbundle", true);
        m_uiResList.Add(www);
        yield return www;

        if (!string.IsNullOrEmpty(www.error))
        {
            SendLogServer(1007, www.error);
        }
        AssetBundle fontBundle = www.assetBundle;

        www = BeginLoadResource("UI/Update/PanelUpdate.assetbundle");
        m_uiResList.Add(www);
        yield return www;

        if (!string.IsNullOrEmpty(www.error))
        {
            SendLogServer(1007, www.error);
        }

        UnityEngine.Object panelAsset = www.assetBundle.LoadAsset("PanelUpdate");
        if (panelAsset)
        {
            GameObject panelGo = Instantiate(panelAsset) as GameObject;
            if (panelGo)
            {
                Transform panelTrans = panelGo.transform;
                try
                {
                    // Runs before the Find calls; any missing child throws and is reported with
                    // code 1007, leaving later fields null, which Update and ShowTipPanel
                    // tolerate.
                    DealImageEtc(panelGo, etcShader, atlasTexture);
                    panelTrans.SetParent(m_rootCanvasGo.transform, false);
                    m_imgProgress = panelTrans.Find("imgPgBar/imgProgress").GetComponent<Image>();
                    m_imgCircle = panelTrans.Find("imgCircle").GetComponent<Image>();
                    m_txtProgress = panelTrans.Find("imgPgBar/txtProgress").GetComponent<Text>();
                    m_txtMsg = panelTrans.Find("txtMsg").GetComponent<Text>();
                    m_txtTotalProgress = panelTrans.Find("txtTotalProgress").GetComponent<Text>();
                    m_txtTotalDetailProgress = panelTrans.Find("txtTotalDetailProgress").GetComponent<Text>();
                    m_txtVersion = panelTrans.Find("txtVersion").GetComponent<Text>();
                    m_panelTip = panelTrans.Find("PanelTip").gameObject;
                }
                catch (Exception e)
                {
                    SendLogServer(1007, e.Message);
                }

                //stop download button
                m_btnStopDownload = panelTrans.Find("btnStopDownload").GetComponent<Button>();
                if (m_btnStopDownload)
                {
                    m_btnStopDownload.gameObject.SetActive(false);
                    // The stop button hides itself, flags the stop and disposes the current
                    // request. The waiting loop then ends with a null read, so BeginSafeDownload
                    // goes on to its retry logic.
                    m_btnStopDownload.onClick.AddListener(() =>
                    {
                        m_btnStopDownload.gameObject.SetActive(false);
                        m_stopDownload = true;
                        LogUser("用戶終止下載", "");
                        if (m_www != null)
                        {
                            m_www.Dispose();
                            m_www = null;
                        }
                    });
                }
            }
            else
            {
                SendLogServer(1007, "PanelUpdate 实例化失败");
            }
        }
        else
        {
            SendLogServer(1007, "PanelUpdate 为空");
        }

        if (m_txtVersion)
        {
            m_txtVersion.text = "當前版本：" + Global.currentVersion;
        }

        // Unload(false) frees the bundle data but keeps the instantiated panel, sprites and font
        // alive.
        for (int i = 0; i < m_uiResList.Count; i++)
        {
            m_uiResList[i].assetBundle.Unload(false);
            m_uiResList[i].Dispose();
        }
        m_uiResList.Clear();

        // The half-second pause gives a tester time to hold five touches or A, D and G, which
        // opens the debug panel; the server check then waits until that panel is closed.
        yield return new WaitForSeconds(0.5f);

        if (Input.touchCount >= 5 || (Input.GetKey(KeyCode.A) && Input.GetKey(KeyCode.D) &&
            Input.GetKey(KeyCode.G)))
        {
            m_debugging = true;
        }
        else
        {
            StartCoroutine(BeginCheckServerVersion());
        }
    }

    /// <summary>
    /// Decides ServerVersion, ServerBigVersion and ServerSmallVersion, downloads the matching file
    /// lists when an update is needed, and hands off to FnSdkCheckUpdate. With skip-update or no
    /// UpdateUrl, the server values simply mirror the local ones.
    /// </summary>
    private IEnumerator BeginCheckServerVersion()
    {
        string updateUrl = Global.Dic["UpdateUrl"].ToString();
        if (m_debugSkipUpdate || string.IsNullOrEmpty(updateUrl))
        {
            Global.Dic["ServerVersion"] = Global.currentVersion;

            Global.Dic["ServerBigVersion"] = Global.Dic["LocalBigVersion"];
            Global.Dic["ServerSmallVersion"] = "0";

            Global.Dic["ServerVersionPatch"] = string.Empty;
            Global.Dic["UpdateMode"] = string.Empty;
        }
        else
        {
            Dictionary<string, string> versionDic = null;
            LogUser("檢查版本更新...");

            // BeginSafeDownload is stepped by hand, one MoveNext per frame. Its intermediate
            // Current values are a WWW or null, which the as cast turns into null, so the loop
            // ends only when the parsed dictionary is finally yielded.
            IEnumerator enumerator = BeginSafeDownload(updateUrl + "Version.txt?id=" + GetTimeStamp(), ReadSimpleConfig, 1008);
            while (versionDic == null)
            {
                enumerator.MoveNext();
                versionDic = enumerator.Current as Dictionary<string, string>;
                yield return null;
            }
            Global.Dic["ServerVersion"] = TryGetValue(versionDic, m_useDebugUpdateVersion ? "PrepareVersion" : "Version");
            Global.Dic["ServerBigVersion"] = TryGetValue(versionDic, m_useDebugUpdateVersion ? "PrepareBigVersion" : "BigVersion");
            Global.Dic["iOSUpdateAddress"] = TryGetValue(versionDic, "iOSUpdateAddress");
            Global.Dic["googleEnAddress"] = TryGetValue(versionDic, "googleEnAddress");
            Global.Dic["ServerSmallVersion"] = TryGetValue(versionDic, m_useDebugUpdateVersion ? "PrepareSmallVersion" : "SmallVersion");
            Global.Dic["ServerVersionPatch"] = TryGetValue(versionDic, m_useDebugUpdateVersion ? "PreparePatchVersion" : "PatchVersion");
            Global.Dic["UpdateMode"] = TryGetValue(versionDic, "UpdateMode");
            // Only the exact value "1" turns https on.
            m_isUsingHttps = !string.IsNullOrEmpty(TryGetValue(versionDic, "UsingHttpsRes")) && TryGetValue(versionDic, "UsingHttpsRes") == "1";
        }
        LogDebug("最新版本号：" + Global.Dic["ServerVersion"]);
        LogDebug("最新大包版本号：" + Global.Dic["ServerBigVersion"]);
        LogDebug("大包资源号：" + Global.Dic["ServerVersionPatch"]);

        Dictionary<string, string> serverlistDic = new Dictionary<string, string>();
        Dictionary<string, string> versionCheckDic = null;
        {
            // serverlistDic collects the third field of each three-part line, separately from the
            // version mapping.
            IEnumerator enumerator = BeginSafeDownload(updateUrl + "VersionCheckDic.txt?id=" + GetTimeStamp(), ReadSimpleConfig, 1009, null, serverlistDic);
            while (versionCheckDic == null)
            {
                enumerator.MoveNext();
                versionCheckDic = enumerator.Current as Dictionary<string, string>;
                yield return null;
            }
        }

        // The parsed VersionCheckDic and the third-field dictionary go into Global.Dic, and
        // UsingHttpsRes is stored as "1" or "0".
        Global.Dic["VersionCheckDic"] = versionCheckDic;
        Global.Dic["VersionCheckServerlistDic"] = serverlistDic;
        Global.Dic["UsingHttpsRes"] = m_isUsingHttps ? "1" : "0";
        // VersionCheckDic maps a packaged app version to the resource version it must use. A match
        // forces that version and the local big version, so NeedPackageUpdate is false. Otherwise,
        // an app newer than the server listing stays on its current version.
        if (!m_useDebugUpdateVersion && !m_debugSkipUpdate)
        {
            if (versionCheckDic.ContainsKey(Global.appVersion) && !string.IsNullOrEmpty(versionCheckDic[Global.appVersion]))
            {
                Global.Dic["ServerVersion"] = versionCheckDic[Global.appVersion];
                Global.Dic["ServerBigVersion"] = Global.Dic["LocalBigVersion"];
                Global.Dic["ServerSmallVersion"] = "0";

                LogDebug("VersionCheckDic匹配：包内" + Global.appVersion + "-->" + versionCheckDic[Global.appVersion]);
            }
            else if (CompareVersion(Global.appVersion, Global.Dic["ServerVersion"].ToString()) > 0)
            {
                // CompareVersion above 0 means the package is newer, for example "1.3.0" against
                // "1.2.9"; it then keeps currentVersion instead of moving to an older server
                // build.
                Global.Dic["ServerVersion"] = Global.currentVersion;
                Global.Dic["ServerBigVersion"] = Global.Dic["LocalBigVersion"];
                Global.Dic["ServerSmallVersion"] = "0";

                LogDebug("包内版本号大于最新版本号：ServerVersion改为" + Global.currentVersion);
            }
        }

        // NeedUpdate decides between fetching the server lists and reusing the local ones. When it
        // is false, ResourceCheckUpdate finds no differences because both sides are the same
        // dictionaries.
        if (NeedUpdate())
        {
            string serverVersion = Global.Dic["ServerVersion"].ToString();

            // VersionInfo/serverVersion/FileList.txt
            Dictionary<string, string> outsideDic = new Dictionary<string, string>();
            Dictionary<string, string> svrFileListDic = null;

            // outsideDic replaces the earlier OutsideDic, so entries the server marks outside are
            // excluded from downloads.
            IEnumerator enumerator = BeginSafeDownload(updateUrl + serverVersion + "/" + InfoDir + "FileList.txt?id=" + GetTimeStamp(), ReadSimpleConfig, 1010, null, outsideDic);
            while (svrFileListDic == null)
            {
                enumerator.MoveNext();
                svrFileListDic = enumerator.Current as Dictionary<string, string>;
                yield return null;
            }

            Global.Dic["ServerVersionDic"] = svrFileListDic;
            Global.Dic["OutsideDic"] = outsideDic;

            // VersionInfo/FileSize.txt
            Dictionary<string, string> fileSizeDic = null;

            enumerator = BeginSafeDownload(updateUrl + serverVersion + "/" + InfoDir + "FileSize.txt?id=" + GetTimeStamp(), ReadSimpleConfig, 1011);
            while (fileSizeDic == null)
            {
                enumerator.MoveNext();
                fileSizeDic = enumerator.Current as Dictionary<string, string>;
                yield return null;
            }

            Global.Dic["ServerFileSizeDic"] = fileSizeDic;
        }
        else
        {
            Global.Dic["ServerVersionDic"] = Global.Dic["LocalVersionDic"];
            Global.Dic["ServerFileSizeDic"] = Global.Dic["LocalFileSizeDic"];
        }

        // The platform SDK step runs next, and it starts ResourceCheckUpdate.
        FnSdkCheckUpdate();
    }

    private void BeginClient()
    {
        StartCoroutine(DllClientStart());
    }

    #endregion

    #region javaSdk
    /// <summary>
    /// A server version ending in "999" always forces an update. Otherwise an update is needed when
    /// no full-package update is pending and either (a) the server version is non-empty and differs
    /// from the current one, or the same version has a different non-empty small version, or (b) a
    /// small package has never been updated.
    /// </summary>
    private bool NeedUpdate()
    {
        string serverVersion = Global.Dic["ServerVersion"].ToString();
        string svrSmallVersion = Global.Dic["ServerSmallVersion"].ToString();
        string curSmallVersion = Global.Dic["currentSmallVersion"].ToString();
        if (serverVersion.EndsWith("999"))
        {
            return true;
        }

        return !NeedPackageUpdate() && (((Global.currentVersion != serverVersion || (!string.IsNullOrEmpty(svrSmallVersion) && Global.currentVersion == serverVersion && curSmallVersion != svrSmallVersion)) && !string.IsNullOrEmpty(serverVersion)) || IsSmallPkgNotUpdated());
    }

    /// <summary>
    /// Compares numerically when both strings parse as System.Version, so "1.10" &gt; "1.9".
    /// Otherwise falls back to culture-aware string comparison, where "1.10" sorts before "1.9". A
    /// null a throws when the fallback is reached.
    /// </summary>
    private static int CompareVersion(string a, string b)
    {
        Version versionA, versionB;
        if (Version.TryParse(a, out versionA) && Version.TryParse(b, out versionB))
        {
            return versionA.CompareTo(versionB);
        }
        return a.CompareTo(b);
    }

    /// <summary>
    /// True only when both big versions are known and differ; this means the app itself must be
    /// replaced from a store, not patched.
    /// </summary>
    private bool NeedPackageUpdate()
    {
        string localBigVersion = Global.Dic["LocalBigVersion"].ToString();
        string serverBigVersion = Global.Dic["ServerBigVersion"].ToString();
        return !string.IsNullOrEmpty(localBigVersion) && !string.IsNullOrEmpty(serverBigVersion) && localBigVersion != serverBigVersion;
    }

    /// <summary>
    /// Works out which files differ from the server list, asks the player when needed, and
    /// downloads them (plus an optional patch archive) into TempDownload/. It then copies them into
    /// Resources/, saves the new lists and version, removes stale files and starts the client.
    /// serverVersionDic defaults to Global.Dic's server list; PcCheckUpdate passes its own.
    /// </summary>
    private IEnumerator ResourceCheckUpdate(Dictionary<string, string> serverVersionDic = null)
    {
        m_totalProgress = 0;
        string updateUrl = Global.Dic["UpdateUrl"].ToString();
        Dictionary<string, string> localVersionDic = Global.Dic["LocalVersionDic"] as Dictionary<string, string>;
        // outsideDic may be null here, but the file-list save step later indexes it without a
        // check.
        Dictionary<string, string> outsideDic = Global.Dic.ContainsKey("OutsideDic") ? Global.Dic["OutsideDic"] as Dictionary<string, string> : null;
        string serverVersion = Global.Dic["ServerVersion"].ToString();
        string serverSmallVersion = Global.Dic["ServerSmallVersion"].ToString();
        string serverPatchVersion = Global.Dic["ServerVersionPatch"].ToString();

        if (serverVersionDic == null)
        {
            serverVersionDic = Global.Dic["ServerVersionDic"] as Dictionary<string, string>;
        }
        
        // 保存appVersion
        try
        {
            // AppVersion.txt is written first, so the next launch does not wipe persistent data
            // even if this update is interrupted. SdCreateDirectory(InfoDir) creates
            // persistentDataPath/VersionInfo because it takes the directory part of the path.
            SdCreateDirectory(InfoDir);
            File.WriteAllText(SdRootPath + InfoDir + "AppVersion.txt", "Version=" + Global.appVersion);
        }
        catch (Exception e)
        {
            SendLogServerUnique(1012,e.Message);
        }

        if (NeedUpdate())
        {
            m_totalProgress = 8;
            
            Dictionary<string, string> serverFileSizeDic = null;
            // The server sizes are normally already fetched by BeginCheckServerVersion; this
            // download only covers callers that skipped that step.
            if (Global.Dic.ContainsKey("ServerFileSizeDic"))
            {
                serverFileSizeDic = Global.Dic["ServerFileSizeDic"] as Dictionary<string, string>;
            }
            else
            {
                IEnumerator fileSizeEnumerator = BeginSafeDownload(updateUrl + serverVersion + "/" + InfoDir + "FileSize.txt?id=" + GetTimeStamp(), ReadSimpleConfig, 1011);
                while (serverFileSizeDic == null)
                {
                    fileSizeEnumerator.MoveNext();
                    serverFileSizeDic = fileSizeEnumerator.Current as Dictionary<string, string>;
                    yield return null;
                }
                Global.Dic["ServerFileSizeDic"] = serverFileSizeDic;
            }

            m_totalProgress = 9;

            int patchLength = 0;

            if (Global.Dic.ContainsKey("UpdateMode") && !string.IsNullOrEmpty(Global.Dic["UpdateMode"].ToString()))
                m_updateMode = int.Parse(Global.Dic["UpdateMode"].ToString());
            // The patch file list is merged into localVersionDic, which is the dictionary held in
            // Global.Dic. Files the archive will provide then count as already matching and are
            // left out of the single-file download list.
            if (m_updateMode == 1 && IsSmallPkgNotUpdated())//是小包并未更新
            {
                m_needPatch = 1;
                Dictionary<string, string> patchFileListDic = null;
                IEnumerator patchFileListEnumerator = BeginSafeDownload(updateUrl + serverPatchVersion + "/" + patch_dir + "/" + InfoDir + "FileList.txt?id=" + GetTimeStamp(), ReadSimpleConfig, 1011);
                while (patchFileListDic == null)
                {
                    patchFileListEnumerator.MoveNext();
                    patchFileListDic = patchFileListEnumerator.Current as Dictionary<string, string>;
                    yield return null;
                }

                Dictionary<string, string> patchMetaDic = null;
                IEnumerator patchMetaEnumerator = BeginSafeDownload(updateUrl + serverPatchVersion + "/" + patch_dir + "/meta.txt?id=" + GetTimeStamp(), ReadSimpleConfig, 1011);
                while (patchMetaDic == null)
                {
                    patchMetaEnumerator.MoveNext();
                    patchMetaDic = patchMetaEnumerator.Current as Dictionary<string, string>;
                    yield return null;
                }
                // meta.txt must contain Length, the archive size in bytes; a missing key throws
                // KeyNotFoundException.
                patchLength = int.Parse(patchMetaDic["Length"]);

                foreach (KeyValuePair<string, string> keyValue in patchFileListDic)
                {
                    localVersionDic[keyValue.Key] = keyValue.Value;
                }
            }

            List<string> filesToDownload = new List<string>();
            List<string> allFilesToKeep = new List<string>();

            // A file is wanted when it is not marked outside and its server CRC differs from the
            // local list. It is downloaded only if TempDownload/ lacks a copy with that CRC, so an
            // interrupted run resumes without refetching finished files.
            foreach (KeyValuePair<string, string> keyValue in serverVersionDic)
            {
                if (outsideDic == null || !outsideDic.ContainsKey(keyValue.Key))
                {
                    string localCRC = localVersionDic.ContainsKey(keyValue.Key) ? localVersionDic[keyValue.Key] : null;
                    if (localCRC != keyValue.Value)
                    {
                        allFilesToKeep.Add(keyValue.Key);
                        if (
                        !(
                            SdExists(DownloadDir + keyValue.Key) &&
                            CRC32String(File.ReadAllBytes(SdRootPath + DownloadDir + keyValue.Key)) == keyValue.Value))
                        {
                            filesToDownload.Add(keyValue.Key);
                        }
                    }
                }
            }

            m_totalProgress = 10;

            // Files with no or unparsable size entry add 0 bytes.
            int totalBytes = 0;
            for (int i = 0; i < filesToDownload.Count; i++)
            {
                int fileSize = 0;
                if (serverFileSizeDic.ContainsKey(filesToDownload[i]))
                {
                    int.TryParse(serverFileSizeDic[filesToDownload[i]], out fileSize);
                }
                totalBytes += fileSize;
            }
            totalBytes += patchLength;

            // Integer division happens before the float conversion, and the minimum is 1 KB. For
            // example, 3,000,000 bytes gives 2929 KB, which is at least 1024, so 2929 / 1024 =
            // 2.86 MB after formatting with "0.##".
            float totalSizeDisplay = Mathf.Max(1, totalBytes / 1024);
            string sizeUnit = "KB";


            if (totalSizeDisplay >= 1024)
            {
                totalSizeDisplay = totalSizeDisplay / 1024;
                sizeUnit = "MB";
            }

            string networkTip = "";
            if (Application.internetReachability == NetworkReachability.ReachableViaLocalAreaNetwork)
            {
                networkTip = "當前網路為本地網路（WiFi）\n";
            }
            if (Application.internetReachability == NetworkReachability.ReachableViaCarrierDataNetwork)
            {
                networkTip = "當前網路為移動網路（2G/3G/4G），確定下載更新資源將產生流量消耗，土豪請無視\n";
            }


            // There are three cases. A first-run small package on Wi-Fi downloads silently.
            // Anything above 2097152 bytes (2 MB) shows the update log and waits for a choice.
            // Everything else downloads silently.
            if (Application.internetReachability == NetworkReachability.ReachableViaLocalAreaNetwork && IsSmallPkgNotUpdated())
            {
                LogDebug("小包且第一次通过wifi下载资源，开始更新");
                m_downloadState = DownloadState.AgreeDownload;
                m_panelTip.SetActive(false);
            }
            else if (totalBytes > 2097152)
            {
                // The update log may arrive as a bundle wrapping a TextAsset or as plain text; an
                // empty result just leaves the log blank.
                LogUser("獲取更新日誌", "");
                m_www = BeginDownload(updateUrl + serverVersion + "/UpdateLog.txt?id=" + GetTimeStamp());
                yield return m_www;

                while (!m_www.isDone &&
                       string.IsNullOrEmpty(m_www.error))
                {
                    yield return null;
                }

                string updateLogText = "";
                if (m_www.assetBundle != null && m_www.assetBundle.mainAsset is TextAsset)
                {
                    updateLogText = (m_www.assetBundle.mainAsset as TextAsset).text;
                }
                else if (!string.IsNullOrEmpty(m_www.text))
                {
                    updateLogText = m_www.text;   
                }

                if (m_www.assetBundle != null)
                {
                    m_www.assetBundle.Unload(false);
                }
                m_www.Dispose();
                m_www = null;
                LogUser("確認下載", "");


                // Text inside <smallpkgtip> tags replaces the whole log for a never-updated small
                // package; for all other installs the tagged block is cut out.
                Regex smallPkgRegex = new Regex(@"<smallpkgtip>(.*)</smallpkgtip>",RegexOptions.Singleline);
                Match smallPkgMatch = smallPkgRegex.Match(updateLogText);

                if (smallPkgMatch.Success && IsSmallPkgNotUpdated())
                {
                    updateLogText = smallPkgMatch.Groups[1].Value;
                }
                updateLogText = smallPkgRegex.Replace(updateLogText, "");

                m_downloadState = DownloadState.WaitChoosen;
                // OK sets AgreeDownload, cancel sets DenyDownload, and the loop below waits on
                // m_downloadState. Denying quits the app.
                ShowTipPanel(string.Format(networkTip + "最新版本為" + serverVersion + "，需要下載約{0}{1}\n\n{2}", totalSizeDisplay.ToString("0.##"), sizeUnit, updateLogText), () =>
                    {
                        m_downloadState = DownloadState.AgreeDownload;
                        m_panelTip.SetActive(false);
                    }, () =>
                    {
                        m_downloadState = DownloadState.DenyDownload;
                        m_panelTip.SetActive(false);
                    }, true);
                while (m_downloadState == DownloadState.WaitChoosen)
                {
                    yield return null;
                }
                if (m_downloadState == DownloadState.DenyDownload)
                {
                    LogUser("用戶取消下載", "");
                    Application.Quit();
                    yield break;
                }
            }
            else
            {
                LogDebug("更新包小于1024K，开始静默更新");
                m_downloadState = DownloadState.AgreeDownload;
            }

            LogUser("開始下載...", "");
            if (m_btnStopDownload != null)
            {
                m_btnStopDownload.gameObject.SetActive(true);
            }
            m_isDownloading = true;

            // Progress totals are reset here; Update then moves from 10 toward 98 as
            // m_downloadKBSize approaches m_downloadKBSizeMax.
            m_downloadKBSizeMax = totalBytes / 1024;
            m_totalProgress = 10;
            m_downloadKBSize = 0;
            m_downloadFiles = 0;
            m_downloadFilesMax = filesToDownload.Count;
            LogDebug("待下载数量:" + m_downloadFilesMax);
            //合併patch
            if (m_needPatch == 1)
            {
                // The archive is fetched without a CRC check, so BeginSafeDownload accepts any
                // non-null bytes. It counts as one extra file in the file counter.
                byte[] patchBytes = null;
                IEnumerator patchEnumerator = BeginSafeDownload(updateUrl + serverPatchVersion + "/" + patch_dir + "/" + serverPatchVersion + ".dat", ReadBytes, 1013);
                m_downloadFilesMax++;
                m_downloadingKBSize = patchLength / 1024;
                while (patchBytes == null)
                {
                    patchEnumerator.MoveNext();
                    patchBytes = patchEnumerator.Current as byte[];
                    yield return null;
                }
                // The whole archive goes to ReceiveData in one call, which writes every record
                // into TempDownload/. All files found there afterwards are added to the copy list
                // so they reach Resources/.
                ReceiveData(patchBytes, patchBytes.Length);
                foreach (string file in Directory.GetFiles(SdRootPath + DownloadDir, "*", SearchOption.AllDirectories))
                {
                    string relativePath = file.Replace(SdRootPath + DownloadDir, "");
                    if (!allFilesToKeep.Contains(relativePath))
                    {
                        allFilesToKeep.Add(relativePath);
                    }
                }
                m_downloadFiles++;
                m_downloadKBSize += patchLength / 1024;
            }

            for (int fileIndex = 0; fileIndex < filesToDownload.Count; fileIndex++)
            {
                if (serverFileSizeDic.ContainsKey(filesToDownload[fileIndex]))
                {
                    // TryParse writes the size in bytes, or 0 when parsing fails; the next line
                    // turns it into KB for Update's interpolation.
                    int.TryParse(serverFileSizeDic[filesToDownload[fileIndex]], out m_downloadingKBSize);
                }
                m_downloadingKBSize = m_downloadingKBSize / 1024;
                m_downloadFileName = filesToDownload[fileIndex];

                byte[] fileBytes = null;
                // The server CRC is passed, so BeginSafeDownload keeps retrying until the bytes
                // hash to the listed value or the player quits.
                IEnumerator fileEnumerator = BeginSafeDownload(updateUrl + serverVersion + "/" + filesToDownload[fileIndex], ReadBytes, 1013, serverVersionDic[filesToDownload[fileIndex]]);
                while (fileBytes == null)
                {
                    fileEnumerator.MoveNext();
                    fileBytes = fileEnumerator.Current as byte[];
                    yield return null;
                }
                // A failed write only sets m_isSaveFailed; the loop goes on and the version files
                // are not saved later.
                SdSaveFile(DownloadDir + filesToDownload[fileIndex], fileBytes);
                m_downloadFiles++;
                int fileSize = 0;
                if (serverFileSizeDic.ContainsKey(filesToDownload[fileIndex]))
                {
                    int.TryParse(serverFileSizeDic[filesToDownload[fileIndex]], out fileSize);
                }
                m_downloadKBSize += fileSize / 1024;
            }

            // Downloads are done; the bar jumps to 98 and the per-file share stops because
            // m_isDownloading is cleared.
            m_totalProgress = 98;
            
            if (m_btnStopDownload != null)
            {
                m_btnStopDownload.gameObject.SetActive(false);
            }
            m_downloadingKBSize = 0;
            m_isDownloading = false;


            LogUser("下載完畢", "");
            LogUser("整合資源", "");

            try
            {
                // Copies each kept file from TempDownload/ into Resources/ and overwrites older
                // copies. Files missing from the temporary folder are only logged. Any exception
                // stops the copying and marks the save as failed.
                for (int i = 0; i < allFilesToKeep.Count; i++)
                {
                    string downloadPath = SdRootPath + DownloadDir + allFilesToKeep[i];
                    string targetPath = SdRootPath + ResDir + allFilesToKeep[i];
                    SdCreateDirectory(ResDir + allFilesToKeep[i]);
                    if (File.Exists(downloadPath))
                    {
                        File.Copy(downloadPath, targetPath, true);
                        LogDebug("资源整合", "拷贝" + downloadPath + "到" + targetPath);
                    }
                    else
                    {
                        LogDebug("资源不存在", downloadPath);
                    }
                }


            }
            catch (Exception e)
            {
                SendLogServerUnique(1015,e.Message);
                m_isSaveFailed = true;
            }


            // Lines rebuilt from the server list keep the =outside marker, so the next launch's
            // ReadSimpleConfig sees the same outside set.
            LogUser("保存檔列表", SdRootPath + InfoDir + "FileList.txt");
            StringBuilder fileListBuilder = new StringBuilder();
            foreach (KeyValuePair<string, string> keyValue in serverVersionDic)
            {
                if (outsideDic.ContainsKey(keyValue.Key))
                {
                    fileListBuilder.AppendLine(keyValue.Key + "=" + keyValue.Value + "=outside");
                }
                else
                {
                    fileListBuilder.AppendLine(keyValue.Key + "=" + keyValue.Value);
                }
            }
            StringBuilder fileSizeListBuilder = new StringBuilder();
            foreach (KeyValuePair<string, string> keyValue in serverFileSizeDic)
            {
                fileSizeListBuilder.AppendLine(keyValue.Key + "=" + keyValue.Value);
            }
            // Version files are written only after all files were stored, so a failed save leaves
            // the old version recorded and the next launch retries.
            if (!m_isSaveFailed) //整合失败时不保存版本，下次启动重新下载
            {
                try
                {
                    File.WriteAllText(SdRootPath + InfoDir + "FileList.txt", fileListBuilder.ToString());
                    File.WriteAllText(SdRootPath + InfoDir + "FileSize.txt", fileSizeListBuilder.ToString());

                    LogUser("保存版本號", serverVersion);


                    Global.currentVersion = serverVersion;
                    Global.Dic["currentSmallVersion"] = serverSmallVersion;

                    File.WriteAllText(SdRootPath + InfoDir + "CurrentVersion.txt", "Version=" + serverVersion);
                    File.WriteAllText(SdRootPath + InfoDir + "CurrentSmallVersion.txt", "SmallVersion=" + serverSmallVersion);
                }
                catch (Exception e)
                {
                    SendLogServerUnique(1016,e.Message);
                }
            }

            try
            {
                LogUser("刪除臨時下載目錄", "");

                // Runs even after a failed save. Files listed locally but absent from the server
                // list are then deleted from Resources/.
                SdDeleteDirectory(DownloadDir);

                //delete old files
                foreach (string key in localVersionDic.Keys)
                {
                    if (!serverVersionDic.ContainsKey(key) && SdExists(ResDir + key))
                    {
                        File.Delete(SdRootPath + ResDir + key);
                        LogDebug("删除过期资源", SdRootPath + ResDir + key);
                    }
                }

            }
            catch (Exception e)
            {
                SendLogServerUnique(1017,e.Message);
            }


            // Copies are stored so later changes to the server dictionaries do not change the
            // recorded local state.
            Global.Dic["LocalVersionDic"] = new Dictionary<string, string>(serverVersionDic); //copy
            Global.Dic["LocalFileSizeDic"] = new Dictionary<string, string>(serverFileSizeDic); //copy
        }
        else if (Application.platform == RuntimePlatform.IPhonePlayer && NeedPackageUpdate())
        {
            // iOS full-package update: shows the update log and an App Store link. The OK callback
            // only opens the link and does not change m_downloadState, and with no cancel callback
            // the wait loop below does not return.
            LogUser("等待整包更新確認", "");
            m_www = BeginDownload(updateUrl + serverVersion + "/UpdateLog.txt?id=" + GetTimeStamp());
            yield return m_www;

            while (!m_www.isDone &&
                   string.IsNullOrEmpty(m_www.error))
            {
                yield return null;
            }

            string appStoreLog = "";
          
            if (m_www.assetBundle != null && m_www.assetBundle.mainAsset is TextAsset)
            {
                appStoreLog = (m_www.assetBundle.mainAsset as TextAsset).text;
            }
            else if (!string.IsNullOrEmpty(m_www.text))
            {
                appStoreLog = m_www.text;
            }

            if (m_www.assetBundle != null)
            {
                m_www.assetBundle.Unload(false);
            }
            m_www.Dispose();
            m_www = null;

            m_downloadState = DownloadState.WaitChoosen;

            string iosUpdateAddress = "";
            if (Global.Dic.ContainsKey("iOSUpdateAddress") && Global.Dic["iOSUpdateAddress"] != null)
            {
                iosUpdateAddress = Global.Dic["iOSUpdateAddress"].ToString();
            }
            else
            {
                LogUser("新包更新位址為空", "");
                yield break;
            }

            ShowTipPanel(string.Format("最新版本為{0}，點擊更新前往AppStore下載\n點擊更新跳轉蘋果商店後，若發現還是<color='#FFEC8B'>打開</color>按鈕，請點擊頁面右下方<color='#FFEC8B'>更新</color>按鈕刷新下哦！\n\n{1}", serverVersion, appStoreLog), () => Application.OpenURL(iosUpdateAddress), null);

            while (m_downloadState == DownloadState.WaitChoosen)
            {
                yield return null;
            }
        }
        else if (Application.platform == RuntimePlatform.Android && NeedPackageUpdate())
        {
            // Android counterpart of the store-update branch; it uses googleEnAddress and waits
            // the same way.
            LogUser("等待整包更新確認", "");
            m_www = BeginDownload(updateUrl + serverVersion + "/UpdateLog.txt?id=" + GetTimeStamp());
            yield return m_www;

            while (!m_www.isDone &&
                   string.IsNullOrEmpty(m_www.error))
            {
                yield return null;
            }

            string googleLog = "";

            if (m_www.assetBundle != null && m_www.assetBundle.mainAsset is TextAsset)
            {
                googleLog = (m_www.assetBundle.mainAsset as TextAsset).text;
            }
            else if (!string.IsNullOrEmpty(m_www.text))
            {
                googleLog = m_www.text;
            }

            if (m_www.assetBundle != null)
            {
                m_www.assetBundle.Unload(false);
            }
            m_www.Dispose();
            m_www = null;

            m_downloadState = DownloadState.WaitChoosen;

            string googleEnAddress = "";
            if (Global.Dic.ContainsKey("googleEnAddress") && Global.Dic["googleEnAddress"] != null)
            {
                googleEnAddress = Global.Dic["googleEnAddress"].ToString();
            }
            else
            {
                LogUser("google新包更新位址為空", "");
                yield break;
            }

            ShowTipPanel(string.Format("最新版本為{0}，點擊更新前往Google商店下載\n\n{1}", serverVersion, googleLog), () => Application.OpenURL(googleEnAddress), null);

            while (m_downloadState == DownloadState.WaitChoosen)
            {
                yield return null;
            }
        }
        else if (string.IsNullOrEmpty(serverVersion))
        {
            // An empty server version means Version.txt gave no usable value; the coroutine stops
            // without starting the client.
            LogUser("獲取最新版本號出錯", "");
            yield break;
        }
        else
        {
            LogUser("已經是最新版本", "");
        }

        // Every branch that reaches here, including already up to date, starts the client.
        m_totalProgress = 99;

        BeginClient();
    }

    #endregion

    /// <summary>
    /// Loads the client assembly bytes (a downloaded copy under Resources/ wins), loads them with
    /// Assembly.Load and adds the Driver type to a new GameObject. It then tears down the update
    /// UI. GetType with throwOnError true throws TypeLoadException when Driver is missing.
    /// </summary>
    private IEnumerator DllClientStart()
    {
        WWW www = BeginLoadResource("Managed/Client.dll.bytes");

        yield return www;

        while (!www.isDone && string.IsNullOrEmpty(www.error))
        {
            yield return null;
        }
        byte[] dllBytes;
        // The file may be a bundle wrapping a TextAsset or raw bytes; both give the same byte
        // array.
        if (www.assetBundle != null && www.assetBundle.mainAsset is TextAsset)
        {
            dllBytes = (www.assetBundle.mainAsset as TextAsset).bytes;
        }
        else
        {
            dllBytes = www.bytes;
        }
        // The CRC is logged so the loaded build can be matched to its FileList entry.
        LogDebug("主程序集加载完毕：" + CRC32String(dllBytes));
        Assembly clientAssembly = Assembly.Load(dllBytes);
        if (clientAssembly != null)
        {
            Type driverType = clientAssembly.GetType("Driver", true);
            GameObject driverGo = new GameObject("Driver");
            driverGo.AddComponent(driverType);
            DestroySelf();
            m_totalProgress = 100;
            LogUser("遊戲載入啟動中,請稍後...", "");
            if (www.assetBundle != null)
            {
                www.assetBundle.Unload(false);
            }
        }
        else
        {
            LogError("主程序集解析失败", "");
            SendLogServer(1018,"主程序集解析失败 " + CRC32String(dllBytes));
        }
    }

    /// <summary>
    /// True for a small package (GameDefine IsSmallPkg "1") that has never finished an update,
    /// which is when CurrentVersion.txt is still absent.
    /// </summary>
    private bool IsSmallPkgNotUpdated()
    {
        return Global.Dic.ContainsKey("GameDefineIsSmallPkg") && Global.Dic["GameDefineIsSmallPkg"].ToString() == "1" && !SdExists(InfoDir + "CurrentVersion.txt");
    }

    private void SceneClientStart()
    {
        LogUser("遊戲啟動中,請稍後...", "");
        Application.LoadLevelAdditive("Driver");
        DestroySelf();
    }

    /// <summary>
    /// Calls the current Android activity through JNI: it hands over this object's name for
    /// callbacks, enables debug and logging and asks it to check updates. It then starts
    /// ResourceCheckUpdate without waiting for any callback.
    /// </summary>
    private void FnSdkCheckUpdate()
    {
        AndroidJavaClass unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        AndroidJavaObject currentActivity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");


        currentActivity.Call("setAndroidCallbackUnityObjectName", gameObject.name);
        currentActivity.Call("setDebug", true.ToString());
        currentActivity.Call("checkUpdate");

        currentActivity.Call("OpenLog");
        currentActivity.Call("StartLoadingLog");

        SetParamsInSdk();

        StartCoroutine(ResourceCheckUpdate());
    }

    /// <summary>
    /// Callback entry from the Java side. Every case is a no-op, so whatever the message, it starts
    /// another ResourceCheckUpdate run.
    /// </summary>
    private void AndroidCheckUpdate(string msg)
    {
        LogDebug("【SDK回调】AndroidCheckUpdate", msg);
        switch (msg)
        {
            case "onNotSDCard":
                break;
            case "onNotNewVersion":
                break;
            case "onNormalUpdateLoading":
                break;
            case "onNetWorkError":
                break;
            case "onForceUpdateLoading":
                break;
            case "onException":
                break;
            case "onCheckVersionFailure":
                break;
            case "onCancelNormalUpdate":
                break;
        }
        StartCoroutine(ResourceCheckUpdate());
    }

    /// <summary>
    /// Copies device and version values into static fields of a Java class; any exception, such as
    /// the class being absent, is swallowed.
    /// </summary>
    private void SetParamsInSdk()
    {
        try
        {
            AndroidJavaClass javaClass = new AndroidJavaClass("com.ensdk.unity.ClientParams");
            javaClass.SetStatic("did", SystemInfo.deviceUniqueIdentifier);
            javaClass.SetStatic("device_name", SystemInfo.deviceModel);
            javaClass.SetStatic("game_version", Global.currentVersion);
            javaClass.SetStatic("os", SystemInfo.operatingSystem);
        }
        catch (Exception)
        {
        }
    }

    #region PCupdate

    private void PcCheckUpdate()
    {
        string sdAppVersion = Global.Dic.ContainsKey("SdAppVersion") ? Global.Dic["SdAppVersion"].ToString() : null;

        Dictionary<string, string> LocalVersionDic = Global.Dic["LocalVersionDic"] as Dictionary<string, string>;
        Dictionary<string, string> ServerVersionDic = Global.Dic["ServerVersionDic"] as Dictionary<string, string>;
        Dictionary<string, string> memoryTempDic = new Dictionary<string, string>(LocalVersionDic);


        // always update path1
        memoryTempDic["Managed/Client.dll.bytes"] = ServerVersionDic["Managed/Client.dll.bytes"];
        // always update path2
        memoryTempDic["Managed/UpdateWorker.dll.bytes"] = ServerVersionDic["Managed/UpdateWorker.dll.bytes"];


        // After an app change, every file under Resources/ is hashed, and files absent from the
        // server list or with a different CRC are deleted. Any exception clears the whole folder.
        if (string.IsNullOrEmpty(sdAppVersion) || sdAppVersion != Global.appVersion)
        {
            LogUser("校驗本地資源", "");
            try
            {
                string[] locals = new string[0];
                if (Directory.Exists(SdRootPath + ResDir))
                {
                    locals = Directory.GetFiles(SdRootPath + ResDir, "*", SearchOption.AllDirectories);
                }
                for (int i = 0; i < locals.Length; i++)
                {
                    m_msg = "校驗本地資源(" + i + "/" + locals.Length + ")";
                    // Backslashes are normalised so the prefix strip on the next line gives keys
                    // in the server list's form.
                    locals[i] = locals[i].Replace('\\', '/');

                    string relativePath = locals[i].Replace(SdRootPath + ResDir, "");

                    if (
                        !(ServerVersionDic.ContainsKey(relativePath) &&
                         ServerVersionDic[relativePath] == CRC32String(File.ReadAllBytes(locals[i]))))
                    {
                        File.Delete(locals[i]);
                        LogDebug("校验删除：" + locals[i]);
                    }
                }
            }
            catch (Exception e)
            {
                SdClearDirectory(ResDir);
                LogError("本地校验出错，资源全部清除", "", e.ToString());
            }
        }

        StartCoroutine(ResourceCheckUpdate(memoryTempDic));
    }

    #endregion

    /// <summary>
    /// The debug panel is drawn only after Init's gesture check set m_debugging. A keypad collects
    /// digits, and Enter stores their CRC in m_passwordCRC; the debug buttons appear only when it
    /// equals the fixed string.
    /// </summary>
    private void OnGUI()
    {
        if (!m_debugging)
        {
            return;
        }

        //沒有这句会乱，计算的GUI坐标并不符合外部设置的坐标系
        GUI.matrix = Matrix4x4.Scale(new Vector3(Screen.width / 960f, Screen.height / 640f, 1));
        GUILayout.Space(30);
        if (m_passwordCRC != "927F9E58")
        {
            GUILayout.BeginHorizontal();
            GUILayout.Space(120);
            if (GUILayout.Button("7", GUILayout.Height(80), GUILayout.Width(80))) m_password += "7";
            if (GUILayout.Button("8", GUILayout.Height(80), GUILayout.Width(80))) m_password += "8";
            if (GUILayout.Button("9", GUILayout.Height(80), GUILayout.Width(80))) m_password += "9";
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Space(120);
            if (GUILayout.Button("4", GUILayout.Height(80), GUILayout.Width(80))) m_password += "4";
            if (GUILayout.Button("5", GUILayout.Height(80), GUILayout.Width(80))) m_password += "5";
            if (GUILayout.Button("6", GUILayout.Height(80), GUILayout.Width(80))) m_password += "6";
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Space(120);
            if (GUILayout.Button("1", GUILayout.Height(80), GUILayout.Width(80))) m_password += "1";
            if (GUILayout.Button("2", GUILayout.Height(80), GUILayout.Width(80))) m_password += "2";
            if (GUILayout.Button("3", GUILayout.Height(80), GUILayout.Width(80))) m_password += "3";
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Space(120);
            if (GUILayout.Button("0", GUILayout.Height(80), GUILayout.Width(80))) m_password += "0";
            if (GUILayout.Button("Clear", GUILayout.Height(80), GUILayout.Width(80))) m_password = "";
            if (GUILayout.Button("Enter", GUILayout.Height(80), GUILayout.Width(80)))
            {
                m_passwordCRC = CRC32String(Encoding.UTF8.GetBytes(m_password));
                m_password = "";
            }
            GUILayout.EndHorizontal();
        }
        else
        {
            GUILayout.BeginHorizontal();
            GUILayout.Space(120);
            GUILayout.BeginVertical();

            // Leaving debug mode starts the server check that Init skipped when entering it.
            if (GUILayout.Button("退出調試模式", GUILayout.Height(80)))
            {
                m_debugging = false;
                StartCoroutine(BeginCheckServerVersion());
            }

            if (GUILayout.Button("跳過更新", GUILayout.Height(80)))
            {
                m_debugSkipUpdate = true;
            }

            if (GUILayout.Button("清空SD卡", GUILayout.Height(80)))
            {
                // With the default empty path this empties the whole persistentDataPath.
                SdClearDirectory();
            }
            if (GUILayout.Button("開啟所有日誌", GUILayout.Height(80)))
            {
                Global.Dic["OpenAllLog"] = true;
            }
            if (GUILayout.Button("使用測試更新位址", GUILayout.Height(80)))
            {
                m_useDebugUpdateVersion = true;
            }
            if (GUILayout.Button("使用測試伺服器列表", GUILayout.Height(80)))
            {
                Global.useDebugServerlistUrl = true;
            }
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }
    }

    /// <summary>
    /// Recomputes all progress text each frame from the shared counters. For example, a 2000 KB
    /// plan with 500 KB done gives 10 + 88 * 500 / 2000 = 32%. With no request in flight, the
    /// per-file bar shows 100%.
    /// </summary>
    private void Update()
    {
        float curDownloadProgress = m_www == null ? 1 : m_www.progress;
        int downloadKbSizeTotal = m_downloadKBSize + (int)(m_downloadingKBSize * curDownloadProgress);


        int progressValue = m_totalProgress + (m_isDownloading && m_downloadKBSizeMax > 0 ? (98 - 10) * downloadKbSizeTotal / m_downloadKBSizeMax : 0);

        if (m_txtTotalDetailProgress != null)
        {
            m_txtTotalDetailProgress.text = string.Format("下載進度：{0}KB/{1}KB  ({2}/{3})", downloadKbSizeTotal, m_downloadKBSizeMax, m_downloadFiles, m_downloadFilesMax);
        }
        if (m_txtTotalProgress != null)
        {
            m_txtTotalProgress.text = progressValue + "%";
        }
        if (m_imgProgress != null)
        {
            m_imgProgress.fillAmount = curDownloadProgress;
        }
        if (m_txtProgress != null)
        {
            m_txtProgress.text = (int)(curDownloadProgress * 100) + "%";
        }
        if (m_txtMsg != null)
        {
            m_txtMsg.text = m_msg;
        }

        // The circle spins only once some download size has been recorded.
        if (m_imgCircle != null && (m_downloadKBSize + m_downloadingKBSize) > 0)
        {
            m_imgCircle.rectTransform.Rotate(0, 0, -360 * Time.deltaTime);
        }
    }

    /// <summary>
    /// The event system goes at once; camera, canvas and this object go after one second, so the
    /// Driver can take over before the update UI disappears.
    /// </summary>
    private void DestroySelf()
    {
        if (m_eventSystemGo != null)
        {
            Destroy(m_eventSystemGo);
        }

        if (m_uiCamera.gameObject != null)
        {
            Destroy(m_uiCamera.gameObject, 1);
        }

        if (m_rootCanvasGo != null)
        {
            Destroy(m_rootCanvasGo, 1);
        }
        
        Destroy(gameObject, 1);
    }

    /// <summary>
    /// Returns false when the panel was never found in Init. Otherwise it fills the scroll text and
    /// replaces both buttons' listeners, so callbacks from an earlier dialog cannot fire. Custom
    /// button captions apply only when given, and the cancel button is shown only when showCancel
    /// is true.
    /// </summary>
    private bool ShowTipPanel(string content, UnityAction okCallback, UnityAction cancelCallback, bool showCancel = false, string ok = "", string cancel = "")
    {
        if (m_panelTip == null)
        {
            return false;
        }

        m_panelTip.SetActive(true);
        Transform panelTipTrans = m_panelTip.transform;
        Transform scrollTrans = panelTipTrans.Find("background/Scroll/Text");

        if (scrollTrans != null)
        {
            Text scrollText = scrollTrans.GetComponent<Text>();
            if (scrollText != null)
            {
                scrollText.text = content;
            }
        }
        Transform btnOkTrans = panelTipTrans.Find("background/btnOk");

        if (btnOkTrans != null)
        {
            Button btn = btnOkTrans.GetComponent<Button>();
            if (btn != null)
            {
                btn.onClick.RemoveAllListeners();
                if (okCallback != null)
                {
                    btn.onClick.AddListener(okCallback);
                }

                if (!string.IsNullOrEmpty(ok))
                {
                    btnOkTrans.Find("Text").GetComponent<Text>().text = ok;
                }
            }
        }

        Transform btnCancelTrans = panelTipTrans.Find("background/btnCancel");

        if (btnCancelTrans != null)
        {
            Button btn = btnCancelTrans.GetComponent<Button>();
            if (btn != null)
            {
                btn.onClick.RemoveAllListeners();
                if (cancelCallback != null)
                {
                    btn.onClick.AddListener(cancelCallback);
                }

                if (!string.IsNullOrEmpty(cancel))
                {
                    btnCancelTrans.Find("Text").GetComponent<Text>().text = cancel;
                }
                btn.gameObject.SetActive(showCancel);
            }
        }
        return true;
    }

    #region download

    private WWW BeginDownload(string url)
    {
        if (m_isUsingHttps)
        {
            url = url.Replace("http://", "https://");
        }
        else
        {
            m_isUsingHttps = false;
        }
        LogDebug("开始下载：" + url);
        return new WWW(url);
    }

    /// <summary>
    /// Downloads url with up to three attempts per round and parses each response with readFunc,
    /// which reads and disposes m_www. With a crc, a byte[] result must hash to it. After the third
    /// failed attempt a retry/quit dialog appears, and retry starts a fresh round of three. The
    /// final yield is the parsed result, which hand-stepping callers wait for.
    /// </summary>
    private IEnumerator BeginSafeDownload(string url, Func<Dictionary<string, string>, object> readFunc, int errorCode = 0, string crc = null, Dictionary<string, string> threeFieldDic = null)
    {
        string currentUrl = url;
        LogDebug("开始安全下载：" + currentUrl);
        object result = null;
        string errorLog = "";
        for (int retryCount = 0; retryCount < 3; retryCount++)
        {
            // Only the first attempt of the first round may use https. Any later attempt clears
            // m_isUsingHttps for the whole class and reports the https failure once, when the flag
            // flips.
            if (m_isUsingHttps && retryCount == 0)
            {
                currentUrl = url.Replace("http://", "https://");
            }
            else
            {
                bool oldUsingHttps = m_isUsingHttps;
                m_isUsingHttps = false;
                if (oldUsingHttps)
                {
                    currentUrl = url;
                    SendLogServer(errorCode,"文件多次下载失败 " + url.Replace("http://", "https://") + " " + errorLog);
                }
            }
            // After a recorded CRC mismatch, a URL without a query gets ?id=<small version>, so
            // the retry does not reuse a cached copy.
            if (!string.IsNullOrEmpty(errorLog) && errorLog.Contains("fileCRC") && !currentUrl.Contains("?id="))
            {
                currentUrl = currentUrl + "?id=" + Global.Dic["ServerSmallVersion"].ToString();
            }

            m_www = new WWW(currentUrl);

            yield return m_www;

            while (!m_www.isDone && string.IsNullOrEmpty(m_www.error))
            {
                yield return null;
            }

            // readFunc returns null for a failed or unfinished request, and ReadSimpleConfig also
            // returns null for an empty file, so both count as failures and are retried.
            result = readFunc(threeFieldDic);
            if (result != null)
            {
                if (crc == null || !(result is byte[]))
                {
                    break;
                }
                string fileCrc = CRC32String((byte[])result);
                if (crc == fileCrc)
                {
                    break;
                }
                LogDebug(string.Format("校验失败{0} SerCRC:{1} fileCRC:{2} {3}", (retryCount + 1), crc, fileCrc, url));
                if (errorCode != 0)
                {
                    string lineStr = String.Format("校驗失敗{0} SerCRC:{1} fileCRC:{2} {3}", (retryCount + 1), crc, fileCrc, url);
                    // Each diagnostic line is removed before being appended, so repeats of the
                    // same failure appear once, at the end of the log.
                    errorLog = errorLog.Replace(lineStr, "");
                    errorLog += lineStr;
                }
            }
            else
            {
                LogDebug("下载失败" + (retryCount + 1) + " " + url);

                try
                {
                    // Resolves the host only to record which addresses it maps to; resolution
                    // errors add a short parse-failure line instead.
                    string host = new Uri(url).Host;
                    IPAddress[] addrs = Dns.GetHostAddresses(host);
                    string[] addresses = new string[addrs.Length];
                    for (int i = 0; i < addresses.Length; i++)
                    {
                        addresses[i] = addrs[i].ToString();
                    }
                    string lineStr = String.Format("下載失敗，url:{0}，功能變數名稱{1}解析為{2}", url, host, String.Join(";", addresses));
                    errorLog = errorLog.Replace(lineStr, "");
                    errorLog += lineStr;
                }
                catch
                {
                    string lineStr = String.Format("解析位址{0}出錯:\n", url);
                    errorLog = errorLog.Replace(lineStr, "");
                    errorLog += lineStr;
                }
            }
            // Third failure in this round: report once per URL, then wait for the player. Retry
            // sets retryCount to -1 so the loop's increment restarts at 0 with a clean log.
            if (retryCount >= 2)
            {
                m_downloadState = DownloadState.WaitChoosen;

                if (errorCode != 0 && !m_failUrlDic.ContainsKey(url))
                {
                    errorLog += m_wwwError;
                    SendLogServer(errorCode,"文件多次下载失败 " + url + " " + errorLog);
                    m_failUrlDic.Add(url, true);
                }
                ShowTipPanel("檔多次下載失敗，請檢查網路連接是否穩定，是否繼續重試？", () =>
                    {
                        m_downloadState = DownloadState.AgreeDownload;
                        m_panelTip.SetActive(false);
                    }, () =>
                    {
                        m_downloadState = DownloadState.DenyDownload;
                        m_panelTip.SetActive(false);
                    }, true, "重試", "退出");

                while (m_downloadState == DownloadState.WaitChoosen)
                {
                    yield return null;
                }

                if (m_downloadState == DownloadState.AgreeDownload)
                {
                    retryCount = -1;
                    errorLog = "";
                    currentUrl = url;
                }
                else if (m_downloadState == DownloadState.DenyDownload)
                {
                    Application.Quit();
                }
            }
        }
        yield return result;
    }

    /// <summary>
    /// Downloaded copies under Resources/ override packaged files with the same relative path.
    /// Backslashes become '/' so the same path works on disk and in URLs.
    /// </summary>
    private WWW BeginLoadResource(string path, bool no_version = false)
    {
        if (path.IndexOf('\\') != -1)
        {
            path = path.Replace("\\", "/");
        }
        if (SdExists(ResDir + path))
        {
            return BeginLoadFromSd(ResDir + path);
        }
        else
        {
            return BeginLoadFromApp(path, no_version);
        }
    }

    /// <summary>
    /// Packaged files are read through the jar: URL from GetStreamingAssetsPath; the timestamp
    /// query is added only on the web player unless no_version is true.
    /// </summary>
    private WWW BeginLoadFromApp(string path, bool no_version = false)
    {
        if (path.IndexOf('\\') != -1)
        {
            path = path.Replace("\\", "/");
        }
        string url = AppRootPathWww + path + ((Application.isWebPlayer && !no_version) ? ("?v=" + GetTimeStamp()) : "");
        LogDebug("开始包内加载", url);
        return new WWW(url);
    }

    private WWW BeginLoadFromSd(string path)
    {
        if (path.IndexOf('\\') != -1)
        {
            path = path.Replace("\\", "/");
        }
        string url = SdRootPathWww + path;
        LogDebug("开始SD加载", url);
        return new WWW(url);
    }

    /// <summary>
    /// Returns the body of m_www, or null when it failed or is unfinished. It disposes and clears
    /// m_www, so calling it twice returns null the second time. The dictionary argument only
    /// matches BeginSafeDownload's delegate shape.
    /// </summary>
    private byte[] ReadBytes(Dictionary<string, string> threeFieldDic)
    {
        if (m_www == null) return null;

        byte[] bytes;

        if (!string.IsNullOrEmpty(m_www.error) || (!m_www.isDone))
        {
            LogError("加载失败", m_www.url, m_www.error);
            bytes = null;
        }
        else
        {
            bytes = m_www.bytes;
        }

        m_www.Dispose();
        m_www = null;

        return bytes;
    }

    /// <summary>
    /// Parses m_www as key=value lines and always disposes and clears it. A bundle whose main asset
    /// is a TextAsset is read from that asset, otherwise the raw text is used. It returns null on a
    /// failed request, non-text content or zero entries, and on the first two it sets m_wwwError.
    /// </summary>
    private Dictionary<string, string> ReadSimpleConfig(Dictionary<string, string> threeFieldDic = null)
    {
        const bool LogBeforeParse = false;

        if (m_www == null) return null;

        string config = "";
        m_wwwError = "";
        if (!string.IsNullOrEmpty(m_www.error) || (!m_www.isDone))
        {
            LogError("加载失败", m_www.url, m_www.error);
            m_wwwError = m_www.error;
            if (m_www.assetBundle != null)
            {
                m_www.assetBundle.Unload(true);
            }
            m_www.Dispose();
            m_www = null;
            return null;
        }
        if (m_www.assetBundle != null && m_www.assetBundle.mainAsset is TextAsset)
        {
            config = (m_www.assetBundle.mainAsset as TextAsset).text;
        }
        else if (!string.IsNullOrEmpty(m_www.text))
        {
            config = m_www.text;
        }
        else
        {
            LogError("资源内容不是文本", m_www.url);
            m_wwwError = "資源內容不是文本" + m_www.url;
            if (m_www.assetBundle != null)
            {
                m_www.assetBundle.Unload(true);
            }
            m_www.Dispose();
            m_www = null;
            return null;
        }
        if (LogBeforeParse)
        {
            Debug.Log(config);
        }

        Dictionary<string, string> dic = new Dictionary<string, string>();
        // Empty lines are dropped, so CRLF endings do not produce empty keys.
        string[] lines = config.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        for (int j = 0; j < lines.Length; j++)
        {
            // A value that itself contains '=' keeps only its first part. "a.png=1A2B=outside"
            // gives dic[a.png] = "1A2B" and threeFieldDic[a.png] = "1A2B". "k=v=x" gives
            // threeFieldDic[k] = "x", and a lone "k" gives dic[k] = "".
            string[] kv = lines[j].Split('=');
            if (kv.Length > 0)
            {
                if (threeFieldDic != null && kv.Length >= 3)
                {
                    if (kv[2] == "outside")
                    {
                        threeFieldDic[kv[0]] = kv[1];
                    }
                    else
                    {
                        threeFieldDic[kv[0]] = kv[2];
                    }
                }

                // For a duplicate key the first value wins; the clash is logged and left in
                // m_wwwError.
                if (!dic.ContainsKey(kv[0]))
                {
                    dic.Add(kv[0], kv.Length > 1 ? kv[1] : "");
                }
                else
                {
                    Debug.LogWarning(string.Format("[Warning]有重复键值配置项 url:{0} key:{1}", m_www.url, kv[0]));
                    m_wwwError = string.Format("[Warning]有重複按鍵值配置項 url:{0} key:{1}", m_www.url, kv[0]);
                }
            }
        }
        if (m_www.assetBundle != null)
        {
            m_www.assetBundle.Unload(false);
        }
        m_www.Dispose();
        m_www = null;

        // An empty file counts as a failure, so loops waiting for a non-null dictionary retry it.
        if (dic.Count == 0)
        {
            return null;
        }
        return dic;
    }

    /// <summary>
    /// Returns "" for a missing key; a null source throws NullReferenceException.
    /// </summary>
    private string TryGetValue(Dictionary<string, string> source, string key)
    {
        if (source.ContainsKey(key))
        {
            return source[key];
        }
        return "";
    }
    #endregion

    #region Sd
    /// <summary>
    /// Paths are relative to persistentDataPath. The parent folder is created first, and a failure
    /// is reported once per process and marks the save as failed.
    /// </summary>
    private void SdSaveFile(string path, byte[] buf)
    {
        try
        {
            SdCreateDirectory(path); //防止 Res/data\image\equipicon\common_icon_bucket.png
            File.WriteAllBytes(SdRootPath + path, buf);
        }
        catch(Exception e)
        {
            SendLogServerUnique(1014,e.Message);
            m_isSaveFailed = true;
        }
    }

    private static bool SdExists(string path)
    {
        return File.Exists(SdRootPath + path);
    }

    /// <summary>
    /// Takes a file path and creates its parent folder; a path ending in '/' such as "VersionInfo/"
    /// creates that folder itself.
    /// </summary>
    private void SdCreateDirectory(string filePath)
    {
        string directory = Path.GetDirectoryName(SdRootPath + filePath);
        if (directory != null && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    private void SdDeleteDirectory(string path)
    {
        try
        {
            path = SdRootPath + path;
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        catch (Exception e)
        {
            LogError("删除路径失败", path, e.ToString());
        }
    }

    /// <summary>
    /// Empties the folder but keeps it; a missing folder is ignored, while delete errors are thrown
    /// to the caller.
    /// </summary>
    private void SdClearDirectory(string path = "")
    {
        path = SdRootPath + path;
        //delete all
        if (!Directory.Exists(path))
        {
            return;
        }
        foreach (string dir in Directory.GetDirectories(path))
        {
            Directory.Delete(dir, true);
        }
        foreach (string file in Directory.GetFiles(path))
        {
            File.Delete(file);
        }
    }

    /// <summary>
    /// Wipes version info, the temporary download folder and downloaded resources, so the next
    /// lookups fall back to packaged files.
    /// </summary>
    private void SdClear()
    {
        LogUser("App包版本變更，清除版本資訊和臨時下載目錄", "");
        SdClearDirectory(InfoDir);
        SdClearDirectory(DownloadDir);
        //Delete old files
        LogUser("清除資原始目錄", "");
        SdClearDirectory(ResDir);
    }

    #endregion

    #region log
    private void LogDebug(string main, string debug = "")
    {
        Debug.Log(DateTime.Now.ToString("HH:mm:ss ") + "【UpdateWorker】" + main + " " + debug + "\n");
    }
    /// <summary>
    /// Besides logging, it replaces the status line shown under the progress bar.
    /// </summary>
    private void LogUser(string main, string debug = "")
    {
        Debug.Log(DateTime.Now.ToString("HH:mm:ss ") + "【UpdateWorker】" + main + " " + debug + "\n");
        if (string.IsNullOrEmpty(debug))
        {
            m_msg = main;
        }
        else
        {
            m_msg = main + "  " + debug;
        }
    }
    private void LogError(string main, string debug, string errorRaw = "")
    {
        Debug.LogError(DateTime.Now.ToString("HH:mm:ss ") + "【UpdateWorker】" + main + " " + debug + "\n" + errorRaw);
        m_msg = main + "  " + debug;
    }
    #endregion

    #region utility

    /// <summary>
    /// Builds the 256-entry lookup table for the reflected CRC-32 polynomial 0xEDB88320, one entry
    /// per byte value after eight shift steps.
    /// </summary>
    private static uint[] MakeCRC32Table()
    {
        uint[] table = new uint[256];
        uint i, crc;
        for (i = 0; i < 256; i++)
        {
            crc = i;
            for (int j = 0; j < 8; j++)
            {
                if (crc % 2 == 0)
                {
                    crc = crc >> 1;
                }
                else
                {
                    crc = (crc >> 1) ^ 0xEDB88320;
                }
                table[i] = crc;
            }
        }
        return table;
    }

    /// <summary>
    /// Standard CRC-32 over the whole array: start at 0xFFFFFFFF, fold in one byte per table
    /// lookup, then invert. An empty array gives 0.
    /// </summary>
    static private uint CRC32(byte[] bytes)
    {
        uint crc = 0xFFFFFFFF;
        for (int i = 0; i < bytes.Length; i++)
        {
            crc = CRC32_TABLE[(crc & 0xFF) ^ bytes[i]] ^ (crc >> 8);
        }
        return ~crc;
    }

    /// <summary>
    /// Uppercase hex with no leading zeros, so 0x0ABC1234 becomes "ABC1234". Server CRC strings
    /// must use the same form to compare equal.
    /// </summary>
    static private string CRC32String(byte[] bytes)
    {
        return CRC32(bytes).ToString("X");
    }

    static public string AppRootPath
    {
        get
        {
            return Application.dataPath + "/StreamingAssets/";
        }
    }

    static public string AppRootPathWww
    {
        get
        {
            return GetStreamingAssetsPath();
        }
    }

    static public string SdRootPath
    {
        get
        {
            return Application.persistentDataPath + "/";
        }
    }

    static public string SdRootPathWww
    {
        get
        {
            return "file:///" + Application.persistentDataPath + "/";
        }
    }

    static public string DownloadDir
    {
        get
        {
            return "TempDownload" + "/";
        }
    }

    static public string ResDir
    {
        get
        {
            return "Resources" + "/";
        }
    }

    static public string InfoDir
    {
        get
        {
            return "VersionInfo/";
        }
    }

    /// <summary>
    /// A jar:file URL pointing inside the APK's assets folder, which only WWW can read; AppRootPath
    /// is the plain path form.
    /// </summary>
    static public string GetStreamingAssetsPath()
    {
        return "jar:file://" + Application.dataPath + "!/assets/";
    }

    /// <summary>
    /// Whole seconds counted from DateTime's tick origin for a moment one day ahead; appended as
    /// ?id= or ?v= so each request URL differs and bypasses URL-keyed caches.
    /// </summary>
    private static long GetTimeStamp()
    {
        return DateTime.Now.AddDays(1).ToUniversalTime().Ticks / TimeSpan.TicksPerSecond;
    }
    #endregion

    /// <summary>
    /// WaitChoosen means a dialog is open; the other two record which button was pressed.
    /// </summary>
    private enum DownloadState
    {
        WaitChoosen = 0,
        AgreeDownload = 1,
        DenyDownload = 2,
    }

    #region APM

    /// <summary>
    /// Codes already sent by SendLogServerUnique in this process; only the caller's thread touches
    /// it.
    /// </summary>
    static private Dictionary<int, bool> m_apmCodeDic = new Dictionary<int, bool>();


    /// <summary>
    /// Always logs locally, then posts on a new background thread so the network call never blocks
    /// the frame. Format args are applied only when given.
    /// </summary>
    public static void SendLogServer(int code, string msg = "", params object[] args)
    {
        if (args.Length > 0)
        {
            msg = string.Format(msg, args);
        }
        Debug.Log(string.Format("APM Log[{0}]: {1}", code, msg));

        if (string.IsNullOrEmpty(APM_URL))
        {
            return;
        }

        Thread thread = new Thread(new ParameterizedThreadStart(PostApm));
        thread.Start(GetPostApmData(code, msg));
    }

    /// <summary>
    /// Like SendLogServer, but each code is posted at most once per process; later messages with
    /// the same code are only logged locally.
    /// </summary>
    public static void SendLogServerUnique(int code, string msg = "", params object[] args)
    {
        if (args.Length > 0)
        {
            msg = string.Format(msg, args);
        }
        Debug.Log(string.Format("APM Log[{0}]: {1}", code, msg));

        if (string.IsNullOrEmpty(APM_URL))
        {
            return;
        }

        if (m_apmCodeDic.ContainsKey(code))
        {
            return;
        }
        else
        {
            m_apmCodeDic.Add(code, true);
        }

        Thread thread = new Thread(new ParameterizedThreadStart(PostApm));
        thread.Start(GetPostApmData(code, msg));
    }

    /// <summary>
    /// Builds the form body on the calling thread, because engine calls like SystemInfo cannot run
    /// on the worker thread. Only code_msg is URL-escaped, and log_time is Unix seconds.
    /// </summary>
    static private string GetPostApmData(int code, string msg)
    {
        var sb = new StringBuilder();
        sb.Append("&server_id=0");
        sb.Append("&uid=0");
        sb.Append("&log_time=");
        sb.Append((int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
        sb.Append("&code=");
        sb.Append(code);
        sb.Append("&code_msg=");
        sb.Append(Uri.EscapeDataString(msg));
        sb.Append("&did=");
        sb.Append(SystemInfo.deviceUniqueIdentifier);
        sb.Append("&device=");
        sb.Append(PLATFORM);
        sb.Append("&device_name=" + SystemInfo.deviceModel);
        sb.Append("&game_version=");
        sb.Append(Global.currentVersion);
        sb.Append("&os=");
        sb.Append(SystemInfo.operatingSystem);
        sb.Append("&os_version=");
        sb.Append("&Mno=");
        sb.Append("&Nm=");
        sb.Append(Application.internetReachability == NetworkReachability.ReachableViaLocalAreaNetwork ? "Wifi" : "Data");
        return sb.ToString();
    }

    /// <summary>
    /// On name-resolution failure it resolves APM_HOST over HTTP and, if an address came back,
    /// resends through that address as a port-80 proxy. It then sends a second report whose code
    /// becomes 1204 and whose message carries the address and error. Other WebExceptions are
    /// dropped, and any non-WebException escapes the worker thread.
    /// </summary>
    static private void PostApm(object data)
    {
        try
        {
            HttpRequest(data.ToString());
        }

        catch (WebException e)
        {
            Debug.Log("尝试DNS重连! 状态值: " + e.Status);

            if (e.Status == WebExceptionStatus.NameResolutionFailure)
            {
                string ip = DnsRetryGet(APM_HOST);

                try
                {
                    if (!ip.Equals("0")) //判断是否取到了ip
                    {
                        Debug.Log("获取到DNS重连IP: " + ip);
                        HttpRequest(data.ToString(), new WebProxy(ip, 80));
                    }
                }
                catch (WebException)
                {
                }

                try
                {
                    //后台线程不能调用引擎接口，沿用主线程取得的设备信息
                    HttpRequest(Regex.Replace(data.ToString(), "&code=.*?&did=", "&code=1204&code_msg=" + Uri.EscapeDataString(string.Format("ip:{0} status:{1} msg:{2}", ip, e.Status, e.Message)) + "&did="));
                }
                catch (WebException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Posts the form body with a 3 second timeout and closes the response unread.
    /// Expect100Continue is off so the body goes out without a 100-continue round trip. Failures
    /// surface as WebException for PostApm.
    /// </summary>
    static private void HttpRequest(string content, WebProxy proxy = null)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(APM_URL);
        request.Method = "POST";
        request.Timeout = 3000;
        if (proxy != null)
        {
            request.Proxy = proxy;
        }
        request.ContentType = "application/x-www-form-urlencoded";
        request.ServicePoint.Expect100Continue = false;
        byte[] bytes = Encoding.UTF8.GetBytes(content);
        request.ContentLength = bytes.Length;

        Stream stream = request.GetRequestStream();
        stream.Write(bytes, 0, bytes.Length);
        stream.Close();

        WebResponse webResponse = request.GetResponse();
        webResponse.Close();
    }

    /// <summary>
    /// Asks an HTTP DNS service for the domain and takes the first ';'-separated field if it is a
    /// dotted IPv4 address. Any other reply or any exception gives "0", which PostApm treats as no
    /// address.
    /// </summary>
    static private string DnsRetryGet(string domain)
    {
        string ip;
        string getUrl = "http://119.29.29.29/d?dn="; //119.29.29.29 dnspod.com 的公共DNS服务
        Regex ipRegex = new Regex(@"((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)");

        try
        {
            getUrl = domain.Length > 1 ? getUrl + domain : "";

            WebRequest request = WebRequest.Create(getUrl);
            request.Method = "GET";
            request.Timeout = 5000;
            WebResponse webResponse = request.GetResponse();
            StreamReader streamReader = new StreamReader(webResponse.GetResponseStream(), Encoding.UTF8);
            string response = streamReader.ReadToEnd();
            string[] ips = response.Split(';');

            streamReader.Close();
            webResponse.Close();

            ip = ipRegex.IsMatch(ips[0]) ? ips[0] : "0";
        }
        catch
        {
            return "0";
        }

        return ip;
    }

    #endregion

    #region service

    /// <summary>
    /// Replaces the material of every Image under go, inactive ones included, whose sprite texture
    /// name has at least one '_' and whose shader is UI/Default or UI/SpriteETC. Each such Image
    /// gets its own new material with the ETC shader and alphaTex as _AlphaTex.
    /// </summary>
    static void DealImageEtc(GameObject go, Shader etcShader, Texture2D alphaTex)
    {
        foreach (Image image in go.transform.GetComponentsInChildren<Image>(true))
        {
            if (!image.sprite || !image.sprite.texture)
            {
                continue;
            }

            string textureName = image.sprite.texture.name;
            string[] names = textureName.Split('_');
            if (names.Length < 2)
            {
                continue;
            }
            string shaderName = image.materialForRendering.shader.name;
            if (shaderName == "UI/Default" || shaderName == "UI/SpriteETC")
            {
                Material material = new Material(etcShader);
                material.SetTexture("_AlphaTex", alphaTex);
                image.material = material;
            }
        }
    }

    #endregion
    /// <summary>
    /// Reads four bytes as a little-endian int: {0x2C, 0x01, 0, 0} gives 300. A top byte of 0x80 or
    /// more gives a negative value.
    /// </summary>
    public int ToInt(byte[] b)
    {
        return b[0] + (b[1] << 8) + (b[2] << 16) + (b[3] << 24);
    }

    /// <summary>
    /// Parser state for ReceiveData, kept between calls: header bytes collected so far, the bytes
    /// still owed to the current record, and the buffer holding that record.
    /// </summary>
    private int m_cacheCnt;
    byte[] cache = new byte[DOWNLOAD_HEADER_SIZE];
    byte type = 1;
    private int downloaded;
    private int m_length = 0;
    private int m_cnt;
    String m_fileName = "";
    private MemoryStream m_result;
    byte[] fileNameCache = new byte[100];

    /// <summary>
    /// Consumes a stream of records, each a 4-byte length followed by that many bytes, and hands
    /// every completed record to ParseProto. State survives between calls, so a header or body
    /// split across calls is finished on the next one.
    /// </summary>
    public bool ReceiveData(byte[] data, int dataLength)
    {
        int process = 0;
        while (process < dataLength)
        {
            LogDebug("process 1cnt:" + process + "dataLength:" + dataLength);
            //process Length
            if (m_length == 0 && dataLength - process >= DOWNLOAD_HEADER_SIZE - m_cacheCnt)
            {
                // Completes the header from the cache. With 2 bytes cached from an earlier call,
                // only 2 more are taken here. A new MemoryStream then starts collecting the body.
                int needCnt = DOWNLOAD_HEADER_SIZE - m_cacheCnt;
                Array.Copy(data, process, cache, m_cacheCnt, needCnt);
                m_length = ToInt(cache);
                m_cacheCnt = 0;
                process += needCnt;

                m_result  = new MemoryStream();
                LogDebug("process header size:" + m_length);
                
            }
            
            //process Length small
            else if (m_length == 0 && dataLength - process < DOWNLOAD_HEADER_SIZE - m_cacheCnt)
            {
                // Too few bytes left for a header: cache them and stop, to be finished on the next
                // call.
                Array.Copy(data, process, cache, m_cacheCnt, dataLength - process);
                m_cacheCnt += dataLength - process;
                process = dataLength;
                LogDebug("not match process header size:" + process);
            }
            
            // process file content
            else
            {
                // Takes the smaller of what is left in this call and what the record still needs,
                // so one call may end mid-record.
                int needCnt = dataLength - process < m_length ? dataLength - process : m_length;
                m_result.Write(data, process, needCnt);
                process += needCnt;
                m_length -= needCnt;

                LogDebug("remain file size:" + m_length);
                //parse
                if (m_length == 0)
                {
                    // The record is complete; m_length is back to 0, so the loop reads the next
                    // header.
                    ParseProto(m_result.ToArray());
                }
               
            }
        }
        downloaded += dataLength;

        return true;
    }
    
    void ParseProto(byte[] proto)
    {
        try
        {
            //首位文件名长度
            byte fileNameLength = proto[0];
            // The first byte gives the name length, followed by the UTF-8 name and then the file
            // bytes. {3, 'a', '/', 'b', x, y} writes the 2 bytes x, y to TempDownload/a/b. Any
            // failure is reported once per process and marks the save as failed.
            m_fileName = Encoding.UTF8.GetString(proto, 1, fileNameLength);
                    
                        
            var stream = File.Create(GetDownloadFilePath());
            var fileContentStartPosition = 1 + fileNameLength;
            stream.Write(proto, fileContentStartPosition, proto.Length - fileContentStartPosition);
            stream.Close();
        }catch(Exception e)
        {
            SendLogServerUnique(1014,e.Message);
            m_isSaveFailed = true;
        }
    }

    /// <summary>
    /// Returns the target path under TempDownload/. When the name has a '/' or the folder does not
    /// exist yet, it first creates the name's directory part, so "ui/icon.png" creates
    /// TempDownload/ui.
    /// </summary>
    string GetDownloadFilePath()
    {
        string downloadPath = SdRootPath + DownloadDir;

        int index = m_fileName.IndexOf("/");
        bool isInFolder = index != -1;

        if (isInFolder || !Directory.Exists(downloadPath))
        {
            string folderName = Path.GetDirectoryName(m_fileName);
            string folderPath = downloadPath + folderName;

            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }
        }

        return downloadPath + m_fileName;
    }
}
