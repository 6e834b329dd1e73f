/*
 * Stand-in for the public mod store's package API, written for this project: a small HTTP server
 * on this machine (loopback, a free port the system picks) that answers the one request the
 * plug-in's update check makes, GET /api/experimental/package/<team>/<package>/, with the package
 * record whose "latest" entry is the newest of the versions the store was given (the last one
 * published). Any other path, or a package it does not hold, gets 404. Point the store's host name
 * at BaseUrl with UnityWebRequest.Redirect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Store
{
    public sealed class PackageStore : IDisposable
    {
        readonly string _team, _package;
        readonly List<string> _versions;
        readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        /// <summary>Paths asked for, in order.</summary>
        public readonly List<string> Requests = new List<string>();
        public string BaseUrl { get; }

        /// <summary>The store holds team/package with these versions, in the order they were published.</summary>
        public PackageStore(string team, string package, params string[] versions)
        {
            _team = team;
            _package = package;
            _versions = new List<string>(versions);
            _listener.Start();
            BaseUrl = "http://" + _listener.LocalEndpoint;
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Answer(client));
            }
        }

        async Task Answer(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    string[] first = ((await reader.ReadLineAsync()) ?? "").Split(' ');
                    while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                    string path = first.Length > 1 ? first[1] : "";
                    lock (Requests) Requests.Add(path);
                    string body = first[0] == "GET" ? Package(path) : null;
                    byte[] data = Encoding.UTF8.GetBytes(body ?? "{\"detail\":\"Not found.\"}");
                    string head = $"HTTP/1.1 {(body != null ? "200 OK" : "404 Not Found")}\r\nContent-Type: application/json\r\n"
                                  + $"Content-Length: {data.Length}\r\nConnection: close\r\n\r\n";
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
                    await stream.WriteAsync(data);
                }
                catch (IOException) { }
            }
        }

        // The package record, or null when the path names no package this store holds.
        string Package(string path)
        {
            string want = $"/api/experimental/package/{_team}/{_package}/";
            if (!string.Equals(path.Split('?')[0], want, StringComparison.Ordinal) || _versions.Count == 0) return null;
            string latest = _versions[_versions.Count - 1];
            string full = _team + "-" + _package;
            return JsonSerializer.Serialize(new
            {
                @namespace = _team,
                name = _package,
                full_name = full,
                owner = _team,
                package_url = $"{BaseUrl}/p/{_team}/{_package}/",
                latest = new
                {
                    @namespace = _team,
                    name = _package,
                    version_number = latest,
                    full_name = full + "-" + latest,
                    download_url = $"{BaseUrl}/package/download/{_team}/{_package}/{latest}/",
                },
            });
        }

        public void Dispose() => _listener.Stop();
    }
}
