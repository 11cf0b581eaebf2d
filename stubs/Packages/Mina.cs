// Stand-in for Mina.NET (a TCP networking library that the registry here does not serve): a small
// client connector over System.Net.Sockets with a filter chain, one text line per message.
// Written from BeldaDor's callers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mina.Core.Filterchain;
using Mina.Core.Future;
using Mina.Core.Session;

namespace Mina.Core.Filterchain
{
    // A filter turns what passes through it: received messages head to tail, written ones tail to head.
    public abstract class IoFilter
    {
        public virtual IEnumerable<object> MessageReceived(IoSession session, object message)
        {
            yield return message;
        }

        public virtual object FilterWrite(IoSession session, object message) => message;
    }

    public class DefaultIoFilterChainBuilder
    {
        internal readonly List<IoFilter> Filters = new List<IoFilter>();

        public void AddLast(string name, IoFilter filter) => Filters.Add(filter);
    }
}

namespace Mina.Core.Session
{
    public class IoSession
    {
        private readonly Socket socket;
        private readonly List<IoFilter> filters;
        internal readonly StringBuilder Pending = new StringBuilder();

        internal IoSession(Socket socket, List<IoFilter> filters)
        {
            this.socket = socket;
            this.filters = filters;
        }

        public void Write(object message)
        {
            for (int i = filters.Count - 1; i >= 0; i--)
            {
                message = filters[i].FilterWrite(this, message);
            }
            lock (socket)
            {
                socket.Send((byte[])message);
            }
        }

        internal IEnumerable<object> Receive(byte[] bytes)
        {
            IEnumerable<object> messages = new object[] { bytes };
            foreach (IoFilter filter in filters)
            {
                messages = messages.SelectMany(message => filter.MessageReceived(this, message)).ToList();
            }
            return messages;
        }
    }

    public class IoSessionEventArgs : EventArgs
    {
        public IoSessionEventArgs(IoSession session) => Session = session;

        public IoSession Session { get; }
    }

    public class IoSessionMessageEventArgs : IoSessionEventArgs
    {
        public IoSessionMessageEventArgs(IoSession session, object message) : base(session) => Message = message;

        public object Message { get; }
    }
}

namespace Mina.Core.Future
{
    public class ConnectFuture
    {
        internal ConnectFuture(IoSession session) => Session = session;

        public IoSession Session { get; }

        public bool Connected => Session != null;

        public ConnectFuture Await() => this;
    }
}

namespace Mina.Core.Service
{
    public interface IoConnector
    {
        DefaultIoFilterChainBuilder FilterChain { get; }

        event EventHandler<IoSessionMessageEventArgs> MessageReceived;

        event EventHandler<IoSessionEventArgs> SessionClosed;

        ConnectFuture Connect(EndPoint remoteEP);
    }
}

namespace Mina.Transport.Socket
{
    public class AsyncSocketConnector : Mina.Core.Service.IoConnector
    {
        public DefaultIoFilterChainBuilder FilterChain { get; } = new DefaultIoFilterChainBuilder();

        public event EventHandler<IoSessionMessageEventArgs> MessageReceived;

        public event EventHandler<IoSessionEventArgs> SessionClosed;

        public ConnectFuture Connect(EndPoint remoteEP)
        {
            System.Net.Sockets.Socket socket = new System.Net.Sockets.Socket(remoteEP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.Connect(remoteEP);
            }
            catch (SocketException)
            {
                socket.Dispose();
                return new ConnectFuture(null);
            }
            IoSession session = new IoSession(socket, FilterChain.Filters);
            Thread reader = new Thread(() => Read(socket, session)) { IsBackground = true };
            reader.Start();
            return new ConnectFuture(session);
        }

        private void Read(System.Net.Sockets.Socket socket, IoSession session)
        {
            byte[] buffer = new byte[4096];
            int count;
            try
            {
                while ((count = socket.Receive(buffer)) > 0)
                {
                    foreach (object message in session.Receive(buffer.Take(count).ToArray()))
                    {
                        MessageReceived?.Invoke(this, new IoSessionMessageEventArgs(session, message));
                    }
                }
            }
            catch (SocketException)
            {
            }
            socket.Dispose();
            SessionClosed?.Invoke(this, new IoSessionEventArgs(session));
        }
    }
}

namespace Mina.Filter.Logging
{
    // Logs every message in and out.
    public class LoggingFilter : IoFilter
    {
        public override IEnumerable<object> MessageReceived(IoSession session, object message)
        {
            Debug.WriteLine("RECEIVED: " + Text(message));
            yield return message;
        }

        public override object FilterWrite(IoSession session, object message)
        {
            Debug.WriteLine("SENT: " + Text(message));
            return message;
        }

        private static string Text(object message) => message is byte[] bytes ? Encoding.UTF8.GetString(bytes).TrimEnd() : message.ToString();
    }
}

namespace Mina.Filter.Codec
{
    public interface IProtocolCodecFactory
    {
        IEnumerable<object> Decode(IoSession session, byte[] bytes);

        byte[] Encode(object message);
    }

    public class ProtocolCodecFilter : IoFilter
    {
        private readonly IProtocolCodecFactory factory;

        public ProtocolCodecFilter(IProtocolCodecFactory factory) => this.factory = factory;

        public override IEnumerable<object> MessageReceived(IoSession session, object message) =>
            message is byte[] bytes ? factory.Decode(session, bytes) : new[] { message };

        public override object FilterWrite(IoSession session, object message) => factory.Encode(message);
    }
}

namespace Mina.Filter.Codec.TextLine
{
    // One message is one line of UTF-8 text; a line ends with "\n" (a "\r" before it is dropped).
    public class TextLineCodecFactory : Mina.Filter.Codec.IProtocolCodecFactory
    {
        public IEnumerable<object> Decode(IoSession session, byte[] bytes)
        {
            List<object> lines = new List<object>();
            StringBuilder pending = session.Pending;
            pending.Append(Encoding.UTF8.GetString(bytes));
            string text = pending.ToString();
            int end;
            while ((end = text.IndexOf('\n')) >= 0)
            {
                lines.Add(text.Substring(0, end).TrimEnd('\r'));
                text = text.Substring(end + 1);
            }
            pending.Clear().Append(text);
            return lines;
        }

        public byte[] Encode(object message) => Encoding.UTF8.GetBytes(message + "\n");
    }
}
