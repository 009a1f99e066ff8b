// Stand-in for the reporting server's agent API: does the server's side of Register, Config and Log
// on http://localhost:PORT/ and prints one line a request (method, path, status, body).
// Usage: mono AgentApi.exe PORT CONFIGFILE
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace AgentApi
{
	static class Program
	{
		static void Main(string[] args)
		{
			var listener = new HttpListener();
			listener.Prefixes.Add($"http://localhost:{args[0]}/");
			listener.Start();
			Console.WriteLine($"Listening on http://localhost:{args[0]}/");
			while (true)
			{
				var context = listener.GetContext();
				string body;
				using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
				{
					body = reader.ReadToEnd();
				}
				string answer = null;
				var status = 404;
				if (context.Request.HttpMethod == "POST")
				{
					switch (context.Request.Url.AbsolutePath)
					{
						case "/v1/Agent/Register":
							// A new client id at each registration.
							status = 200;
							answer = new JObject { ["ClientId"] = Guid.NewGuid() }.ToString();
							break;
						case "/v1/Agent/Config":
							// The file is read at every call, so a raised Version reconfigures running agents.
							var config = File.ReadAllText(args[1]);
							var sameVersion = JToken.DeepEquals(JObject.Parse(body)["ConfigVersion"], JObject.Parse(config)["Version"]);
							status = sameVersion ? 304 : 200;
							answer = sameVersion ? null : config;
							break;
						case "/v1/Agent/Log":
							status = 200;
							break;
					}
				}
				Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} {status} {body}");
				context.Response.StatusCode = status;
				if (answer != null)
				{
					var bytes = Encoding.UTF8.GetBytes(answer);
					context.Response.ContentType = "application/json";
					context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				}
				context.Response.Close();
			}
		}
	}
}
