// A plain stand-in of the Unity engine, for running the scripts of src/ here: textures, waits
// and web requests. Only what src/ and the start call.
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    /// <summary>
    /// Keeps its pixels as bytes, 3 a pixel, bottom row first as in Unity.
    /// </summary>
    public class Texture2D : Object
    {
        public int width { get; }
        public int height { get; }

        byte[] _rgb;

        public Texture2D (int width, int height)
        {
            this.width = width;
            this.height = height;
            _rgb = new byte[width * height * 3];
        }

        internal static Texture2D FromJPG (byte[] jpg)
        {
            ImageResult image = ImageResult.FromMemory (jpg, StbImageSharp.ColorComponents.RedGreenBlue);
            Texture2D texture = new Texture2D (image.Width, image.Height);
            texture._rgb = Flip (image.Data, image.Width, image.Height);
            return texture;
        }

        public Color[] GetPixels ()
        {
            Color[] colors = new Color[width * height];
            for (int i = 0; i < colors.Length; i++)
            {
                colors[i] = new Color (_rgb[3 * i] / 255f, _rgb[3 * i + 1] / 255f, _rgb[3 * i + 2] / 255f);
            }
            return colors;
        }

        public void SetPixels (int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int row = 0; row < blockHeight; row++)
            {
                for (int column = 0; column < blockWidth; column++)
                {
                    Color color = colors[row * blockWidth + column];
                    int i = 3 * ((y + row) * width + x + column);
                    _rgb[i] = ToByte (color.r);
                    _rgb[i + 1] = ToByte (color.g);
                    _rgb[i + 2] = ToByte (color.b);
                }
            }
        }

        public byte[] EncodeToJPG (int quality)
        {
            MemoryStream stream = new MemoryStream ();
            new ImageWriter ().WriteJpg (Flip (_rgb, width, height), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlue, stream, quality);
            return stream.ToArray ();
        }

        internal override void OnDestroyed ()
        {
            _rgb = null;
        }

        static byte ToByte (float value) => (byte)Math.Clamp (MathF.Round (value * 255), 0, 255);

        /// <summary>
        /// Turns rows top first into bottom first, and back.
        /// </summary>
        static byte[] Flip (byte[] rows, int width, int height)
        {
            byte[] flipped = new byte[rows.Length];
            int stride = 3 * width;
            for (int y = 0; y < height; y++)
            {
                Array.Copy (rows, y * stride, flipped, (height - 1 - y) * stride, stride);
            }
            return flipped;
        }
    }

    public class Sprite : Object
    {
        public static Sprite Create (Texture2D texture, Rect rect, Vector2 pivot) => new Sprite ();
    }

    /// <summary>
    /// What a coroutine may yield besides null: it resumes once Done.
    /// </summary>
    public abstract class YieldInstruction
    {
        internal abstract bool Done { get; }
    }

    public class WaitForSeconds : YieldInstruction
    {
        readonly float _until;

        public WaitForSeconds (float seconds)
        {
            _until = Time.time + seconds;
        }

        internal override bool Done => Time.time >= _until;
    }

    /// <summary>
    /// Sends its GET at once, off the frame loop.
    /// </summary>
    public class WWW : YieldInstruction, IDisposable
    {
        static readonly HttpClient _client = new HttpClient ();

        readonly Task<byte[]> _request;

        public WWW (string url)
        {
            _request = Fetch (url);
        }

        internal override bool Done => _request.IsCompleted;

        public string error => _request.IsFaulted ? _request.Exception.InnerException.Message : null;

        public Texture2D texture => Texture2D.FromJPG (_request.Result);

        /// <summary>
        /// Nothing is left to free: Fetch releases the response as soon as it has been read.
        /// </summary>
        public void Dispose ()
        {
        }

        static async Task<byte[]> Fetch (string url)
        {
            using HttpResponseMessage response = await _client.GetAsync (url);
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException ((int)response.StatusCode + " " + response.ReasonPhrase);
            }
            return await response.Content.ReadAsByteArrayAsync ();
        }
    }
}
