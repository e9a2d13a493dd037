// Stand-in for the MavNet fleet server: the HTTP API that melneMex calls
// (AssetPost, ResetSequenceNumber, PutFile, PutAnnotation, CommCheck, AssetFlush).
// Callers: src/mavnetNetComm.cs, src/melneMex/Mavnet.cs, src/Program.cs ResetSequenceCounter,
// src/ImgUploadStep.cs, src/melneMex/mavnetAnnotation.cs.
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MavnetCore.Mavlink;

namespace MavnetServer
{
    /// <summary>One MAVLink frame found in the "p" field of an AssetPost.</summary>
    public record AssetFrame(DateTime Time, string Serial, uint MsgId, byte SysId, byte CompId, int Len, string PayloadHex);

    /// <summary>One PutFile upload: the form fields, the uploaded file name and where it was saved.</summary>
    public record PutFileRecord(DateTime Time, Dictionary<string, string> Fields, string FileName, string SavedPath, long Size);

    /// <summary>One request as answered: method, path, HTTP status.</summary>
    public record RequestRecord(DateTime Time, string Method, string Path, int Status);

    public class MavnetServerStub
    {
        public string Prefix { get; }
        public string StoreDir { get; }

        /// <summary>Serials for which ResetSequenceNumber answers {"Status":"Error"}.</summary>
        public HashSet<string> RefuseReset { get; set; } = new();

        /// <summary>Optional line logger (Program sets it to the console).</summary>
        public Action<string> Log { get; set; }

        private readonly object _lock = new();
        private readonly List<AssetFrame> _frames = new();
        private readonly List<(string Serial, byte[] Payload)> _assetPosts = new();
        private readonly List<string> _resetRequests = new();
        private readonly List<PutFileRecord> _putFiles = new();
        private readonly List<string> _annotations = new();
        private readonly List<RequestRecord> _requests = new();
        private readonly Dictionary<string, List<byte>> _queued = new();

        private HttpListener _listener;
        private Task _loop;

        public MavnetServerStub(string prefix, string storeDir)
        {
            Prefix = prefix.EndsWith("/") ? prefix : prefix + "/";
            StoreDir = storeDir;
        }

        public IReadOnlyList<AssetFrame> Frames { get { lock (_lock) return _frames.ToList(); } }
        public IReadOnlyList<(string Serial, byte[] Payload)> AssetPosts { get { lock (_lock) return _assetPosts.ToList(); } }
        public IReadOnlyList<string> ResetRequests { get { lock (_lock) return _resetRequests.ToList(); } }
        public IReadOnlyList<PutFileRecord> PutFiles { get { lock (_lock) return _putFiles.ToList(); } }
        /// <summary>PutAnnotation bodies, each as one-line JSON.</summary>
        public IReadOnlyList<string> Annotations { get { lock (_lock) return _annotations.ToList(); } }
        public IReadOnlyList<RequestRecord> Requests { get { lock (_lock) return _requests.ToList(); } }

        /// <summary>Queue MAVLink bytes to hand to <paramref name="serial"/> in its next AssetPost answer.</summary>
        public void Queue(string serial, byte[] mavlinkBytes)
        {
            lock (_lock)
            {
                if (!_queued.TryGetValue(serial, out var q)) _queued[serial] = q = new List<byte>();
                q.AddRange(mavlinkBytes);
            }
        }

        public void Start()
        {
            Directory.CreateDirectory(Path.Combine(StoreDir, "files"));
            _listener = new HttpListener();
            _listener.Prefixes.Add(Prefix);
            _listener.Start();
            _loop = Task.Run(AcceptLoop);
        }

        public void Stop()
        {
            var l = _listener;
            _listener = null;
            if (l == null) return;
            try { l.Stop(); l.Close(); } catch (ObjectDisposedException) { }
            try { _loop?.Wait(2000); } catch (AggregateException) { }
        }

