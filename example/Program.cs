/*
 * Reads a service address and an output folder from the command line, plus optional login, proxy
 * and proxy-login options, and fills a WebServiceInfo and a ProxyServerInfo with them.
 * WebServiceImporter.Create reads the description and prints its code, name, methods, types and
 * help. ImportAndGenerateProxy then builds into the output folder, and the process exits with 0
 * only when that step returns NoError.
 */
using System;
using System.IO;
using NationalInstruments.LabView.WebServiceUtilities;

// Does the calling program's part: fills the settings from the arguments, reads the
// description, prints what it lists and generates the proxy assembly.
class Program
{
	static int Main(string[] args)
	{
		if (args.Length < 2)
		{
			Console.WriteLine("usage: Example <url> <output folder> [-login user password domain] [-proxy host port] [-proxylogin user password domain]");
			return 1;
		}
		WebServiceInfo webInfo = new WebServiceInfo();
		ProxyServerInfo proxyInfo = new ProxyServerInfo();
		webInfo.url = args[0];
		// Options start after the two positional arguments, and each option takes the values after
		// it by advancing i: with -proxy host 8080, i moves past both values. Words that are not
		// options are ignored.
		for (int i = 2; i < args.Length; i++)
		{
			if (args[i] == "-login")
			{
				webInfo.needAuthen = true;
				webInfo.username = args[++i];
				webInfo.password = args[++i];
				webInfo.domain = args[++i];
			}
			else if (args[i] == "-proxy")
			{
				proxyInfo.needProxy = true;
				proxyInfo.address = args[++i];
				proxyInfo.port = int.Parse(args[++i]);
			}
			else if (args[i] == "-proxylogin")
			{
				proxyInfo.needAuthen = true;
				proxyInfo.username = args[++i];
				proxyInfo.password = args[++i];
				proxyInfo.domain = args[++i];
			}
		}

		int code;
		WebServiceImporter importer = WebServiceImporter.Create(webInfo, proxyInfo, out code);
		Console.WriteLine("Create: " + code);
		// A null importer ends the run; the code printed above tells why.
		if (importer == null)
			return 1;
		Console.WriteLine("ServiceName: " + importer.ServiceName);
		Console.WriteLine("Methods: " + string.Join(", ", importer.Methods));
		Console.WriteLine("Types: " + string.Join(", ", importer.Types));
		Console.WriteLine("MethodsHelp: " + string.Join(" | ", importer.MethodsHelp));

		string results = "";
		// results gathers any build messages and starts empty.
		ErrorCode err = importer.ImportAndGenerateProxy(args[1], ref results);
		Console.WriteLine("ImportAndGenerateProxy: " + err);
		Console.WriteLine("Results: " + results);
		Console.WriteLine("Assembly: " + Path.Combine(args[1], importer.ServiceName + ".dll"));
		return err == ErrorCode.NoError ? 0 : 1;
	}
}
