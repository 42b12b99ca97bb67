/*
 * Tests WebServiceImporter against the in-process TestServer, which each test instance starts and
 * Dispose stops. The Create helper checks the returned code and that an importer exists exactly
 * when that code is NoError. The Generate helper builds into a fresh temporary folder, loads the
 * resulting assembly and constructs its proxy class. The tests then inspect the Credentials and
 * Proxy that the login and proxy options left on that proxy class.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Web.Services.Protocols;
using NationalInstruments.LabView.WebServiceUtilities;
using Xunit;

public class WebServiceImporterTests : IDisposable
{
	/// <summary>
	/// xUnit builds a new instance for every test, so Pages, Login and ProxyLogin changes made in
	/// one test do not reach the others.
	/// </summary>
	readonly TestServer server = new TestServer();

	public void Dispose()
	{
		server.Dispose();
	}

	static WebServiceImporter Create(WebServiceInfo webInfo, ProxyServerInfo proxyInfo, ErrorCode expectedCode)
	{
		int code;
		WebServiceImporter importer = WebServiceImporter.Create(webInfo, proxyInfo, out code);
		Assert.Equal((int)expectedCode, code);
		// A failed Create must return null, and a NoError one must return an importer.
		Assert.Equal(expectedCode == ErrorCode.NoError, importer != null);
		return importer;
	}

	// Generates into a new folder, then loads <ServiceName>.dll and constructs its proxy class.
	static SoapHttpClientProtocol Generate(WebServiceImporter importer)
	{
		// A Guid-named folder keeps each generation apart from earlier runs.
		string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		string results = "";
		Assert.Equal(ErrorCode.NoError, importer.ImportAndGenerateProxy(folder, ref results));
		Assert.Equal("", results);
		// Loading from bytes leaves the file on disk unlocked.
		Assembly assembly = Assembly.Load(File.ReadAllBytes(Path.Combine(folder, importer.ServiceName + ".dll")));
		// Namespace and class both take the service name, for example Calculator.Calculator.
		return (SoapHttpClientProtocol)Activator.CreateInstance(assembly.GetType(importer.ServiceName + "." + importer.ServiceName));
	}

	[Fact]
	public void ReadsAndListsTheService()
	{
		WebServiceImporter importer = Create(new WebServiceInfo { url = server.Url("/Calculator.wsdl") }, new ProxyServerInfo(), ErrorCode.NoError);

		Assert.Equal("Calculator", importer.ServiceName);
		Assert.Equal(new[] { "Add", "Negate", ".ctor" }, importer.Methods);
		Assert.Equal(new[] { "Calculator", "Pair" }, importer.Types);
		Assert.Equal(new[] { "Adds the two numbers of a pair.", "" }, importer.MethodsHelp);
	}

	[Fact]
	public void CreateReportsBadUrlsAndDescriptions()
	{
		server.Pages["/page.html"] = "<html><body>not a description</body></html>";

		// An empty url gives BadArgument and an unparsable one BadlyFormattedURL. A missing page
		// (404) and a page that is not a description both give UrlNotFoundOrBadWSDL.
		Create(new WebServiceInfo { url = "" }, new ProxyServerInfo(), ErrorCode.BadArgument);
		Create(new WebServiceInfo { url = "not a url" }, new ProxyServerInfo(), ErrorCode.BadlyFormattedURL);
		Create(new WebServiceInfo { url = server.Url("/Missing.wsdl") }, new ProxyServerInfo(), ErrorCode.UrlNotFoundOrBadWSDL);
		Create(new WebServiceInfo { url = server.Url("/page.html") }, new ProxyServerInfo(), ErrorCode.UrlNotFoundOrBadWSDL);
	}

	[Fact]
	public void GeneratesProxyAssemblyWithDefaultCredentials()
	{
		WebServiceImporter importer = Create(new WebServiceInfo { url = server.Url("/Calculator.wsdl") }, new ProxyServerInfo(), ErrorCode.NoError);

		Assert.Same(CredentialCache.DefaultCredentials, Generate(importer).Credentials);
	}

	[Fact]
	public void GenerationReportsEmptyPathAndCompileErrors()
	{
		// Renaming the service to System makes the generated class System.System, which fails to
		// compile, and results names it.
		server.Pages["/System.wsdl"] = server.Pages["/Calculator.wsdl"].Replace("service name=\"Calculator\"", "service name=\"System\"");
		WebServiceImporter importer = Create(new WebServiceInfo { url = server.Url("/System.wsdl") }, new ProxyServerInfo(), ErrorCode.NoError);
		string results = "";

		// An empty output folder must fail, with any code.
		Assert.NotEqual(ErrorCode.NoError, importer.ImportAndGenerateProxy("", ref results));
		Assert.Equal(ErrorCode.CompileError, importer.ImportAndGenerateProxy(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), ref results));
		Assert.Contains("`System.System'", results);
	}

	[Fact]
	public void ReadsWithLoginAndGeneratedProxyCarriesIt()
	{
		server.Login = "user:secret";
		string url = server.Url("/Calculator.wsdl");

		// With Login set, a request without credentials gets a 401, which Create reports as
		// UrlNotFoundOrBadWSDL.
		Create(new WebServiceInfo { url = url }, new ProxyServerInfo(), ErrorCode.UrlNotFoundOrBadWSDL);
		// The server drops the dom\ prefix, so only user:secret is compared.
		WebServiceImporter importer = Create(new WebServiceInfo { url = url, needAuthen = true, username = "user", password = "secret", domain = "dom" }, new ProxyServerInfo(), ErrorCode.NoError);

		NetworkCredential login = Generate(importer).Credentials.GetCredential(new Uri(url), "Basic");
		Assert.Equal("user", login.UserName);
		Assert.Equal("secret", login.Password);
		Assert.Equal("dom", login.Domain);
	}

	[Fact]
	public void ReadsThroughProxyAndGeneratedProxyUsesIt()
	{
		ProxyServerInfo proxyInfo = new ProxyServerInfo { needProxy = true, address = "127.0.0.1", port = server.Port };
		// The host calc.test is never contacted directly; the proxy answers by path from the same
		// Pages.
		WebServiceImporter importer = Create(new WebServiceInfo { url = "http://calc.test/Calculator.wsdl" }, proxyInfo, ErrorCode.NoError);
		Assert.Equal("Calculator", importer.ServiceName);

		WebProxy proxy = Assert.IsType<WebProxy>(Generate(importer).Proxy);
		Assert.Equal(new Uri("http://127.0.0.1:" + server.Port + "/"), proxy.Address);
	}

	[Fact]
	public void ReadsThroughProxyWithLoginAndGeneratedProxyCarriesIt()
	{
		server.ProxyLogin = "proxyuser:proxysecret";
		ProxyServerInfo proxyInfo = new ProxyServerInfo { needProxy = true, address = "127.0.0.1", port = server.Port,
			needAuthen = true, username = "proxyuser", password = "wrong", domain = "dom" };
		WebServiceInfo webInfo = new WebServiceInfo { url = "http://calc.test/Calculator.wsdl" };

		// The wrong password draws a 407, reported as UrlNotFoundOrBadWSDL. The same object is
		// then corrected and reused.
		Create(webInfo, proxyInfo, ErrorCode.UrlNotFoundOrBadWSDL);
		proxyInfo.password = "proxysecret";
		WebServiceImporter importer = Create(webInfo, proxyInfo, ErrorCode.NoError);
		Assert.Equal("Calculator", importer.ServiceName);

		WebProxy proxy = (WebProxy)Generate(importer).Proxy;
		NetworkCredential login = proxy.Credentials.GetCredential(proxy.Address, "Basic");
		Assert.Equal("proxyuser", login.UserName);
		Assert.Equal("proxysecret", login.Password);
	}
}
