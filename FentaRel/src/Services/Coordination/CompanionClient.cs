using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace FentaRel.Services.Coordination
{
    // The local connection to Momentum Companion: one JSON request and one JSON answer per
    // call, each on its own line, over Companion's named pipe.
    internal static class CompanionClient
    {
        internal const string PipeName = "MomentumCompanion";
        internal const string ProcessName = "MomentumCompanion";

        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore
        };

        // True while a Companion process runs on this computer. Cheap enough for the timer.
        internal static bool IsRunning
        {
            get
            {
                try
                {
                    Process[] found = Process.GetProcessesByName(ProcessName);
                    foreach (Process process in found) process.Dispose();
                    return found.Length > 0;
                }
                catch { return false; }
            }
        }

        // Sends one request and waits at most timeoutMs for the whole exchange; a slower
        // Companion gives a TimeoutException.
        internal static WireResponse Send(WireRequest request, int timeoutMs)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            var watch = Stopwatch.StartNew();
            using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
            {
                try { pipe.Connect(Math.Max(1, timeoutMs)); }
                catch (TimeoutException)
                {
                    throw new TimeoutException("Momentum Companion did not answer in time.");
                }
                byte[] line = Encoding.UTF8.GetBytes(
                    JsonConvert.SerializeObject(request, Json) + "\n");
                pipe.Write(line, 0, line.Length);
                pipe.Flush();

                var reader = new StreamReader(pipe, new UTF8Encoding(false));
                var read = reader.ReadLineAsync();
                int left = timeoutMs - (int)watch.ElapsedMilliseconds;
                if (!read.Wait(Math.Max(1, left)))
                    throw new TimeoutException("Momentum Companion did not answer in time.");
                if (read.Result == null)
                    throw new IOException("Momentum Companion closed the connection without an answer.");
                return JsonConvert.DeserializeObject<WireResponse>(read.Result, Json)
                    ?? new WireResponse { Success = false, Error = "Momentum Companion sent an empty answer." };
            }
        }
    }
}
