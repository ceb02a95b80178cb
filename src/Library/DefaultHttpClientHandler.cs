/*
 * Supplies the HTTP handler that every Norvetra client call uses. Server certificates are checked
 * through a callback that rejects and logs any certificate with policy errors, unless the ignore
 * flag is set. Construction also adds TLS 1.1 and 1.2 to the process-wide allowed protocols.
 */
using PriraTor.Connectors.Sdk.Core;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace PriraTor.Connectors.Norvetra.Library
{
	internal class DefaultHttpClientHandler : HttpClientHandler
	{
		private ILogger Logger { get; }

		public bool IgnoreSslCertificateErrors { get; set; }

		public DefaultHttpClientHandler(ILogger logger, bool ignore_ssl_certificate_errors)
		{
			Logger = logger;
			IgnoreSslCertificateErrors = ignore_ssl_certificate_errors;

			// Registered in the constructor, before any request is sent, so every handshake
			// through this handler goes through ValidateSslCertificate.
			ServerCertificateCustomValidationCallback = ValidateSslCertificate;

			ConfigureTls();
		}

		private void ConfigureTls()
		{
			// ServicePointManager.SecurityProtocol is process-wide, so each flag is OR-ed in only
			// when it is missing. Protocols already enabled stay enabled, and the log line is
			// written only when a flag is actually added.
			if ((ServicePointManager.SecurityProtocol & SecurityProtocolType.Tls11) != SecurityProtocolType.Tls11)
			{
				Logger.LogDebugMessage(LogLevel.Info, "Adding TLS 1.1 to allowed security protocols");
				ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11;
			}

			if ((ServicePointManager.SecurityProtocol & SecurityProtocolType.Tls12) != SecurityProtocolType.Tls12)
			{
				Logger.LogDebugMessage(LogLevel.Info, "Adding TLS 1.2 to allowed security protocols");
				ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
			}
		}

		private bool ValidateSslCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors ssl_policy_errors)
		{
			// The flag is read on each validation, so changing IgnoreSslCertificateErrors after
			// construction affects later handshakes; while it is set, any policy error is
			// accepted.
			if (ssl_policy_errors != SslPolicyErrors.None && !IgnoreSslCertificateErrors)
			{
				Logger.LogDebugMessage(LogLevel.Warning, $"SSL certificate validation failed: Error={ssl_policy_errors} Certificate={certificate.ToString(false)}");
				return false;
			}

			return true;
		}
	}
}
