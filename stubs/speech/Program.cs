// Stand-in for the read-aloud services that SpeechService calls, on 127.0.0.1 at the port given:
//   ws://127.0.0.1:PORT/edge          Edge's read-aloud WebSocket protocol (speech.config, ssml; audio frames, turn.end)
//   http://127.0.0.1:PORT/v1/audio/speech   an OpenAI-compatible route: POST {model, input, voice}
// The speech is real: espeak-ng speaks the text, lame encodes it to MP3.
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

int port = args.Length > 0 ? int.Parse(args[0]) : 5055;
var app = WebApplication.Create();
app.UseWebSockets();
app.Map("/edge", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    while (socket.State == WebSocketState.Open)
    {
        string message = await Receive(socket);
        if (message == null) break;
        // speech.config is skipped here, so the requested output format has no effect and the
        // audio is always lame's MP3. The real service honours outputFormat.
        if (!message.Contains("Path:ssml")) continue;
        string requestId = Regex.Match(message, "X-RequestId:(\\S+)").Groups[1].Value;
        var speak = XElement.Parse(message.Substring(message.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4));
        var voice = speak.Descendants().First(element => element.Name.LocalName == "voice");
        var prosody = voice.Descendants().FirstOrDefault(element => element.Name.LocalName == "prosody");
        byte[] audio = await Speak(speak.Value, (string)voice.Attribute("name"), (string)prosody?.Attribute("rate"), (string)prosody?.Attribute("pitch"));
        await SendText(socket, "X-RequestId:" + requestId + "\r\nContent-Type:application/json; charset=utf-8\r\nPath:turn.start\r\n\r\n{}");
        byte[] header = Encoding.UTF8.GetBytes("X-RequestId:" + requestId + "\r\nContent-Type:audio/mpeg\r\nPath:audio\r\n");
        for (int offset = 0; offset < audio.Length; offset += 4096)
        {
            int length = Math.Min(4096, audio.Length - offset);
            byte[] frame = new byte[2 + header.Length + length];
            frame[0] = (byte)(header.Length >> 8); frame[1] = (byte)header.Length;
            header.CopyTo(frame, 2);
            Array.Copy(audio, offset, frame, 2 + header.Length, length);
            await socket.SendAsync(frame, WebSocketMessageType.Binary, true, CancellationToken.None);
        }
        await SendText(socket, "X-RequestId:" + requestId + "\r\nContent-Type:application/json; charset=utf-8\r\nPath:turn.end\r\n\r\n{}");
    }
});
app.MapPost("/v1/audio/speech", async context =>
{
    // No Authorization header is checked and model is ignored here, whereas OpenAI's endpoint
    // rejects a request without a valid key and chooses the speech model from model.
    using var body = await JsonDocument.ParseAsync(context.Request.Body);
    string input = body.RootElement.TryGetProperty("input", out var text) ? text.GetString() : null;
    if (string.IsNullOrWhiteSpace(input)) { context.Response.StatusCode = 400; return; }
    string voice = body.RootElement.TryGetProperty("voice", out var name) ? name.GetString() : null;
    byte[] audio = await Speak(input, voice, null, null);
    context.Response.ContentType = "audio/mpeg";
    await context.Response.Body.WriteAsync(audio);
});
app.Run("http://127.0.0.1:" + port);

static async Task<string> Receive(WebSocket socket)
{
    var buffer = new byte[65536];
    using var message = new MemoryStream();
    WebSocketReceiveResult result;
    do
    {
        result = await socket.ReceiveAsync(buffer, CancellationToken.None);
        if (result.MessageType == WebSocketMessageType.Close) return null;
        message.Write(buffer, 0, result.Count);
    } while (!result.EndOfMessage);
    return Encoding.UTF8.GetString(message.ToArray());
}

static Task SendText(WebSocket socket, string text) => socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

// espeak-ng's voice from the language of a voice name such as zh-CN-XiaoxiaoNeural; rate "+10%" and
// pitch "+5Hz" as SSML gives them.
static async Task<byte[]> Speak(string text, string voice, string rate, string pitch)
{
    string language = (voice ?? "").Split('-')[0].ToLowerInvariant();
    language = language == "zh" ? "cmn" : language.Length == 2 ? language : "en";
    int speed = 175, height = 50;
    var percent = Regex.Match(rate ?? "", "^([+-]\\d+)%$");
    if (percent.Success) speed = Math.Max(80, 175 * (100 + int.Parse(percent.Groups[1].Value)) / 100);
    var hertz = Regex.Match(pitch ?? "", "^([+-]\\d+)Hz$");
    if (hertz.Success) height = Math.Clamp(50 + int.Parse(hertz.Groups[1].Value) / 2, 0, 99);
    var speak = new ProcessStartInfo("espeak-ng", new[] { "-v", language, "-s", speed.ToString(), "-p", height.ToString(), "--stdout", text }) { RedirectStandardOutput = true };
    var encode = new ProcessStartInfo("lame", new[] { "--quiet", "-", "-" }) { RedirectStandardInput = true, RedirectStandardOutput = true };
    using var espeak = Process.Start(speak);
    using var lame = Process.Start(encode);
    var copy = espeak.StandardOutput.BaseStream.CopyToAsync(lame.StandardInput.BaseStream).ContinueWith(_ => lame.StandardInput.Close());
    using var mp3 = new MemoryStream();
    await lame.StandardOutput.BaseStream.CopyToAsync(mp3);
    await copy;
    await Task.WhenAll(espeak.WaitForExitAsync(), lame.WaitForExitAsync());
    return mp3.ToArray();
}
