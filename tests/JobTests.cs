/*
 * Drives the whole program end to end. A static field starts the tile server once on a free
 * loopback port. Each test's constructor points Program at that server, loads the scene and runs a
 * frame to build it, then types a fresh temporary folder into SavePath and runs another frame so
 * the change is taken up before any click. The tests issue the same text commands a user would and
 * pump Engine.Frame through RunUntil until a condition holds or two minutes pass. The end of a
 * batch shows as the scene reloading, which replaces the object that Find<Runner> returns, and
 * Dispose deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using StbImageSharp;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Each test builds the scene through the start, as the program does, against the tile server on a
/// free port, and works it as a user would. The engine is one global scene, so these run one at
/// a time, as the tests of one class do.
/// </summary>
public class JobTests : IDisposable
{
    /// <summary>
    /// Static, so the server starts once per run of this class; each test only points Program at
    /// it.
    /// </summary>
    static readonly string _server = StartServer ();
    static readonly string[] _units = { "Year", "Month", "Day", "Hour", "Minute" };
    static readonly string[] _formats = { "yyyy", "MM", "dd", "HH", "mm" };

    /// <summary>
    /// xUnit makes a new instance for each test, so each test writes into its own empty folder.
    /// </summary>
    readonly string _folder = Directory.CreateTempSubdirectory ().FullName;

    public JobTests ()
    {
        Program.URLBase = _server;
        Program.Load ();
        Engine.Frame ();
        Program.Do ("type SavePath " + _folder);
        Engine.Frame ();
    }

    public void Dispose ()
    {
        Directory.Delete (_folder, true);
    }

    [Fact]
    public void OneImage_IsSavedWithEachTileInItsPlace ()
    {
        Runner runner = Find<Runner> ("Runner");
        Program.Do ("pick 0");
        // The test expects neither button to start a batch while the start day is empty.
        Program.Do ("type StartDay");
        Program.Do ("click Download");
        Program.Do ("click DownloadRange");
        Assert.False (runner.Downloading);

        Program.Do ("click StartNewest");
        string time = Shown ("Start");
        Program.Do ("click Download");
        // Image (71) is the last tile slot to get a sprite; the batch has finished once the scene
        // reload replaces the Runner.
        RunUntil (() => Find<Image> ("Image (71)").sprite != null);
        RunUntil (() => Find<Runner> ("Runner") != runner);

        ImageResult image = ImageResult.FromMemory (File.ReadAllBytes (Path.Combine (_folder, "True Color", time + ".jpg")), ColorComponents.RedGreenBlue);
        // 4608 by 4096 is 9 by 8 tiles of 512 pixels.
        Assert.Equal ((4608, 4096), (image.Width, image.Height));
        // Pixel (256, 256) is the centre of the top-left tile, x 23 and y 17, so the server
        // painted it red 184 and green 136. Pixel (4352, 3840) lies in column 8 and row 7, giving
        // x 23 + 8 = 31 and y 17 - 7 = 10. The margin of 6 allows for JPEG loss.
        AssertTile (image, 256, 256, 23, 17);
        AssertTile (image, 4352, 3840, 31, 10);
    }

    [Fact]
    public void AllDatasets_SaveOneImageEach ()
    {
        // Value 5 is "all datasets" in BuildScene.
        Program.Do ("pick 5");
        Program.Do ("click StartNewest");
        Download ("Download");

        foreach (Dataset dataset in Find<Scraper> ("Runner").Datasets)
        {
            Assert.Single (Directory.GetFiles (Path.Combine (_folder, dataset.Name)));
        }
    }

    [Fact]
    public void Range_OverADaysEnd_SavesEachTenMinutes ()
    {
        // Two days back keeps every time before now, so the server serves them. The range from -10
        // to +10 minutes crosses midnight, and 23:50, 00:00 and 00:10 are the three expected
        // files.
        DateTime midnight = DateTime.UtcNow.Date.AddDays (-2);
        Type ("Start", midnight.AddMinutes (-10));
        Type ("End", midnight.AddMinutes (10));
        Program.Do ("pick 0");
        Download ("DownloadRange");

        string[] expected = new[] { midnight.AddMinutes (-10), midnight, midnight.AddMinutes (10) }
            .Select (t => t.ToString ("yyyyMMddHHmm") + ".jpg").ToArray ();
        // Names in yyyyMMddHHmm form sort in time order, so Order lines them up with the expected
        // list.
        Assert.Equal (expected, Directory.GetFiles (Path.Combine (_folder, "True Color")).Select (Path.GetFileName).Order ());
    }

    [Fact]
    public void FailedTile_ShowsItsError_AndTheBatchGoesOnToItsEnd ()
    {
        Program.Do ("pick 0");
        // A start one day ahead is after now, so the server answers 404 for every tile. The error
        // must name the tile as "[x, y]" with one digit each.
        Type ("Start", DateTime.UtcNow.AddDays (1));
        Runner runner = Find<Runner> ("Runner");
        Program.Do ("click Download");
        RunUntil (() => Find<Text> ("ErrorText").text != string.Empty);
        Assert.Matches (@"^404 Not Found\(from tile \[\d, \d\]\)$", Find<Text> ("ErrorText").text);
        RunUntil (() => Find<Runner> ("Runner") != runner);
        // A failed image leaves nothing behind, not even its dataset folder.
        Assert.Empty (Directory.GetFileSystemEntries (_folder));

        // Dataset 2 (Water Vapor) now asks for a product the server does not know, so it fails
        // while the other four save. When image 4, Visible, is under way, the bar counts one
        // failure.
        Find<Scraper> ("Runner").Datasets[2].URLBase = "unserved";
        Program.Do ("pick 5");
        Program.Do ("click StartNewest");
        runner = Find<Runner> ("Runner");
        Program.Do ("click Download");
        RunUntil (() => Find<Text> ("DownloadBarText").text.StartsWith ("Downloading Image 4 of 5"));
        Assert.Equal ("Downloading Image 4 of 5 (1 failed)", Find<Text> ("DownloadBarText").text);
        Assert.StartsWith ("Visible", Find<Text> ("CurrentImageText").text);
        RunUntil (() => Find<Runner> ("Runner") != runner);
        Assert.Equal (4, Directory.GetFiles (_folder, "*.jpg", SearchOption.AllDirectories).Length);
        Assert.False (Directory.Exists (Path.Combine (_folder, "Water Vapor")));
    }

    [Fact]
    public void DatePanel_MovesOnlyInsideTheWindow ()
    {
        // Expected newest: 12 hours before local now, with the minute floored to tens; 14:37 gives
        // 02:30. Oldest is midnight of that date minus 4 days.
        DateTime newest = DateTime.Now.AddHours (-12);
        newest = newest.AddMinutes (-(newest.Minute % 10));

        Program.Do ("click StartNewest");
        Assert.Equal (newest.ToString ("yyyyMMddHHmm"), Shown ("Start"));
        Program.Do ("click StartOldest");
        Assert.Equal (newest.Date.AddDays (-4).ToString ("yyyyMMddHHmm"), Shown ("Start"));
        Program.Do ("click StartDayUp");
        Assert.Equal (newest.Date.AddDays (-3).ToString ("yyyyMMddHHmm"), Shown ("Start"));

        Program.Do ("click StartOldest");
        // A step down from the oldest time, and later a step up from the newest, must leave the
        // time unchanged.
        Program.Do ("click StartMinuteDown");
        Assert.Equal (newest.Date.AddDays (-4).ToString ("yyyyMMddHHmm"), Shown ("Start"));
        Program.Do ("click StartNewest");
        Program.Do ("click StartMinuteUp");
        Assert.Equal (newest.ToString ("yyyyMMddHHmm"), Shown ("Start"));
        // The test then waits for the StartMinute field's Image to lose some green.
        RunUntil (() => Find<Image> ("StartMinute").color.g < 1);
    }

    [Fact]
    public void SaveFolder_EmptyDisablesTheDownloads_ATypedOneIsKept ()
    {
        Program.Do ("type SavePath");
        Engine.Frame ();
        Program.Do ("click Download");
        Program.Do ("click DownloadRange");
        Assert.False (Find<Runner> ("Runner").Downloading);

        Program.Do ("type SavePath " + _folder);
        Engine.Frame ();
        // The rebuilt scene must show the folder typed before it.
        Program.Load ();
        Engine.Frame ();
        Assert.Equal (_folder, Find<InputField> ("SavePath").text);
    }

    [Fact]
    public void TileDownloader_AnAbortSilencesItsDownload_TillTheNextStart ()
    {
        // No scene build is in progress, so Engine.Added calls Awake on the spot.
        TileDownloader tile = new GameObject ("Tile").AddComponent<TileDownloader> ();
        int reports = 0;
        tile.OnDownloadComplete += caller => reports++;
        tile.OnDownloadError += caller => reports++;

        tile.StartDownload (_server + "truecolor/Himawari/202401010000/5/23/17.jpg");
        // An Abort straight after the start must keep both events silent. The next start, on a URL
        // the server refuses, reports exactly once.
        tile.Abort ();
        RunUntil (() => !tile.Downloading);
        Assert.Equal (0, reports);

        tile.StartDownload (_server + "unserved");
        RunUntil (() => !tile.Downloading);
        Assert.Equal (1, reports);
    }

    [Fact]
    public void GetTimeString_FloorsTheMinute_AndPads ()
    {
        Scraper scraper = Find<Scraper> ("Runner");
        // 37 floors to 30 and 9 to 00; month, day and hour are padded to two digits.
        Assert.Equal ("202403070530", scraper.GetTimeString (2024, 3, 7, 5, 37));
        Assert.Equal ("202412172300", scraper.GetTimeString (2024, 12, 17, 23, 9));
    }

    [Fact]
    public void GetTileURLs_RunLeftToRight_AndTopToBottom ()
    {
        Scraper scraper = Find<Scraper> ("Runner");
        // urls is indexed [row][column], with x = 23 + column and y = 17 - row: [0][8] is x 31,
        // and [7][0] is y 10.
        string[][] urls = scraper.GetTileURLs (scraper.Datasets[1], 2024, 3, 7, 5, 30);
        Assert.Equal (_server + "infrared/Himawari/202403070530/5/23/17.jpg", urls[0][0]);
        Assert.EndsWith ("/5/31/17.jpg", urls[0][8]);
        Assert.EndsWith ("/5/23/10.jpg", urls[7][0]);
    }

    [Fact]
    public void GetPrettyTimeString_NamesTheMonth ()
    {
        Scraper scraper = Find<Scraper> ("Runner");
        Assert.Equal ("January 05, 2024 - 03:00", scraper.GetPrettyTimeString (2024, 1, 5, 3, 0));
        Assert.Equal ("December 31, 2024 - 23:50", scraper.GetPrettyTimeString (2024, 12, 31, 23, 50));
        // A month outside 1 to 12 is named "???".
        Assert.StartsWith ("??? ", scraper.GetPrettyTimeString (2024, 13, 1, 0, 0));
    }

    static string StartServer ()
    {
        // Port 0 lets the system pick a free port; stopping the probe frees it for HttpListener.
        TcpListener probe = new TcpListener (IPAddress.Loopback, 0);
        probe.Start ();
        string prefix = "http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop ();
        TileServer.Start (prefix);
        return prefix;
    }

    static T Find<T> (string name) where T : Component
    {
        return GameObject.Find (name).GetComponent<T> ();
    }

    static string Shown (string panel)
    {
        // The five fields joined: "2024", "03", "07", "05" and "30" give "202403070530", the form
        // used in file names.
        return string.Concat (_units.Select (unit => Find<InputField> (panel + unit).text));
    }

    static void Type (string panel, DateTime time)
    {
        for (int i = 0; i < _units.Length; i++)
        {
            // Each format pads to its width, so 5 minutes is typed as "05".
            Program.Do ("type " + panel + _units[i] + " " + time.ToString (_formats[i]));
        }
    }

    /// <summary>
    /// Clicks the button and runs the frames until the batch has ended and the scene reloaded.
    /// </summary>
    static void Download (string button)
    {
        Runner runner = Find<Runner> ("Runner");
        Program.Do ("click " + button);
        // The click must have started a batch; otherwise the wait below could never end.
        Assert.True (runner.Downloading);
        RunUntil (() => Find<Runner> ("Runner") != runner);
    }

    static void RunUntil (Func<bool> done)
    {
        // Each pass runs one frame and then sleeps 2 ms, faster than Program's 16 ms. The
        // two-minute limit fails the test instead of letting it hang.
        DateTime limit = DateTime.Now.AddMinutes (2);
        while (!done ())
        {
            Assert.True (DateTime.Now < limit, "Timed out");
            Engine.Frame ();
            Thread.Sleep (2);
        }
    }

    static void AssertTile (ImageResult image, int x, int y, int tileX, int tileY)
    {
        // The decoded data runs top row first at 3 bytes a pixel, so pixel (x, y) starts at 3 * (y
        // * width + x).
        int i = 3 * (y * image.Width + x);
        Assert.InRange (image.Data[i], 8 * tileX - 6, 8 * tileX + 6);
        Assert.InRange (image.Data[i + 1], 8 * tileY - 6, 8 * tileY + 6);
    }
}
