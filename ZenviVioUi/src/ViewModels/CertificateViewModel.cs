/*
 * Presents one certificate and key pair for a list row: the simple names of subject and issuer,
 * the expiry date in the current culture, and the private key. The show command expects a
 * two-element object array holding the owner window and a view model. It opens the system
 * certificate dialog parented to that window.
 */
using System;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using NLog;
using ZenviVioUi.Models;

namespace ZenviVioUi.ViewModels
{
    public class CertificateViewModel:ViewModelBase
    {
        private CertificateKeyPair _cert;
        public CertificateViewModel(IZenviVioContext ctx, CertificateKeyPair cert):base(ctx)
        {
            _cert = cert;
        }

        /// <summary>
        /// The boolean argument selects issuer (true) or subject (false) as the source of the
        /// simple name.
        /// </summary>
        public string Subject => _cert.Certificate.GetNameInfo(X509NameType.SimpleName, false);
        public string Issuer => _cert.Certificate.GetNameInfo(X509NameType.SimpleName, true);
        public string NotAfter => _cert.Certificate.NotAfter.ToString(CultureInfo.CurrentCulture);
        public bool HasWarnings => false;
        public bool NeedsInstallation => false;
        public PrivateKey Key => _cert.PrivateKey;

        /// <summary>
        /// Any payload other than [Window, CertificateViewModel] is ignored, and exceptions from
        /// the dialog are swallowed. The certificate shown comes from the view model in the array,
        /// which need not be this instance.
        /// </summary>
        public ICommand ShowCertificateCommand => new DelegateCommandWithParameter()
        {
            CommandAction = (o) =>
           {
               try
               {
                   object[] p = o as object[];
                   if( p != null && p.Length == 2 )
                   {
                       Window window = p[0] as Window;
                       if( window != null )
                       {
                           CertificateViewModel vm = p[1] as CertificateViewModel;
                           if( vm != null )
                           {
                               X509Certificate2 cert = vm._cert.Certificate;
                               // The window's native handle makes it the owner of the certificate
                               // dialog.
                               WindowInteropHelper helper = new WindowInteropHelper(window);
                               X509Certificate2UI.DisplayCertificate(cert, helper.Handle);
                           }
                       }
                   }
               }
              catch (Exception)
              {
                  
              }
           }
        };

    }
}
