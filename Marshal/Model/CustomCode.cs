using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

namespace Marshal.Model
{
	/// <summary>
	/// C# source kept in a model, compiled in memory when it is used. The code runs only when it
	/// carries a signature that verifies against the certificate of its signer, found in the
	/// trusted publishers of this computer, and when it is signed for this computer.
	/// </summary>
	public abstract class CustomCode
	{
		protected string _code = "";
		protected string _usesAssemblies = "";
		protected string _signedBy = "";
		protected string _machine = "";
		protected string _timeStamp = "";
		protected string _signature = "";

		private bool _built = false;
		private Assembly _assembly = null;
		private List<string> _types = new List<string>();
		private string _compileErrors = "";

		/// <summary>
		/// The namespace the types of the code must be in to be offered.
		/// </summary>
		public abstract string Namespace { get; }
		public abstract string RootElementName { get; }

		public virtual string SampleCode { get { return ""; } }

		#region Properties

		/// <summary>
		/// Setting the code drops what was built from the previous code.
		/// </summary>
		public string Code
		{
			get { return _code; }
			set
			{
				_code = value;
				_built = false;
				_assembly = null;
				_types = new List<string>();
				_compileErrors = "";
			}
		}

		/// <summary>
		/// Further assemblies the code references, one per line or separated by ';'.
		/// </summary>
		public string UsesAssemblies
		{
			get { return _usesAssemblies; }
			set { _usesAssemblies = value; _built = false; }
		}

		public string SignedBy { get { return _signedBy; } }
		public string Machine { get { return _machine; } }
		public string TimeStamp { get { return _timeStamp; } }
		public string Signature { get { return _signature; } }

		/// <summary>
		/// The compiled assembly, or null when the code is empty, untrusted or does not compile.
		/// </summary>
		public Assembly Assembly
		{
			get { EnsureBuilt(); return _assembly; }
		}

		/// <summary>
		/// Full names of the public types of the code in Namespace.
		/// </summary>
		public List<string> Types
		{
			get { EnsureBuilt(); return _types; }
		}

		/// <summary>
		/// The compiler's errors, one per line, or "" when it compiled or was not compiled.
		/// </summary>
		public string CompileErrors
		{
			get { EnsureBuilt(); return _compileErrors; }
		}

		#endregion

		#region Build

		private void EnsureBuilt()
		{
			if (!_built && !string.IsNullOrWhiteSpace(_code))
			{
				try
				{
					Build();
				}
				catch (Exception)
				{
					// The reason is reported by GetState.
				}
			}
		}

