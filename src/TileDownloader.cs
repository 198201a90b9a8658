using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

using System;

public class TileDownloader : MonoBehaviour
{

    public delegate void TileDownloaderDelegate(TileDownloader Caller);

    public TileDownloaderDelegate OnDownloadComplete;
    public TileDownloaderDelegate OnDownloadError;

    public string URL;
    public int XPos, YPos;

    public bool Downloading;

    [Range(0, 1)]
    public float Progress;

    public Texture2D DownloadedTexture;

    private bool Aborted;
    public string ErrorString = "No Errors";

    /// <summary>
    /// Begins downloading a tile.
    /// </summary>
    public void StartDownload(String WebURL)
    {
        // One download per component at a time; a second call while busy is ignored and keeps the
        // first URL.
        if (Downloading)
            return;

        URL = WebURL;
        Aborted = false;
        Downloading = true;
        StartCoroutine(RunDownload(WebURL));
    }

    /// <summary>
    /// Abort this tile download and stop attempting to download it.
    /// </summary>
    public void Abort()
    {
        Aborted = true;
    }

    /// <summary>
    /// An IEnumerator for grabbing tiles from the web.
    /// </summary>
    IEnumerator RunDownload(String WebURL)
    {
        using WWW Downloader = new WWW(WebURL);
        yield return Downloader;

        if (!string.IsNullOrEmpty(Downloader.error))
        {
            ErrorString = Downloader.error;
            // Aborted only suppresses this callback; the request itself keeps running.
            if (OnDownloadError != null && !Aborted)
                OnDownloadError(this);
            // Cleared after the error callback runs, so listeners still see Downloading as true.
            Downloading = false;
            yield break;
        }

        // Kept even if a later abort happens during the wait below.
        DownloadedTexture = Downloader.texture;

        //Wait a random amount of time before accepting the tile.
        yield return new WaitForSeconds(UnityEngine.Random.Range(0f, 5f));

        if (OnDownloadComplete != null && !Aborted)
            OnDownloadComplete(this);
        Downloading = false;
    }
}
