using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

public unsafe class CertificateTests
{
	static readonly string folder = MakeCertificates();
	static readonly string thumbprint = new X509Certificate2(Path.Combine(folder, "c.pem")).Thumbprint;

	/// <summary>
	/// Makes the certificates with openssl: c.pfx and c.pem a valid version 1 one with and without
	/// its key, old.pem an expired one and web.pem one with a server-authentication extension.
	/// Mono keeps the store below XDG_CONFIG_HOME, read as the test host starts, so the README's
	/// test command sets it to a fresh folder; without it these tests refuse to run.
	/// </summary>
	static string MakeCertificates()
	{
		if (Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") == null)
		{
			throw new InvalidOperationException("XDG_CONFIG_HOME must name a fresh folder.");
		}
		string path = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
		foreach (string arguments in new[] {
			"req -new -newkey rsa:2048 -nodes -keyout k.pem -out r.csr -subj /CN=Signer",
			"x509 -req -in r.csr -signkey k.pem -days 30 -out c.pem",
			"x509 -req -in r.csr -signkey k.pem -days -1 -out old.pem",
			"req -x509 -newkey rsa:2048 -nodes -keyout w.pem -out web.pem -days 30 -subj /CN=Web -addext extendedKeyUsage=serverAuth",
			"pkcs12 -export -inkey k.pem -in c.pem -passout pass:pw -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out c.pfx" })
		{
			Process openssl = Process.Start(new ProcessStartInfo("openssl", arguments) { WorkingDirectory = path, UseShellExecute = false, RedirectStandardError = true });
			openssl.StandardError.ReadToEnd();
			openssl.WaitForExit();
			Assert.Equal(0, openssl.ExitCode);
		}
		return path;
	}

	static string File(string name)
	{
		return Path.Combine(folder, name);
	}

	[Fact]
	public void Find_ReportsAMissingStore_ThenMatchesTheThumbprintInAnyCase()
	{
		string store = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), ".mono", "certs", "My");
		if (Directory.Exists(store))
		{
			Directory.Delete(store, true);
		}
		(int code, string output) = Run.Main("find", thumbprint);
		Assert.Equal(5, code);
		Assert.Matches(@"^5 \S", output);

		Run.Main("import", File("c.pfx"), "pw");
		Assert.Equal((0, "0 " + Environment.NewLine), Run.Main("find", thumbprint));
		Assert.Equal((0, "0 " + Environment.NewLine), Run.Main("find", thumbprint.ToLowerInvariant()));
		Assert.Equal((7, "7 " + Environment.NewLine), Run.Main("find", "00" + thumbprint));
	}

	[Fact]
	public void Import_KeepsOnlyValidCodeSigningCertificatesWithAKey()
	{
		Assert.Equal((0, thumbprint + Environment.NewLine + "0" + Environment.NewLine), Run.Main("import", File("c.pfx"), "pw"));
		Run.Main("import", File("c.pfx"), "pw");
		X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
		store.Open(OpenFlags.ReadOnly);
		Assert.Single(store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false));
		store.Close();

		Assert.Equal(8, Run.Main("import", File("web.pem")).Code);
		Assert.Equal(9, Run.Main("import", File("old.pem")).Code);
		Assert.Equal((10, "10" + Environment.NewLine), Run.Main("import", File("c.pem")));
	}
}
