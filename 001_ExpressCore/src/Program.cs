/*
 * Starts the service by first bringing the database schema up to date and making sure a
 * machine-specific configuration entry exists. It then launches the gateway server, and the
 * plugins when enabled, each on its own thread. Finally it builds and runs a Kestrel web host on
 * ports 80 and 443. The database update comes first because the later steps read and write its
 * tables. HTTPS uses a certificate named in certificate.json; if that fails, on non-Linux systems
 * the host uses a self-signed certificate kept in ConfigData so later starts reuse it. The host
 * runs as a Windows service unless a debugger is attached or --console is passed.
 */
using Express_Core.DataAccess;
using Express_Core.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.WindowsServices;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Session;
using Microsoft.Extensions.Configuration;
using RedefineImpossible;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Express_Core
{
    public class Program
    {
        public static void Main(string[] args)
        {
			// Database recovery stays on unless some argument equals -dontrecover, compared
			// case-insensitively.
			bool recover = true;

			if(args != null)
            {
				foreach(string s in args)
                {
					if (s.ToLower(System.Globalization.CultureInfo.CurrentCulture) == "-dontrecover")
                    {
						recover = false;
						break;
                    }
                }
            }

			//Checks the current version of the database and if needed updates it
			DataBaseBuilder.UpdateDB(Assembly.GetExecutingAssembly().GetName().Version, recover);

			//Create key from machine name
			string mKeyMName = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Environment.MachineName));

			//remove the '=' padding from the value
			string key = ConfigData.FindValue(mKeyMName.TrimEnd('='));
			// Only when this machine has no entry and the local gateway is active are the entry
			// written and ActivationKey overwritten; otherwise nothing changes.
			if (string.IsNullOrEmpty(key))
			{
				if (ExpressUtil.IsLocalGatewayActive())
				{
					//encode machine name and create it on the database
					string mName = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("Express_100" + "|" + Environment.MachineName));
					ConfigData.SetAppSettings(mKeyMName.TrimEnd('='), mName);

					//clear license key
					ConfigData.SetAppSettings("ActivationKey", new Guid().ToString());
				}
			}

			//have to start this after the database version is updated.(table needs to exist)
			Thread gatewayServerStartThread = new Thread(
				delegate (object x)
				{
					try
					{
						GatewayServer.startServer();
					}
					catch (Exception e)
					{
						e.Log("GatewayServer.StartServer Failed");
					}
				});
			// Start returns at once, so Main goes on to build the web host while the gateway
			// server starts; a failure there is only logged.
			gatewayServerStartThread.Start();

			// Set before the plugin thread starts, so plugins that ask PluginHelper for sensors
			// reach Sensor.LoadAllForPlugin.
			Express_Core_Interfaces.PluginHelper.Instance.LoadSensorMethod = Sensor.LoadAllForPlugin;

			//Resolve plugin DLLs
            AppDomain.CurrentDomain.AssemblyResolve += Plugin.Plugin_AssemblyResolve;

			// Plugins start only when the EnablePlugins setting converts to true, and they run on
			// their own thread so startup is not held up.
			if (ConfigData.FindValue("EnablePlugins").ToBool())
			{
				Thread pluginThread = new Thread(
					delegate (object x)
					{
						Plugin.StartPlugins(Express_Core_Interfaces.PluginHelper.Instance);
					});
				pluginThread.Start();
			}
			
			//this builds the webserver
			IConfigurationRoot certificateSettings = new ConfigurationBuilder()
				.SetBasePath(ExpressUtil.RootPath)
				.AddEnvironmentVariables()
				.AddJsonFile("certificate.json", optional: true, reloadOnChange: true)
				.AddJsonFile($"certificate.{Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")}.json", optional: true, reloadOnChange: true)
				.Build();

			// Sources added later take precedence, so certificate.<environment>.json overrides
			// certificate.json. Both files are optional; when neither exists, filename and
			// password are null.
			var certSection = certificateSettings.GetSection("certificateSettings");
			string certificateFileName = certSection.GetValue<string>("filename");
			string certificatePassword = certSection.GetValue<string>("password");

			var host = new WebHostBuilder()
				.UseKestrel(options =>
				{
					options.AddServerHeader = false;
					// HTTP on 80 and HTTPS on 443 are bound on every IPv4 interface.
					options.Listen(IPAddress.Any, 80);
					options.Listen(IPAddress.Any, 443,
						listenOptions =>
						{
							try
							{
								// If loading the configured certificate throws, the catch falls
								// back to a self-signed certificate on non-Linux systems; on Linux
								// it only prints the message.
								listenOptions.UseHttps(certificateFileName, certificatePassword);
							}
							catch (Exception e)
							{
								Console.WriteLine("No Certificate Found");
								if (!ExpressUtil.IsLinux())
								{
									listenOptions.UseHttps(buildSelfSignedServerCertificate());
								}
							}
						});
				})
				.UseConfiguration(certificateSettings)
				.UseContentRoot(ExpressUtil.RootPath)
				.UseStartup<Startup>()
				.UseUrls("http://*:80", "https://*:443")
				.Build();

			// Runs as a Windows service only when no debugger is attached, --console is absent and
			// the OS is Windows; otherwise the host runs in the console.
			bool isService = !System.Diagnostics.Debugger.IsAttached && !args.Contains("--console");
			if (isService && ExpressUtil.IsWindows())
			{

				host.RunAsService();
			}
			else
			{
				host.Run();
			}
		}

		/// <summary>
		/// Returns the self-signed certificate stored under SSCert when it is present and loads;
		/// otherwise it creates a new one, stores it there and returns it.
		/// </summary>
		private static X509Certificate2 buildSelfSignedServerCertificate()
		{
			//From Database
			try
			{
				string sscert = ConfigData.AppSettings("SSCert");
                if (!string.IsNullOrEmpty(sscert))
                {
					var certtobytes = Convert.FromBase64String(sscert);

					return new X509Certificate2(certtobytes, "CERT_PASSWORD_PLACEHOLDER", X509KeyStorageFlags.MachineKeySet);
				}
            }
			catch
			{
				// Any failure to decode or load the stored certificate falls through to creating a
				// new one.
				Console.WriteLine("Self signed cert extraction failed, Making new self signed cert");
			}

			//From Memory
			string CertificateName = "test";
			// The certificate covers IPv4 and IPv6 loopback, localhost and this machine's name.
			var sanBuilder = new SubjectAlternativeNameBuilder();
			sanBuilder.AddIpAddress(IPAddress.Loopback);
			sanBuilder.AddIpAddress(IPAddress.IPv6Loopback);
			sanBuilder.AddDnsName("localhost");
			sanBuilder.AddDnsName(Environment.MachineName);

			var distinguishedName = new X500DistinguishedName($"CN={CertificateName}");

			using (RSA rsa = RSA.Create(2048))
			{
				var request = new CertificateRequest(distinguishedName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

				request.CertificateExtensions.Add(
					new X509KeyUsageExtension(X509KeyUsageFlags.DataEncipherment | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, false));

				// This enhanced key usage OID is the TLS server authentication purpose.
				request.CertificateExtensions.Add(
					new X509EnhancedKeyUsageExtension(
						new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));

				request.CertificateExtensions.Add(sanBuilder.Build());

				// The certificate is valid from one day before now to 3650 days ahead, so a client
				// whose clock is up to a day behind still accepts it.
				var certificate = request.CreateSelfSigned(new DateTimeOffset(DateTime.UtcNow.AddDays(-1)), new DateTimeOffset(DateTime.UtcNow.AddDays(365*10)));
				certificate.FriendlyName = CertificateName;

				byte[] certDataBytes = certificate.Export(X509ContentType.Pfx, "CERT_PASSWORD_PLACEHOLDER");

				// The old SSCert row is deleted before the insert, so only one stored certificate
				// remains and the next start reuses this one.
				Database.ExecuteQuery("Delete from ConfigData where KeyName = 'SSCert';");
				Database.ExecuteQuery(string.Format("INSERT INTO ConfigData (KeyName, Value) VALUES ('SSCert','{0}');", Convert.ToBase64String(certDataBytes)));

				// The returned certificate is loaded from the same PFX bytes that were stored,
				// matching the path used when SSCert is read back.
				return new X509Certificate2(certDataBytes, "CERT_PASSWORD_PLACEHOLDER", X509KeyStorageFlags.MachineKeySet /* Needed on Linux */);
			}
		}
    }
}
