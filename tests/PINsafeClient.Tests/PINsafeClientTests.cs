/*
 * Each test starts the in-memory AgentXmlServer on a free loopback port with one user, alice,
 * whose password is pw and code 1234, and points a PINsafeClient at it. xUnit builds a new class
 * instance per test, so each test gets a fresh client. Disposing the server at the end of a using
 * stops it. After a call, tests read Error for the server's reason.
 */
using System.Net;
using com.cydalix.pinsafe;
using Microsoft.AspNetCore.Builder;
using Xunit;

/// <summary>
/// Each job of PINsafeClient against the stand-in server, started on a free loopback port.
/// </summary>
public class PINsafeClientTests
{
	private readonly PINsafeClient client = new PINsafeClient();

	private WebApplication start(params string[] options)
	{
		// Options come before the fixed port and user, so a test's own --port would be overridden
		// by 0.
		WebApplication server = AgentXmlServer.Start(options.Concat(new string[] { "--port", "0", "alice:pw:1234" }).ToArray());
		// With port 0 only Urls shows the bound port. Only Port is set here; other settings keep
		// the client's own values.
		client.Port = new Uri(server.Urls.First()).Port;
		return server;
	}

	[Fact]
	public void StartSession_GivesKnownUserAnIdAndUnknownUserTheServersError()
	{
		using WebApplication server = start();
		Assert.NotEqual("", client.StartSession("alice"));
		Assert.Equal("", client.StartSession("bob"));
		Assert.Equal("Unknown user", client.Error);
	}

	[Fact]
	public void Login_PassesOnlyWithTheRightCode()
	{
		using WebApplication server = start();
		Assert.True(client.Login("alice", "pw", "1234"));
		Assert.False(client.Login("alice", "pw", "9999"));
		Assert.Equal("Wrong password or code", client.Error);
	}

	[Fact]
	public void ChangePin_ReplacesPasswordAndCode()
	{
		using WebApplication server = start();
		Assert.True(client.ChangePin("alice", "pw", "pw2", "1234", "5678"));
		Assert.True(client.Login("alice", "pw2", "5678"));
		// changepin replaced alice's stored pair, so the old pair no longer passes.
		Assert.False(client.Login("alice", "pw", "1234"));
	}

	[Fact]
	public void SendRequestXml_ReturnsTheRawReplyAndThrowsWhereNothingListens()
	{
		string xml = "<SASRequest><action>sessionstart</action><username>alice</username><secret>secret</secret></SASRequest>";
		using(WebApplication server = start())
		{
			// This failed login sets Error first, so the check below shows that a passing raw
			// request clears it.
			Assert.False(client.Login("alice", "pw", "9999"));
			string reply = client.sendRequestXml(xml);
			Assert.StartsWith("<SASResponse>", reply);
			Assert.Contains("<Result>PASS</Result>", reply);
			Assert.Contains("<SessionID>", reply);
			Assert.Equal("", client.Error);
		}
		// The using block has stopped the server, so nothing listens and the request throws.
		Assert.ThrowsAny<WebException>(() => client.sendRequestXml(xml));
	}

	[Fact]
	public void Ssl_ReachesTheHttpsEndpoint()
	{
		ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
			certificate.GetCertHashString() == AgentXmlServer.Certificate.GetCertHashString();
		using WebApplication server = start("--ssl");
		client.SSL = true;
		Assert.NotEqual("", client.StartSession("alice"));
	}

	[Fact]
	public void WrongContextOrSecret_FailsWithError()
	{
		using WebApplication server = start();
		client.Context = "other";
		// No route is mapped under this context, so only a non-empty Error is checked.
		Assert.Equal("", client.StartSession("alice"));
		Assert.NotEmpty(client.Error);
		client.Context = "pinsafe";
		client.Secret = "wrong";
		Assert.False(client.Login("alice", "pw", "1234"));
		Assert.Equal("Wrong secret", client.Error);
	}

	[Fact]
	public void Error_BelongsToTheLastRequest()
	{
		using WebApplication server = start();
		Assert.False(client.Login("alice", "pw", "9999"));
		Assert.True(client.Login("alice", "pw", "1234"));
		Assert.Equal("", client.Error);
	}
}
