/*
 * Sends one HTTP request through a SOCKS gateway based on the command-line arguments, then prints
 * the numeric status, the header lines and the body, with log messages going to the console.
 */
using CtxUtilsCli;
using libctxutilsWinDotNet;
using System;
using System.Collections.Generic;

// The arguments are the gateway URL, the ticket and the request URL, then an optional method (GET
// by default) and an optional body (empty by default).
using var client = new SocksHttpClient(new ConsoleLogger(), args[1], args[0]);
client.OnConnectionResetRequired += (sender, e) => Console.WriteLine("Connection reset required");
var response = client.SendAndGetResponse(args.Length > 3 ? args[3] : "GET", args[2], new Dictionary<string, string>(), args.Length > 4 ? args[4] : "");
Console.WriteLine($"{(int)response.HttpCode}\n{string.Join("\n", response.Headers)}\n\n{response.Body}");

public class ConsoleLogger : ICtxUtilsLoggerDelegateCli
{
    public void LogInfo(string message) => Console.WriteLine($"INFO: {message}");
    public void LogWarning(string message) => Console.WriteLine($"WARNING: {message}");
    public void LogError(string message) => Console.WriteLine($"ERROR: {message}");
}
