// Stand-in for the Unity engine's web requests (UnityEngine.Networking) for local file:// loads, written from the plug-in's calls.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError }

        internal readonly string url;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        internal byte[] data;

        public UnityWebRequest(string url) { this.url = url; }

        // Reads a file:// URL at once; there is no network, so any other URL fails to connect.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                var uri = new Uri(url);
                if (!uri.IsFile) throw new IOException("Cannot connect to destination host");
                data = File.ReadAllBytes(uri.LocalPath);
                result = Result.Success;
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e.Message;
            }
            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri);
    }

    public static class DownloadHandlerAudioClip
    {
        // The stand-in decodes no compressed audio: a fetched body gives a clip of no samples, named after its file.
        public static AudioClip GetContent(UnityWebRequest www) =>
            www.data == null ? null : AudioClip.Create(Path.GetFileNameWithoutExtension(new Uri(www.url).LocalPath), 0, 0, 0, false);
    }
}
