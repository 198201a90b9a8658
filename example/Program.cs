// The start: plays the engine's part. It builds the scene that the scripts expect, runs the
// frames and carries out the UI input typed on standard input.
using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Takes the engine's place as host. Main loads the scene, reads standard input on a background
/// thread into a queue, and then runs a frame about every 16 ms, carrying out at most one queued
/// command before each frame. BuildScene is registered under "Main", so each LoadScene builds the
/// whole scene from scratch; it makes the named objects and fills the fields of Runner, Scraper,
/// DirectoryUI and the date panels. Do finds its targets with GameObject.Find, so the names given
/// in BuildScene are the names a command can use. PlayerPrefs are saved only when Do returns false
/// on quit.
/// </summary>
public static class Program
{
    public static string URLBase = "http://localhost:8080/";

    public static void Main (string[] args)
    {
        // BuildScene copies URLBase into the Scraper when it runs, so a change here counts only if
        // it comes before the next scene build.
        if (args.Length > 0) URLBase = args[0];

        Load ();

        ConcurrentQueue<string> commands = new ConcurrentQueue<string> ();
        Thread input = new Thread (() =>
        {
            string line;
            while ((line = Console.ReadLine ()) != null) commands.Enqueue (line);
            // End of input, for example a closed pipe, becomes a quit, so the loop still ends
            // through the path that saves PlayerPrefs.
            commands.Enqueue ("quit");
        });
        // As a background thread, a ReadLine still blocked when Main returns does not keep the
        // process alive.
        input.IsBackground = true;
        input.Start ();

        while (true)
        {
            // One command a frame, as a user can't type and click within one frame.
            if (commands.TryDequeue (out string command) && !Do (command))
            {
                PlayerPrefs.Save ();
                return;
            }

            Engine.Frame ();
            Thread.Sleep (16);
        }
    }

    /// <summary>
    /// Registers the scene, which Runner reloads by its name, and loads it at the next frame.
    /// </summary>
    public static void Load ()
    {
        SceneManager.Register ("Main", BuildScene);
        SceneManager.LoadScene ("Main");
    }

    /// <summary>
    /// Carries out one typed command: type, pick, click or quit. False on quit.
    /// </summary>
    public static bool Do (string command)
    {
        // A count of 3 keeps the rest of the line whole, so "type SavePath /tmp/my folder" gives
        // the words "type", "SavePath" and "/tmp/my folder", and a text with spaces survives.
        string[] words = command.Trim ().Split (' ', 3);
        // For "pick 0" this looks up an object named "0"; none exists, so target is null and
        // nothing depends on it.
        GameObject target = (words.Length > 1) ? GameObject.Find (words[1]) : null;
        InputField field = target?.GetComponent<InputField> ();
        Button button = target?.GetComponent<Button> ();

        if (words[0] == "quit") return false;

        if (words[0] == "type" && field != null)
        {
            // "type StartDay" with no text clears the field.
            field.text = (words.Length > 2) ? words[2] : string.Empty;
        }
        else if (words[0] == "pick" && words.Length == 2 && int.TryParse (words[1], out int value))
        {
            GameObject.Find ("Dataset").GetComponent<Dropdown> ().value = value;
        }
        else if (words[0] == "click" && button != null)
        {
            if (!button.interactable) Console.WriteLine (words[1] + " is disabled");
            // The message is printed before Click is called. Click returns without calling any
            // listener while the button is not interactable, so a disabled button only prints the
            // message.
            button.Click ();
        }
        else if (words[0] != string.Empty)
        {
            Console.WriteLine ("Unknown command or name: " + command + " (type <Field> [text], pick <n>, click <Button>, quit)");
        }
        return true;
    }

