// Plain stand-in for the AgentXML authentication server that PINsafeClient talks to; not part of the
// library. It keeps the users it is given in memory and answers sessionstart, login and changepin.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Xml;
using System.Xml.Linq;

/// <summary>
/// Serves POST /{context}/AgentXML on loopback, over https with --ssl.
/// </summary>
public static class AgentXmlServer
{
	/// <summary>
	/// The self-signed certificate for localhost that --ssl serves, made at start.
	/// </summary>
	public static readonly X509Certificate2 Certificate = new CertificateRequest("CN=localhost", RSA.Create(2048),
		HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));

	public static void Main(string[] args)
	{
		Start(args).WaitForShutdown();
	}

	/// <summary>
	/// Starts the server with [--port N] [--context NAME] [--secret S] [--ssl] name:password:otc ...;
	/// port 0 takes a free port, which Urls then shows.
	/// </summary>
	public static WebApplication Start(string[] args)
	{
		int port = 8080;
		string context = "pinsafe";
		string secret = "secret";
		bool ssl = false;
		Dictionary<string, string[]> users = new Dictionary<string, string[]>();
		for(int i = 0; i < args.Length; i++)
		{
			switch(args[i])
			{
				case "--port": port = int.Parse(args[++i]); break;
				case "--context": context = args[++i]; break;
				case "--secret": secret = args[++i]; break;
				case "--ssl": ssl = true; break;
				default:
					string[] user = args[i].Split(':');
					users[user[0]] = new string[] { user[1], user[2] };
					break;
			}
		}

		WebApplicationBuilder builder = WebApplication.CreateBuilder();
		builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen =>
		{
			if(ssl)
			{
				listen.UseHttps(Certificate);
			}
		}));
		WebApplication app = builder.Build();
		app.MapPost("/" + context + "/AgentXML", async (HttpRequest request) =>
		{
			string body = HttpUtility.UrlDecode(await new StreamReader(request.Body).ReadToEndAsync());
			lock(users)
			{
				return Results.Text(answer(body, secret, users), "text/xml");
			}
		});
		app.Start();
		return app;
	}

	private static string answer(string body, string secret, Dictionary<string, string[]> users)
	{
		XmlDocument request = new XmlDocument();
		request.XmlResolver = null;
		try
		{
			request.LoadXml(body);
		}
		catch(XmlException)
		{
			// Left empty: the check below answers it.
		}
		Func<string, string> field = name => request.SelectSingleNode("/SASRequest/" + name)?.InnerText;
		string username = field("username") ?? "";
		string action = field("action");
		string error = null;
		string sessionId = null;
		if(request.DocumentElement?.Name != "SASRequest")
		{
			error = "Not an SASRequest";
		}
		else if(field("secret") != secret)
		{
			error = "Wrong secret";
		}
		else if(!users.ContainsKey(username))
		{
			error = "Unknown user";
		}
		else if(action == "sessionstart")
		{
			sessionId = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
		}
		else if(action != "login" && action != "changepin")
		{
			error = "Unknown action";
		}
		else if(field("password") != users[username][0] || field("otc") != users[username][1])
		{
			error = "Wrong password or code";
		}
		else if(action == "changepin")
		{
			users[username] = new string[] { field("newpassword"), field("newotc") };
		}

		return new XElement("SASResponse", new XElement("Result", error == null ? "PASS" : "FAIL"),
			error == null ? null : new XElement("Error", error),
			sessionId == null ? null : new XElement("SessionID", sessionId)).ToString();
	}
}