		/// <summary>
		/// Verifies the signature and the machine, then compiles the code in memory. Throws when
		/// either check fails or the code does not compile; compile errors are kept in
		/// CompileErrors.
		/// </summary>
		public virtual void Build()
		{
			_built = true;
			_assembly = null;
			_types = new List<string>();
			_compileErrors = "";
			if (!VerifySignature())
				throw new Exception("The custom code is not signed.");
			if (!VerifyMachine())
				throw new Exception(string.Format("The custom code is signed for {0}, not for {1}.", _machine, GetMachine()));

			CompilerParameters parameters = new CompilerParameters();
			parameters.GenerateExecutable = false;
			parameters.GenerateInMemory = true;
			// Mono's compiler needs real paths, so the framework references are given by the
			// location of a type they hold.
			parameters.ReferencedAssemblies.Add(typeof(Uri).Assembly.Location);
			parameters.ReferencedAssemblies.Add(typeof(System.Linq.Enumerable).Assembly.Location);
			parameters.ReferencedAssemblies.Add(typeof(XmlDocument).Assembly.Location);
			parameters.ReferencedAssemblies.Add(typeof(System.Data.DataTable).Assembly.Location);
			parameters.ReferencedAssemblies.Add(typeof(CustomCode).Assembly.Location);
			foreach (string name in (_usesAssemblies ?? "").Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
			{
				if (!string.IsNullOrWhiteSpace(name))
					parameters.ReferencedAssemblies.Add(name.Trim());
			}

			CompilerResults results;
			using (Microsoft.CSharp.CSharpCodeProvider provider = new Microsoft.CSharp.CSharpCodeProvider())
			{
				results = provider.CompileAssemblyFromSource(parameters, _code);
			}
			if (results.Errors.HasErrors)
			{
				List<string> errors = new List<string>();
				foreach (CompilerError error in results.Errors)
				{
					if (!error.IsWarning)
						errors.Add(string.Format("Line {0}: {1}", error.Line, error.ErrorText));
				}
				_compileErrors = string.Join("\r\n", errors.ToArray());
				throw new Exception(_compileErrors);
			}
			_assembly = results.CompiledAssembly;
			foreach (Type type in _assembly.GetExportedTypes())
			{
				if (string.Compare(type.Namespace, Namespace) == 0)
					_types.Add(type.FullName);
			}
		}

		#endregion

		#region Signature

		/// <summary>
		/// The text the signature covers: the code, the assemblies it uses, the signer, the machine
		/// and the time stamp.
		/// </summary>
		protected byte[] SignedData()
		{
			return Encoding.UTF8.GetBytes(string.Join("\n", new string[] { _code ?? "", _usesAssemblies ?? "", _signedBy ?? "", _machine ?? "", _timeStamp ?? "" }));
		}

		/// <summary>
		/// True when the Base64 signature is an RSA SHA-256 signature of SignedData made with the
		/// key of a certificate whose subject is SignedBy, found among the trusted publishers of
		/// this computer.
		/// </summary>
		public bool VerifySignature()
		{
			if (string.IsNullOrWhiteSpace(_signature) || string.IsNullOrWhiteSpace(_signedBy))
				return false;
			byte[] signature;
			try
			{
				signature = Convert.FromBase64String(_signature);
			}
			catch (FormatException)
			{
				return false;
			}
			X509Store store = new X509Store(StoreName.TrustedPublisher, StoreLocation.LocalMachine);
			try
			{
				store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
				foreach (X509Certificate2 certificate in store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, _signedBy, true))
				{
					using (RSA rsa = certificate.GetRSAPublicKey())
					{
						if (rsa != null && rsa.VerifyData(SignedData(), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
							return true;
					}
				}
			}
			catch (CryptographicException)
			{
			}
			finally
			{
				store.Close();
			}
			return false;
		}

		public bool VerifyMachine()
		{
			return string.Compare(_machine, GetMachine(), true) == 0;
		}

		public static string GetMachine()
		{
			return Environment.MachineName;
		}

		#endregion

		/// <summary>
		/// Why the code cannot run, or "" when it can or when there is no code.
		/// </summary>
		public abstract string GetState();

		#region Xml

		protected void LoadXml(XmlNode xmlNode)
		{
			foreach (XmlNode node in xmlNode.ChildNodes)
			{
				if (string.Compare("Code", node.LocalName, true) == 0)
					Code = node.InnerText;
				else if (string.Compare("UsesAssemblies", node.LocalName, true) == 0)
					UsesAssemblies = node.InnerText;
				else if (string.Compare("SignedBy", node.LocalName, true) == 0)
					_signedBy = node.InnerText;
				else if (string.Compare("Machine", node.LocalName, true) == 0)
					_machine = node.InnerText;
				else if (string.Compare("TimeStamp", node.LocalName, true) == 0)
					_timeStamp = node.InnerText;
				else if (string.Compare("Signature", node.LocalName, true) == 0)
					_signature = node.InnerText;
			}
		}

		public void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Marshal", RootElementName, "http://www.sylebex.com/Marshal");
			writer.WriteElementString("Marshal", "Code", "http://www.sylebex.com/Marshal", Code);
			writer.WriteElementString("Marshal", "UsesAssemblies", "http://www.sylebex.com/Marshal", UsesAssemblies);
			writer.WriteElementString("Marshal", "SignedBy", "http://www.sylebex.com/Marshal", SignedBy);
			writer.WriteElementString("Marshal", "Machine", "http://www.sylebex.com/Marshal", Machine);
			writer.WriteElementString("Marshal", "TimeStamp", "http://www.sylebex.com/Marshal", TimeStamp);
			writer.WriteElementString("Marshal", "Signature", "http://www.sylebex.com/Marshal", Signature);
			writer.WriteEndElement();
		}

		#endregion
	}
}
