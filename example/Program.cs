// The library's example: dotnet run --project example -- <server> <port> <secret> <user> <password> <otc> [<new password> <new otc>]
using System;
using com.cydalix.pinsafe;

PINsafeClient client = new PINsafeClient();
client.Server = args[0];
client.Port = int.Parse(args[1]);
client.Secret = args[2];

string sessionId = client.StartSession(args[3]);
Console.WriteLine("Session ID: " + (sessionId == "" ? "none, " + client.Error : sessionId));
Console.WriteLine("Login: " + outcome(client.Login(args[3], args[4], args[5])));
if(args.Length > 7)
{
	Console.WriteLine("ChangePin: " + outcome(client.ChangePin(args[3], args[4], args[6], args[5], args[7])));
}

string outcome(bool passed)
{
	return passed ? "PASS" : "FAIL " + client.Error;
}
