/*
 * Downloads one picture as an 8 by 9 grid of 512-pixel tiles and saves it as a 4608 by 4096 JPEG
 * under the folder from the "SavePath" preference. DoDownload adds one TileDownloader component
 * per tile to this GameObject. Tile callbacks count finished tiles and store each texture. The
 * TrackProgress coroutine polls every frame until all 72 are in, then assembles and saves the
 * image, frees the textures and raises OnDownloadComplete. The first tile error aborts every tile
 * and raises OnDownloadError instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

public class ImageDownloader : MonoBehaviour
{
    public ImageDownloaderDelegate OnDownloadComplete;
    public ImageDownloaderDelegate OnDownloadError;
    public TileCompletedDelegate OnTileComplete;

    /// <summary>
    /// Rises by 1/72 per tile; Runner sets it to exactly 1 itself when an image finishes or fails.
    /// </summary>
    [Range(0, 1)] public float Progress;
    [Range(0, 72)] public int DownloadedTiles;

    public string Error;

    public Texture2D FinalTex;
    
    TileDownloader[][] Downloaders;
    public Texture2D[][] Textures;

    bool Aborted;
    public string OutputDirectory;
    public string OutputPath;

    public delegate void ImageDownloaderDelegate (ImageDownloader Caller);
    public delegate void TileCompletedDelegate (int XPos, int YPos, Texture2D Texture);

    public void DoDownload (Dataset dataset, string datetimestring, string[][] URLs)
    {
        string outputPath = PlayerPrefs.GetString ("SavePath");
        // The saved path must be non-empty, since its last character is read; a separator is added
        // only when missing, so a path with or without a trailing slash gives the same folder.
        if (outputPath[outputPath.Length - 1] != '/' && outputPath[outputPath.Length - 1] != '\\')
        {
            outputPath += "/";
        }

        OutputDirectory = outputPath + dataset.Name + "/";
        OutputPath = OutputDirectory + datetimestring + ".jpg";

        // Slot [i][j] holds the tile with YPos i and XPos j, and URLs must supply at least 8 rows
        // of 9 in the same layout.
        Downloaders = new TileDownloader[8][];
        Textures = new Texture2D[8][];

        for (int i = 0; i < Downloaders.Length; i++)
        {
            Downloaders[i] = new TileDownloader[9];
            Textures[i] = new Texture2D[9];

            for (int j = 0; j < Downloaders[i].Length; j++)
            {
                Downloaders[i][j] = gameObject.AddComponent<TileDownloader> ();
                Downloaders[i][j].XPos = j;
                Downloaders[i][j].YPos = i;
                Downloaders[i][j].OnDownloadError += HandleError;
                Downloaders[i][j].OnDownloadComplete += HandleTileComplete;
                Downloaders[i][j].StartDownload (URLs[i][j]);
            }
        }

        StartCoroutine (TrackProgress ());
    }

    IEnumerator TrackProgress ()
    {
        bool Completed = false;

        while (!Completed && !Aborted)
        {
            // Checked once per frame; an abort from HandleError ends the loop without saving
            // anything.
            if (DownloadedTiles == 72)
            {
                Completed = true;
                SaveImage (AssembleFinalImage ());
                Cleanup ();
                
                if (OnDownloadComplete != null)
                {
                    OnDownloadComplete (this);
                }
            }
            yield return null;
        }
    }

    byte[] AssembleFinalImage ()
    {
        // 9 columns × 512 = 4608 wide and 8 rows × 512 = 4096 high; each tile must be exactly 512
        // by 512 for its pixel block to fit.
        FinalTex = new Texture2D (4608, 4096);

        for (int i = 0; i < Textures.Length; i++)
        {
            for (int j = 0; j < Textures[i].Length; j++)
            {
                Color[] colors = Textures[i][j].GetPixels ();
                int startx = 512 * j;
                // Texture coordinates start at the bottom left, so tile row 0 is drawn at the top:
                // row 0, column 2 lands at x 1024, y 3584.
                int starty = 512 * (7 - i);
                int width = 512;
                int height = 512;

                FinalTex.SetPixels (startx, starty, width, height, colors);
            }
        }

        return FinalTex.EncodeToJPG (100);
    }

    void SaveImage (byte[] imageData)
    {
        Directory.CreateDirectory (OutputDirectory);

        // FileMode.Create replaces any earlier file for the same dataset and time.
        FileStream fs = File.Open (OutputPath, FileMode.Create);
        BinaryWriter bw = new BinaryWriter (fs);
        bw.Write (imageData);
        fs.Close ();
    }

    void Cleanup ()
    {
        Debug.Log ("Saved files as " + OutputPath);

        for (int i = 0; i < Textures.Length; i++)
        {
            for (int j = 0; j < Textures[i].Length; j++)
            {
                Destroy (Textures[i][j]);
            }
        }

        Destroy (FinalTex);
    }

    /// <summary>
    /// GetPixels runs row by row from the bottom. For XPos 0, columns x below 284 are dropped; for
    /// YPos 0, rows y below 95 are dropped. Tile (0, 0) therefore keeps 228 × 417 = 95076 pixels,
    /// another tile in column 0 keeps 228 × 512 = 116736, and another tile in row 0 keeps 512 × 417
    /// = 213504.
    /// </summary>
    Color[] GetColorsOfTile (Texture2D Source, int XPos, int YPos)
    {
        Color[] allColors = Source.GetPixels ();
        Color[] result = new Color[0];
        
        if (XPos == 0)
        {
            if (YPos == 0)
            {
                result = new Color[95076];

                int pos = 0;
                for (int i = 0; i < allColors.Length; i++)
                {
                    int x = i % 512;
                    int y = Mathf.FloorToInt (i / 512f);

                    if (x < 284) continue;
                    if (y < 95) continue;

                    result[pos] = allColors[i];
                    pos++;
                }
            }
            else
            {
                result = new Color[116736];
                
                int pos = 0;
                for (int i = 0; i < allColors.Length; i++)
                {
                    int x = i % 512;

                    if (x < 284) continue;

                    result[pos] = allColors[i];
                    pos++;
                }
            }
        }
        else if (YPos == 0)
        {
            result = new Color[213504];
            
            int pos = 0;
            for (int i = 0; i < allColors.Length; i++)
            {
                int y = Mathf.FloorToInt (i / 512f);

                if (y < 95) continue;

                result[pos] = allColors[i];
                pos++;
            }
        }
        else if (YPos == 7)
        {
            result = new Color[230400];
            
            int pos = 0;
            for (int i = 0; i < allColors.Length; i++)
            {
                int y = Mathf.FloorToInt (i / 512f);

                if (y > 62) continue;

                result[pos] = allColors[i];
                pos++;
            }
        }

        return result;
    }

    void HandleError (TileDownloader Caller)
    {
        // The message of the failing tile is kept, tagged with its grid position.
        Error = Caller.ErrorString + "(from tile [" + Caller.XPos + ", " + Caller.YPos + "])";

        for (int i = 0; i < Downloaders.Length; i++)
        {
            for (int j = 0; j < Downloaders[i].Length; j++)
            {
                Downloaders[i][j].Abort ();
            }
        }
        // Setting Aborted ends TrackProgress, so nothing is assembled or saved after an error.
        Aborted = true;

        if (OnDownloadError != null)
        {
            OnDownloadError (this);
        }
    }

    void HandleTileComplete (TileDownloader Caller)
    {
        DownloadedTiles++;
        Progress += 1f / 72f;

        // Stored at [YPos][XPos], matching the layout built in DoDownload.
        Textures[Caller.YPos][Caller.XPos] = Caller.DownloadedTexture;

        if (OnTileComplete != null)
        {
            OnTileComplete (Caller.XPos, Caller.YPos, Caller.DownloadedTexture);
        }
    }

    public void DestroyDownloaders ()
    {
        for (int i = 0; i < Downloaders.Length; i++)
        {
            for (int j = 0; j < Downloaders[i].Length; j++)
            {
                // Callbacks are cleared before destroying, so tile events no longer call back into
                // this downloader.
                Downloaders[i][j].OnDownloadComplete = null;
                Downloaders[i][j].OnDownloadError = null;
                Destroy (Downloaders[i][j].DownloadedTexture);
                Destroy (Downloaders[i][j]);
            }
        }
    }
}
