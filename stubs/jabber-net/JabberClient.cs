// Stand-in for the XMPP client library BriveNo was written against (namespaces bedrock and
// jabber.*), which no registry here serves. Own code, written from Program.cs's calls, with only
// the members it uses: real XMPP over TCP (STARTTLS, SASL PLAIN, resource bind, chat messages).
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using bedrock.util;
using jabber.connection;
using jabber.protocol;
using jabber.protocol.client;

namespace bedrock
{
    public delegate void ObjectHandler(object sender);
    public delegate void ExceptionHandler(object sender, Exception ex);
}

namespace bedrock.util
{
    internal static class Xml
    {
        internal static string Escape(string text)
        {
            return System.Security.SecurityElement.Escape(text);
        }
    }
}

namespace jabber.protocol
{
    public delegate void ProtocolHandler(object sender, XmlElement rp);
}

namespace jabber.protocol.client
{
    /// <summary>
    /// A message stanza: the sender's JID as the server stamped it, and the body text (null when it
    /// has none, as in a typing notification or a bounce).
    /// </summary>
    public class Message
    {
        public Message(XmlElement stanza)
        {
            From = stanza.GetAttribute("from");
            Body = stanza["body"]?.InnerText;
        }

        public string From { get; private set; }
        public string Body { get; private set; }
    }
}

namespace jabber.connection
{
    /// <summary>
    /// The stream handed to OnConnect once the server has offered its features.
    /// </summary>
    public class StanzaStream
    {
    }

    public delegate void StanzaStreamHandler(object sender, StanzaStream stream);
}

namespace jabber.client
{
    public delegate void MessageHandler(object sender, Message msg);

    /// <summary>
    /// One XMPP client connection. Connect() starts a reading thread that raises every event;
    /// Login() signs in as soon as the stream allows it.
    /// </summary>
    public class JabberClient
    {
        const string TLS = "urn:ietf:params:xml:ns:xmpp-tls";
        const string SASL = "urn:ietf:params:xml:ns:xmpp-sasl";
        const string BIND = "urn:ietf:params:xml:ns:xmpp-bind";

        public string NetworkHost, Server, User, Password, Resource;
        public int Port = 5222;
        public bool IsAuthenticated { get; private set; }

        public event StanzaStreamHandler OnConnect;
        public event bedrock.ObjectHandler OnAuthenticate, OnDisconnect;
        public event MessageHandler OnMessage;
        public event bedrock.ExceptionHandler OnError;
        public event ProtocolHandler OnStreamError, OnAuthError;
        public event RemoteCertificateValidationCallback OnInvalidCertificate;

        readonly object sync = new object();
        TcpClient tcp;          // the current connection; one replaced by Connect() ends silently
        Stream stream;          // its stream, TLS once negotiated
        bool connected, loginWanted, closed;

