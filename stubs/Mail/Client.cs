// Stand-in for Limilabs' Mail.dll (not served by NuGet): the members that mail_notifier calls, doing the work through MailKit.
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using MailKit;
using MailKit.Security;

namespace Limilabs.Client
{
    public class ServerCertificateValidateEventArgs : EventArgs
    {
        public SslPolicyErrors SslPolicyErrors;
        public bool IsValid;
    }

    public delegate void ServerCertificateValidateEventHandler(object sender, ServerCertificateValidateEventArgs e);

    /*
      common part of Imap and Pop3: Connect only opens the socket, the protocol starts
      with StartTLS or with the login; ConnectSSL starts it at once
    */
    public abstract class ClientBase : IDisposable
    {
        public event ServerCertificateValidateEventHandler ServerCertificateValidate;

        protected readonly MailService client;
        private Socket socket;
        private string host;
        private int port;
        private readonly int default_port, default_ssl_port;

        protected ClientBase(MailService c, int port, int ssl_port)
        {
            client = c;
            default_port = port;
            default_ssl_port = ssl_port;
            client.ServerCertificateValidationCallback = validate;
            client.Timeout = 10000;     // ms; a server that never greets (a TLS port reached in plain) fails soon
        }

        bool validate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            var e = new ServerCertificateValidateEventArgs();
            e.SslPolicyErrors = errors;
            e.IsValid = errors == SslPolicyErrors.None;
            if (ServerCertificateValidate != null)
                ServerCertificateValidate(this, e);
            return e.IsValid;
        }

        public void Connect(string h)
        {
            Connect(h, default_port);
        }

        public void Connect(string h, int p)
        {
            host = h;
            port = p;
            socket = new TcpClient(h, p).Client;
        }

        public void ConnectSSL(string h)
        {
            ConnectSSL(h, default_ssl_port);
        }

        public void ConnectSSL(string h, int p)
        {
            Connect(h, p);
            start(SecureSocketOptions.SslOnConnect);
        }

        protected void start(SecureSocketOptions options)
        {
            client.Connect(socket, host, port, options);
        }

        public void UseBestLogin(string user, string password)
        {
            if (!client.IsConnected)
                start(SecureSocketOptions.None);
            client.Authenticate(user, password);
        }

        public void Close()
        {
            if (client.IsConnected)
                client.Disconnect(true);
        }

        public void Dispose()
        {
            client.Dispose();
            if (socket != null)
                socket.Dispose();
        }
    }
}
