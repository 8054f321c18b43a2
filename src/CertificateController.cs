/*
 * Installs or refreshes an SSL certificate for an API client project and reports the outcome
 * through the completeEvent callback instead of a return value. Both entry points first clear the
 * certificates download folder, then download the certificate file and hand it to AppCmd. The
 * update path does this only when the binding on the project's subdomain port is not already on
 * the latest hash.
 */
using PelsaRel.Controllers;
using PelsaRel.Enums;
using PelsaRel.Models;
using PelsaRel.Models.ClientProjects;
using System;

namespace PelsaRel
{
    public class CertificateController
    {
        public const string APPID = "00112233-4455-6677-8899-AABBCCDDEEFF";
        public const string NOME_CERTIFICADO_SSL = "sollanix.net.pfx";
        public const string NOME_PROJETO = "CertificadoSSL";

        public static void InstallCertificate(APIClientProject api, Action<bool> completeEvent)
        {
            FilesController.Clean(PathTypes.DOWNLOAD, "certificados");
            FilesController.DownloadCertificate(NOME_PROJETO, NOME_CERTIFICADO_SSL);
            if (!AppCmd.InstallCert(NOME_CERTIFICADO_SSL))
                completeEvent(false);
            else
                completeEvent(true);
        }

        public static void UpdateCertificate(APIClientProject api, Action<bool> completeEvent)
        {
            FilesController.Clean(PathTypes.DOWNLOAD, "certificados");
            if (!AppCmd.IsLastHash(api.SubdomainPort))
            {
                FilesController.DownloadCertificate(NOME_PROJETO, NOME_CERTIFICADO_SSL);
                // The new certificate is installed first, then the binding on the port is removed
                // and added again. The first failing step ends the sequence with false, and the
                // remaining steps are skipped.
                if (!AppCmd.InstallCert(NOME_CERTIFICADO_SSL))
                {
                    completeEvent(false);
                    return;
                }
                if (!AppCmd.RemoveCert(api.SubdomainPort))
                {
                    completeEvent(false);
                    return;
                }
                if (!AppCmd.AddNewCert(api.SubdomainPort))
                {
                    completeEvent(false);
                    return;
                }
                completeEvent(true);
            }
            else
                completeEvent(true);
        }

        public static bool IsUpdated(int subdomainPort)
        {
            return AppCmd.IsLastHash(subdomainPort);
        }
    }
}
