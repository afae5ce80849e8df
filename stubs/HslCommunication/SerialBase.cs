// Stand-in for the HslCommunication library: the serial link under its Modbus RTU client.
using System;
using System.IO.Ports;
using System.Threading;

namespace HslCommunication.Serial
{
    /// <summary>
    /// One SerialPort that can be set up, opened, closed, disposed and opened again.
    /// </summary>
    public class SerialBase : IDisposable
    {
        private readonly SerialPort sp = new SerialPort();
        private readonly object portLock = new object();

        /// <summary>
        /// How long a request waits for its whole reply, in milliseconds.
        /// </summary>
        private const int ReceiveTimeout = 1000;

        /// <summary>
        /// Sets the port up while it is closed.
        /// </summary>
        public void SerialPortInni(Action<SerialPort> initi)
        {
            lock (portLock)
            {
                if (!sp.IsOpen)
                {
                    initi(sp);
                }
            }
        }

        /// <summary>
        /// Opens the port; a port that can't be opened is reported, not thrown.
        /// </summary>
        public OperateResult Open()
        {
            lock (portLock)
            {
                try
                {
                    if (!sp.IsOpen)
                    {
                        sp.Open();
                    }
                    return new OperateResult { IsSuccess = true };
                }
                catch (Exception ex)
                {
                    return new OperateResult(ex.Message);
                }
            }
        }

        public void Close()
        {
            lock (portLock)
            {
                if (sp.IsOpen)
                {
                    sp.Close();
                }
            }
        }

        public void Dispose()
        {
            Close();
            sp.Dispose();
        }

        /// <summary>
        /// Sends a request and collects the reply until complete(reply, count) says it is whole,
        /// or until ReceiveTimeout passes.
        /// </summary>
        protected OperateResult<byte[]> SendAndReceive(byte[] send, Func<byte[], int, bool> complete)
        {
            lock (portLock)
            {
                try
                {
                    if (!sp.IsOpen)
                    {
                        return new OperateResult<byte[]>("Port is not open");
                    }
                    sp.DiscardInBuffer();
                    sp.Write(send, 0, send.Length);
                    byte[] buffer = new byte[1024];
                    int count = 0;
                    DateTime deadline = DateTime.Now.AddMilliseconds(ReceiveTimeout);
                    while (!complete(buffer, count))
                    {
                        if (DateTime.Now > deadline)
                        {
                            return new OperateResult<byte[]>("Timeout, " + count + " bytes received");
                        }
                        int available = sp.BytesToRead;
                        if (available > 0)
                        {
                            count += sp.Read(buffer, count, Math.Min(available, buffer.Length - count));
                        }
                        else
                        {
                            Thread.Sleep(5);
                        }
                    }
                    byte[] reply = new byte[count];
                    Array.Copy(buffer, reply, count);
                    return new OperateResult<byte[]>(reply);
                }
                catch (Exception ex)
                {
                    return new OperateResult<byte[]>(ex.Message);
                }
            }
        }
    }
}
