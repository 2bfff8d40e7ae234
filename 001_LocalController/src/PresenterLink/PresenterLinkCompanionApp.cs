/*
 * Runs a loopback-only HTTP server on port 8000 on a background thread, while a small WinForms
 * window keeps the process running. Requests are served one at a time and answered in JSON: GET
 * /state returns the IPpt state, and POST /press/ passes the rest of the path to IPpt.Do.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Serialized field by field to JSON, and the strings start empty so they appear as "" rather than
/// null.
/// </summary>
public class PptState {
    public bool Running;
    public int Current;
    public int Total;
    public string Name = "";
    public string Title = "";
    public string App = "";
}

public class PresenterLinkCompanionApp {
    const string Url = "http://127.0.0.1:8000/";

    [STAThread]
    static void Main() {
        IPpt ppt = new RealPpt();
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(Url);
        listener.Start();
        // This is a background thread, so closing the window ends the process even while
        // GetContext blocks.
        new Thread(() => Serve(listener, ppt)) { IsBackground = true }.Start();

        Form form = new Form { Text = "Presenter Link Companion", Width = 360, Height = 120 };
        form.Controls.Add(new Label { Text = "Listening on " + Url, Dock = DockStyle.Fill, Padding = new Padding(10) });
        Application.Run(form);
    }

    // GET /state -> the PptState; POST /press/<action> -> {"Error": what Do returned}.
    static void Serve(HttpListener listener, IPpt ppt) {
        JavaScriptSerializer json = new JavaScriptSerializer();
        while (true) {
            HttpListenerContext c = listener.GetContext();
            string method = c.Request.HttpMethod, path = c.Request.Url.AbsolutePath;
            object answer;
            if (method == "GET" && path == "/state") answer = ppt.GetState();
            else if (method == "POST" && path.StartsWith("/press/")) answer = new { Error = ppt.Do(path.Substring(7)) };
            else { c.Response.StatusCode = 404; answer = new { Error = "Not found" }; }
            byte[] body = Encoding.UTF8.GetBytes(json.Serialize(answer));
            try {
                c.Response.ContentType = "application/json";
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            } catch (Exception e) when (e is ObjectDisposedException || e is HttpListenerException || e is System.IO.IOException) {
                // The client has gone, or Mono has already answered 411 to a POST without Content-Length.
            }
        }
    }
}
