// A small working stand-in of the satellite tile server, which can't be had here. It serves
// GET /<product>/Himawari/<yyyyMMddHHmm>/5/<x>/<y>.jpg for a time not after now (UTC) as a 512x512
// JPEG of red 8x, green 8y and a blue from the product and the time; anything else is 404.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using StbImageWriteSharp;

public static class TileServer
{
    static readonly string[] _products = { "truecolor", "infrared", "watervapor", "visible", "airmass" };
    static readonly Regex _tile = new Regex (@"^/(\w+)/Himawari/(\d{12})/5/(\d+)/(\d+)\.jpg$");

    public static void Main (string[] args)
    {
        string prefix = (args.Length > 0) ? args[0] : "http://localhost:8080/";
        Start (prefix);
        Console.WriteLine ("Tile server listening on " + prefix);
        Thread.Sleep (Timeout.Infinite);
    }

    public static HttpListener Start (string prefix)
    {
        HttpListener listener = new HttpListener ();
        listener.Prefixes.Add (prefix);
        listener.Start ();
        Task.Run (async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = await listener.GetContextAsync ();
                _ = Task.Run (() => Serve (context));
            }
        });
        return listener;
    }

    static void Serve (HttpListenerContext context)
    {
        Match match = _tile.Match (context.Request.Url.AbsolutePath);
        int product = match.Success ? Array.IndexOf (_products, match.Groups[1].Value) : -1;

        if (product < 0
            || !DateTime.TryParseExact (match.Groups[2].Value, "yyyyMMddHHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime time)
            || time > DateTime.UtcNow)
        {
            context.Response.StatusCode = 404;
            context.Response.Close ();
            return;
        }

        byte red = (byte)(8 * int.Parse (match.Groups[3].Value));
        byte green = (byte)(8 * int.Parse (match.Groups[4].Value));
        byte blue = (byte)(40 * product + time.Minute);
        byte[] pixels = new byte[512 * 512 * 3];
        for (int i = 0; i < pixels.Length; i += 3)
        {
            pixels[i] = red;
            pixels[i + 1] = green;
            pixels[i + 2] = blue;
        }

        MemoryStream jpg = new MemoryStream ();
        new ImageWriter ().WriteJpg (pixels, 512, 512, ColorComponents.RedGreenBlue, jpg, 90);
        context.Response.ContentType = "image/jpeg";
        context.Response.Close (jpg.ToArray (), false);
    }
}
