/*
 * Stand-in for the language-model service (an OpenAI-style chat-completions server), which can't
 * be had here. It listens on 127.0.0.1 at the given port, prints each request body, checks the
 * Bearer key it was started with (401 and a JSON error otherwise) and answers with the text of the
 * reply file, read on each request. It makes up no content of its own.
 *
 *     dotnet run --project stubs/ChatServer -- PORT KEY REPLY_FILE
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ChatServer
{
    public sealed class ChatCompletionsServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string key;
        private readonly string replyFile;

        /// <summary>The chat-completions address to put in the mod's settings.</summary>
        public string Address { get; }

        /// <summary>The body of the last request received.</summary>
        public string LastRequest { get; private set; }

        public ChatCompletionsServer(int port, string key, string replyFile)
        {
            this.key = key;
            this.replyFile = replyFile;
            Address = $"http://127.0.0.1:{port}/v1/chat/completions";
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (listener.IsListening) {
                HttpListenerContext context;
                try {
                    context = await listener.GetContextAsync();
                } catch (Exception) {
                    return;
                }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            LastRequest = body;
            Console.WriteLine($"[chat-server] {context.Request.HttpMethod} {context.Request.Url.AbsolutePath}\n{body}");
            object reply;
            if (context.Request.HttpMethod != "POST") {
                context.Response.StatusCode = 405;
                reply = new { error = new { message = "only POST is served", type = "invalid_request_error" } };
            } else if (context.Request.Headers["Authorization"] != "Bearer " + key) {
                context.Response.StatusCode = 401;
                reply = new { error = new { message = "Invalid API key", type = "invalid_request_error" } };
            } else {
                string text = File.ReadAllText(replyFile, Encoding.UTF8);
                reply = new { choices = new[] { new { index = 0, message = new { role = "assistant", content = text }, finish_reason = "stop" } } };
            }
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(reply);
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose() => listener.Close();

        public static void Main(string[] args)
        {
            if (args.Length != 3) {
                Console.Error.WriteLine("usage: ChatServer PORT KEY REPLY_FILE");
                Environment.Exit(2);
            }
            using var server = new ChatCompletionsServer(int.Parse(args[0]), args[1], Path.GetFullPath(args[2]));
            Console.WriteLine("[chat-server] listening at " + server.Address);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
