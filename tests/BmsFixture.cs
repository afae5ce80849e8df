using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;
using BmsSim;
using WindowsFormsApp1;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WindowsFormsApp1.Tests
{
    /// <summary>
    /// Started once for all tests, since the tables are static: a pty pair from socat, the BMS
    /// stand-in on one end, and the program started on the other as Program does, from a folder
    /// holding the shipped settings.xml with one Variable renumbered by hand.
    /// </summary>
    public class BmsFixture : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "bms-tests-" + Guid.NewGuid().ToString("N"));
        public readonly Bms Bms;
        internal readonly GlobalVarAndFunc Global;
        private readonly Process socat;

        public BmsFixture()
        {
            Directory.CreateDirectory(Folder);
            XmlDocument settings = new XmlDocument();
            settings.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.xml"));
            XmlElement variable = (XmlElement)settings.SelectSingleNode("//ModbusGroup[@Name='AlarmInfo']/Variable[3]");
            variable.SetAttribute("VarAddress", "802");
            variable.SetAttribute("Sort", "7");
            settings.Save(Path.Combine(Folder, "settings.xml"));

            socat = Process.Start("socat", "pty,raw,echo=0,link=" + Folder + "/A pty,raw,echo=0,link=" + Folder + "/B");
            for (int i = 0; i < 100 && !(File.Exists(Folder + "/A") && File.Exists(Folder + "/B")); i++)
            {
                Thread.Sleep(50);
            }
            Bms = new Bms(Folder + "/B");
            Bms.Start();
            Environment.CurrentDirectory = Folder;
            Global = Program.Start(new[] { Folder + "/A" });
        }

        public void Dispose()
        {
            GlobalVarAndFunc.modbus.Close();
            Bms.Stop();
            socat.Kill();
        }
    }

    [CollectionDefinition("BMS")]
    public class BmsCollection : ICollectionFixture<BmsFixture>
    {
    }
}
