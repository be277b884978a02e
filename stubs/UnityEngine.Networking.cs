// Stand-in for the Unity engine's web requests (UnityEngine.Networking) for local file:// loads, written from the plug-in's calls.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly string url;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        internal AudioType audioType;

        public UnityWebRequest(string url) { this.url = url; }

        // Reads a file:// URL at once; the stand-in has no compressed-audio decoder, so audio bodies end in a processing error and GetContent gives no clip.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                var uri = new Uri(url);
                if (!uri.IsFile) throw new IOException("only file:// URLs are reachable");
                byte[] data = File.ReadAllBytes(uri.LocalPath);
                result = Result.DataProcessingError;
                error = "no decoder for " + audioType + " data (" + data.Length + " bytes read)";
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
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri) { audioType = audioType };
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => null;
    }
}
