/*
 * Fetches a WSDL document over HTTP, turns it into a C# SOAP client proxy and compiles that proxy
 * into a DLL, reporting failures as numeric error codes instead of exceptions. Create checks the
 * URL and runs the private constructor, which downloads and parses the description with optional
 * server and proxy credentials. Import then builds a CodeDOM namespace and adds the same
 * credential and proxy setup to the proxy's constructor. Methods, Types, MethodsHelp and
 * ServiceName read the parsed description and namespace kept in the instance fields.
 * ImportAndGenerateProxy needs a successful Create first; it writes the source, compiles it, and
 * retries with extra references guessed from missing-namespace errors.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Net;
using System.Text;
using System.Web.Services.Description;
using System.Xml;
using Microsoft.CSharp;
using Microsoft.VisualBasic;

namespace NationalInstruments.LabView.WebServiceUtilities
{
	// We are using ErrorCodes instead of Exceptions because we are returning values in a ref field.
	// Using exceptions would require us to use try catch statements which only print out to the console
	// window. 
	public enum ErrorCode
	{
	   /// <summary>
	   /// Create hands these back as an int through its out parameter, while ImportAndGenerateProxy
	   /// returns the enum itself; NoError is the only success value.
	   /// </summary>
	   NoError = 0,
	   UnknownError=201,
	   BadArgument=202,
	   UrlNotFoundOrBadWSDL=203,
	   BadlyFormattedURL=204,
	   BadHostname=205,
	   BadDirectory=206,
	   UnauthorizedAccess=207,
	   CompileError=209
	}
	
	public class WebServiceInfo
	{
	   	/// <summary>
	   	/// Must be an absolute URI of the WSDL document; Create rejects null or empty text, and the
	   	/// Uri constructor rejects relative or malformed text.
	   	/// </summary>
	   	public string url;
		/// <summary>
		/// When true, username, password and domain are used to fetch the WSDL and are also written
		/// as literals into the generated proxy constructor.
		/// </summary>
		public bool needAuthen;
		public string username;
		public string password;
		public string domain;
	}
	
	public class ProxyServerInfo
	{
		/// <summary>
		/// When false, the other fields are ignored, both for the download and for the generated
		/// proxy.
		/// </summary>
		public bool needProxy;
		public string address;
		public int port;
		public bool needAuthen;
		public string username;
		public string password;
		public string domain;
	}
	
	public class WebServiceImporter
	{
		/// <summary>
		/// Order matters where types overlap. HTTP failures surface as WebException, which derives
		/// from InvalidOperationException, so they report UrlNotFoundOrBadWSDL. UriFormatException
		/// is tested before its base FormatException, so it is not reported as BadHostname.
		/// </summary>
		private static ErrorCode lookupErrorCode(Exception e)
		{
			if (e is System.ArgumentException) return ErrorCode.BadArgument;
			if (e is System.InvalidOperationException) return ErrorCode.UrlNotFoundOrBadWSDL;
			if (e is System.UriFormatException) return ErrorCode.BadlyFormattedURL;
			if (e is System.FormatException) return ErrorCode.BadHostname;
			
			// Catch all
			return ErrorCode.UnknownError; 
		}

		/// <summary>
		/// Every failure sets code and leaves the result null, including a null webInfo or
		/// proxyInfo, which gives a NullReferenceException and so UnknownError. Callers must check
		/// code or the null before using the instance. The network download happens inside the
		/// constructor.
		/// </summary>
		public static WebServiceImporter Create(WebServiceInfo webInfo, ProxyServerInfo proxyInfo, out int code)
	    {
		   	WebServiceImporter retval = null;
		   
			ErrorCode errCode = ErrorCode.NoError;
			try
			{
		   		if (webInfo.url == null || webInfo.url == "")
			   		throw new System.ArgumentException("Url is null");
		   		retval = new WebServiceImporter(new Uri(webInfo.url), webInfo, proxyInfo);
			}
			catch (Exception e)
			{
				errCode = lookupErrorCode(e);
			}
			
			code = (int) errCode;
			return retval;
	   }

	   	/// <summary>
	   	/// Each read rebuilds the list from the generated namespace, and the list is empty when
	   	/// nothing was imported.
	   	/// </summary>
	   	public string[] Methods {
			get { return GetMethods(); }
		}

		public string[] Types {
			get { return GetTypes(); }
		}
		
		public string ServiceName {
			get { return GetServiceName(); }
		}

		/// <summary>
		/// Used only by ImportAndGenerateProxy, where failures come from directory and file
		/// handling; any other exception, including other IO errors, reports UnknownError.
		/// </summary>
		private static ErrorCode ErrorCodeTranslationTable(Exception e)
		{
			// C# doesn't have switch(System.Type)
			if (e is System.UnauthorizedAccessException) return ErrorCode.UnauthorizedAccess;
			if (e is System.IO.DirectoryNotFoundException) return ErrorCode.BadDirectory;
			return ErrorCode.UnknownError;
		}

	   	/// <summary>
	   	/// On success results is an empty string. When compilation fails, results holds the
	   	/// distinct error texts, one per line, and CompileError is returned. If an exception is
	   	/// thrown, results keeps whatever value the caller passed in.
	   	/// </summary>
	   	public ErrorCode ImportAndGenerateProxy(string path, ref string results)
		{
		   ErrorCode errCode = ErrorCode.NoError;
		   
		   try
		   {
		       if (path == null || path == "")
			   	throw new System.ArgumentException("Output path is null");

		       results = GenerateCodeAndCompile(path);
		       if (results.Length != 0)
			   errCode = ErrorCode.CompileError;
			}
			catch (Exception e)
			{
			   errCode = ErrorCodeTranslationTable(e);
			}

			return errCode;
		}
		
		
		 public string[] MethodsHelp 
		 {
			get { return GetMethodsHelp(); }
		 }

		/// <summary>
		/// Collects one Documentation string per operation across every port type of the parsed
		/// description, so its entries follow WSDL operations rather than the entries of Methods.
		/// </summary>
		private string[] GetMethodsHelp()
		{
		   if (m_serviceDescription == null)
		       return new string[0];

		   StringCollection tmp = new StringCollection();

		   foreach (PortType p in m_serviceDescription.PortTypes) {
		       foreach (Operation o in p.Operations) {
		           tmp.Add(o.Documentation);
		       }
		   }
	   
		   string[] retval = new string[tmp.Count];
		   tmp.CopyTo(retval, 0);
		   return retval;
		}

		/// <summary>
		/// The same credential is registered under the one URI for the Basic, Digest and Negotiate
		/// schemes, so whichever of these the server challenges with finds a match.
		/// </summary>
		private System.Net.CredentialCache GenCredentialObject(string url, string username, string password, string domain)
		{
		   System.Net.CredentialCache cc = new System.Net.CredentialCache();
		   cc.Add(new System.Uri (url), "Basic", new NetworkCredential (username, password, domain));
		   cc.Add(new System.Uri (url), "Digest", new NetworkCredential (username, password, domain));
		   cc.Add(new System.Uri (url), "Negotiate", new NetworkCredential (username, password, domain));
		   return cc;
		}

		private WebServiceImporter(Uri url, WebServiceInfo webInfo, ProxyServerInfo proxyInfo)
		{
			m_WebServiceInfo = webInfo;
			m_ProxyServerInfo = proxyInfo;
		
		   	HttpWebRequest req = (HttpWebRequest) WebRequest.Create(url);
		   	// Server credentials are set only when needAuthen is true; otherwise the request
		   	// carries none.
		   	if (m_WebServiceInfo.needAuthen) 
			{
				if (m_WebServiceInfo.needAuthen)
				{
					req.Credentials = GenCredentialObject(url.AbsoluteUri, m_WebServiceInfo.username, m_WebServiceInfo.password, m_WebServiceInfo.domain);
		   		}
				else
				{
					req.Credentials = CredentialCache.DefaultCredentials;
				}
			}
			
			if (m_ProxyServerInfo.needProxy) 
			{
				WebProxy proxy = new WebProxy(m_ProxyServerInfo.address, m_ProxyServerInfo.port);
				if (m_ProxyServerInfo.needAuthen)
				{
					// The address is a host name, not a URL, so one credential answers for the proxy
					// whatever URL and scheme it is looked up with.
					proxy.Credentials = new NetworkCredential(m_ProxyServerInfo.username, m_ProxyServerInfo.password, m_ProxyServerInfo.domain);
		   		}
				else 
				{
					proxy.Credentials = CredentialCache.DefaultCredentials;
				}
		   		req.Proxy = proxy;
   			}
		   		   
		   	// The request runs synchronously. An HTTP error status or an unreachable host throws
		   	// WebException, which Create reports as UrlNotFoundOrBadWSDL.
		   	HttpWebResponse resp = (HttpWebResponse) req.GetResponse();
		   	Stream stream = resp.GetResponseStream();
		   	// The response is decoded as UTF-8, the XML default, unless a byte order mark says otherwise.
		   	StreamReader sr = new StreamReader(stream, Encoding.UTF8);
		   	XmlTextReader tr = new XmlTextReader (sr);
		   	// With no resolver, references to external DTDs or entities in the WSDL are not
		   	// fetched.
		   	tr.XmlResolver = null;
		   	try {
		   		// Parse failures propagate to Create, and the finally closes both readers either
		   		// way.
		   		m_serviceDescription = ServiceDescription.Read (tr);
		   	} finally {
		   		tr.Close();
		   		sr.Close();
		   	}

			// Import needs m_serviceDescription, m_WebServiceInfo and m_ProxyServerInfo to be set,
			// so it runs last.
			Import ();
		}

		private string GetProxyClassName()
		{
		   	// Returns the first generated type whose base is SoapHttpClientProtocol, which is the
		   	// SOAP client class emitted for the service, or null when there is none.
		   	foreach (CodeTypeDeclaration t in m_codeNamespace.Types) {
		       	foreach (CodeTypeReference b in t.BaseTypes) {
		           if (b.BaseType == "System.Web.Services.Protocols.SoapHttpClientProtocol") {
				      	return t.Name;
			   	}
		       }
		   }
		   
		   return null;
		}

		private ServiceDescription GetServiceDescription()
		{
			return m_serviceDescription;
	   	}

		private CodeNamespace GetCodeNamespace()
		{
			return m_codeNamespace;
		}

		private string GetServiceName()
		{
			return m_ServiceName;
		}

		private string[] GetMethods()
		{
		   if (GetCodeNamespace() == null)
		       return new string[0];

		   StringCollection tmp = new StringCollection();

		   foreach (CodeTypeDeclaration t in GetCodeNamespace().Types) {
		       foreach (CodeTypeMember a in t.Members) {
		           if (a is CodeMemberMethod) {
				   	// Skips members whose names start with Begin or End. This drops asynchronous
				   	// method pairs, and also any operation whose own name starts with either word.
				   	// Methods of every generated type are listed, not only those of the proxy
				   	// class.
				   	if (!(a.Name.StartsWith("Begin") || a.Name.StartsWith("End")))
			   			tmp.Add(a.Name);
		   			}
		       }
		   }
	   
		   string[] retval = new string[tmp.Count];
		   tmp.CopyTo(retval, 0);
		   return retval;
		}

		private string[] GetTypes()
		{
		   if (GetCodeNamespace() == null)
		       return new string[0];

		   StringCollection tmp = new StringCollection();

		   // Lists every generated type, the proxy class and the schema data types alike.
		   foreach (CodeTypeMember a in GetCodeNamespace().Types) {
		       tmp.Add(a.Name);
		   }
	   
		   string[] retval = new string[tmp.Count];
		   tmp.CopyTo(retval, 0);
		   return retval;
		}
		
		/// <summary>
		/// Emits source that builds the same three-scheme CredentialCache as GenCredentialObject,
		/// but into a local named varTmpName, with the URL and credentials written as string
		/// literals.
		/// </summary>
		private void GenAuthentication(CodeStatementCollection csc, string varTmpName, string url, string username, string password, string domain)
		{
			// Credential Variable Declaration
			csc.Add (new CodeVariableDeclarationStatement(
			"CredentialCache",
			varTmpName,
			new CodeObjectCreateExpression("CredentialCache")));

		   // "webCredentials.Add"
		   csc.Add(
		       new CodeMethodInvokeExpression(
		       new CodeVariableReferenceExpression(varTmpName),
		       "Add",
		       new CodeObjectCreateExpression("Uri", new CodePrimitiveExpression(url)),
		       new CodePrimitiveExpression("Basic"),
		       new CodeObjectCreateExpression("NetworkCredential",
					new CodePrimitiveExpression(username),
					new CodePrimitiveExpression(password),
					new CodePrimitiveExpression(domain))));
		   // "webCredentials.Add"
		   csc.Add(
		       new CodeMethodInvokeExpression(
		       new CodeVariableReferenceExpression(varTmpName),
		       "Add",
		       new CodeObjectCreateExpression("Uri", new CodePrimitiveExpression(url)),
		       new CodePrimitiveExpression("Digest"),
		       new CodeObjectCreateExpression("NetworkCredential",
					new CodePrimitiveExpression(username),
					new CodePrimitiveExpression(password),
					new CodePrimitiveExpression(domain))));
		   // "webCredentials.Add"
		   csc.Add(
		       new CodeMethodInvokeExpression(
		       new CodeVariableReferenceExpression(varTmpName),
		       "Add",
		       new CodeObjectCreateExpression("Uri", new CodePrimitiveExpression(url)),
		       new CodePrimitiveExpression("Negotiate"),
		       new CodeObjectCreateExpression("NetworkCredential",
					new CodePrimitiveExpression(username),
					new CodePrimitiveExpression(password),
					new CodePrimitiveExpression(domain))));

		}
		/// <summary>
		/// Appends to the end of the existing constructor body, so the credential and proxy
		/// settings run after the constructor's own statements.
		/// </summary>
		private void AddAuthenInConstructor(CodeStatementCollection csc)
		{
			// The values are written as literals, so the compiled proxy keeps the credentials
			// given when this importer was created.
			if (m_WebServiceInfo.needAuthen) {
				GenAuthentication(csc, "webCredentials", m_WebServiceInfo.url, m_WebServiceInfo.username, m_WebServiceInfo.password, m_WebServiceInfo.domain);
			
		   		// this.Credentials = webCredentials;
		   		csc.Add(
		       	new CodeAssignStatement(
		       	new CodeFieldReferenceExpression(
		           new CodeThisReferenceExpression(), "Credentials"),
		       	new CodeVariableReferenceExpression("webCredentials")));
		   	} else {
		   		// A variable reference with a dotted name is emitted verbatim, so the output reads
		   		// this.Credentials = CredentialCache.DefaultCredentials. It compiles because
		   		// AddAuthenticationCode imports System.Net.
		   		csc.Add(
		       	new CodeAssignStatement(
		       	new CodeFieldReferenceExpression(
		           new CodeThisReferenceExpression(), "Credentials"),
		       	new CodeVariableReferenceExpression("CredentialCache.DefaultCredentials")));
		   	}

			// Proxy Server Authentication
			if (m_ProxyServerInfo.needProxy) 
			{
				// WebProxy webproxy = new WebProxy(TestServer, Port1);
		   		csc.Add(
		       	new CodeVariableDeclarationStatement("WebProxy", "webproxy",
		       		new CodeObjectCreateExpression("WebProxy",
		       			new CodePrimitiveExpression(m_ProxyServerInfo.address),
		       			new CodePrimitiveExpression(m_ProxyServerInfo.port))));

		   		if (m_ProxyServerInfo.needAuthen) 
				{
					// webproxy.Credentials = new NetworkCredential(username, password, domain);
		   			csc.Add(
		       		new CodeAssignStatement(
		       		new CodeFieldReferenceExpression(
		           	new CodeVariableReferenceExpression("webproxy"), "Credentials"),
		       		new CodeObjectCreateExpression("NetworkCredential",
						new CodePrimitiveExpression(m_ProxyServerInfo.username),
						new CodePrimitiveExpression(m_ProxyServerInfo.password),
						new CodePrimitiveExpression(m_ProxyServerInfo.domain))));
		   
		   		} else {
					// webproxy.Credentials = CredentialCache.DefaultCredentials;
		   			csc.Add(
		       		new CodeAssignStatement(
		       		new CodeFieldReferenceExpression(
		           	new CodeVariableReferenceExpression("webproxy"), "Credentials"),
		       		new CodeVariableReferenceExpression("CredentialCache.DefaultCredentials")));
		        }
		        
		        // this.Proxy = webproxy;
		       	csc.Add(
		       	new CodeAssignStatement(
		       	new CodeFieldReferenceExpression(
		           new CodeThisReferenceExpression(), "Proxy"),
		       	new CodeVariableReferenceExpression("webproxy")));
		   	}
		}

		/// <summary>
		/// Adds the System.Net import so that the short names CredentialCache, WebProxy and
		/// NetworkCredential in the added statements resolve. It then edits only the first
		/// constructor of the class named m_ServiceName. If that class or constructor does not
		/// exist, the import is still added but no statements are.
		/// </summary>
		private void AddAuthenticationCode()
		{
		   	CodeNamespaceImport ni = new CodeNamespaceImport("System.Net");
		   	m_codeNamespace.Imports.Add(ni);
		   	
		   	foreach (CodeTypeDeclaration td in m_codeNamespace.Types) 
			{
		   		if (td.Name == m_ServiceName) 
				{
			       	foreach (CodeTypeMember tm in td.Members) 
					{
				   		if ((tm is CodeConstructor) && tm.Name == ".ctor") 
						{
							CodeConstructor cc = (CodeConstructor)tm;
							CodeStatementCollection csc = cc.Statements;
							AddAuthenInConstructor(csc);

				   			return;
						}
			      	}
		      	}
	   		}
		}

	   	private void Import()
		{
			if(GetServiceDescription() == null)
				return;
	   		// Only the Soap protocol bindings are imported, and the empty strings give no
	   		// configuration key and no base URL for the service address.
	   		ServiceDescriptionImporter importer = new ServiceDescriptionImporter ();
		   	importer.AddServiceDescription(m_serviceDescription, "", "");
		   	importer.ProtocolName = "Soap";

		   	// m_ServiceName is still null here, and the namespace is renamed below once the proxy
		   	// class is known.
		   	m_codeNamespace = new CodeNamespace(GetServiceName());
		   	CodeCompileUnit unit = new CodeCompileUnit();
		   	importer.Import (m_codeNamespace, unit);
			   		   		   
   		   	// The proxy class name becomes the service name, the namespace name and later the DLL
   		   	// file name, so the compiled proxy type is Name.Name.
   		   	m_ServiceName = GetProxyClassName();
   		   	m_codeNamespace.Name = m_ServiceName;
   		   	AddAuthenticationCode();
	   	}


	   	private string GenerateCodeAndCompile (string path)
	   	{	   		
	   		// Returning a message instead of throwing makes ImportAndGenerateProxy report
	   		// CompileError.
	   		if (GetCodeNamespace() == null) return "GetCodeNamespace method returns NULL.";

			StringWriter writer = new StringWriter (new StringBuilder ());

			CodeDomProvider provider = new Microsoft.CSharp.CSharpCodeProvider();
			provider.GenerateCodeFromNamespace(m_codeNamespace, writer, new CodeGeneratorOptions());
			string code = writer.GetStringBuilder().ToString();
			writer.Close();

			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);		
			path = Path.Combine(path, m_ServiceName + ".dll");

			// Deleting any earlier DLL first means that no assembly remains at this path when
			// compilation fails.
			if(File.Exists(path))
				File.Delete(path);

			ArrayList dllList = new ArrayList();
			ArrayList unsolvedRefList = new ArrayList();
			// These three assemblies are always referenced, and each pass adds names guessed from
			// CS0234 errors.
			dllList.Add("System.dll");
			dllList.Add("System.Xml.dll");
			dllList.Add("System.Web.Services.dll");
			string retval = "";
			bool toDoNext = true;

			// Each pass compiles the whole source again with the current reference list and
			// rebuilds retval from scratch, so only the last pass's errors are returned.
			do {	
				string[] refFiles = new string[dllList.Count];
				for (int j=0;j<dllList.Count;j++)	
					refFiles[j]=dllList[j].ToString();
					
				// The third argument turns off debug information, and the output is written
				// straight to the DLL path.
				System.CodeDom.Compiler.CompilerParameters param = new System.CodeDom.Compiler.CompilerParameters (refFiles, path, false);
				System.CodeDom.Compiler.CompilerResults results = provider.CompileAssemblyFromSource (param, code);
				retval = "";
				unsolvedRefList.Clear();
				foreach (System.CodeDom.Compiler.CompilerError error in results.Errors)
				{
					// Warnings do not stop the assembly from being built, so they are not reported.
					if (error.IsWarning)
						continue;
					// remove the duplicate error texts
					if(-1 == retval.IndexOf(error.ErrorText))
						retval = retval + error.ErrorText + '\n';
					
					// CS0234 is the compiler's error for a missing namespace member, and each
					// distinct text becomes a candidate reference.
					if(error.ErrorNumber == "CS0234" && !unsolvedRefList.Contains(error.ErrorText))
						unsolvedRefList.Add(error.ErrorText);
				}		

				for (int i=0; i<unsolvedRefList.Count; i++)
				{
					string strUnsolvedRef = unsolvedRefList[i].ToString();
					/* 
						The 5 point errors are in this format,
							error CS0234: The type or namespace name 'NationalInstruments' does not exist in the namespace 'System.Web.Services.Protocols' (are you missing an assembly reference?)
						And we want to convert them to below dll files
							System.Web.Services.Protocols.NationalInstruments.dll
					*/
					string[] strSeparators = strUnsolvedRef.Split('\'');
					string strRefDllName = strSeparators[3] + "." + strSeparators[1] + ".dll";
					if(-1 != Array.IndexOf(refFiles, strRefDllName))
						toDoNext = false;
					
					dllList.Add(strRefDllName);
				}
			} while (0 != unsolvedRefList.Count && toDoNext != false);
			
			return retval;

		}
	

		/// <summary>
		/// Set by the constructor from the downloaded WSDL, and read by Import and by every query.
		/// </summary>
		private System.Web.Services.Description.ServiceDescription m_serviceDescription;
		/// <summary>
		/// Null until Import names it after the proxy class.
		/// </summary>
		private string m_ServiceName;
		private System.CodeDom.CodeNamespace m_codeNamespace;
		private WebServiceInfo m_WebServiceInfo;
		private ProxyServerInfo m_ProxyServerInfo;
   	}
}
