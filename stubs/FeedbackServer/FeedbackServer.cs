// Replacement of the app's feedback upload endpoint: accepts POST /YOUR_APP_ID/upload (multipart: build, zip),
// saves what it got into a folder and prints one line per upload. Runs bound to 127.0.0.1 (see README).
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FeedbackServer
{
    public static class FeedbackServer
    {
        private static int uploads;

        /// <summary>Starts the endpoint at the address (e.g. http://127.0.0.1:5080), saving uploads under the folder.</summary>
        public static WebApplication Start(string url, string folder)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            WebApplication app = builder.Build();
            app.Urls.Add(url);
            app.MapPost("/YOUR_APP_ID/upload", (HttpRequest request) => Upload(request, folder));
            app.StartAsync().Wait();
            return app;
        }

        private static async Task<IResult> Upload(HttpRequest request, string folder)
        {
            IFormCollection form = await request.ReadFormAsync();
            IFormFile zip = form.Files["zip"];
            if (zip == null)
            {
                return Results.BadRequest("no zip");
            }
            string target = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Interlocked.Increment(ref uploads));
            Directory.CreateDirectory(target);
            using (FileStream file = File.Create(Path.Combine(target, "feedback.zip")))
            {
                await zip.CopyToAsync(file);
            }
            File.WriteAllText(Path.Combine(target, "build.txt"), form["build"].ToString().Trim());
            Console.WriteLine("[server] upload from {0}: {1} bytes saved in {2}", form["build"].ToString().Trim(), zip.Length, target);
            return Results.Ok();
        }

        public static void Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : "http://127.0.0.1:5080";
            string folder = args.Length > 1 ? args[1] : "feedback-uploads";
            WebApplication app = Start(url, folder);
            Console.WriteLine("[server] feedback endpoint at {0}, uploads saved in {1}", url, Path.GetFullPath(folder));
            app.WaitForShutdown();
        }
    }
}