        private async Task AcceptLoop()
        {
            while (_listener != null && _listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception) { break; } // listener stopped
                _ = Task.Run(() => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string path = req.Url!.AbsolutePath;
            int status;
            string answer;
            try
            {
                byte[] body;
                using (var ms = new MemoryStream())
                {
                    req.InputStream.CopyTo(ms);
                    body = ms.ToArray();
                }
                (status, answer) = Dispatch(req, path, body);
            }
            catch (Exception ex)
            {
                status = 500;
                answer = Json(new { Status = "Error", Message = ex.Message });
            }
            lock (_lock) _requests.Add(new RequestRecord(DateTime.UtcNow, req.HttpMethod, path, status));
            Log?.Invoke($"{req.HttpMethod} {path} -> {status} {answer}");
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception) { } // client went away
        }

        private (int, string) Dispatch(HttpListenerRequest req, string path, byte[] body)
        {
            if (req.HttpMethod != "POST") return (405, Json(new { Status = "Error", Message = "POST only" }));

            if (path.StartsWith("/stub/queue/"))
            {
                string serial = Uri.UnescapeDataString(path.Substring("/stub/queue/".Length));
                if (serial == "" || body.Length == 0) return (400, Json(new { Status = "Error", Message = "serial and body required" }));
                Queue(serial, body);
                return (200, Json(new { Status = "OK", Queued = body.Length.ToString() }));
            }

            if (path.StartsWith("/stub/command/"))
                return Command(Uri.UnescapeDataString(path.Substring("/stub/command/".Length)), ParseObject(body));

            string auth = req.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ") || auth.Substring(7).Trim() == "")
                return (401, Json(new { Status = "Error", Message = "Not Authorized" }));

            switch (path)
            {
                case "/api/AssetPost": return AssetPost(body);
                case "/api/ResetSequenceNumber": return ResetSequenceNumber(body);
                case "/api/PutFile": return PutFile(req.ContentType, body);
                case "/api/PutAnnotation": return PutAnnotation(body);
                case "/api/CommCheck": return (200, Json(new { Status = "OK" }));
                case "/api/AssetFlush": return AssetFlush(body);
                default: return (404, Json(new { Status = "Error", Message = "Unknown endpoint" }));
            }
        }

        /// <summary>
        /// Queues a MAVNET_COMMAND for the asset, as the fleet server sends one: body {"command":"TAKEOFF","param1":10,...,
        /// "target_component":0}; its command_sequence follows the one in the asset's last state message.
        /// </summary>
        public (int, string) Command(string serial, JsonObject o)
        {
            if (!Enum.TryParse<MAVLink.MAVNET_CMD>(GetString(o, "command"), true, out var command))
                return (400, Json(new { Status = "Error", Message = "command: one of " + string.Join(",", Enum.GetNames<MAVLink.MAVNET_CMD>()) }));
            var state = Frames.LastOrDefault(f => f.Serial == serial && MAVLink.GetMessageInfo(f.MsgId)?.name.StartsWith("MAVNET_STATE_") == true);
            if (state == null) return (409, Json(new { Status = "Error", Message = "no state from the asset yet" }));
            var info = MAVLink.GetMessageInfo(state.MsgId);
            var payload = Convert.FromHexString(state.PayloadHex);
            Array.Resize(ref payload, Math.Max(payload.Length, info.length));
            var current = (uint)info.type.GetField("command_sequence").GetValue(MAVLink.Deserialize(info, payload));
            var cmd = new MAVLink.mavlink_mavnet_command_t { command = command, target_system = state.SysId };
            foreach (var field in cmd.GetType().GetFields().Where(f => f.Name.StartsWith("param") || f.Name == "target_component"))
                if (o?[field.Name] is JsonValue v) field.SetValue(cmd, Convert.ChangeType(v.GetValue<double>(), field.FieldType));
            cmd.command_sequence = MavnetCore.ArcCommands.nextCommandSequence(current, cmd);
            Queue(serial, new MavnetMessage().GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.MAVNET_COMMAND, cmd, 255, 0));
            return (200, Json(new { Status = "OK", command = command.ToString(), command_sequence = cmd.command_sequence }));
        }

