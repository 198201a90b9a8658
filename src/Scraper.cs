/*
 * Holds the dataset list and builds the strings the downloaders need: an 8 by 9 grid of tile URLs
 * for one moment, a compact timestamp used in both URLs and file names, and a readable label for
 * the UI.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;

[Serializable]
public class Dataset
{
    /// <summary>
    /// Name also serves as the output folder name and in the label; URLBase is appended to the
    /// scraper's own URLBase.
    /// </summary>
    public string Name;
    public string URLBase;
}

public class Scraper : MonoBehaviour
{
    public string URLBase;
    public string LocalURL;

    public Dataset[] Datasets;

    public string[][] GetTileURLs (Dataset DS, int year, int month, int day, int hour, int minute)
    {
        string[][] result = new string[8][];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = new string[9];
        }

        string baseURL = URLBase + DS.URLBase
            + "/Himawari/"
            + GetTimeString (year, month, day, hour, minute)
            + "/5/";

        for (int i = 0; i < result.Length; i++)
        {
            for (int j = 0; j < result[i].Length; j++)
            {
                // Column j maps to 23 + j and row i to 17 - i, so row 0, column 0 ends in
                // "/23/17.jpg" and row 7, column 8 ends in "/31/10.jpg".
                result[i][j] = baseURL
                    + (23 + j)
                    + "/"
                    + (17 - i)
                    + ".jpg";
            }
        }

        return result;
    }

    public string GetTimeString (int year, int month, int day, int hour, int minute)
    {
        // The minute is floored to its 10-minute step: 37 becomes 3 here and "30" below, and 0 to
        // 9 become "00".
        minute = Mathf.FloorToInt (minute / 10f);

        string resultYear = string.Empty + year;
        string resultMonth = (month < 10) ? ("0" + month) : (string.Empty + month);
        string resultDay = (day < 10) ? ("0" + day) : (string.Empty + day);
        string resultHour = (hour < 10) ? ("0" + hour) : (string.Empty + hour);
        string resultMinute = (minute == 0) ? "00" : (string.Empty + (minute * 10));

        // Month, day and hour are padded to two digits but the year is not: 2020, 3, 5, 7, 37
        // gives "202003050730".
        return resultYear + resultMonth + resultDay + resultHour + resultMinute;
    }

    public string GetPrettyTimeString (int year, int month, int day, int hour, int minute)
    {
        string resultYear = string.Empty + year;
        string resultDay = (day < 10) ? ("0" + day) : (string.Empty + day);
        string resultHour = (hour < 10) ? ("0" + hour) : (string.Empty + hour);
        // Unlike GetTimeString, the minute here is not floored; 5 shows as ":05".
        string resultMinute = (minute < 10) ? ("0" + minute) : (string.Empty + minute);

        // The same input gives "March 05, 2020 - 07:37".
        return GetMonthString (month) + " " + resultDay + ", " + resultYear
            + " - " + resultHour + ":" + resultMinute;
    }

    string GetMonthString (int month)
    {
        switch (month)
        {
            case 1: return "January";
            case 2: return "February";
            case 3: return "March";
            case 4: return "April";
            case 5: return "May";
            case 6: return "June";
            case 7: return "July";
            case 8: return "August";
            case 9: return "September";
            case 10: return "October";
            case 11: return "November";
            case 12: return "December";
            // Months outside 1 to 12 show as "???" instead of throwing.
            default: return "???";
        }
    }
}
