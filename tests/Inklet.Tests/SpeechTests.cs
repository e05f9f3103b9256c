/*
 * Starts the speech service build on a free local port and waits until it accepts connections. It
 * then checks that synthesizeSpeech turns text into MPEG audio through both providers, and reports
 * unknown providers and unreachable endpoints as errors. The service process is killed in finally,
 * whatever the outcome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Inklet.Tests {
    /// <summary>Job 24: read aloud through the speech stand-in (stubs/speech) on a free port.</summary>
    public class SpeechTests {
        /// <summary>A port on 127.0.0.1 that nothing listens on.</summary>
        static int FreePort() {
            // Port 0 lets the system pick an unused port. The port is read from the bound endpoint
            // and released, so the service can bind it next.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void SpeechComesBackAsMp3() {
            int port = FreePort();
            // The service build lies three folders up from the build directory, in its bin folder
            // under the same last folder name as this build.
            string stub = Path.Combine(InkletProcess.BuildDirectory, "..", "..", "..", "stubs", "speech", "bin", Path.GetFileName(InkletProcess.BuildDirectory), "net10.0", "SpeechStub.dll");
            using (var service = Process.Start(new ProcessStartInfo("dotnet", "\"" + stub + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true }))
            using (var app = new InkletProcess()) {
                try {
                    // Makes up to 100 connection attempts 100 ms apart (about 10 s) until the
                    // service listens. A refused connection throws SocketException and is retried.
                    for (int i = 0; i < 100; i++) { try { new TcpClient("127.0.0.1", port).Close(); break; } catch (SocketException) { System.Threading.Thread.Sleep(100); } }
                    app.Call("hello");
                    Func<object, byte[]> speak = args => {
                        var result = app.Call("synthesizeSpeech", args);
                        Assert.Equal("audio/mpeg", result["mime"]);
                        byte[] audio = Convert.FromBase64String(result["data"]);
                        // An MPEG audio frame starts with eleven set bits.
                        Assert.True(audio[0] == 0xff && (audio[1] & 0xe0) == 0xe0);
                        return audio;
                    };
                    string edge = "ws://127.0.0.1:" + port + "/edge";
                    byte[] shortSpeech = speak(new { text = "你好", voice = "zh-CN-XiaoxiaoNeural", rate = "+10%", endpoint = edge });
                    byte[] longSpeech = speak(new { text = "你好，这是一段更长的朗读文字，用来比较音频的长度。", endpoint = edge });
                    // A longer text must give over twice the bytes of the short one, so the audio
                    // length follows the text.
                    Assert.True(longSpeech.Length > shortSpeech.Length * 2);
                    speak(new { text = "hello", provider = "openai", endpoint = "http://127.0.0.1:" + port + "/v1", apiKey = "key" });
                    Assert.Equal("不支持的语音服务。", app.Error("synthesizeSpeech", new { text = "hello", provider = "other" }));
                    // A second FreePort gives a port nothing listens on, so the call fails and its
                    // reason follows a fixed prefix.
                    Assert.StartsWith("语音合成失败：", app.Error("synthesizeSpeech", new { text = "hello", endpoint = "ws://127.0.0.1:" + FreePort() + "/edge" }));
                }
                finally { if (!service.HasExited) service.Kill(); }
            }
        }
    }
}
