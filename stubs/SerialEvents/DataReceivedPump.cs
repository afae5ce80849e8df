// Stand-in for a part of the host that Mono lacks: Mono never raises SerialPort.DataReceived.
// One background thread raises it, through Mono's internal SerialPort.OnDataReceived, on each
// open SerialPort field of each open form that has bytes to read, one call at a time.
using System;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace SerialEvents
{
    public static class DataReceivedPump
    {
        private static readonly MethodInfo onDataReceived = typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(SerialDataReceivedEventArgs) }, null);
        private static readonly object charsArgs = typeof(SerialDataReceivedEventArgs)
            .GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(SerialData) }, null)
            .Invoke(new object[] { SerialData.Chars });

        /// <summary>
        /// Starts the pump, then the program's own entry point with the same arguments.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Start();
            typeof(WindowsFormsApp1.UpdateForm).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        public static void Start()
        {
            Thread thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Start();
        }

        private static void Run()
        {
            while (true)
            {
                Thread.Sleep(10);
                try
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        foreach (FieldInfo field in form.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        {
                            SerialPort port = field.GetValue(form) as SerialPort;
                            if (port != null && port.IsOpen && port.BytesToRead > 0)
                            {
                                onDataReceived.Invoke(port, new[] { charsArgs });
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // A handler that throws, or a port closed meanwhile, does not stop the pump.
                }
            }
        }
    }
}