    public static void BuildScene ()
    {
        Transform canvas = Make ("Canvas", null);

        Runner runner = Make<Runner> ("Runner", canvas);
        runner.Scrape = runner.gameObject.AddComponent<Scraper> ();
        runner.Scrape.URLBase = URLBase;
        runner.Scrape.Datasets = new Dataset[]
        {
            new Dataset { Name = "True Color", URLBase = "truecolor" },
            new Dataset { Name = "Infrared", URLBase = "infrared" },
            new Dataset { Name = "Water Vapor", URLBase = "watervapor" },
            new Dataset { Name = "Visible", URLBase = "visible" },
            new Dataset { Name = "Airmass", URLBase = "airmass" }
        };

        DatePanel ("Start", runner, canvas);
        DatePanel ("End", runner, canvas);

        // 0 to 4 are the datasets, 5 is all of them.
        runner.DatasetDropdown = Make<Dropdown> ("Dataset", canvas);

        DirectoryUI directory = Make<DirectoryUI> ("SavePath", canvas);
        directory.PathInput = directory.gameObject.AddComponent<InputField> ();
        directory.DisableOnEmpty = new Button[]
        {
            MakeButton ("Download", canvas, runner.StartSingleDownload),
            MakeButton ("DownloadRange", canvas, runner.StartRangeDownload)
        };

        runner.ErrorText = Make<Text> ("ErrorText", canvas);
        runner.Whiteout = Make<Image> ("Whiteout", canvas);
        runner.DownloadPanel = Make<Image> ("DownloadPanel", canvas);

        Transform panel = runner.DownloadPanel.transform;
        runner.DownloadingTiles = Make ("DownloadingTiles", panel);
        // The 72 images match the 9 by 8 grid of tiles in one image, named "Image (0)" to "Image
        // (71)".
        for (int i = 0; i < 72; i++)
        {
            Make<Image> ("Image (" + i + ")", runner.DownloadingTiles);
        }
        runner.CurrentImageText = Make<Text> ("CurrentImageText", panel);

        RectTransform bar = (RectTransform)Make ("DownloadBar", panel);
        bar.sizeDelta = new Vector2 (404, 24);
        runner.ImageDownloadBar = Make<Image> ("ImageDownloadBar", bar);
        runner.TotalDownloadBar = Make<Image> ("TotalDownloadBar", bar);
        runner.DownloadBarText = Make<Text> ("DownloadBarText", panel);
    }

    /// <summary>
    /// The five fields of a time, named as Runner's fields, with a DateUI and its buttons.
    /// </summary>
    static void DatePanel (string prefix, Runner runner, Transform canvas)
    {
        DateUI date = Make<DateUI> (prefix + "Date", canvas);
        string[] units = { "Year", "Month", "Day", "Hour", "Minute" };
        Action<int>[] increments = { date.IncrementYear, date.IncrementMonth, date.IncrementDay, date.IncrementHour, date.IncrementMinute };

        for (int i = 0; i < units.Length; i++)
        {
            InputField field = Make<InputField> (prefix + units[i], canvas);
            // The Image sits on the same object as the field, so it can be found by the field's
            // name; the tests read its colour that way.
            field.gameObject.AddComponent<Image> ();
            // The name must match a field exactly: "Start" and "Year" give Runner.StartYear and
            // DateUI.YearInput. For a name either class lacks, GetField returns null and SetValue
            // throws, which stops the build.
            typeof (Runner).GetField (prefix + units[i]).SetValue (runner, field);
            typeof (DateUI).GetField (units[i] + "Input").SetValue (date, field);

            // These copies are made inside the loop, so each lambda captures its own unit. A
            // lambda that read increments[i] would see the shared loop variable at click time, by
            // then 5, and go out of range.
            Action<int> increment = increments[i];
            // Minutes step by 10, the other units by 1, in both directions.
            int step = (units[i] == "Minute") ? 10 : 1;
            MakeButton (prefix + units[i] + "Up", canvas, () => increment (step));
            MakeButton (prefix + units[i] + "Down", canvas, () => increment (-step));
        }

        MakeButton (prefix + "Newest", canvas, date.SetNewest);
        MakeButton (prefix + "Oldest", canvas, date.SetOldest);
    }

    static Transform Make (string name, Transform parent)
    {
        Transform transform = new GameObject (name).transform;
        // A null parent, as for the Canvas, leaves the object at the root.
        transform.parent = parent;
        return transform;
    }

    static T Make<T> (string name, Transform parent) where T : Component, new ()
    {
        return Make (name, parent).gameObject.AddComponent<T> ();
    }

    static Button MakeButton (string name, Transform parent, Action onClick)
    {
        Button button = Make<Button> (name, parent);
        button.onClick.AddListener (onClick);
        return button;
    }
}