        private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        private static string Json(object o) => JsonSerializer.Serialize(o, JsonOptions);

        private static JsonObject ParseObject(byte[] body)
        {
            try { return JsonNode.Parse(body) as JsonObject; }
            catch (JsonException) { return null; }
        }

        private static string GetString(JsonObject o, string key)
        {
            var n = o?[key];
            return n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        }

        private string TakeQueued(string serial)
        {
            lock (_lock)
            {
                if (serial == null || !_queued.TryGetValue(serial, out var q) || q.Count == 0) return null;
                _queued.Remove(serial);
                return Convert.ToBase64String(q.ToArray());
            }
        }

        private static string OkWithMavlink(string mavlink) =>
            mavlink == null ? Json(new { Status = "OK" }) : Json(new { Status = "OK", Mavlink = mavlink });

        private (int, string) AssetPost(byte[] body)
        {
            var o = ParseObject(body);
            string serial = GetString(o, "g");
            string p = GetString(o, "p");
            if (string.IsNullOrEmpty(serial) || p == null) return (400, Json(new { Status = "Error", Message = "g and p required" }));
            byte[] payload;
            try { payload = Convert.FromBase64String(p); }
            catch (FormatException) { return (400, Json(new { Status = "Error", Message = "p is not base64" })); }

            var now = DateTime.UtcNow;
            var frames = ParseFrames(now, serial, payload);
            lock (_lock)
            {
                _assetPosts.Add((serial, payload));
                _frames.AddRange(frames);
                var sb = new StringBuilder();
                foreach (var f in frames)
                    sb.Append(Json(new { time = f.Time.ToString("O"), serial = f.Serial, msgid = f.MsgId, sysid = f.SysId, compid = f.CompId, len = f.Len, payload = f.PayloadHex })).Append('\n');
                File.AppendAllText(Path.Combine(StoreDir, "assetpost.jsonl"), sb.ToString());
            }
            return (200, OkWithMavlink(TakeQueued(serial)));
        }

        /// <summary>Splits concatenated MAVLink 1 (0xFE) / 2 (0xFD) frames; bytes outside a frame are skipped, a truncated tail ends the scan.</summary>
        public static List<AssetFrame> ParseFrames(DateTime time, string serial, byte[] data)
        {
            var list = new List<AssetFrame>();
            int i = 0;
            while (i < data.Length)
            {
                if (data[i] == 0xFD && i + 10 <= data.Length)
                {
                    int len = data[i + 1];
                    int total = 12 + len + ((data[i + 2] & 0x01) != 0 ? 13 : 0);
                    if (i + total > data.Length) break;
                    uint msgid = (uint)(data[i + 7] | data[i + 8] << 8 | data[i + 9] << 16);
                    list.Add(new AssetFrame(time, serial, msgid, data[i + 5], data[i + 6], len, Convert.ToHexString(data, i + 10, len)));
                    i += total;
                }
                else if (data[i] == 0xFE && i + 6 <= data.Length)
                {
                    int len = data[i + 1];
                    int total = 8 + len;
                    if (i + total > data.Length) break;
                    list.Add(new AssetFrame(time, serial, data[i + 5], data[i + 3], data[i + 4], len, Convert.ToHexString(data, i + 6, len)));
                    i += total;
                }
                else
                {
                    i++;
                }
            }
            return list;
        }

        private (int, string) ResetSequenceNumber(byte[] body)
        {
            string serial = GetString(ParseObject(body), "SerialNumber");
            if (string.IsNullOrEmpty(serial)) return (400, Json(new { Status = "Error", Message = "SerialNumber required" }));
            lock (_lock) _resetRequests.Add(serial);
            return (200, Json(new { Status = RefuseReset.Contains(serial) ? "Error" : "OK" }));
        }

        private (int, string) AssetFlush(byte[] body)
        {
            string serial = GetString(ParseObject(body), "SerialNumber");
            return (200, OkWithMavlink(TakeQueued(serial)));
        }

