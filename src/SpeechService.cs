/*
 * Turns text into MP3 audio through one of two providers and returns it base64-encoded for the
 * page. SynthesizeAsync picks the speaker, with a custom voice winning over the chosen one, fills
 * defaults for empty settings and hands off to Edge or OpenAi. Every failure reaches the caller as
 * an IOException. Edge follows the read-aloud WebSocket exchange: a speech.config message, then an
 * SSML message, then binary audio frames until a turn.end text message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Inklet {
    /// <summary>
    /// Read aloud. "edge": Microsoft Edge's online read-aloud service over a WebSocket; "openai": an
    /// OpenAI-compatible /audio/speech endpoint. The answer is { mime, data } with data in base64.
    /// </summary>
    public static class SpeechService {
        public const string EdgeEndpoint="wss://speech.platform.bing.com/consumer/speech/synthesize/readaloud/edge/v1?TrustedClientToken=6A5AA1D4EAFF4E9FB37E23D68491D6F4";

        public static async Task<object> SynthesizeAsync(string text,string voice,string rate,string pitch,string provider,string endpoint,string model,string customVoice,string apiKey){
            if(string.IsNullOrWhiteSpace(text))throw new IOException("朗读内容为空。");
            string speaker=string.IsNullOrEmpty(customVoice)?voice:customVoice;
            byte[] audio;
            // IOExceptions, including the ones thrown here for empty input, pass through
            // unchanged. Anything else, such as a WebException, a WebSocketException or a
            // cancelled timeout, is wrapped with the original as inner exception, so callers catch
            // one type.
            try{
                if(provider=="edge")audio=await Edge(text,string.IsNullOrEmpty(speaker)?"zh-CN-XiaoxiaoNeural":speaker,string.IsNullOrEmpty(rate)?"+0%":rate,string.IsNullOrEmpty(pitch)?"+0Hz":pitch,string.IsNullOrEmpty(endpoint)?EdgeEndpoint:endpoint);
                else if(provider=="openai"){
                    if(string.IsNullOrEmpty(endpoint))throw new IOException("请先填写语音服务地址。");
                    audio=await OpenAi(text,string.IsNullOrEmpty(speaker)?"alloy":speaker,string.IsNullOrEmpty(model)?"tts-1":model,endpoint,apiKey);
                }
                else throw new IOException("不支持的语音服务。");
            }
            catch(IOException){throw;}
            catch(Exception error){throw new IOException("语音合成失败："+error.Message,error);}
            // A provider that answers without error but sends no bytes is still treated as a
            // failure.
            if(audio.Length==0)throw new IOException("语音服务没有返回音频。");
            // The MIME type is fixed: Edge is asked for MP3 below, and the OpenAI request sets no
            // response format, so that endpoint's default applies.
            return new{mime="audio/mpeg",data=Convert.ToBase64String(audio)};
        }

        static async Task<byte[]> Edge(string text,string voice,string rate,string pitch,string endpoint){
            // The invariant culture keeps weekday and month names in English whatever the system
            // locale is.
            string requestId=Guid.NewGuid().ToString("N"),timestamp=DateTime.UtcNow.ToString("ddd MMM dd yyyy HH:mm:ss 'GMT+0000 (Coordinated Universal Time)'",System.Globalization.CultureInfo.InvariantCulture);
            using(ClientWebSocket socket=new ClientWebSocket())
            using(CancellationTokenSource timeout=new CancellationTokenSource(30000)){
                // The default endpoint already has a query, so ConnectionId is joined with &. An
                // endpoint without a query gets ? instead.
                await socket.ConnectAsync(new Uri(endpoint+(endpoint.Contains("?")?"&":"?")+"ConnectionId="+requestId),timeout.Token);
                await Send(socket,"X-Timestamp:"+timestamp+"\r\nContent-Type:application/json; charset=utf-8\r\nPath:speech.config\r\n\r\n"+
                    "{\"context\":{\"synthesis\":{\"audio\":{\"metadataoptions\":{\"sentenceBoundaryEnabled\":\"false\",\"wordBoundaryEnabled\":\"false\"},\"outputFormat\":\"audio-24khz-48kbitrate-mono-mp3\"}}}}",timeout.Token);
                // Escaping keeps quotes, < and & in the voice, the prosody values or the text from
                // breaking the SSML markup.
                await Send(socket,"X-RequestId:"+requestId+"\r\nContent-Type:application/ssml+xml\r\nX-Timestamp:"+timestamp+"\r\nPath:ssml\r\n\r\n"+
                    "<speak version='1.0' xmlns='http://www.w3.org/2001/10/synthesis' xml:lang='zh-CN'><voice name='"+SecurityElement.Escape(voice)+"'><prosody pitch='"+SecurityElement.Escape(pitch)+"' rate='"+SecurityElement.Escape(rate)+"' volume='+0%'>"+SecurityElement.Escape(text)+"</prosody></voice></speak>",timeout.Token);
                MemoryStream audio=new MemoryStream();
                byte[] buffer=new byte[65536];
                while(true){
                    MemoryStream frame=new MemoryStream();
                    WebSocketReceiveResult received;
                    // A message may arrive in fragments; they are joined into frame until
                    // EndOfMessage or a Close arrives.
                    do{
                        received=await socket.ReceiveAsync(new ArraySegment<byte>(buffer),timeout.Token);
                        frame.Write(buffer,0,received.Count);
                    }while(!received.EndOfMessage&&received.MessageType!=WebSocketMessageType.Close);
                    if(received.MessageType==WebSocketMessageType.Close)throw new IOException("语音服务提前断开了连接。");
                    byte[] data=frame.ToArray();
                    if(received.MessageType==WebSocketMessageType.Text){
                        // Text messages other than turn.end, such as turn.start, are skipped.
                        if(Encoding.UTF8.GetString(data).Contains("Path:turn.end"))break;
                        continue;
                    }
                    // A binary frame: a two-byte big-endian header length, the header, then the audio.
                    if(data.Length<2)continue;
                    // For leading bytes 0x00 0x4A the header is 74 bytes long, so the audio begins
                    // at offset 76. Frames too short for their stated header are skipped.
                    int headerLength=data[0]<<8|data[1];
                    if(2+headerLength>data.Length)continue;
                    if(Encoding.UTF8.GetString(data,2,headerLength).Contains("Path:audio"))audio.Write(data,2+headerLength,data.Length-2-headerLength);
                }
                // The audio is complete by now, so a failed close is ignored.
                // CancellationToken.None keeps the close outside the 30-second timeout.
                try{await socket.CloseAsync(WebSocketCloseStatus.NormalClosure,"",CancellationToken.None);}catch(WebSocketException){}
                return audio.ToArray();
            }
        }

        static Task Send(ClientWebSocket socket,string message,CancellationToken token){
            return socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)),WebSocketMessageType.Text,true,token);
        }

        static async Task<byte[]> OpenAi(string text,string voice,string model,string endpoint,string apiKey){
            // Trimming the slash makes an endpoint ending in /v1 and one ending in /v1/ both reach
            // /v1/audio/speech.
            HttpWebRequest request=(HttpWebRequest)WebRequest.Create(endpoint.TrimEnd('/')+"/audio/speech");
            request.Method="POST";request.ContentType="application/json";request.Timeout=60000;
            if(!string.IsNullOrEmpty(apiKey))request.Headers["Authorization"]="Bearer "+apiKey;
            byte[] body=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string,object>{{"model",model},{"input",text},{"voice",voice}}));
            using(Stream stream=await request.GetRequestStreamAsync())stream.Write(body,0,body.Length);
            // An error status makes GetResponseAsync throw a WebException, which SynthesizeAsync
            // wraps.
            using(WebResponse response=await request.GetResponseAsync())
            using(Stream stream=response.GetResponseStream()){
                MemoryStream audio=new MemoryStream();
                await stream.CopyToAsync(audio);
                return audio.ToArray();
            }
        }
    }
}