        /// <summary>
        /// Opens a fresh connection (dropping one still held) on a thread of its own.
        /// </summary>
        public void Connect()
        {
            lock (sync)
            {
                if (tcp != null)
                {
                    tcp.Close();
                }
                TcpClient mine = tcp = new TcpClient();
                connected = loginWanted = closed = false;
                IsAuthenticated = false;
                new Thread(() => Run(mine)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Signs in with SASL PLAIN once the stream is up; OnAuthenticate or OnAuthError tells how it went.
        /// </summary>
        public void Login()
        {
            lock (sync)
            {
                loginWanted = true;
                if (connected)
                {
                    Authenticate(stream);
                }
            }
        }

        public void Message(string to, string body)
        {
            Write(stream, "<message to='" + Xml.Escape(to) + "' type='chat'><body>" + Xml.Escape(body) + "</body></message>");
        }

        public void Close()
        {
            lock (sync)
            {
                if (tcp == null)
                {
                    return;
                }
                closed = true;
                try
                {
                    Write(stream, "</stream:stream>");
                }
                catch (Exception)
                {
                    // The connection is gone already.
                }
                tcp.Close();
            }
        }

        bool Current(TcpClient mine)
        {
            lock (sync)
            {
                return tcp == mine;
            }
        }

        void Run(TcpClient mine)
        {
            try
            {
                mine.Connect(string.IsNullOrEmpty(NetworkHost) ? Server : NetworkHost, Port);
                Stream s = mine.GetStream();
                XmlReader reader = Restart(mine, s);
                XmlElement stanza;
                while ((stanza = Next(reader)) != null && Current(mine))
                {
                    if (stanza.LocalName == "proceed")
                    {
                        SslStream ssl = new SslStream(s, false, CheckCertificate);
                        ssl.AuthenticateAsClient(Server);
                        reader = Restart(mine, s = ssl);
                    }
                    else if (stanza.LocalName == "success")
                    {
                        reader = Restart(mine, s);
                    }
                    else
                    {
                        Handle(stanza, s);
                    }
                }
            }
            catch (Exception ex)
            {
                if (Current(mine) && !closed && OnError != null)
                {
                    OnError(this, ex);
                }
            }

            lock (sync)
            {
                if (tcp != mine)
                {
                    return;
                }
                connected = false;
                IsAuthenticated = false;
            }
            mine.Close();
            if (OnDisconnect != null)
            {
                OnDisconnect(this);
            }
        }

        bool CheckCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate,
            System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors errors)
        {
            return errors == SslPolicyErrors.None ||
                (OnInvalidCertificate != null && OnInvalidCertificate(this, certificate, chain, errors));
        }

        /// <summary>
        /// Opens the XMPP stream (again, after TLS or SASL) and reads up to its start tag.
        /// </summary>
        XmlReader Restart(TcpClient mine, Stream s)
        {
            lock (sync)
            {
                if (tcp == mine)
                {
                    stream = s;
                }
            }
            Write(s, "<?xml version='1.0'?><stream:stream to='" + Xml.Escape(Server) +
                "' xmlns='jabber:client' xmlns:stream='http://etherx.jabber.org/streams' version='1.0'>");
            XmlReader reader = XmlReader.Create(s, new XmlReaderSettings { IgnoreWhitespace = true });
            reader.MoveToContent();
            return reader;
        }

        /// <summary>
        /// The next top-level element of the stream, or null when the server ends it.
        /// </summary>
        static XmlElement Next(XmlReader reader)
        {
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    return null;
                }
                if (reader.NodeType == XmlNodeType.Element)
                {
                    XmlDocument doc = new XmlDocument();
                    // A subtree reader stops at the element's end, without waiting for the next one.
                    using (XmlReader element = reader.ReadSubtree())
                    {
                        doc.Load(element);
                    }
                    return doc.DocumentElement;
                }
            }
            return null;
        }

        void Handle(XmlElement stanza, Stream s)
        {
            switch (stanza.LocalName)
            {
                case "features":
                    if (stanza["starttls", TLS] != null && !(s is SslStream))
                    {
                        Write(s, "<starttls xmlns='" + TLS + "'/>");
                    }
                    else if (stanza["bind", BIND] != null)
                    {
                        Write(s, "<iq type='set' id='bind'><bind xmlns='" + BIND + "'>" +
                            (string.IsNullOrEmpty(Resource) ? "" : "<resource>" + Xml.Escape(Resource) + "</resource>") + "</bind></iq>");
                    }
                    else
                    {
                        if (OnConnect != null)
                        {
                            OnConnect(this, new StanzaStream());
                        }
                        lock (sync)
                        {
                            connected = true;
                            if (loginWanted)
                            {
                                Authenticate(s);
                            }
                        }
                    }
                    break;
                case "failure":
                    if (stanza.NamespaceURI == SASL && OnAuthError != null)
                    {
                        OnAuthError(this, stanza);
                    }
                    break;
                case "iq":
                    if (stanza.GetAttribute("id") == "bind" && stanza.GetAttribute("type") == "result")
                    {
                        Write(s, "<presence/>");
                        IsAuthenticated = true;
                        if (OnAuthenticate != null)
                        {
                            OnAuthenticate(this);
                        }
                    }
                    break;
                case "message":
                    if (OnMessage != null)
                    {
                        OnMessage(this, new jabber.protocol.client.Message(stanza));
                    }
                    break;
                case "error":
                    if (OnStreamError != null)
                    {
                        OnStreamError(this, stanza);
                    }
                    break;
            }
        }

        void Authenticate(Stream s)
        {
            string plain = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + User + "\0" + Password));
            Write(s, "<auth xmlns='" + SASL + "' mechanism='PLAIN'>" + plain + "</auth>");
        }

        void Write(Stream s, string xml)
        {
            byte[] data = Encoding.UTF8.GetBytes(xml);
            lock (sync)
            {
                s.Write(data, 0, data.Length);
                s.Flush();
            }
        }
    }
}
