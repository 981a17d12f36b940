/*
 * Keeps one printer's status flowing to a callback as JSON, from a background worker thread. Run
 * picks a transport from the model: an HTTP poll with an API key, an HTTP poll of printer object
 * queries, a WebSocket feed, or otherwise a hand-built MQTT 3.1.1 client over TLS whose payloads
 * go to Report. The HTTP and WebSocket paths hand their readings to Show. Show and Report both
 * fold readings into the shared seen dictionary under the same field names, and Send turns it into
 * a message, dropping one identical to the last. When a path throws, Run reports OFFLINE, waits
 * with a doubling backoff and reconnects until Stop is called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

internal class PrinterLink {
    private readonly int index;
    private readonly int port;
    private readonly int webPort;
    private readonly string name;
    private readonly PrinterInfo info;
    /// <summary>
    /// Receives each serialized status message; called from the worker thread, and from the
    /// constructor when the printer is not set up.
    /// </summary>
    private readonly Action<string> say;
    /// <summary>
    /// Set by Stop from another thread; every loop checks it between steps, and Send emits nothing
    /// once it is set.
    /// </summary>
    private volatile bool stop;
    /// <summary>
    /// The current MQTT socket, kept so Stop can close it and unblock a pending read; Run closes
    /// and clears it after each attempt.
    /// </summary>
    private volatile TcpClient tcp;
    /// <summary>
    /// The current WebSocket, exposed for the same reason so Stop can abort it.
    /// </summary>
    private volatile ClientWebSocket ws;
    /// <summary>
    /// TLS stream of the current MQTT session; the read loop's thread and the ping timer both write
    /// to it, serialized by gate.
    /// </summary>
    private Stream net;
    private string serial;
    /// <summary>
    /// True once any status arrived during the current attempt; Run uses it to reset the backoff
    /// and to tell "No reply" apart from a plain failure.
    /// </summary>
    private bool got;
    /// <summary>
    /// Latest merged values keyed by MQTT field names, which the other transports also fill through
    /// Show; the dictionary is also its own lock.
    /// </summary>
    private readonly Dictionary<string, object> seen = new Dictionary<string, object>();
    private readonly object gate = new object();
    /// <summary>
    /// Last JSON handed to say, so an unchanged status is not sent twice.
    /// </summary>
    private string lastSent = string.Empty;
    /// <summary>
    /// Common name from the certificate of the latest TLS handshake, filled in by the validation
    /// callback.
    /// </summary>
    private string certName = string.Empty;

    /// <summary>
    /// port applies only to the MQTT session; a webPort of 0 lets each HTTP or WebSocket path use
    /// its default ports.
    /// </summary>
    public PrinterLink(int index, string name, PrinterInfo info, Action<string> say, int port = 8883, int webPort = 0) {
        this.index = index;
        this.name = name;
        this.info = info;
        this.say = say;
        this.port = port;
        this.webPort = webPort;
        // An unconfigured printer gets one OFFLINE message and no worker thread, so it never
        // connects.
        if (!info.Ready) { Send("OFFLINE", "Not set up"); return; }
        System.Threading.Thread worker = new System.Threading.Thread(Run);
        // Background, so a running link never keeps the process alive.
        worker.IsBackground = true;
        worker.Start();
    }

    /// <summary>
    /// Closing the socket or aborting the WebSocket makes a blocked read throw, so the worker wakes
    /// instead of waiting out its timeout.
    /// </summary>
    public void Stop() {
        stop = true;
        TcpClient t = tcp;
        if (t != null) try { t.Close(); } catch (Exception) { }
        ClientWebSocket w = ws;
        if (w != null) try { w.Abort(); } catch (Exception) { }
    }

    private void Run() {
        // Backoff in seconds: 5, 10, 20, 40, then 60 for each later failure, reset to 5 whenever
        // the previous attempt received data.
        int delay = 5;
        while (!stop) {
            string reason = "Offline";
            got = false;
            // Each path returns normally only once stop is set; a missing code or serial forces a
            // 60 s wait, and an MQTT socket that connected but never produced a report is shown as
            // "No reply".
            try {
                // A model matched here with an access code is polled through the API-key path,
                // without one through printer object queries.
                if (PrinterInfo.IsKlipper(info.Model)) {
                    if (info.Code.Length > 0) Octo(); else Klipper();
                } else if (PrinterInfo.IsK1(info.Model)) Creality();
                else Session();
            } catch (UnauthorizedAccessException e) { reason = e.Message; delay = 60; }
            catch (Exception) { if (tcp != null && tcp.Connected && !got) reason = "No reply"; }
            finally { try { if (tcp != null) tcp.Close(); } catch (Exception) { } tcp = null; }

            if (stop) break;
            // A connection that delivered data restarts the schedule, so a printer that just
            // dropped is retried after 5 s, then 10 s.
            if (got) delay = 5;
            // Values from the lost connection are dropped so the next one does not inherit a stale
            // job or layer.
            lock (seen) seen.Clear();
            Send("OFFLINE", reason);
            // Sleeps in 100 ms slices so Stop takes effect within a tenth of a second.
            for (int i = 0; i < delay * 10 && !stop; i++) System.Threading.Thread.Sleep(100);
            delay = Math.Min(60, delay * 2);
        }
    }

    private void Session() {
        TcpClient client = new TcpClient();
        tcp = client;
        IAsyncResult connecting = client.BeginConnect(info.Address, port, null, null);
        // Connecting is capped at 6 s; EndConnect then rethrows any connect error.
        if (!connecting.AsyncWaitHandle.WaitOne(6000)) throw new IOException("no answer");
        client.EndConnect(connecting);
        // The 70 s receive timeout outlasts the 25 s ping interval below, so a read only times out
        // when pings go unanswered too.
        client.ReceiveTimeout = 70000;
        client.SendTimeout = 10000;
        SslStream ssl = new SslStream(client.GetStream(), false,
            delegate(object o, X509Certificate cert, X509Chain chain, SslPolicyErrors e) {
                // Records the certificate's common name and accepts the handshake, so the serial
                // check below can use that name.
                certName = cert == null ? string.Empty : NameOn(cert.Subject);
                return true;
            });
        ssl.AuthenticateAsClient(info.Address, null, SslProtocols.Tls12, false);
        net = ssl;
        // Without a configured serial the certificate name is used; with both present they must
        // match, ignoring case.
        serial = info.Serial.Length > 0 ? info.Serial : certName;
        if (serial.Length == 0) throw new UnauthorizedAccessException("Add its serial");
        if (info.Serial.Length > 0 && certName.Length > 0 &&
            !string.Equals(certName, info.Serial, StringComparison.OrdinalIgnoreCase)) {
            throw new UnauthorizedAccessException("Wrong serial");
        }

        List<byte> body = new List<byte>();
        // CONNECT body: protocol name, level 4, flags 0xC2 (user name, password, clean session)
        // and a 60 s keep-alive.
        Str(body, "MQTT"); body.Add(4);
        body.Add(0xC2); body.Add(0); body.Add(60);
        // A random suffix gives each connection a fresh client id.
        Str(body, "forgedesk-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Str(body, "bblp"); Str(body, info.Code);
        Packet(0x10, body);
        int head;
        byte[] bytes = Read(out head);
        // The reply must be a CONNACK whose second byte is the return code; 4 and 5 are the MQTT
        // refusals for bad credentials and no authorization.
        if (head != 0x20 || bytes.Length < 2) throw new IOException("not a printer");
        if (bytes[1] == 4 || bytes[1] == 5) throw new UnauthorizedAccessException("Wrong code");
        if (bytes[1] != 0) throw new IOException("refused");
        // SUBSCRIBE with packet id 1 to the report topic at QoS 0, followed by a QoS 0 PUBLISH
        // asking for a full status push.
        body.Clear(); body.Add(0); body.Add(1);
        Str(body, "device/" + serial + "/report"); body.Add(0);
        Packet(0x82, body);
        body.Clear(); Str(body, "device/" + serial + "/request");
        body.AddRange(System.Text.Encoding.UTF8.GetBytes("{\"pushing\":{\"sequence_id\":\"0\",\"command\":\"pushall\"}}"));
        Packet(0x30, body);

        // Sends PINGREQ every 25 s from a timer thread; failures are swallowed because the read
        // loop notices a dead connection itself.
        using (Timer ping = new Timer(delegate(object x) {
            try { Packet(0xC0, new List<byte>()); } catch (Exception) { }
        }, null, 25000, 25000)) {
            while (!stop) {
                bytes = Read(out head);
                // Only PUBLISH packets carry status; ping replies and acknowledgements are
                // skipped.
                if ((head & 0xF0) != 0x30) continue;
                int topic = bytes[0] << 8 | bytes[1];
                // The payload follows the 2-byte topic length, the topic, and a 2-byte packet id
                // when the QoS bits are nonzero: with a 20-byte topic, head 0x30 gives start 22
                // and head 0x32 gives 24.
                int start = 2 + topic + ((head >> 1 & 3) > 0 ? 2 : 0);
                if (start < bytes.Length) Report(System.Text.Encoding.UTF8.GetString(bytes, start, bytes.Length - start));
            }
        }
    }

    /// <summary>
    /// Null when the value is not a JSON object, so chained lookups stay null.
    /// </summary>
    private static Dictionary<string, object> Map(object o) { return o as Dictionary<string, object>; }

    private static Dictionary<string, object> Json(string t) {
        System.Web.Script.Serialization.JavaScriptSerializer ser = new System.Web.Script.Serialization.JavaScriptSerializer();
        ser.MaxJsonLength = 8000000;
        return Map(ser.DeserializeObject(t));
    }

    /// <summary>
    /// Returns null for a null dictionary or a missing key, so At(Map(At(...))) chains never throw.
    /// </summary>
    private static object At(Dictionary<string, object> d, string k) { object o; return d != null && d.TryGetValue(k, out o) ? o : null; }

    /// <summary>
    /// Any value that does not parse as a finite invariant-culture number, including null and
    /// booleans, becomes 0.
    /// </summary>
    private static double Real(object o) {
        double d;
        return o != null && double.TryParse(Convert.ToString(o, CultureInfo.InvariantCulture),
            NumberStyles.Float, CultureInfo.InvariantCulture, out d) && !double.IsNaN(d) && !double.IsInfinity(d) ? d : 0;
    }

    /// <summary>
    /// Shared sink for the non-MQTT paths: stores their readings under the MQTT field names so Send
    /// treats every transport alike.
    /// </summary>
    private void Show(string state, double pct, double minutes, object layer, object layers, string job, bool err, double nozzle, double bed) {
        // Keeps only the file name without folder or extension: "jobs\box.gcode" becomes "box"; a
        // name that starts with its only dot is kept whole.
        job = job.Replace('\\', '/'); job = job.Substring(job.LastIndexOf('/') + 1);
        int sep = job.LastIndexOf('.'); if (sep > 0) job = job.Substring(0, sep);
        lock (seen) {
            seen["mc_percent"] = (int)Math.Max(0, Math.Min(100, pct));
            // Minutes are clamped to 0..99999 and rounded up, so 90.2 becomes 91.
            seen["mc_remaining_time"] = (int)Math.Ceiling(Math.Max(0, Math.Min(99999, minutes)));
            // Layer values pass through Real, so a missing layer count stores 0.
            seen["layer_num"] = (int)Real(layer); seen["total_layer_num"] = (int)Real(layers);
            seen["subtask_name"] = job; seen["err"] = err; seen["nozzle_temper"] = nozzle; seen["bed_temper"] = bed;
        }
        got = true; Send(state, string.Empty);
    }

    /// <summary>
    /// Plain HTTP GET with 6 s timeouts, no proxy and no redirects; the access code, when set,
    /// travels in X-Api-Key.
    /// </summary>
    private string Get(int p, string path) {
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create("http://" + info.Address + ":" + p + path);
        r.Timeout = r.ReadWriteTimeout = 6000; r.Proxy = null; r.AllowAutoRedirect = false;
        if (info.Code.Length > 0) r.Headers["X-Api-Key"] = info.Code;
        using (WebResponse w = r.GetResponse()) using (StreamReader s = new StreamReader(w.GetResponseStream(), System.Text.Encoding.UTF8)) return s.ReadToEnd();
    }

    private void Octo() {
        int port = 0;
        Exception last = null;
        // Tries the configured port, or 80 and then 5000; the first that answers /api/version with
        // a JSON object is used.
        foreach (int p in webPort > 0 ? new int[] { webPort } : new int[] { 80, 5000 }) {
            try { if (Json(Get(p, "/api/version")) != null) { port = p; break; } }
            catch (WebException e) {
                last = e;
                HttpWebResponse x = e.Response as HttpWebResponse;
                // 401 or 403 means the key was refused, which Run turns into a 60 s wait and a
                // "Wrong code" reason.
                if (x != null && (x.StatusCode == HttpStatusCode.Unauthorized || x.StatusCode == HttpStatusCode.Forbidden)) throw new UnauthorizedAccessException("Wrong code");
            } catch (Exception e) { last = e; }
        }
        // Rethrows the last probe error, or a generic one when every port answered with something
        // other than a JSON object.
        if (port == 0) throw last ?? new IOException("no answer");

        int trouble = 0;
        while (!stop) {
            bool watch = false;
            try {
                Dictionary<string, object> job = Json(Get(port, "/api/job")), prog = Map(At(job, "progress"));
                string s = (At(job, "state") + "").ToLowerInvariant();
                string file = At(Map(At(Map(At(job, "job")), "file")), "name") + "";
                double pct = Real(At(prog, "completion"));
                double left = Real(At(prog, "printTimeLeft"));
                // For example "Printing" at 0% is PREPARE, "Paused" is PAUSE, and a non-printing
                // state with a file at 100% is FINISH.
                string now = s.StartsWith("printing", StringComparison.Ordinal) ? pct <= 0 ? "PREPARE" : "RUNNING"
                           : s.StartsWith("paus", StringComparison.Ordinal) ? "PAUSE" : s.Contains("error") ? "FAILED"
                           : file.Length > 0 && pct >= 100 ? "FINISH" : "IDLE";
                // Active jobs are polled every 4 s, idle or finished ones every 8 s.
                watch = now != "IDLE" && now != "FINISH";
                // small models print in seconds; if a job fetch landed mid-heat,
                // call it preparing from the heaters instead of an endless 0%
                Dictionary<string, object> temps = null;
                // Temperatures are optional; on failure temps stays null and each reading below
                // comes out 0.
                try { temps = Map(At(Json(Get(port, "/api/printer?exclude=state,sd")), "temperature")); } catch (Exception) { }
                // Nozzle target 215 with actual 190 is 25 over the 8 degree margin, so RUNNING at
                // 1% becomes PREPARE.
                if (now == "RUNNING" && pct < 2) {
                    if (Real(At(Map(At(temps, "tool0")), "target")) - Real(At(Map(At(temps, "tool0")), "actual")) > 8 ||
                        Real(At(Map(At(temps, "bed")), "target")) - Real(At(Map(At(temps, "bed")), "actual")) > 4) now = "PREPARE";
                }
                // The time left is divided by 60 into the minutes Show expects; this API gives no
                // layer data, so both layer values are 0.
                Show(now, pct, left / 60, 0, 0, file, now == "FAILED",
                    Real(At(Map(At(temps, "tool0")), "actual")), Real(At(Map(At(temps, "bed")), "actual")));
                // Two consecutive HTTP failures are tolerated and the third rethrows to Run; other
                // exceptions, such as unparsable JSON, leave at once.
                trouble = 0;
            }
            catch (WebException) { if (++trouble > 2) throw; }
            for (int i = 0; i < (watch ? 40 : 80) && !stop; i++) System.Threading.Thread.Sleep(100);
        }
    }

    private void Klipper() {
        int port = 0;
        string file = "";
        double total = 0;
        Exception last = null;
        // Models whose name contains that text try port 80 first, others 7125; only a reply
        // carrying a result object counts.
        foreach (int p in webPort > 0 ? new int[] { webPort } : info.Model.Contains("Neptune") ? new int[] { 80, 7125 } : new int[] { 7125, 80 }) {
            try { if (At(Json(Get(p, "/server/info")), "result") != null) { port = p; break; } }
            catch (Exception e) { last = e; }
        }
        if (port == 0) throw last ?? new IOException("no answer");

        // sensors differ by machine
        List<string> sensors = new List<string>();
        string query = "/printer/objects/query?print_stats&display_status&virtual_sdcard&extruder&heater_bed";
        try {
            // Each filament sensor object is appended to the query so its state comes back with
            // every poll; if listing fails the base query is used.
            object[] names = At(Map(At(Json(Get(port, "/printer/objects/list")), "result")), "objects") as object[];
            if (names != null) foreach (object nm in names) {
                string n = nm + "";
                if (n.StartsWith("filament_switch_sensor ", StringComparison.Ordinal) ||
                    n.StartsWith("filament_motion_sensor ", StringComparison.Ordinal)) { sensors.Add(n); query += "&" + Uri.EscapeDataString(n); }
            }
        } catch (Exception) { }

        int trouble = 0;
        while (!stop) {
            // Starts as IDLE so a failed poll waits the longer 8 s.
            string now = "IDLE";
            try {
                Dictionary<string, object> st = Map(At(Map(At(Json(Get(port, query)), "result")), "status"));
                Dictionary<string, object> ps = Map(At(st, "print_stats"));
                Dictionary<string, object> psinfo = Map(At(ps, "info"));
                string state = At(ps, "state") + "", name = At(ps, "filename") + "";
                double duration = Real(At(ps, "print_duration"));
                // Progress here is a fraction; display_status is preferred and virtual_sdcard is
                // the fallback when that is 0 or missing.
                double pct = Math.Max(Real(At(Map(At(st, "display_status")), "progress")), 0);
                if (pct <= 0) pct = Real(At(Map(At(st, "virtual_sdcard")), "progress"));
                if (name != file) {           // the slicer estimate lives in that file's own metadata
                    // total resets on every name change and stays 0 if the metadata fetch fails;
                    // that file is not asked again until the name changes.
                    file = name; total = 0;
                    if (name.Length > 0) try {
                        total = Real(At(Map(At(Json(Get(port, "/server/files/metadata?filename=" + Uri.EscapeDataString(name))), "result")), "estimated_time"));
                    } catch (Exception) { }
                }
                Dictionary<string, object> nz = Map(At(st, "extruder")), bd = Map(At(st, "heater_bed"));
                // Heating only counts below 1% progress, with the same 8 and 4 degree margins as
                // the other paths.
                bool heating = pct < 0.01 && (Real(At(nz, "target")) - Real(At(nz, "temperature")) > 8 || Real(At(bd, "target")) - Real(At(bd, "temperature")) > 4);
                now = state == "printing" ? duration <= 0 || heating ? "PREPARE" : "RUNNING"
                    : state == "paused" ? "PAUSE" : state == "complete" ? "FINISH" : state == "error" ? "FAILED" : "IDLE";
                // Remaining seconds: the slicer estimate minus elapsed time when larger, otherwise
                // extrapolated from progress, so 600 s at 0.25 gives 600*0.75/0.25 = 1800 s, or 30
                // minutes.
                double left = total > duration ? total - duration : pct > 0.01 ? duration * (1 - pct) / pct : 0;
                // The fraction is scaled to percent and FINISH always shows 100; the error flag
                // covers FAILED, or PAUSE with a message or an enabled sensor that reports no
                // filament.
                Show(now, now == "FINISH" ? 100 : pct * 100, left / 60, At(psinfo, "current_layer"), At(psinfo, "total_layer"),
                    name, now == "FAILED" || (now == "PAUSE" && (((At(ps, "message") + "").Length > 0) || sensors.Exists(delegate(string sensor) {
                        Dictionary<string, object> s = Map(At(st, sensor)); return Equals(At(s, "enabled"), true) && Equals(At(s, "filament_detected"), false); }))),
                    Real(At(Map(At(st, "extruder")), "temperature")), Real(At(Map(At(st, "heater_bed")), "temperature")));
                trouble = 0;
            }
            catch (WebException) { if (++trouble > 2) throw; }
            for (int i = 0; i < (now == "IDLE" || now == "FINISH" ? 80 : 40) && !stop; i++) System.Threading.Thread.Sleep(100);
        }
    }

    private void Creality() {
        using (ClientWebSocket web = new ClientWebSocket()) {
            this.ws = web;
            // Built-in keep-alive pings are off; liveness comes from the 8 s requests and the 40 s
            // silence check below.
            web.Options.KeepAliveInterval = TimeSpan.Zero;
            web.Options.Proxy = null;
            if (!web.ConnectAsync(new Uri("ws://" + info.Address + ":" + (webPort > 0 ? webPort : 9999)), System.Threading.CancellationToken.None).Wait(8000)) {
                web.Abort(); throw new IOException("no answer");
            }
            // Fields merge across messages, since one message may carry only some of them; the
            // dictionary lasts for this connection only.
            Dictionary<string, object> state = new Dictionary<string, object>();
            byte[] part = new byte[32768];
            DateTime asked = DateTime.MinValue, heard = DateTime.UtcNow;
            MemoryStream body = new MemoryStream();
            // At most one receive is outstanding, and it carries over between loop turns until it
            // completes.
            Task<WebSocketReceiveResult> wait = null;
            try {
                while (!stop) {
                    if (DateTime.UtcNow - asked > TimeSpan.FromSeconds(8)) { asked = DateTime.UtcNow; Tell(web, "{\"method\":\"get\",\"params\":{\"ReqPrinterPara\":1}}"); }
                    if (DateTime.UtcNow - heard > TimeSpan.FromSeconds(40)) throw new IOException("went quiet");
                    if (wait == null) wait = web.ReceiveAsync(new ArraySegment<byte>(part), System.Threading.CancellationToken.None);
                    if (!wait.Wait(1000)) continue;            // let the heartbeat go out between polls
                    WebSocketReceiveResult r = wait.Result; wait = null;
                    heard = DateTime.UtcNow;
                    if (r.MessageType == WebSocketMessageType.Close) throw new IOException("closed");
                    // Fragments gather until EndOfMessage; a message over 8,000,000 bytes ends the
                    // connection.
                    body.Write(part, 0, r.Count);
                    if (body.Length > 8000000) throw new IOException("too big");
                    if (!r.EndOfMessage) continue;
                    string text = System.Text.Encoding.UTF8.GetString(body.ToArray()); body.SetLength(0);
                    Dictionary<string, object> one;
                    // Unparsable or non-object messages are skipped rather than dropping the link.
                    try { one = Json(text); } catch (Exception) { continue; }
                    if (one == null) continue;
                    // A heartbeat is answered with the text "ok" and carries no status.
                    if (At(one, "ModeCode") + "" == "heart_beat") { Tell(web, "ok"); continue; }
                    foreach (KeyValuePair<string, object> kv in one) state[kv.Key] = kv.Value;
                    // Nothing is shown until a state code or a progress value has arrived.
                    if (!state.ContainsKey("state") && !state.ContainsKey("printProgress")) continue;
                    string job = At(state, "printFileName") + "";
                    int code = (int)Real(At(state, "state"));
                    double pct = Real(At(state, "printProgress") ?? At(state, "dProgress"));
                    double left = Real(At(state, "printLeftTime"));
                    object errv = At(state, "err");
                    // err may be an object holding errcode or a bare value; either way it reduces
                    // to a number.
                    double err = Real(Map(errv) != null ? At(Map(errv), "errcode") : errv);
                    // Checked in order: no file name is IDLE; 100% is FINISH unless code 1 still
                    // reports time left; code 5 is PAUSE; code 1 is PREPARE before any progress
                    // and layer or while heaters lag below 2%, else RUNNING; codes 9 and 7 are
                    // PREPARE; anything else is IDLE.
                    string now = job.Length == 0 ? "IDLE"
                        : pct >= 100 && (code != 1 || left <= 0) ? "FINISH"
                        : code == 5 ? "PAUSE"
                        : code == 1 ? (pct <= 0 && Real(At(state, "layer")) <= 0) || (pct < 2 && (Real(At(state, "targetNozzleTemp")) - Real(At(state, "nozzleTemp")) > 8 || Real(At(state, "targetBedTemp0")) - Real(At(state, "bedTemp0")) > 4)) ? "PREPARE" : "RUNNING"
                        : code == 9 || code == 7 ? "PREPARE" : "IDLE";
                    // The error flag is raised only for a pause with a nonzero error value.
                    Show(now, pct, left / 60, At(state, "layer"), At(state, "TotalLayer"), job,
                        now == "PAUSE" && err != 0, Real(At(state, "nozzleTemp")), Real(At(state, "bedTemp0")));
                }
            }
            finally { this.ws = null; }
        }
    }

    /// <summary>
    /// Sends one complete text frame, giving up with an IOException after 6 s.
    /// </summary>
    private static void Tell(ClientWebSocket w, string t) {
        if (!w.SendAsync(new ArraySegment<byte>(System.Text.Encoding.UTF8.GetBytes(t)), WebSocketMessageType.Text,
            true, System.Threading.CancellationToken.None).Wait(6000)) throw new IOException("stuck");
    }

    /// <summary>
    /// Handles one MQTT payload: only its print object is used, and payloads that fail to parse or
    /// lack it are ignored.
    /// </summary>
    private void Report(string json) {
        Dictionary<string, object> p;
        try {
            System.Web.Script.Serialization.JavaScriptSerializer ser = new System.Web.Script.Serialization.JavaScriptSerializer();
            ser.MaxJsonLength = 4000000;
            Dictionary<string, object> m = ser.DeserializeObject(json) as Dictionary<string, object>;
            object v; if (m == null || !m.TryGetValue("print", out v)) return;
            p = v as Dictionary<string, object>;
        } catch (Exception) { return; }
        if (p == null) return;

        // Copies only the tracked Keys with non-null values, so a partial push updates some fields
        // and keeps the rest from earlier reports.
        lock (seen) foreach (string k in Keys) { object v; if (p.TryGetValue(k, out v) && v != null) seen[k] = v; }
        // Until some report has named a state, nothing is sent and the attempt does not count as
        // having data.
        if (!seen.ContainsKey("gcode_state")) return;
        got = true;

        string state = (seen["gcode_state"] + "").ToUpperInvariant();
        // Any state outside the known set is shown as IDLE.
        if (state != "IDLE" && state != "PREPARE" && state != "RUNNING" && state != "PAUSE" &&
            state != "FINISH" && state != "FAILED" && state != "SLICING") state = "IDLE";

        // the printer still says RUNNING when a heat-up begins, before any percentage exists
        double stage = seen.ContainsKey("stg_cur") ? Real(seen["stg_cur"]) : 0;
        // early needs a known layer_num of 0 or less and under 2%; PREPARE also needs a stage
        // strictly between 0 and 100 or a nonzero layer count.
        bool early = seen.ContainsKey("layer_num") && Num("layer_num") <= 0 && Num("mc_percent") < 2;
        if (state == "RUNNING" && early) // only once a job is actually loaded; at launch it idles with nothing
            if (stage > 0 && stage < 100 || Num("total_layer_num") > 0) state = "PREPARE";

        // the printer raises FAILED for a job it merely rejected at start-up
        double err = seen.ContainsKey("print_error") ? Real(seen["print_error"]) : 0;
        bool preflight = err == 0x0300400C || err == 0x0500400E;
        if (state == "FAILED" && preflight) state = "IDLE";

        // a pause is only a problem when the machine flags one
        lock (seen) seen["err"] = state == "FAILED" || (state == "PAUSE" && err != 0 && err != 0x03008001);
        Send(state, string.Empty);
    }

    /// <summary>
    /// Reads an integer through the value's string form; missing or non-integer values such as
    /// "12.5" give 0.
    /// </summary>
    private int Num(string k) { object v; int n; return seen.TryGetValue(k, out v) && int.TryParse(v + "", out n) ? n : 0; }

    /// <summary>
    /// OFFLINE messages carry only identity, state and reason; other states add the merged
    /// readings.
    /// </summary>
    private void Send(string state, string why) {
        Dictionary<string, object> m = new Dictionary<string, object>();
        lock (seen) {
            m["i"] = index; m["name"] = name; m["model"] = info.Model; m["state"] = state; m["why"] = why;
            if (state != "OFFLINE") {
                // Job names are cut to 60 characters.
                object jn; seen.TryGetValue("subtask_name", out jn); string job = jn + ""; if (job.Length > 60) job = job.Substring(0, 60);
                m["pct"] = Math.Max(0, Math.Min(100, Num("mc_percent")));
                m["left"] = Num("mc_remaining_time");
                m["layer"] = Num("layer_num");
                m["layers"] = Num("total_layer_num");
                m["job"] = job;
                m["nt"] = (int)Math.Round(seen.ContainsKey("nozzle_temper") ? Real(seen["nozzle_temper"]) : 0);
                m["bt"] = (int)Math.Round(seen.ContainsKey("bed_temper") ? Real(seen["bed_temper"]) : 0);
                m["err"] = seen.ContainsKey("err") && Equals(seen["err"], true);
            }
        }
        string js = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(m);
        // Identical consecutive messages are dropped, such as a repeated OFFLINE with the same
        // reason during backoff.
        if (js == lastSent) return; lastSent = js;
        // After Stop nothing more is reported, though lastSent still updates.
        if (!stop) say(js);
    }

    // The printer's own name lives in the certificate it presents, which is how
    // we tell this one set of settings is our printer and not something else
    // sitting at an address that was handed out earlier.
    public static string NameOn(string subject) {
        // Returns the first CN= component, trimmed: "CN=ABC123, O=Maker" gives "ABC123", and a
        // subject without CN gives an empty string.
        foreach (string part in subject.Split(',')) {
            string p = part.Trim();
            if (p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)) return p.Substring(3).Trim();
        }
        return string.Empty;
    }

    /// <summary>
    /// MQTT string form: a two-byte big-endian length, then the UTF-8 bytes, so "MQTT" becomes 00
    /// 04 4D 51 54 54.
    /// </summary>
    private static void Str(List<byte> b, string s) {
        byte[] x = System.Text.Encoding.UTF8.GetBytes(s); b.Add((byte)(x.Length >> 8)); b.Add((byte)x.Length); b.AddRange(x);
    }

    /// <summary>
    /// Frames a packet as its header byte plus the MQTT variable-length size: 7 bits per byte, low
    /// group first, high bit set while more follow, so a 200-byte body gets C8 01.
    /// </summary>
    private void Packet(int head, List<byte> body) {
        List<byte> frame = new List<byte>(); frame.Add((byte)head);
        int n = body.Count;
        do { int d = n % 128; n /= 128; frame.Add((byte)(n > 0 ? d | 128 : d)); } while (n > 0);
        frame.AddRange(body);
        // The lock keeps the ping timer from interleaving its frame with another packet.
        lock (gate) { net.Write(frame.ToArray(), 0, frame.Count); net.Flush(); }
    }

    /// <summary>
    /// Reads one packet and returns its body, handing back the header byte through type.
    /// </summary>
    private byte[] Read(out int type) {
        type = One();
        int len = 0, mult = 1, b;
        // At most four length bytes are read, since the loop stops once mult passes 128^3.
        do { b = One(); len += (b & 127) * mult; mult *= 128; } while ((b & 128) != 0 && mult <= 128 * 128 * 128);
        // Bodies over 2,000,000 bytes end the connection instead of being allocated.
        if (len > 2000000) throw new IOException("too big");
        byte[] data = new byte[len]; int at = 0;
        // Loops because Read may return fewer bytes than asked; 0 means the peer closed.
        while (at < len) { int n = net.Read(data, at, len - at); if (n <= 0) throw new IOException("closed"); at += n; }
        return data;
    }

    /// <summary>
    /// End of stream becomes an IOException, which ends the session like any other failure.
    /// </summary>
    private int One() { int b = net.ReadByte(); if (b < 0) throw new IOException("closed"); return b; }

    /// <summary>
    /// The only report fields Report merges into seen.
    /// </summary>
    private static readonly string[] Keys = {
        "gcode_state", "mc_percent", "mc_remaining_time", "layer_num", "total_layer_num",
        "subtask_name", "print_error", "stg_cur", "nozzle_temper", "bed_temper" };
}
