/*
 * Turns the dataset dropdown and the start and end date fields into a list of images, asks the
 * Scraper for each image's 72 tile URLs, and runs one ImageDownloader per image on this
 * GameObject. A single image starts at once; a range runs one image at a time through
 * DoRangeDownloads. DisplayFeedback redraws two progress bars each frame, while tile callbacks
 * fill a grid of 72 preview slots. HandleComplete and HandleError count finished and failed
 * images, and when their sum equals the number of downloaders the panel closes and the scene
 * reloads. Downloading blocks a second start until then.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class Runner : MonoBehaviour
{
    [Header ("Other Things")]
    public Scraper Scrape;

    public bool Downloading = false;
    public int TilesDownloaded;
    public int ImagesDownloaded;
    public int ImagesFailed;
    public int ImagesToDownload;
    public float Progress;
    public bool Aborted;

    [Header ("UI Input")]
    public Text ErrorText;
    public Dropdown DatasetDropdown;
    [Space (10)]
    public InputField StartYear;
    public InputField StartMonth;
    public InputField StartDay;
    public InputField StartHour;
    public InputField StartMinute;
    [Space (10)]
    public InputField EndYear;
    public InputField EndMonth;
    public InputField EndDay;
    public InputField EndHour;
    public InputField EndMinute;

    [Header ("UI Output")]
    public Image Whiteout;
    public Image DownloadPanel;
    public Transform DownloadingTiles;
    public Text CurrentImageText;

    Image[][] Tiles;

    public Image ImageDownloadBar;
    public Image TotalDownloadBar;
    public Text DownloadBarText;
    float DownloadBarWidth;

    ImageDownloader[] Downloaders;

    void Awake ()
    {
        // The panel starts active but scaled to zero and the overlay fully transparent, so
        // PopupDownloadWindow can grow and fade them in.
        Whiteout.gameObject.SetActive (true);
        DownloadPanel.gameObject.SetActive (true);
        DownloadPanel.transform.localScale = Vector3.zero;
        ErrorText.text = string.Empty;
        Whiteout.color = new Color (0.1568f, 0.1568f, 0.1568f, 0);

        DownloadBarWidth = ImageDownloadBar.transform.parent.GetComponent <RectTransform> ().rect.width - 4f;

        Tiles = new Image[8][];

        for (int i = 0; i < Tiles.Length; i++)
        {
            Tiles[i] = new Image[9];

            for (int j = 0; j < Tiles[i].Length; j++)
            {
                // Slots are found by name in row-major order: row 1, column 3 is "Image (12)".
                Tiles[i][j] = DownloadingTiles.Find ("Image (" + ((i * 9) + j) + ")").GetComponent <Image> ();
            }
        }
    }

    public void StartSingleDownload ()
    {
        if (Downloading) return;

        // Entry 5 stands for the first five datasets at one moment, so the end fields copy the
        // start fields and the range path queues five images.
        if (DatasetDropdown.value == 5)
        {
            EndYear.text = StartYear.text;
            EndMonth.text = StartMonth.text;
            EndDay.text = StartDay.text;
            EndHour.text = StartHour.text;
            EndMinute.text = StartMinute.text;

            StartRangeDownload ();
            return;
        }

        // int.Parse throws on empty or non-numeric text before Downloading is set or any coroutine
        // starts, so a bad field leaves nothing running.
        int year = int.Parse (StartYear.text);
        int month = int.Parse (StartMonth.text);
        int day = int.Parse (StartDay.text);
        int hour = int.Parse (StartHour.text);
        int minute = int.Parse (StartMinute.text);

        Downloading = true;

        StartCoroutine (PopupDownloadWindow ());

        string[][] urls = Scrape.GetTileURLs (
            Scrape.Datasets[DatasetDropdown.value],
            year,
            month,
            day,
            hour,
            minute
        );

        CurrentImageText.text = Scrape.Datasets[DatasetDropdown.value].Name
            + " - " + Scrape.GetPrettyTimeString (year, month, day, hour, minute);

        // A one-element array lets DisplayFeedback and the completion counts work the same way as
        // for a range.
        Downloaders = new ImageDownloader[1];

        Downloaders[0] = gameObject.AddComponent<ImageDownloader> ();
        Downloaders[0].OnTileComplete += HandleTileCompleted;
        Downloaders[0].OnDownloadError += HandleError;
        Downloaders[0].OnDownloadComplete += HandleComplete;
        Downloaders[0].DoDownload
        (
            Scrape.Datasets[DatasetDropdown.value],
            Scrape.GetTimeString (year, month, day, hour, minute),
            urls
        );

        ImagesToDownload = 1;

        StartCoroutine (DisplayFeedback ());
    }

    public void StartRangeDownload ()
    {
        if (Downloading) return;

        int year = int.Parse (StartYear.text);
        int month = int.Parse (StartMonth.text);
        int day = int.Parse (StartDay.text);
        int hour = int.Parse (StartHour.text);
        int minute = int.Parse (StartMinute.text);

        int maxYear = int.Parse (EndYear.text);
        int maxMonth = int.Parse (EndMonth.text);
        int maxDay = int.Parse (EndDay.text);
        int maxHour = int.Parse (EndHour.text);
        int maxMinute = int.Parse (EndMinute.text);

        Downloading = true;

        StartCoroutine (PopupDownloadWindow ());

        List<int[]> dates = new List<int[]> ();
        List<Dataset> datasets = new List<Dataset> ();

        // Each loop runs up to its end value, or on to the natural end of its unit (month 12, the
        // month's last day, hour 23, minute 50) while any outer part is still before its end. The
        // resets after each loop make later passes start at the beginning of the unit. Example:
        // 2020-01-31 23:50 to 2020-02-01 00:10 yields 23:50 on the 31st, then 00:00 and 00:10 on
        // the 1st.
        for (int i = year; i <= maxYear; i++)
        {
            for (int j = month; j <= maxMonth || (j <= 12 && i < maxYear); j++)
            {
                for (int k = day; k <= GetDaysInMonth (i, j) && (k <= maxDay || j < maxMonth || i < maxYear); k++)
                {
                    for (int l = hour; l <= maxHour || (l < 24 && (k < maxDay || (j < maxMonth || i < maxYear))); l++)
                    {
                        for (int m = minute; m <= maxMinute || (m <= 50 && (l < maxHour || (k < maxDay || (j < maxMonth || i < maxYear)))); m += 10)
                        {
                            if (DatasetDropdown.value == 5)
                            {
                                // With entry 5 the same moment is added once for each of datasets
                                // 0 to 4, keeping dates and datasets the same length and aligned
                                // by index.
                                for (int number = 0; number < 5; number++)
                                {
                                    dates.Add (new int[] { i, j, k, l, m });
                                    datasets.Add (Scrape.Datasets [number]);
                                }
                            }
                            else
                            {
                                dates.Add (new int[] { i, j, k, l, m });
                                datasets.Add (Scrape.Datasets[DatasetDropdown.value]);
                            }
                        }
                        minute = 0;
                    }
                    hour = 0;
                    minute = 0;
                }
                day = 1;
                hour = 0;
                minute = 0;
            }
            month = 1;
            day = 1;
            hour = 0;
            minute = 0;
        }

        // One 8 by 9 URL grid per image, all built before any download starts.
        string[][][] urls = new string[dates.Count][][];

        for (int i = 0; i < urls.Length; i++)
        {
            urls[i] = Scrape.GetTileURLs (
                datasets[i],
                dates[i][0],
                dates[i][1],
                dates[i][2],
                dates[i][3],
                dates[i][4]
            );
        }

        Downloaders = new ImageDownloader[dates.Count];
        ImagesToDownload = dates.Count;

        StartCoroutine (DoRangeDownloads (urls, dates.ToArray (), datasets.ToArray ()));

        StartCoroutine (DisplayFeedback ());
    }

    int GetDaysInMonth (int year, int month)
    {
        if (month == 1
            || month == 3
            || month == 5
            || month == 7
            || month == 8
            || month == 10
            || month == 12)
        {
            return 31;
        }
        else if (month == 2)
        {
            // Years divisible by 4 get a 29-day February: 2024 gives 29, 2023 gives 28.
            return (year % 4 == 0) ? 29 : 28;
        }
        else
        {
            return 30;
        }
    }

    IEnumerator DoRangeDownloads (string[][][] URLs, int[][] dates, Dataset[] datasets)
    {
        // Images run strictly one after another: the next starts only once the current one's
        // Progress reaches 1, which HandleComplete and HandleError set directly.
        for (int i = 0; i < Downloaders.Length; i++)
        {
            CurrentImageText.text = datasets[i].Name + " - " + Scrape.GetPrettyTimeString (dates[i][0], dates[i][1], dates[i][2], dates[i][3], dates[i][4]) + ".jpg";

            Downloaders[i] = gameObject.AddComponent<ImageDownloader>();
            Downloaders[i].OnTileComplete += HandleTileCompleted;
            Downloaders[i].OnDownloadError += HandleError;
            Downloaders[i].OnDownloadComplete += HandleComplete;
            Downloaders[i].DoDownload(
                datasets[i],
                Scrape.GetTimeString(dates[i][0], dates[i][1], dates[i][2], dates[i][3], dates[i][4]),
                URLs[i]
            );

            while (Downloaders[i].Progress < 1)
            {
                yield return null;
            }
        }

        // After the last image the ImageDownloader components themselves are removed; the handlers
        // have already destroyed their tile downloaders.
        for (int i = 0; i < Downloaders.Length; i++)
        {
            Destroy (Downloaders[i]);
        }
    }

    IEnumerator DisplayFeedback ()
    {
        // The images done, downloaded or failed, double as the index of the image in flight, so
        // the loop stops before the index runs past the array.
        while (ImagesDownloaded + ImagesFailed < Downloaders.Length && !Aborted)
        {
            Progress = 0;

            for (int i = 0; i < Downloaders.Length; i++)
            {
                // Finished images count whole and the one in flight adds its fraction: 1 done, 0
                // failed, the current one at 0.5 and 4 images give (1 + 0.5) / 4 = 0.375.
                Progress = (ImagesDownloaded + ImagesFailed + Downloaders[ImagesDownloaded + ImagesFailed].Progress) / Downloaders.Length;
            }

            ImageDownloadBar.rectTransform.offsetMin = new Vector2(-2, 2);
            // The right edge moves from -DownloadBarWidth at 0 to 2 at 1, so the bar fills from
            // the left; the width is measured once in Awake.
            ImageDownloadBar.rectTransform.offsetMax = new Vector2(Mathf.Lerp (-DownloadBarWidth, 2, Downloaders[ImagesDownloaded + ImagesFailed].Progress), -2);

            TotalDownloadBar.rectTransform.offsetMin = new Vector2(-2, 2);
            TotalDownloadBar.rectTransform.offsetMax = new Vector2(Mathf.Lerp (-DownloadBarWidth, 2, Progress), -2);

            DownloadBarText.text = "Downloading Image " + (ImagesDownloaded + ImagesFailed + 1) + " of " + Downloaders.Length;
            if (ImagesFailed > 0) DownloadBarText.text += " (" + ImagesFailed + " failed)";

            yield return null;
        }
    }

    void HandleTileCompleted (int x, int y, Texture2D Tex)
    {
        // Each tile texture is taken as 512 by 512, with x the column and y the row reported by
        // ImageDownloader.
        Tiles[y][x].sprite = Sprite.Create (Tex, new Rect (0, 0, 512, 512), new Vector2 (0.5f, 0.5f));
        Tiles[y][x].color = Color.white;
    }

    void HandleError (ImageDownloader Caller)
    {
        Debug.LogError ("Error from " + Caller.OutputPath + ": " + Caller.Error);

        // Callbacks are cleared first so the failed downloader raises nothing further, then
        // Progress is forced to 1 so DoRangeDownloads moves on to the next image.
        Caller.OnDownloadComplete = null;
        Caller.OnDownloadError = null;
        Caller.OnTileComplete = null;

        ErrorText.text = Caller.Error;

        Caller.Progress = 1;
        Caller.DestroyDownloaders ();

        ImagesFailed++;

        // Failures count toward the total, so a range with failed images still closes the panel
        // once every image has finished or failed.
        if (ImagesDownloaded + ImagesFailed == Downloaders.Length)
        {
            Progress = 1;
            DownloadBarText.text = "Download Complete";
            StartCoroutine (PopdownDownloadWindow ());
        }
    }

    void HandleComplete (ImageDownloader Caller)
    {
        ImagesDownloaded++;
        Caller.Progress = 1;

        Caller.OnDownloadComplete = null;
        Caller.OnDownloadError = null;
        Caller.OnTileComplete = null;

        // Previews are hidden and their sprites destroyed so the next image starts on an empty
        // grid.
        for (int i = 0; i < Tiles.Length; i++)
        {
            for (int j = 0; j < Tiles[i].Length; j++)
            {
                Tiles[i][j].color = new Color (1, 1, 1, 0);
                Destroy (Tiles[i][j].sprite);
            }
        }

        Caller.DestroyDownloaders ();

        Debug.LogFormat ("Images downloaded {0}, Images in total {1}", ImagesDownloaded, Downloaders.Length);

        if (ImagesDownloaded + ImagesFailed == Downloaders.Length)
        {
            Progress = 1;
            StartCoroutine (PopdownDownloadWindow ());
        }
    }

    /// <summary>
    /// Over half a second the overlay fades to opaque and the panel scales from 0 to 1; the final
    /// values are set afterward because the loop stops before i reaches 1.
    /// </summary>
    IEnumerator PopupDownloadWindow ()
    {
        Color whiteoutTar = new Color (0.1568f, 0.1568f, 0.1568f);

        for (float i = 0; i < 1; i += Time.deltaTime / 0.5f)
        {
            Whiteout.color = Color.Lerp (new Color (0.1568f, 0.1568f, 0.1568f, 0), whiteoutTar, i);
            DownloadPanel.transform.localScale = Vector3.one * Mathf.Lerp (0, 1, i);
            yield return null;
        }

        Whiteout.color = whiteoutTar;
        DownloadPanel.transform.localScale = Vector3.one;
    }

    IEnumerator PopdownDownloadWindow ()
    {
        yield return new WaitForSeconds (2);

        for (float i = 0; i < 1; i += Time.deltaTime / 0.5f)
        {
            Whiteout.color = Color.Lerp (new Color (0.1568f, 0.1568f, 0.1568f), new Color (0.1568f, 0.1568f, 0.1568f, 0), i);
            DownloadPanel.transform.localScale = Vector3.one * Mathf.Lerp (1, 0, i);
            yield return null;
        }

        Whiteout.color = new Color (0.1568f, 0.1568f, 0.1568f, 0);
        DownloadPanel.transform.localScale = Vector3.zero;

        // Reloading the active scene resets the UI and every counter here, Downloading included,
        // for the next run.
        SceneManager.LoadScene (SceneManager.GetActiveScene ().name);
    }

    IEnumerator RunSingleDownload ()
    {
        while (Downloading)
        {
            yield return null;
        }
    }
}
