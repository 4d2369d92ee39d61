/*
 * Validates X.509 certificates against two certificates embedded as PEM, without relying on the
 * Windows trust store, and installs that check as the process-wide HTTPS validator. The Root and
 * SubCa properties parse the embedded text on first access and cache the result. GetChainError
 * builds a chain with both anchors supplied as extra certificates, then requires a clean status
 * apart from an unknown root and at least one chain element matching an anchor by thumbprint.
 * ConfigureStrictTls must run before HTTPS requests, because the ServicePointManager settings it
 * changes apply only to connections made afterwards.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace TeldaTia
{
    /// <summary>Neo tin cậy nhúng sẵn và kiểm tra TLS.</summary>
    internal static class TrustAnchors
    {
        /// <summary>
        /// Root anchor in PEM form; CACertInfo.GetRawData turns it into the bytes that
        /// X509Certificate2 loads.
        /// </summary>
        const string RootPem = "-----BEGIN CERTIFICATE-----MIID+DCCAuCgAwIBAgIJAP8wOuTpCsHtMA0GCSqGSIb3DQEBBQUAMGsxCzAJBgNVBAYTAlZOMR0wGwYDVQQKDBRCYW4gQ28geWV1IENoaW5oIHBodTE9MDsGA1UEAww0Q28gcXVhbiBjaHVuZyB0aHVjIHNvIGNodXllbiBkdW5nIENoaW5oIHBodSAoUm9vdENBKTAeFw0xMDAzMTAwNTQ1NTdaFw0zMDAzMDUwNTQ1NTdaMGsxCzAJBgNVBAYTAlZOMR0wGwYDVQQKDBRCYW4gQ28geWV1IENoaW5oIHBodTE9MDsGA1UEAww0Q28gcXVhbiBjaHVuZyB0aHVjIHNvIGNodXllbiBkdW5nIENoaW5oIHBodSAoUm9vdENBKTCCASIwDQYJKoZIhvcNAQEBBQADggEPADCCAQoCggEBANrzvexkvgul4dRUnV6GMcvLdenKrrzYnVpzIp78ijBMqWcG+cu+AJS2GbqYdbsO6JnaNLSxuxpM7Uejiwi2QBTe2NXIy4TtkadbIjPlQHUIetTYeLTESUw0vOEuwtAM2PVmoSpdEPFw4o06E3/MCtiM0fSRuyyXM8uu0EyYqUowFJbEDERqqlPeU0okutsgzUFtZkG/TM6WE97FMbA4KC5stxG8SHCe4YFNrQIaM8Ozemd11MIJaSHSvrv+EWR1TDeg02U18qB3aiaamSX2M7B3JMKedOoBo1UQkLc/ePqG2kKHVbc2p1mePX5n1etCpM6+RUjpzvdkcihxxAUjJAcCAwEAAaOBnjCBmzAPBgNVHRMBAf8EBTADAQH/MB0GA1UdDgQWBBTZFxtRoxe3nvwt22H6eQD/WHSdXDAfBgNVHSMEGDAWgBTZFxtRoxe3nvwt22H6eQD/WHSdXDAOBgNVHQ8BAf8EBAMCAQYwOAYDVR0fBDEwLzAtoCugKYYnaHR0cDovL2NhLmdvdi52bi9wa2kvcHViL2NybC9yb290Y2EuY3JsMA0GCSqGSIb3DQEBBQUAA4IBAQAbivpvhtC3w/9gWAh34UovGuSUwFDQOcmUTExhhJiADI18E49WBTeN1iC7oZhb1aFRQzW9e6NNgkSrCy5pik1gkdOtgB+qx2b3s9CCj8VNywlADH9ziMmXPgyJLv0n9TqBj7yTWT85Yc49er0nsDdvxSBqlJiiu/SGD6ZMda/mztJnkrteTAka2zw2i46rcwTSURjyYEJfpj/joxEcCqAubXwIdteNWjMhz07MrPXDa7OGdn7ppLpZEIHmSCZR+ULILtrd3cTDAzRlIP9bNzg1wc0bf4IY9ErVFZAPlnx6wxxIIOWp+JBRpf1TiKu73Q990Pmcpk92bAk68y20xRIl-----END CERTIFICATE-----";

        /// <summary>
        /// Intermediate anchor; it is added to the chain's extra store and also counts as an anchor
        /// match by thumbprint.
        /// </summary>
        const string SubCaPem = "-----BEGIN CERTIFICATE-----MIIFLTCCBBWgAwIBAgIBBDANBgkqhkiG9w0BAQUFADBrMQswCQYDVQQGEwJWTjEdMBsGA1UECgwUQmFuIENvIHlldSBDaGluaCBwaHUxPTA7BgNVBAMMNENvIHF1YW4gY2h1bmcgdGh1YyBzbyBjaHV5ZW4gZHVuZyBDaGluaCBwaHUgKFJvb3RDQSkwHhcNMTAwMzI1MDYzMzMyWhcNMzAwMzA0MDYzMzMyWjBWMQswCQYDVQQGEwJWTjEdMBsGA1UECgwUQmFuIENvIHlldSBDaGluaCBwaHUxKDAmBgNVBAMMH0NvIHF1YW4gY2h1bmcgdGh1YyBzbyBDaGluaCBwaHUwggEiMA0GCSqGSIb3DQEBAQUAA4IBDwAwggEKAoIBAQCb1ZhIdeCtuCr/bmPzxv7y9DSnX7V8yhY8sSJPKHnnbrBMn6WUBVnESGZpqZP4AX05HqwUi07sSjjN30ehjzKBK56QIYjTsJF33RvMRAwG1C+nwLlRVki/KXC7RJSLwq7C6LUxvpgoIR3UgDLycW0haoroSNPL2apLrkQ1r2I54wOrwUzTRboclXMrWu/1QsdCMnWMn0zZ9hoWQyhMGzuiUfByBl8tk/j8esazpQOondLoSb7ISF5bIj0Utk7r2yMPjCf9nmVvUGZf8b9JymPuFi3bzQIcQunVTKfVAwyhfL2+OdOKGsPRt3SJTXEKsQ/7/IZFhZoPH+A4dnb4YH+bAgMBAAGjggHvMIIB6zAPBgNVHRMBAf8EBTADAQH/MAsGA1UdDwQEAwIBBjAjBglghkgBhvhCAQ0EFhYUU3ViIENBIGlzc3VlZCBieSBHQ0EwHQYDVR0OBBYEFAUxQN40vrOPwNtuxUMOPhL3Y8YcMIGdBgNVHSMEgZUwgZKAFNkXG1GjF7ee/C3bYfp5AP9YdJ1coW+kbTBrMQswCQYDVQQGEwJWTjEdMBsGA1UECgwUQmFuIENvIHlldSBDaGluaCBwaHUxPTA7BgNVBAMMNENvIHF1YW4gY2h1bmcgdGh1YyBzbyBjaHV5ZW4gZHVuZyBDaGluaCBwaHUgKFJvb3RDQSmCCQD/MDrk6QrB7TAJBgNVHRIEAjAAMDYGCWCGSAGG+EIBBAQpFidodHRwOi8vY2EuZ292LnZuL3BraS9wdWIvY3JsL3Jvb3RjYS5jcmwwNgYJYIZIAYb4QgEDBCkWJ2h0dHA6Ly9jYS5nb3Yudm4vcGtpL3B1Yi9jcmwvcm9vdGNhLmNybDAyBggrBgEFBQcBAQQmMCQwIgYIKwYBBQUHMAGGFmh0dHA6Ly9vY3NwLmNhLmdvdi52bi8wOAYDVR0fBDEwLzAtoCugKYYnaHR0cDovL2NhLmdvdi52bi9wa2kvcHViL2NybC9yb290Y2EuY3JsMA0GCSqGSIb3DQEBBQUAA4IBAQDCWUg7edxf4O0Grzj+UI9+o5NXVPkjlk/5+nCOWD94LFTqK3FbGUR+MrJNrV6OGgs9eik4CZhTCkOvHQ7SMbl6MkELW18caXyFuztX+F73kciQZaZFld9XVus1BIXt3nu/EF1FMorw4qNRoDqUc0Wnc7/D/cEth2yhOAWOAhzlVfhASXmqDL5abtDWE5JU5QLRqamls/P0pmQ27eN8WTGIO+HbWN3fFZRO2iYD2qHnjuqERA7UfteqloAMJr/oa+DTeaULZGANXvPIkd22R1JU9aDgARCmVRv9vvJ4uMTctgnJVRJEDzVu+L/HUDVly78LBQpLfQ7l+SHK1Xsr/rbI-----END CERTIFICATE-----";

        /// <summary>
        /// Cache fields, null until the matching property is first read.
        /// </summary>
        static X509Certificate2 root;
        static X509Certificate2 subCa;

        internal static X509Certificate2 Root
        {
            // Parsed once and then reused for every chain build and thumbprint comparison.
            get { return root ?? (root = new X509Certificate2(CACertInfo.GetRawData(RootPem))); }
        }

        internal static X509Certificate2 SubCa
        {
            get { return subCa ?? (subCa = new X509Certificate2(CACertInfo.GetRawData(SubCaPem))); }
        }

        /// <summary>Kiểm tra chuỗi chứng thư tới neo tin cậy nhúng sẵn (RootCA + SubCa), không phụ thuộc kho hệ thống.</summary>
        internal static bool ChainsToEmbeddedRoot(X509Certificate2 cert, string requiredEku)
        {
            // Any non-null error text counts as failure, so callers that only need a yes or no
            // share the exact rules of GetChainError.
            return GetChainError(cert, requiredEku) == null;
        }

        /// <summary>Trả null nếu hợp lệ, ngược lại trả mô tả lỗi.</summary>
        internal static string GetChainError(X509Certificate2 cert, string requiredEku)
        {
            if (cert == null) return "không có chứng thư";
            // Taken once so that the validity window check and the chain's VerificationTime use
            // the same instant.
            DateTime now = DateTime.Now;
            // NotBefore and NotAfter are local times, matching DateTime.Now; the message shows the
            // window, e.g. "(2020-01-01 - 2030-01-01)".
            if (now < cert.NotBefore || now > cert.NotAfter)
                return "chứng thư hết hạn hoặc chưa có hiệu lực (" + cert.NotBefore.ToString("yyyy-MM-dd") + " - " + cert.NotAfter.ToString("yyyy-MM-dd") + ")";

            using (X509Chain chain = new X509Chain())
            {
                // The extra store lets the chain reach the embedded anchors even when neither is
                // installed on the machine.
                chain.ChainPolicy.ExtraStore.Add(Root);
                chain.ChainPolicy.ExtraStore.Add(SubCa);
                // Revocation is not checked, so an offline machine still builds the chain.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                // Lets a chain that ends at a root missing from the system store still build; the
                // UntrustedRoot status this causes is skipped below and replaced by the thumbprint
                // check.
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                chain.ChainPolicy.VerificationTime = now;
                // When an EKU OID is given, a certificate without that usage yields
                // NotValidForUsage, which ends up in the error list.
                if (!string.IsNullOrEmpty(requiredEku))
                    chain.ChainPolicy.ApplicationPolicy.Add(new System.Security.Cryptography.Oid(requiredEku));

                // The bool from Build is ignored because the untrusted embedded root makes it
                // false; each status flag is judged below instead.
                chain.Build(cert);
                var errors = new List<string>();
                foreach (X509ChainStatus st in chain.ChainStatus)
                {
                    if (st.Status == X509ChainStatusFlags.NoError) continue;
                    if (st.Status == X509ChainStatusFlags.UntrustedRoot) continue; // neo nhúng kiểm tra ở dưới
                    // Each flag is written with its detail text, e.g. "NotTimeValid (reason)", and
                    // all of them are joined with "; ".
                    errors.Add(st.Status + (string.IsNullOrEmpty(st.StatusInformation) ? "" : " (" + st.StatusInformation.Trim() + ")"));
                }
                if (errors.Count > 0)
                    return "lỗi chuỗi chứng thư: " + string.Join("; ", errors.ToArray());

                // Set when any chain element has the same thumbprint as Root or SubCa, compared
                // without regard to case.
                bool rooted = false;
                StringBuilder path = new StringBuilder();
                foreach (X509ChainElement el in chain.ChainElements)
                {
                    if (path.Length > 0) path.Append(" -> ");
                    // Collects subject names, e.g. "leaf -> sub -> root", only for the error
                    // message.
                    path.Append(el.Certificate.GetNameInfo(X509NameType.SimpleName, false));
                    if (string.Equals(el.Certificate.Thumbprint, Root.Thumbprint, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(el.Certificate.Thumbprint, SubCa.Thumbprint, StringComparison.OrdinalIgnoreCase))
                        rooted = true;
                }
                // Fewer than two elements means the certificate is alone in its chain, so a lone
                // certificate is rejected even when its own thumbprint matches an anchor.
                if (!rooted || chain.ChainElements.Count < 2)
                    return "chuỗi chứng thư không thuộc hệ thống CA chuyên dùng Chính phủ: " + path;

                return null;
            }
        }

        /// <summary>TLS 1.2+, mọi lỗi chứng thư fail-closed theo neo tin cậy.</summary>
        internal static void ConfigureStrictTls()
        {
            System.Net.ServicePointManager.Expect100Continue = false;
            // The whole process skips the revocation list check for TLS as well.
            System.Net.ServicePointManager.CheckCertificateRevocationList = false;
            // A value of zero leaves protocol choice to the operating system; otherwise SSL3, TLS
            // 1.0 and TLS 1.1 are removed and TLS 1.2 is added.
            if (System.Net.ServicePointManager.SecurityProtocol != 0)
            {
                System.Net.ServicePointManager.SecurityProtocol &= ~(
                    System.Net.SecurityProtocolType.Ssl3 |
                    System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11);
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            }
            // mọi lỗi TLS đi qua cùng validator, chỉ chấp nhận khi cert cuối xây dựng được chuỗi đến neo nhúng sẵn.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
        }

        /// <summary>
        /// Runs for every TLS handshake in the process once ConfigureStrictTls has set it.
        /// </summary>
        static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            // A chain the system already trusts, with a matching host name, is accepted without
            // consulting the anchors.
            if (errors == System.Net.Security.SslPolicyErrors.None) return true;
            // A missing certificate or a host name mismatch is rejected outright; only chain
            // errors fall through to the anchor check.
            if ((errors & (System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable |
                           System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch)) != 0)
                return false;

            try
            {
                // The callback may pass a base X509Certificate, so it is wrapped to give the chain
                // builder an X509Certificate2.
                X509Certificate2 cert = certificate as X509Certificate2 ?? new X509Certificate2(certificate);
                // The server certificate must lead to an embedded anchor and carry the server
                // authentication usage.
                return ChainsToEmbeddedRoot(cert, "1.3.6.1.5.5.7.3.1"); // serverAuth
            }
            catch
            {
                // Any exception while wrapping or checking rejects the connection.
                return false;
            }
        }
    }
}