        private (int, string) PutAnnotation(byte[] body)
        {
            var o = ParseObject(body);
            if (o == null) return (400, Json(new { Status = "Error", Message = "JSON object required" }));
            string line = o.ToJsonString(JsonOptions);
            lock (_lock)
            {
                _annotations.Add(line);
                File.AppendAllText(Path.Combine(StoreDir, "annotations.jsonl"), line + "\n");
            }
            return (200, Json(new { Status = "OK" }));
        }

        private static readonly Regex DispositionParam = new(@"([\w\*]+)\s*=\s*(""([^""]*)""|[^;]*)");

        private (int, string) PutFile(string contentType, byte[] body)
        {
            var m = Regex.Match(contentType ?? "", @"boundary=(""([^""]+)""|[^;\s]+)");
            if (!(contentType ?? "").StartsWith("multipart/form-data") || !m.Success)
                return (400, Json(new { Status = "Error", Message = "multipart/form-data with boundary required" }));
            string boundary = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[1].Value;

            var fields = new Dictionary<string, string>();
            string fileName = null;
            byte[] fileBytes = null;
            byte[] delim = Encoding.ASCII.GetBytes("--" + boundary);
            int pos = IndexOf(body, delim, 0);
            while (pos >= 0)
            {
                int start = pos + delim.Length;
                if (start + 2 <= body.Length && body[start] == '-' && body[start + 1] == '-') break; // closing delimiter
                start += 2; // CRLF after the delimiter
                int next = IndexOf(body, delim, start);
                if (next < 0) break;
                int end = next - 2; // CRLF before the next delimiter
                int headerEnd = IndexOf(body, "\r\n\r\n"u8.ToArray(), start);
                if (headerEnd < 0 || headerEnd > end) { pos = next; continue; }
                string headers = Encoding.UTF8.GetString(body, start, headerEnd - start);
                int dataStart = headerEnd + 4;
                byte[] data = body[dataStart..Math.Max(dataStart, end)];

                string name = null, fname = null, fnameStar = null;
                foreach (string h in headers.Split("\r\n"))
                {
                    if (!h.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (Match pm in DispositionParam.Matches(h))
                    {
                        string val = pm.Groups[3].Success ? pm.Groups[3].Value : pm.Groups[2].Value.Trim();
                        switch (pm.Groups[1].Value.ToLowerInvariant())
                        {
                            case "name": name = val; break;
                            case "filename": fname = val; break;
                            case "filename*": fnameStar = Uri.UnescapeDataString(Regex.Replace(val, "^[^']*'[^']*'", "")); break;
                        }
                    }
                }
                if (fnameStar != null || fname != null)
                {
                    fileName = Path.GetFileName(fnameStar ?? fname);
                    fileBytes = data;
                    if (name != null) fields[name] = fileName;
                }
                else if (name != null)
                {
                    fields[name] = Encoding.UTF8.GetString(data);
                }
                pos = next;
            }

            if (string.IsNullOrEmpty(fileName) || fileBytes == null || !fields.ContainsKey("SerialNumber"))
                return (400, Json(new { Status = "Error", Message = "file part and SerialNumber required" }));

            string saved = Path.Combine(StoreDir, "files", fileName);
            var rec = new PutFileRecord(DateTime.UtcNow, fields, fileName, saved, fileBytes.Length);
            lock (_lock)
            {
                File.WriteAllBytes(saved, fileBytes);
                _putFiles.Add(rec);
                File.AppendAllText(Path.Combine(StoreDir, "putfile.jsonl"),
                    Json(new { time = rec.Time.ToString("O"), file = fileName, saved, size = rec.Size, fields }) + "\n");
            }
            return (200, Json(new { Status = "OK" }));
        }

        private static int IndexOf(byte[] hay, byte[] needle, int from)
        {
            return from > hay.Length ? -1 : hay.AsSpan(from).IndexOf(needle) is int k && k >= 0 ? from + k : -1;
        }
    }
}
